using System;

namespace Library
{
	/// <summary>
	/// Escape of text for XML
	/// </summary>
	public static class MyXMLEscape
	{
		/// <summary>
		/// Escape text so that it reads back unchanged as the value of an attribute: &amp; &lt; &gt; &quot; and CR, LF and tab
		/// </summary>
		/// <param name="t">Text</param>
		/// <returns>Escaped text</returns>
		public static string Out(string t)
		{
			string r = String.Empty;

			for (int i = 0; i < t.Length; i++) {
				char c = t[i];
				switch (c) {
					case '&':
						r += "&amp;";
						break;
					case '<':
						r += "&lt;";
						break;
					case '>':
						r += "&gt;";
						break;
					case '\"':
						r += "&quot;";
						break;
					case '\r':
						r += "&#13;";
						break;
					case '\n':
						r += "&#10;";
						break;
					case '\t':
						r += "&#9;";
						break;
					default:
						r += c;
						break;
				}
			}

			return r;
		}
	}
}
