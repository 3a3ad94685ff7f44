using System;
using System.Text.RegularExpressions;

namespace Library
{
	/// <summary>
	/// Tools on XML text
	/// </summary>
	public static class MyXMLText
	{
		/// <summary>
		/// The same markup without the white space between tags and at its ends
		/// </summary>
		/// <param name="t">Markup text</param>
		/// <returns>Markup text</returns>
		public static string Collapse(string t)
		{
			return Regex.Replace(t.Trim(), @">\s+<", "><");
		}
	}
}
