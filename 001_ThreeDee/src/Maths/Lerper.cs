/*
 * Tweens a value from a start to a target over a fixed wall-clock window, and subclasses supply
 * the interpolation. Set records the start, the target and the window. Each Update then measures
 * how far DateTime.Now lies through that window and interpolates from OriginalValue, so the
 * GameTime passed in is not used.
 */
using Microsoft.Xna.Framework;
using System;

namespace ThreeDee.Maths
{
    public abstract class Lerper<T>
    {
        public T OriginalValue { get; private set; }
        public T Value { get; private set; }
        public T Target { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime TargetTime { get; private set; }

        public Lerper()
        {
        }

        protected abstract T Lerp(T v1, T v2, float factor);

        public void Set(T target, float seconds)
        {
            // Starts from the current Value, so retargeting mid-tween carries on from wherever the
            // value is.
            Set(Value, target, TimeSpan.FromSeconds(seconds));
        }

        public void Set(T value, T target, float seconds)
        {
            Set(value, target, TimeSpan.FromSeconds(seconds));
        }

        public void Set(T target, TimeSpan time)
        {
            Set(Value, target, time);
        }

        public void Set(T value, T target, TimeSpan time)
        {
            OriginalValue = value;
            Target = target;
            StartTime = DateTime.Now;
            TargetTime = StartTime + time;
        }

        /// <summary>
        /// Changes only the target and leaves the window as it is. If the window has already ended,
        /// the next Update jumps straight to the new target.
        /// </summary>
        public void Set(T target)
        {
            Target = target;
        }

        public void Set(T value, T target)
        {
            OriginalValue = value;
            Target = target;
        }

        public void Update(GameTime gametime)
        {
            var targetTimeSpan = TargetTime - StartTime;
            var currentTimeSpan = DateTime.Now - StartTime;

            // Elapsed share of the window: 0.5 s into a 2 s tween gives 0.25. The clamp holds the
            // value at Target once the window is over.
            float factor = (float)currentTimeSpan.TotalSeconds / (float)targetTimeSpan.TotalSeconds;
            factor = MathHelper.Clamp(factor, 0.0f, 1.0f);

            Value = Lerp(OriginalValue, Target, factor);
        }

        public void Snap()
        {
            Value = Target;
            OriginalValue = Target;
        }
    }
}
