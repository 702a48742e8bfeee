/*
 * Adds optional limits to a filter's target, and only the four-argument constructor turns them on.
 * Once on, each target that passes through UpdateTarget, including those pulled from the delegate,
 * goes through the subclass's Clamp before it is stored.
 */
namespace ThreeDee.Maths
{
    public abstract class FilterClamp<T> : Filter<T>
    {
        T minValue;
        T maxValue;
        bool clamp;

        public override void UpdateTarget(T targetValue)
        {
            if(clamp)
                base.UpdateTarget(Clamp(targetValue, minValue, maxValue));
            else
                base.UpdateTarget(targetValue);
        }

        public abstract T Clamp(T value, T min, T max);

        public FilterClamp(float springFactor) : base(springFactor) { }

        public FilterClamp(GetValue getValue, float springFactor) : base(getValue, springFactor) { }

        public FilterClamp(GetValue getValue, float springFactor, T minValue, T maxValue) : base(getValue, springFactor)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
            clamp = true;
        }
    }
}
