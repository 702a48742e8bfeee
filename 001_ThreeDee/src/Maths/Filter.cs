/*
 * Eases a value toward a target by a time-scaled share on each update, and subclasses supply the
 * interpolation for their type. Update can first pull a fresh target through the optional delegate
 * and UpdateTarget. It then moves Value from where it was toward TargetValue, in linear or eased
 * steps as Type selects. Snap jumps straight to the target.
 */
using Microsoft.Xna.Framework;
using System;

namespace ThreeDee.Maths
{
    public abstract class Filter<T>
    {
        public enum Types { Lerp, SmoothStep }

        public delegate T GetValue();

        GetValue getValue;

        public float SpringFactor { get; set; }
        public T Value { get; set; }
        public T TargetValue { get; set; }

        public Types Type { get; set; }

        public Filter(float springFactor) : this(null, springFactor) { }

        public Filter(GetValue getValue, float springFactor)
        {
            this.getValue = getValue;
            SpringFactor = springFactor;
            Type = Types.Lerp;
        }

        public void Update(long ticks)
        {
            // TimeSpan ticks are 100 ns each, so dividing by 10,000,000 gives seconds.
            Update(ticks / 10000000.0f);
        }

        public void Update(GameTime gametime)
        {
            Update((float)gametime.ElapsedGameTime.TotalSeconds);
        }

        public void Update(float seconds)
        {
            var previous = Value;
            if (getValue != null)
                UpdateTarget(getValue());

            // Share of the remaining gap closed in this step: SpringFactor 6 at 1/60 s gives 0.1,
            // so a gap of 10 shrinks to 9. Long steps clamp to 1 and land on the target.
            var factor = MathHelper.Clamp(SpringFactor * seconds, 0.0f, 1.0f);

            switch (Type)
            {
                case Types.Lerp: Value = Lerp(previous, TargetValue, factor); break;
                case Types.SmoothStep: Value = SmoothStep(previous, TargetValue, factor); break;
            }
        }

        /// <summary>
        /// Virtual so FilterClamp can limit each target, including ones pulled from the delegate.
        /// </summary>
        public virtual void UpdateTarget(T targetValue)
        {
            TargetValue = targetValue;
        }

        public void Snap()
        {
            Value = TargetValue;
        }

        public abstract T Lerp(T v1, T v2, float factor);
        public virtual T SmoothStep(T v1, T v2, float factor)
        { 
            return Lerp(v1, v2, factor);
        }
    }
}
