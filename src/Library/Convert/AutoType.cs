using System;
using System.Globalization;

namespace Library
{
	/// <summary>
	/// Recognition of the type of a data value written as text
	/// </summary>
	public static class AutoType
	{
		private const NumberStyles integer = NumberStyles.AllowLeadingSign;
		private const NumberStyles numeral = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent;

		/// <summary>
		/// Name the type that a text reads as: "Boolean", "Int32", "Int64", "Double", "DateTime" or "String"
		/// </summary>
		/// <param name="t">Text</param>
		/// <returns>Type name</returns>
		public static string Test(string t)
		{
			int i;
			long l;
			double d;
			DateTime dt;

			if (String.Compare(t, "true", true) == 0 || String.Compare(t, "false", true) == 0)
				return "Boolean";
			if (Int32.TryParse(t, integer, CultureInfo.InvariantCulture, out i))
				return "Int32";
			if (Int64.TryParse(t, integer, CultureInfo.InvariantCulture, out l))
				return "Int64";
			if (Double.TryParse(t, numeral, CultureInfo.InvariantCulture, out d) && !Double.IsNaN(d) && !Double.IsInfinity(d))
				return "Double";
			if (DateTime.TryParseExact(t, MyConvert.time, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				return "DateTime";

			return "String";
		}

		/// <summary>
		/// Give the value of a text as the type that it reads as, or the text itself
		/// </summary>
		/// <param name="t">Text</param>
		/// <returns>Data</returns>
		public static object Data(string t)
		{
			switch (Test(t)) {
				case "Boolean":
					return (String.Compare(t, "true", true) == 0);
				case "Int32":
					return Int32.Parse(t, integer, CultureInfo.InvariantCulture);
				case "Int64":
					return Int64.Parse(t, integer, CultureInfo.InvariantCulture);
				case "Double":
					return Double.Parse(t, numeral, CultureInfo.InvariantCulture);
				case "DateTime":
					return DateTime.ParseExact(t, MyConvert.time, CultureInfo.InvariantCulture, DateTimeStyles.None);
			}

			return t;
		}
	}
}
