/*
 * Converts between text decimal degrees and integers holding degrees times 100000, parsing and
 * formatting with a fixed '.' separator whatever the current culture is.
 */
using System;
using System.Globalization;

namespace Zentevo.Tools.GPS
{
	public class GpsCalculator
	{
		public GpsCalculator()
		{
		}

        static private NumberFormatInfo s_internalDecimalProvider = null;
        static GpsCalculator()
        {
            s_internalDecimalProvider = new NumberFormatInfo();
            s_internalDecimalProvider.NumberDecimalSeparator = ".";
            s_internalDecimalProvider.NumberGroupSeparator   = string.Empty;
        }

		public enum Format
		{
			WGS84
		}

		public static string ToString(Format format, int coordinate)
		{
            // Dividing as decimal keeps five exact places: 4885661 becomes 48.85661.
            decimal dcoordinate = (decimal)coordinate / 100000;
            return dcoordinate.ToString(s_internalDecimalProvider);
		}

        public static int ToInt32(Format format, string coordinate)
        {
            decimal dcoordinate = System.Convert.ToDecimal(coordinate, s_internalDecimalProvider);
            // The cast truncates toward zero: "2.352229" gives 235222.9, stored as 235222.
            return (int)(dcoordinate * 100000);
        }
	}
}
