/*
 * A property-grid type converter that keeps the expandable member view of
 * ExpandableObjectConverter but converts values to text through each value's own ToString.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace ThreeDee.Maths
{
    public class RangedConverter : ExpandableObjectConverter
    {
        public RangedConverter() : base() {
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
            if (destinationType == typeof(string)) {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if (destinationType == typeof(string)) {
                // Any value requested as a string is rendered through its own ToString, whatever
                // culture is passed in.
                return value.ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
