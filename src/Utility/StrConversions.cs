/*
 * Formats numbers for display: percentages, numbers with thousands separators and at most a few
 * decimals, and byte sizes. The float and double overloads round first and then split off the
 * whole part, which the int overload groups with commas. PercentChange gets its decimals from
 * float.ToString, so they follow the current culture.
 */
using System.Text;
using Microsoft.Xna.Framework;

namespace JALVOTRO.Utility
{
    public static class StrConversions
    {
        /// <summary>
        /// Shows a fraction as a signed percentage with two decimals, rounding half away from zero:
        /// 0.12345 becomes 1235 / 100, shown as "+12.35%", and -0.05 becomes "-5%". Zero gets a
        /// plus sign.
        /// </summary>
        public static string PercentChange(float value)
        {
            if (value < 0)
            {
                return (((int)(value * 10000f - 0.5f) / 100f).ToString() + "%");
            }
            return ("+" + ((int)(value * 10000f + 0.5f) / 100f).ToString() + "%");
        }
        public static string Percent(float value)
        {
            // Example: 0.456 gives 45.6 + 0.5 = 46.1, shown as "46%".
            return (((int)(value * 100f + 0.5f)).ToString() + "%");
        }
        public static string PercentClamped(float value)
        {
            if (value >= 1f)
            {
                return ("100%");
            }
            if (value <= 0f)
            {
                return ("0%");
            }
            return (Percent(value));
        }


        public static string CleanNumberWithPlus(float number)
        {
            if (number > 0)
            {
                return "+" + CleanNumber(number);
            }
            return CleanNumber(number);
        }
        public static string CleanNumberWithPlus(int number)
        {
            if (number > 0)
            {
                return "+" + CleanNumber(number);
            }
            return CleanNumber(number);
        }
        public static string CleanNumber(int number)
        {
            bool negative = number < 0;
            if (negative)
            {
                number = -number;
            }

            StringBuilder builder = new(number.ToString());
            // Inserts a comma every three digits from the right and stops before the first digit:
            // 1234567 becomes 1,234,567.
            for(int i = builder.Length - 3; i > 0; i -= 3)
            {
                builder.Insert(i, ',');
            }

            if (negative)
            {
                builder.Insert(0, '-');
            }

            return builder.ToString();
        }
        public static string CleanNumber(float number)
        {
            bool negative = number < 0;
            if (negative)
            {
                number = -number;
            }

            // Rounds to one decimal: 1234.56 becomes 1234.6.
            number = (int)(number * 10f + 0.5f) / 10f;

            float behind = number - (int)number;
            if (behind == 0)
            {
                return (negative ? "-" : "") + CleanNumber((int)number);
            }
            // Adding 0.5 when reading the decimal digit absorbs float error in the fraction, such
            // as 0.6 stored as slightly less.
            return (negative ? "-" : "") + CleanNumber((int)number) + "." + ((int)(behind * 10 + 0.5f)).ToString();
        }
        public static string CleanNumber(double number, int numbers_behind = 1)
        {
            bool negative = number < 0;
            if (negative)
            {
                number = -number;
            }
            // Rounds to four decimals. The digits shown are then cut from the text of the fraction
            // after its leading "0.", truncated to numbers_behind and padded with zeros.
            number = (long)(number * 10000d + 0.5) / 10000d;

            double behind = (long)((number - (long)number) * 10000d + 0.5d) / 10000d;
            if (behind == 0)
            {
                return (negative ? "-" : "") + CleanNumber((float)(long)number);
            }

            string back = behind.ToString();
            // Example: 3.14159 with 2 gives the fraction 0.1416, the text "0.1416", the digits
            // "14" and the result "3.14"; 2.5 with 3 gives "2.500".
            back = back.Substring(2, System.Math.Min(back.Length - 2, numbers_behind)).PadRight(numbers_behind, '0');
            return (negative ? "-" : "") + CleanNumber((float)(long)number) + "." + back;
        }

        public static string GetRounded(float value)
        {
            // Truncates rather than rounds to one decimal: 2.37 shows as "2.3".
            return CleanNumber((int)(value * 10f) / 10f);
        }

        public static string GetBytes(long amount)
        {
            // Below 10000 the count stays in bytes. Above that, each unit is used while the value
            // is under 2048: 5,000,000 is 4882.8 KB, which is too large, so it shows as "4.7MB".
            // Values of 2048 GB or more fall through to bytes.
            if(amount >= 10000)
            {
                double result = amount / 1024d;
                if(result < 2048)
                {
                    return GetRounded((float)result) + "KB";
                }
                result /= 1024d;
                if(result < 2048)
                {
                    return GetRounded((float)result) + "MB";
                }
                result /= 1024d;
                if (result < 2048)
                {
                    return GetRounded((float)result) + "GB";
                }
            }
            return GetRounded(amount) + "B";
        }
    }
}
