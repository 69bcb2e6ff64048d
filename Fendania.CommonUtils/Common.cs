/*
 * String helpers for adding or stripping the UTF-8 byte order mark (both also drop NUL
 * characters), clamping an integer into a range, and parsing an integer with a fallback instead of
 * an exception.
 */
using System;
using System.Text;

namespace Fendania.CommonUtils
{
	public class Common
	{
        public static string AddBom(string s)
        {
            string BOM = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            // The ordinal comparison matches the mark as a raw character, so it is not added
            // twice.
            if (!s.StartsWith(BOM, StringComparison.Ordinal))
            {
                s = BOM + s;
            }
            return s.Replace("\0", "");
        }

        public static string RemoveBom(string s)
        {
            string BOM = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            // The length guard keeps empty input from being indexed.
            if (s.Length > 0 && s[0] == BOM[0])
            {
                s = s.Remove(0, BOM.Length);
            }
            return s.Replace("\0", "");
        }

        public static int Normalize(int value, int min, int max)
		{
			// For example, Normalize(15, 0, 10) gives 10 and Normalize(-3, 0, 10) gives 0.
			if (value < min)
			{
				return min;
			}
			else if (value > max)
			{
				return max;
			}

			return value;
		}

        // Helper functions

        // Function that returns converter string to int.
        // If string cannot be converted, default value is returned. This
        // function doesn't produce exceptions.
        public static int StrToIntDef(string s, int def)
        {
            // Null, empty, non-numeric or out-of-range text such as "99999999999" all fall back to
            // def.
            try
            {
                return Int32.Parse(s);
            }
            catch
            {
                return def;
            }
        }
    }
}
