using System;
using System.Globalization;

namespace Library
{
	/// <summary>
	/// Conversion of data values between the types a packet holds, with the rules of the packet's typed getters
	/// </summary>
	public static class MyConvert
	{
		/// <summary>
		/// Format of a DateTime written as text, which AutoType reads back
		/// </summary>
		internal const string time = "yyyy-MM-dd HH:mm:ss";

		/// <summary>
		/// Convert data to a <b>string</b>. A null becomes an empty string; numbers use the invariant culture.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>String</returns>
		public static string ToString(object d)
		{
			if (d == null)
				return String.Empty;
			if (d is bool)
				return ((bool) d) ? "true" : "false";
			if (d is DateTime)
				return ((DateTime) d).ToString(time, CultureInfo.InvariantCulture);
			if (IsNumber(d))
				return ((IFormattable) d).ToString(null, CultureInfo.InvariantCulture);

			return d.ToString();
		}

		/// <summary>
		/// Convert data to a <b>short</b>. Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others become a 0.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Short</returns>
		public static short ToInt16(object d)
		{
			return Convert.ToInt16(Number(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert data to an <b>integer</b>. Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others become a 0.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Integer</returns>
		public static int ToInt32(object d)
		{
			return Convert.ToInt32(Number(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert data to a <b>long</b>. Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others become a 0.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Long</returns>
		public static long ToInt64(object d)
		{
			return Convert.ToInt64(Number(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert data to a <b>float</b>. Booleans become 0 or 1. Strings are reinterpreted. All others become a 0.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Float</returns>
		public static float ToSingle(object d)
		{
			return Convert.ToSingle(Number(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert data to a <b>double</b>. Booleans become 0 or 1. Strings are reinterpreted. All others become a 0.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Double</returns>
		public static double ToDouble(object d)
		{
			return Convert.ToDouble(Number(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert data to a <b>decimal</b>. Booleans become 0 or 1. Strings are reinterpreted, numerals without passing through a double. All others become a 0.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Decimal</returns>
		public static decimal ToDecimal(object d)
		{
			if (d is string && IsNumber(AutoType.Data((string) d)))
				return Decimal.Parse((string) d, NumberStyles.Float, CultureInfo.InvariantCulture);

			return Convert.ToDecimal(Number(d), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Convert data to a <b>bool</b>. Non-zero numbers become trues. Strings are reinterpreted. All others become falses.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Boolean</returns>
		public static bool ToBoolean(object d)
		{
			if (d is string)
				d = AutoType.Data((string) d);
			if (d is bool)
				return (bool) d;
			if (IsNumber(d))
				return Convert.ToDouble(d, CultureInfo.InvariantCulture) != 0;

			return false;
		}

		/// <summary>
		/// Convert data to a <b>DateTime</b>. Strings are parsed in the invariant culture. All others become a DateTime of 0 ticks.
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>DateTime</returns>
		public static DateTime ToDateTime(object d)
		{
			DateTime r = new DateTime(0);

			if (d is DateTime)
				r = (DateTime) d;
			else if (d is string) {
				if (!DateTime.TryParse((string) d, CultureInfo.InvariantCulture, DateTimeStyles.None, out r))
					r = new DateTime(0);
			}

			return r;
		}

		// Private - Support Functions

		private static bool IsNumber(object d)
		{
			return (d is short || d is int || d is long || d is float || d is double || d is decimal);
		}

		/// <summary>
		/// Reduce data to a number: strings are reinterpreted, booleans become 0 or 1, all others not numbers become 0
		/// </summary>
		/// <param name="d">Data</param>
		/// <returns>Number</returns>
		private static object Number(object d)
		{
			if (d is string)
				d = AutoType.Data((string) d);
			if (d is bool)
				return ((bool) d) ? 1 : 0;
			if (IsNumber(d))
				return d;

			return 0;
		}
	}
}
