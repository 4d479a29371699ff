using System;

namespace WebScraper
{
    /// <summary>
    /// Holds one float amount. It parses strings like "$1,234" or "1.05M", and formats values of
    /// 1000 or more with a T/B/M/K suffix and at most two decimals.
    /// </summary>
    public class FinancialValue : IFormattable
    {
        // "Scaling" of returned figures.
        private const float kThousandsScaler = 1000f;
        private const float kMillionsScaler = 1000000f;
        private const float kBillionsScaler = 1000000000f;
        private const float kTrillionsScaler = 1000000000000.0f;

        private float m_value = 0.0f;

        public FinancialValue(float amount)
        {
            m_value = amount;
        }

        public FinancialValue(string v)
        {
            // Remove embedded and leading formatting characteres.
            string valueString = v.Replace(",", "");
            valueString = valueString.Replace("$", "");

            // Default value.
            m_value = 0.0f;

            // If nothing left return zero.
            if(valueString.Length == 0)
                return;

            // Look for value scalers, e.g. 1.05M.
            double scaler = 1.0;
            // Any character above '9' is taken as a possible suffix. An unknown letter stays in
            // the string, so the parse fails and the value stays zero.
            char lastChar = valueString[valueString.Length - 1];
            if (lastChar > '9')
            {
                switch(lastChar)
                {
                    case 'T':
                    case 't':
                        scaler = kTrillionsScaler;
                        break;
                    case 'B':
                    case 'b':
                        scaler = kBillionsScaler;
                        break;
                    case 'M':
                    case 'm':
                        scaler = kMillionsScaler;
                        break;
                    case 'K':
                    case 'k':
                        scaler = kThousandsScaler;
                        break;
                }

                // Remove last character if is scaler.
                if(scaler != 1.0)
                    valueString = valueString.Substring(0, valueString.Length - 1);
            }

            // Try to convert to float. if invalid return zero.
            float valueFloat = 0.0f;
            try
            {
                // Invariant culture makes '.' the decimal separator whatever the locale. Commas
                // were already stripped.
                valueFloat = float.Parse(valueString, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch(Exception)
            {
                return;
            }

            // Scale and assign a value.
            m_value = (float)(valueFloat * scaler);
        }

        public float Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Just return value for values < kThousandsScaler
            if(Math.Abs(m_value) < kThousandsScaler)
                return m_value.ToString("0.###");

            // Otherwise extract scaled values.
            float value = Math.Abs(m_value);
            double major = Math.Floor(m_value);
            string scaling = " ";
            // A float is exact to six significant digits: scale those, not its binary error.
            double exact = double.Parse(m_value.ToString("G6"));
            // The thresholds compare the absolute value, so negatives get the same suffix.
            if (value >= kTrillionsScaler)
            {
                major = exact / kTrillionsScaler;
                scaling = "T";
            }
            else if (value >= kBillionsScaler)
            {
                major = exact / kBillionsScaler;
                scaling = "B";
            }
            else if (value >= kMillionsScaler)
            {
                major = exact / kMillionsScaler;
                scaling = "M";
            }
            else if (value >= kThousandsScaler)
            {
                major = exact / kThousandsScaler;
                scaling = "K";
            }
            // Minor is made absolute, so only major carries the sign: -1234567 gives "-1.23M".
            double minor = major - Math.Truncate(major);
            major = Math.Truncate(major);
            // This truncates to two decimals rather than rounding: 1234567 gives 1.234567, so
            // minor is 23 and the result is "1.23M". Rounding to six places first stops binary
            // error like 28.9999999 from flooring to 28.
            minor = Math.Floor(Math.Round(Math.Abs(minor) * 100.0, 6));
            
            // Ignore fractional components of the value.
            if(minor == 0.0)
                return major.ToString() + scaling;

            // Return the following string "#.##u", where u = T | B | M | K
            return major.ToString() + "." + minor.ToString("00") + scaling;
        }
    }
}
