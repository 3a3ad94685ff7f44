using System;

namespace Library
{
	/// <summary>
	/// A reader of words of plain text: quoted strings, the signs = { } , and runs of other characters
	/// </summary>
	public class TextParse
	{
		private string text;
		private int pos;
		private int line;
		private bool eol;

		/// <summary>
		/// Default constructor
		/// </summary>
		public TextParse()
		{
			FileText(String.Empty);
		}

		/// <summary>
		/// Set the text to read
		/// </summary>
		/// <param name="t">Text</param>
		public void FileText(string t)
		{
			text = t;
			pos = 0;
			line = 1;
			eol = true;
		}

		/// <summary>
		/// Whether nothing but spaces or tabs follow the last word on its line
		/// </summary>
		public bool EndOfLine {
			get { return eol; }
		}

		/// <summary>
		/// Whether no word is left
		/// </summary>
		public bool EndOfFile {
			get {
				Skip();
				return (pos >= text.Length);
			}
		}

		/// <summary>
		/// Line of the next word, from 1
		/// </summary>
		public int LineNumber {
			get {
				Skip();
				return line;
			}
		}

		/// <summary>
		/// Read the next word
		/// </summary>
		/// <returns>Word, or null if none is left</returns>
		public TextParseWord NextWord()
		{
			if (EndOfFile)
				return null;

			TextParseWord r = null;
			int start = pos;
			char c = text[pos++];

			if (c == '\"') {
				string s = String.Empty;
				while (pos < text.Length && text[pos] != '\"') {
					c = text[pos++];
					if (c == '\\' && pos < text.Length) {
						c = text[pos++];
						switch (c) {
							case 't':
								c = '\t';
								break;
							case 'r':
								c = '\r';
								break;
							case 'n':
								c = '\n';
								break;
						}
					}
					s += c;
				}
				pos++;
				r = new TextParseWord(text.Substring(start, Math.Min(pos, text.Length) - start), s);
			} else {
				if (!IsSign(c))
					while (pos < text.Length && !Char.IsWhiteSpace(text[pos]) && !IsSign(text[pos]) && text[pos] != '\"')
						pos++;
				string s = text.Substring(start, pos - start);
				r = new TextParseWord(s, AutoType.Data(s));
			}

			int i = pos;
			while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
				i++;
			eol = (i >= text.Length || text[i] == '\r' || text[i] == '\n');

			return r;
		}

		// Private - Support Functions

		private static bool IsSign(char c)
		{
			return (c == '=' || c == '{' || c == '}' || c == ',');
		}

		/// <summary>
		/// Pass over white space up to the next word, counting lines
		/// </summary>
		private void Skip()
		{
			while (pos < text.Length && Char.IsWhiteSpace(text[pos])) {
				if (text[pos] == '\n')
					line++;
				pos++;
			}
		}
	}

	/// <summary>
	/// A word of plain text
	/// </summary>
	public class TextParseWord
	{
		/// <summary>
		/// The word as written, quotes included
		/// </summary>
		public string text;

		/// <summary>
		/// Value of the word: the unescaped string if quoted, else the value it reads as
		/// </summary>
		public object data;

		/// <summary>
		/// Constructor
		/// </summary>
		public TextParseWord(string t, object d)
		{
			text = t;
			data = d;
		}
	}
}
