/*
 * A value held between a minimum and a maximum; subclasses supply the range, the clamp and
 * conversion to and from a 0–1 factor. A write to Value is stored unclipped, and each read clamps
 * it against the current Min and Max. Type conversion goes through RangedConverter.
 */
using Microsoft.Xna.Framework;
using System;
using System.ComponentModel;

namespace ThreeDee.Maths
{
    [Serializable, TypeConverter(typeof(RangedConverter))]
    public abstract class Ranged<T>
    {
        T min;
        T max;
        T value;

        public abstract T GetRange();
        public abstract float GetFactor();
        public abstract void SetFactor(float factor);
        protected abstract T Clamp(T value, T min, T max);

        public T Value 
        { 
            // Clamping on read means moving the limits changes what is returned: 15 stored with
            // Max 10 reads as 10, and reads as 15 again once Max is raised to 20.
            get { return Clamp(value, min, max); }
            set { this.value = value; }
        }

        public T Min
        {
            get { return min; }
            set { min = value; }
        }

        public T Max
        {
            get { return max; }
            set { max = value; }
        }

        public Ranged(T value, T min, T max)
        {
            this.min = min;
            this.max = max;
            this.Value = value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
