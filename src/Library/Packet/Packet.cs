using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Globalization;
using Library;

namespace Library
{
	/// <summary>
	/// A technique for direct-mapped program data
	/// </summary>
	public class Packet
	{
		private DataBank bank;

		/// <summary>
		/// User-defined data
		/// </summary>
		public object Tag;

		// Constructor

		/// <summary>
		/// Default constuctor. Generates an empty database.
		/// </summary>
		public Packet()
		{
			bank = new DataBank();
			Tag = null;
		}

		// Name Tools

		/// <summary>
		/// Convert a name to a valid, normalized name. Alphabetic and alphanumeric characters are allowed.
		/// The only punctuation allowed is the underline character "_" and the dash character "-"
		/// The first character cannot be a digit nor a punctuation character.
		/// Invalid characters are converted to the underline "_".
		/// <para>Note that this function does not change the case of characters.</para>
		/// </summary>
		/// <param name="n">Name</param>
		/// <returns>Normal name</returns>
		public static string NameNormal(string n)
		{
			// The output has the same length as the input, and each disallowed character becomes
			// '_': "3-a b" becomes "_-a_b". An empty string comes back empty, which IsNameValid
			// accepts. Char.IsLetter admits letters of any script.
			string r = String.Empty;

			for (int i = 0; i < n.Length; i++) {
				char c = n[i];

				if (Char.IsLetter(c) || c == '_' || (i > 0 && Char.IsDigit(c)) || (i > 0 && c == '-'))
					r += c;
				else
					r += "_";
			}

			return r;
		}

		/// <summary>
		/// Test whether a name is valid.
		/// Only alphabetic and alphanumeric characters are allowed.
		/// The only punctuation allowed is the underline character "_" and the dash character "-"
		/// The first character cannot be a digit nor a punctuation character.
		/// </summary>
		/// <param name="n">Name</param>
		/// <returns>true if valid</returns>
		public static bool IsNameValid(string n)
		{
			// t is set on the first character that breaks the rules. An empty name is treated as
			// valid.
			bool t = false;
			int limit = n.Length;

			if (limit == 0)
				t = true;
			else {
				for (int i = 0; i < limit; i++) {
					char c = n[i];

					if (!Char.IsLetter(c) && c != '_') {
						if (i <= 0 || !Char.IsDigit(c)) {
							if (i <= 0 || c != '-') {
								t = true;
								break;
							}
						}
					}
				}
			}

			return (!t);
		}

		// Structurial Operations

		/// <summary>
		/// Test whether a packet is empty
		/// </summary>
		/// <returns>true if empty</returns>
		public bool IsEmpty {
			get { return bank.IsEmpty; }
		}

		/// <summary>
		/// Clear a packet of all its contents
		/// </summary>
		public void Reset()
		{
			// Tag is left as is.
			bank.Clear();
		}

		/// <summary>
		/// Add contents of another packet to this one; replace existing values; do not drop values that do not exist
		/// </summary>
		/// <param name="p">Packet to import values from</param>
		public void Import(Packet p)
		{
			Import(p, true);
		}

		/// <summary>
		/// Add contents of another packet to this one; selectively replace existing values; do not drop values that do not exist
		/// </summary>
		/// <param name="p">Packet to import values from</param>
		/// <param name="replace">Whether to replace existing values</param>
		public void Import(Packet p, bool replace)
		{
			// Copy values or null if new

			string[] vl = p.ListValue();
			string[] al = p.ListArray();

			foreach (string n in vl)
				if (replace || !bank.TestValue(n))
					bank.SetValue(n).data = p[n];

			foreach (string n in al) {
				DataArray da = bank.SetArray(n);

				// Source indices keep their own floor, so a source array starting at -1 extends
				// the target down to -1.
				int bf = p.BaseArray(n);
				int sz = p.SizeArray(n);

				for (int i = 0; i < sz; i++) {
					int f = bf + i;
					if (replace || !da.Test(f))
						da.Set(f, p[n, f]);
				}
			}
		}

		/// <summary>
		/// Import data from a generic array
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="data">Array</param>
		public void ImportArray(string name, System.Array data)
		{
			// Only one-dimensional arrays are accepted. Elements go to indices 0 to Length - 1 of
			// the named array, overwriting those positions and leaving any other existing elements
			// in place.
			if (data.Rank == 1) {
				int size = data.Length;
				for (int i = 0; i < size; i++)
					SetData(data.GetValue(i), name, i);
			} else {
				throw new Exception("Library.Packet - Invalid array");
			}
		}

		/// <summary>
		/// Method to import JSON data into a packet
		/// </summary>
		/// <param name="text">JSON</param>
		/// <param name="name">Name</param>
		public void ImportJSON(string text, string name)
		{
			// Blank text creates a null value under the name. A leading '[' stores an array.
			// Anything else is parsed as an object and stored as one Packet value, starting at
			// position 0 when there is no '{'.
			string t = text.Trim();
			if (t.Length == 0) {
				bank.SetValue(name);
				return;
			}

			int i = 0;
			if (t[i] == '[') {
				i++;
				ArrayList al = JSONToArray(t, ref i);
				PushArrayList(name, al);
			} else {
				if (t[i] == '{')
					i++;
				Packet p = JSONToPacket(t, ref i);
				SetData(p, name);
			}
		}

		/// <summary>
		/// Export data using JavaScript Object Notation
		/// </summary>
		/// <returns>JOSN</returns>
		public string ExportJSON()
		{
			return ExportJSON(true);
		}

		/// <summary>
		/// Export data using JavaScript Object Notation using an option to format text.
		/// </summary>
		/// <param name="format">Whether to format text with whitespace to make it more easily readable</param>
		/// <returns>JSON</returns>
		public string ExportJSON(bool format)
		{
			// Values are written before arrays, each group in creation order. When format is
			// false, no whitespace is added anywhere.
			int i;
			string r = String.Empty;

			r += "{";
			bool comma = false;

			string[] vl = bank.ListValue();
			foreach (string n in vl) {
				DataValue dv = bank.GetValue(n);

				if (comma)
					r += ",";

				r += (format ? "\r\n" : String.Empty);
				r += (format ? "\t" : String.Empty) + "\"" + dv.name + "\":" + (format ? " " : String.Empty) + ObjectToJSON(dv.data, format);

				comma = true;
			}

			string[] al = bank.ListArray();
			foreach (string n in al) {
				DataArray da = bank.GetArray(n);

				if (comma)
					r += ",";

				r += (format ? "\r\n" : String.Empty);
				r += (format ? "\t" : String.Empty) + "\"" + da.name + "\":";
				r += (format ? "\r\n" : String.Empty);
				r += (format ? "\t" : String.Empty) + "[";

				// Elements are written by list position from the lowest stored index. The floor
				// itself is not written, so an array read back through ImportJSON starts at 0.
				for (i = 0; i < da.data.Count; i++) {
					r += (i == 0) ? String.Empty : ",";
					r += (format ? "\r\n" : String.Empty);
					r += (format ? "\t\t" : String.Empty) + ObjectToJSON(da.data[i], format);
				}
	
				r += (format ? "\r\n" : String.Empty);
				r += (format ? "\t" : String.Empty) + "]";

				comma = true;
			}

			r += (format ? "\r\n" : String.Empty);
			r += "}";

			return r;
		}

		// Access to Simple Data

		/// <summary>
		/// Retrieve data. Returns a null if not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Object</returns>
		public object GetData(string name)
		{
			object r = null;
			if (bank.TestValue(name))
				r = bank.GetValue(name).data;

			return r;
		}

		/// <summary>
		/// Retrieve array data. Returns a null if not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Object</returns>
		public object GetData(string name, int index)
		{
			// Null both when the array is missing and when the index is outside its range.
			object r = null;
			if (bank.TestArray(name)) {
				DataArray da = bank.GetArray(name);
				r = da.Get(index);
			}

			return r;
		}

		/// <summary>
		/// Convert data to a <b>string</b> and return it. Returns an empty string if not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>String</returns>
		public string GetString(string name)
		{
			return MyConvert.ToString(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>string</b> and return it. Returns an empty string if not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>String</returns>
		public string GetString(string name, int index)
		{
			return MyConvert.ToString(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>short</b> and return it. Returns a zero if not found.
		/// <para>Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Short</returns>
		public short GetInt16(string name)
		{
			return MyConvert.ToInt16(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>short</b> and return it. Returns a zero if not found.
		/// <para>Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Short</returns>
		public short GetInt16(string name, int index)
		{
			return MyConvert.ToInt16(GetData(name, index));
		}

		/// <summary>
		/// Convert data to an <b>integer</b> and return it. Returns a zero if not found.
		/// <para>Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Integer</returns>
		public int GetInt32(string name)
		{
			return MyConvert.ToInt32(GetData(name));
		}

		/// <summary>
		/// Convert data to an <b>integer</b> and return it. Returns a zero if not found.
		/// <para>Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Integer</returns>
		public int GetInt32(string name, int index)
		{
			return MyConvert.ToInt32(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>long</b> and return it. Returns a zero if not found.
		/// <para>Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Long</returns>
		public long GetInt64(string name)
		{
			return MyConvert.ToInt64(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>long</b> and return it. Returns a zero if not found.
		/// <para>Non-integer numbers are rounded. Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Long</returns>
		public long GetInt64(string name, int index)
		{
			return MyConvert.ToInt64(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>float</b> and return it. Returns a zero if not found.
		/// <para>Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Float</returns>
		public float GetSingle(string name)
		{
			return MyConvert.ToSingle(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>float</b> and return it. Returns a zero if not found.
		/// <para>Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Float</returns>
		public float GetSingle(string name, int index)
		{
			return MyConvert.ToSingle(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>double</b> and return it. Returns a zero if not found.
		/// <para>Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Double</returns>
		public double GetDouble(string name)
		{
			return MyConvert.ToDouble(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>double</b> and return it. Returns a zero if not found.
		/// <para>Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Double</returns>
		public double GetDouble(string name, int index)
		{
			return MyConvert.ToDouble(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>decimal</b> and return it. Returns a zero if not found.
		/// <para>Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Decimal</returns>
		public decimal GetDecimal(string name)
		{
			return MyConvert.ToDecimal(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>decimal</b> and return it. Returns a zero if not found.
		/// <para>Booleans become 0 or 1. Strings are reinterpreted. All others (including times, tables and masses) become a 0.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Decimal</returns>
		public decimal GetDecimal(string name, int index)
		{
			return MyConvert.ToDecimal(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>bool</b> and return it. Returns false if not found.
		/// <para>Non-zero numbers become trues. Strings are reinterpreted. All others (including null, times, tables and masses) become falses.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Boolean</returns>
		public bool GetBoolean(string name)
		{
			return MyConvert.ToBoolean(GetData(name));
		}

		/// <summary>
		/// Convert data to a <b>bool</b> and return it. Returns false if not found.
		/// <para>Non-zero numbers become trues. Strings are reinterpreted. All others (including null, times, tables and masses) become falses.</para>
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Boolean</returns>
		public bool GetBoolean(string name, int index)
		{
			return MyConvert.ToBoolean(GetData(name, index));
		}

		/// <summary>
		/// Convert data to a <b>DateTime</b> and return it. Returns a DateTime.Today if not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>DateTime</returns>
		public DateTime GetDateTime(string name)
		{
			DateTime r = DateTime.Today;

			object v = GetData(name);
			if (v is DateTime)
				r = (DateTime) v;
			else {
				DateTime t = MyConvert.ToDateTime(v);
				// A converted value with zero ticks (DateTime.MinValue) is taken as no date, and
				// the Today default is kept.
				if (t.Ticks > 0)
					r = t;
			}

			return r;
		}

		/// <summary>
		/// Convert data to a <b>DateTime</b> and return it. Returns a DateTime.Today if not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>DateTime</returns>
		public DateTime GetDateTime(string name, int index)
		{
			DateTime r = DateTime.Today;

			object v = GetData(name, index);
			if (v is DateTime)
				r = (DateTime) v;
			else {
				DateTime t = MyConvert.ToDateTime(v);
				if (t.Ticks > 0)
					r = t;
			}

			return r;
		}

		/// <summary>
		/// Retrieve a packet. Returns an empty packet if not found or unavailable.
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns></returns>
		public Packet GetPacket(string name)
		{
			// The fresh empty packet is not stored, so changes made to it are lost. Only a packet
			// actually held under the name is returned, by reference.
			Packet r = new Packet();

			object v = GetData(name);
			if (v is Packet)
				r = (Packet) v;

			return r;
		}

		/// <summary>
		/// Retrieve a packet. Returns an empty packet if not found or unavailable.
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Packet</returns>
		public Packet GetPacket(string name, int index)
		{
			Packet r = new Packet();

			object v = GetData(name, index);
			if (v is Packet)
				r = (Packet) v;

			return r;
		}

		/// <summary>
		/// Retrieve a binary file, as a byte array. Returns an empty array if not found or unavailable.
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Array of bytes</returns>
		public byte[] GetFile(string name)
		{
			// As with GetPacket, the empty array is not stored.
			byte[] r = new byte[0];

			object v = GetData(name);
			if (v is byte[])
				r = (byte[]) v;

			return r;
		}

		/// <summary>
		/// Retrieve a binary file, as a byte array. Returns an empty array if not found or unavailable.
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Array of bytes</returns>
		public byte[] GetFile(string name, int index)
		{
			byte[] r = new byte[0];

			object v = GetData(name, index);
			if (v is byte[])
				r = (byte[]) v;

			return r;
		}

		/// <summary>
		/// Retrieve a value from the database using a path. Returns null if not found or unavailable.
		/// </summary>
		/// <param name="path">Path string</param>
		/// <returns>Object</returns>
		public object GetChainLink(string path)
		{
			object r = null;
			string q = path.Trim();

			// Test for nulls and degenerates

			if (q.Length > 0) {
				// Parse path string

				string[] chain = ChainLinkParse(q);

				// Link through intermediate packets

				Packet p = this;
				int limit1 = chain.Length;
				for (int i1 = 0; i1 < limit1; i1++) {
					string s = chain[i1].Trim();
					object index = null;

					// Detect array

					int b = s.IndexOf('[');
					// A link is "name", "name[n]" for a numeric index, or "name[field=v1;v2]" to
					// pick the first element whose packet has field equal, ignoring case, to any
					// listed value. A selector with two or more '=' fits neither form.
					if (b != -1) {
						// Assign initial value for an array

						index = "[empty]";

						// Get array name

						string an = s.Substring(0, b);
						// index already holds a string rather than an int. So a missing array, an
						// unclosed bracket, an empty selector or a selector that matches nothing
						// all leave it non-int. The last link then yields null, and an
						// intermediate link yields an empty packet.
						if (p.TestArray(an)) {
							// Find closing ']' character from after position of '['

							int f = s.IndexOf(']', b + 1);
							if (f != -1) {
								// Get wedge between square brackets

								string wedge = s.Substring(b + 1, f - b - 1).Trim();
								if (wedge.Length > 0) {
									// Check for digits only is passed --> numerical index

									if (wedge.Split('=').Length == 1)
										index = MyConvert.ToInt32(wedge.Split('=') [0].Trim());

									// Otherwise "field = value[; value]*"

									if (wedge.Split('=').Length == 2) {
										string field = wedge.Split('=') [0].Trim();
										// The values after ';' are not trimmed, so in "field=a; b"
										// the second choice is " b" with its leading space.
										string[] values = wedge.Split('=') [1].Trim().Split(';');

										// Search array

										int size = p.SizeArray(an);
										for (int i2 = 0; i2 < size; i2++) {
											// A missing field reads as an empty string, so
											// "field=" picks the first element that lacks the
											// field. Elements that are not packets read as empty
											// packets here.
											string value = p.GetPacket(an, i2).GetString(field);
											if (TestList(values, value)) {
												index = i2;
												break;
											}
										}
									}
								}
							}
						}

						// Remove wedge from name

						s = s.Substring(0, b);
					}

					// Only the last link reads data, and every earlier link must resolve to a
					// Packet. Anything else (missing, wrong type, non-int index) continues with an
					// empty packet, so the result ends as null rather than an exception.
					if (i1 == (limit1 - 1)) {
						// Last link, find data

						if (index == null)
							r = p.GetData(s);
						else if (index is int)
							r = p.GetData(s, (int) index);
						else
							r = null;
					} else {
						// Intermediate link, find packet

						if (index == null)
							p = p.GetPacket(s);
						else if (index is int)
							p = p.GetPacket(s, (int) index);
						else
							p = new Packet();
					}
				}
			}

			return r;
		}

		/// <summary>
		/// Test path to see whether or not it exists. (doesn't check types)
		/// </summary>
		/// <param name="path">Path</param>
		/// <returns>Validity</returns>
		public bool TestChainLink(string path)
		{
			// Unlike GetChainLink, an empty or blank path is reported as not existing.
			bool r = true;
			string q = path.Trim();

			// Test for nulls and degenerates

			if (q.Length > 0) {
				// Parse path string

				string[] chain = ChainLinkParse(q);

				// Link through intermediate packets

				Packet p = this;
				int limit1 = chain.Length;
				for (int i1 = 0; i1 < limit1; i1++) {
					string s = chain[i1].Trim();
					object index = null;

					// Detect array

					int b = s.IndexOf('[');
					if (b != -1) {
						// Assign initial value for an array

						index = "[empty]";

						// Get array name

						string an = s.Substring(0, b);
						if (p.TestArray(an)) {
							// Find closing ']' character from after position of '['

							int f = s.IndexOf(']', b + 1);
							if (f != -1) {
								// Get wedge between square brackets

								string wedge = s.Substring(b + 1, f - b - 1).Trim();
								if (wedge.Length > 0) {
									// Check for digits only is passed --> numerical index

									if (wedge.Split('=').Length == 1)
										index = MyConvert.ToInt32(wedge.Split('=') [0].Trim());

									// Otherwise "field = value[; value]*"

									if (wedge.Split('=').Length == 2) {
										string field = wedge.Split('=') [0].Trim();
										string[] values = wedge.Split('=') [1].Trim().Split(';');

										// Search array

										int size = p.SizeArray(an);
										for (int i2 = 0; i2 < size; i2++) {
											string value = p.GetPacket(an, i2).GetString(field);
											if (TestList(values, value)) {
												index = i2;
												break;
											}
										}
									}
								}
							}
						}

						// Remove wedge from name

						s = s.Substring(0, b);
					}

					bool cs = false;

					// A plain link must exist as a value, and an indexed link must fall in [floor,
					// floor + Count - 1]. Types are not checked, so a non-Packet value passes as
					// an intermediate link and the next link then fails against an empty packet. A
					// null stored inside the range still counts as present.
					if (index == null) {
						if (p.TestValue(s))
							cs = true;
					} else if (index is int) {
						int i = (int) index;
						if (p.TestArray(s)) {
							DataArray da = p.bank.GetArray(s);
							int a1 = da.floor;
							int a2 = da.floor + da.data.Count - 1;
							if (i >= a1 && i <= a2)
								cs = true;
						}
					}

					if (!cs) {
						r = false;
						break;
					}

					if (i1 != (limit1 - 1)) {
						// Intermediate link, find packet

						if (index == null)
							p = p.GetPacket(s);
						else if (index is int)
							p = p.GetPacket(s, (int) index);
						else
							p = new Packet();
					}
				}
			}

			else
				r = false;

			return r;
		}

		/// <summary>
		/// Convert an array to an ArrayList and return it. There cannot be a non-zero base array and no gaps in the indexing of the array.
		/// Returns null if an array by that name was not found.
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Array</returns>
		public ArrayList PullArrayList(string name)
		{
			ArrayList r = null;

			if (TestArray(name)) {
				r = new ArrayList();

				// Null slots come back as null entries. A missing name gives null rather than an
				// empty list.
				if (BaseArray(name) == 0) {
					int size = SizeArray(name);
					for (int i = 0; i < size; i++)
						r.Add(GetData(name, i));
				} else
					throw new Exception("Library.Packet - \"PullArrayList\" cannot support non-zero base array");
			}

			return r;
		}

		/// <summary>
		/// Generate an array from an ArrayList. The array is erased if it already exists.
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="r">ArrayList</param>
		public void PushArrayList(string name, ArrayList r)
		{
			// The old array is dropped first so that no element past the new count survives. An
			// empty list still leaves an empty array, while a null list leaves no array at all.
			DropArray(name);
			if (r != null) {
				int size = r.Count;
				if (size == 0)
					bank.SetArray(name);
				else {
					for (int i = 0; i < size; i++)
						SetData(r[i], name, i);
				}
			}
		}

		/// <summary>
		/// Assignment of simple data. For each name, there can be only one value or one array. Any existing element will be replaced.
		/// </summary>
		/// <param name="data">Object</param>
		/// <param name="name">Name</param>
		public void SetData(object data, string name)
		{
			// Values and arrays are separate tables, so this leaves any array of the same name
			// untouched.
			DataValue dv = bank.SetValue(name);
			dv.data = data;
		}

		/// <summary>
		/// Assignment to a member of a data array. The array is extended as need to accommodate index above the current top. For each name, there can be only one value or one array. Any existing array will be extended.
		/// </summary>
		/// <param name="data">Object</param>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		public void SetData(object data, string name, int index)
		{
			// Creates the array on first use, and the index may be negative or far above the top
			// (see DataArray.Set).
			DataArray da = bank.SetArray(name);
			da.Set(index, data);
		}

		/// <summary>
		/// Access to simple data by name
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Object</returns>
		public object this[string name] {
			get { return GetData(name); }
			set { SetData(value, name); }
		}

		/// <summary>
		/// Access to array data by name and index
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="index">Index</param>
		/// <returns>Object</returns>
		public object this[string name, int index] {
			get { return GetData(name, index); }
			set { SetData(value, name, index); }
		}

		/// <summary>
		/// Convert a name to a valid, normalized name. Alphabetic and alphanumeric characters are allowed.
		/// The only punctuation allowed is the underline character "_" and the dash character "-"
		/// The first character cannot be a digit nor a punctuation character.
		/// Invalid characters are converted to the underline "_".
		/// <para>Note that this function does not change the case of characters.</para>
		/// </summary>
		/// <param name="n">Name</param>
		/// <returns>Normal name</returns>
		public string ValidateName(string n)
		{
			string r = String.Empty;
			int limit = n.Length;

			for (int i = 0; i < limit; i++) {
				char c = n[i];

				if (Char.IsLetter(c) || c == '_' || (i > 0 && Char.IsDigit(c)) || (i > 0 && c == '-'))
					r += c;
				else
					r += "_";
			}

			return r;
		}

		/// <summary>
		/// List the names of simple values in the library in order of creation
		/// </summary>
		/// <returns>List</returns>
		public string[] ListValue()
		{
			return bank.ListValue();
		}

		/// <summary>
		/// List the arrays in the library in order of creation
		/// </summary>
		/// <returns>List</returns>
		public string[] ListArray()
		{
			return bank.ListArray();
		}

		/// <summary>
		/// Erase a simple data value from the library. No action if not found.
		/// </summary>
		/// <param name="name">Name</param>
		public void DropValue(string name)
		{
			// The check avoids the exception that DataBank.DropValue throws for a missing name.
			if (bank.TestValue(name))
				bank.DropValue(name);
		}

		/// <summary>
		/// Erase an array from the library. No action if not found.
		/// </summary>
		/// <param name="name">Name</param>
		public void DropArray(string name)
		{
			if (bank.TestArray(name))
				bank.DropArray(name);
		}

		/// <summary>
		/// Erase values and array found in another packet
		/// </summary>
		/// <param name="p">Packet</param>
		public void DropPacket(Packet p)
		{
			// Only names are taken from p; its values do not matter. A name held as a value in p
			// drops only the value here, not an array of that name.
			string[] vl = p.ListValue();
			string[] al = p.ListArray();

			foreach (string n in vl)
				DropValue(n);

			foreach (string n in al)
				DropArray(n);
		}

		/// <summary>
		/// Test whether a simple data value already exists in the library
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Existance</returns>
		public bool TestValue(string name)
		{
			return (bank.TestValue(name));
		}

		/// <summary>
		/// Test whether an array already exists in the library
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Existance</returns>
		public bool TestArray(string name)
		{
			return (bank.TestArray(name));
		}

		/// <summary>
		/// Return the base index of an array
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Number</returns>
		public int BaseArray(string name)
		{
			// Throws when the array does not exist, as GetArray does; check TestArray first.
			return (bank.GetArray(name)).floor;
		}

		/// <summary>
		/// Return the size of an array
		/// </summary>
		/// <param name="name">Name</param>
		/// <returns>Number</returns>
		public int SizeArray(string name)
		{
			// Throws for a missing array, like BaseArray.
			return (bank.GetArray(name)).Count;
		}

		// Import and Export

		/// <summary>
		/// Export data in an extremely simple text-export format
		/// </summary>
		/// <returns>Plain-text file</returns>
		public string TextOut()
		{
			return bank.TextOut();
		}

		/// <summary>
		/// Import data from an extremely simple text-export format
		/// </summary>
		/// <param name="text">Plan-text file</param>
		public void TextIn(string text)
		{
			bank.TextIn(text);
		}

		/// <summary>
		/// Export an unformatted markup of the data for XML embedding
		/// </summary>
		/// <param name="has_type">Write all as Type attributes</param>
		/// <returns>Markup text</returns>
		public string MarkupOut(bool has_type)
		{
			return bank.MarkupOut(has_type);
		}

		/// <summary>
		/// Import contents from an XML Packets packet element
		/// </summary>
		/// <param name="text">Text data</param>
		/// <param name="root">Required root element</param>
		public void MarkupIn(string text, string root)
		{
			bank.MarkupIn(text, root);
		}

		/// <summary>
		/// Package Packet contents and export it as an XML packet
		/// </summary>
		/// <returns>Printable string</returns>
		public string Base64Out()
		{
			// The markup is wrapped in a <Packet> root so that Base64In can read it back with that
			// root. The text is encoded as UTF-8 before base64.
			return Convert.ToBase64String(new UTF8Encoding().GetBytes(MyXMLText.Collapse("<Packet>\r\n" + bank.MarkupOut(false) + "</Packet>\r\n")));
		}

		/// <summary>
		/// Import a base64 encoded, marked-up text data source to regenerate a Packet
		/// </summary>
		/// <param name="text">Text data</param>
		public void Base64In(string text)
		{
			bank.MarkupIn(new UTF8Encoding().GetString(Convert.FromBase64String(text)), "Packet");
		}

		/// <summary>
		/// Export a 16-bit CRC/checksum of the marked-up packet contents
		/// </summary>
		/// <returns>CRC16 cast as int</returns>
		public int GetCRC16()
		{
			CRC16 crc = new CRC16();
			crc.Start();
			// The checksum covers MarkupOut(false), so it depends on the creation order of entries
			// as well as on their content.
			crc.DoText(MarkupOut(false));
			crc.Stop();

			return crc.CRC;
		}

		/// <summary>
		/// Export a 32-bit CRC/checksum of the marked-up packet contents
		/// </summary>
		/// <returns>CRC32</returns>
		public long GetCRC32()
		{
			CRC32 crc = new CRC32();
			crc.Start();
			crc.DoText(MarkupOut(false));
			crc.Stop();

			return crc.CRC;
		}

		// Support Functions

		private bool TestList(string[] data, string test)
		{
			bool r = false;

			for (int i = 0; i < data.Length; i++) {
				if (String.Compare(data[i], test, true) == 0) {
					r = true;
					break;
				}
			}

			return r;
		}

		/// <summary>
		/// Splits a path on '.' only at bracket depth zero, so dots inside a selector stay with
		/// their link: "a.list[name=x.y].b" gives "a", "list[name=x.y]" and "b". A stray ']' makes
		/// depth negative, and later dots then stay in the same link.
		/// </summary>
		private string[] ChainLinkParse(string chain)
		{
			ArrayList r = new ArrayList();
			int depth = 0;
			string sv = String.Empty;

			// Divide into parts

			for (int i = 0; i < chain.Length; i++) {
				char cs = chain[i];
				bool cancel = false;

				if (cs == '[')
					depth++;
				if (cs == ']')
					depth--;

				if (depth == 0 && cs == '.') {
					r.Add(sv);
					sv = String.Empty;
					cancel = true;
				}

				if (!cancel)
					sv += cs;
			}

			r.Add(sv);
			return ((string[]) r.ToArray(typeof (string)));
		}

		/// <summary>
		/// Numbers and booleans are written bare through MyConvert.ToString. DateTime is quoted,
		/// byte[] becomes quoted base64, and any other type is quoted through TextEscape. When
		/// formatted, a nested packet starts on a new line.
		/// </summary>
		private string ObjectToJSON(object d, bool format)
		{
			string ds = String.Empty;

			if (d == null)
				ds = "null";
			else if (d is Packet)
				ds = (format ? "\r\n" : String.Empty) + ((Packet) d).ExportJSON(format);
			else {
				switch (d.GetType().ToString()) {
					case "System.Boolean":
					case "System.Int16":
					case "System.Int32":
					case "System.Int64":
					case "System.Single":
					case "System.Double":
					case "System.Decimal":
						ds = MyConvert.ToString(d);
						break;
					case "System.DateTime":
						ds = "\"" + MyConvert.ToString(d) + "\"";
						break;
					case "System.Byte[]":
						ds = "\"" + Convert.ToBase64String((byte[]) d) + "\"";
						break;
					default:
						ds = "\"" + bank.TextEscape(d.ToString()) + "\"";
						break;
				}
			}

			return ds;
		}

		/// <summary>
		/// Read the character after a backslash in a JSON string, and the four hexadecimal digits after "u"
		/// </summary>
		private char JSONUnescape(string t, ref int i)
		{
			char c = t[i++];

			switch (c) {
				case 'b':
					c = '\b';
					break;
				case 'f':
					c = '\f';
					break;
				case 'n':
					c = '\n';
					break;
				case 'r':
					c = '\r';
					break;
				case 't':
					c = '\t';
					break;
				case 'u':
					int u;
					if (i + 4 <= t.Length && Int32.TryParse(t.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u)) {
						c = (char) u;
						i += 4;
					}
					break;
			}

			return c;
		}

		/// <summary>
		/// Called with i just past the opening '{' (or at the start of the text), and returns with
		/// i just past the matching '}' or at the end of the text. fl is 0 while reading a name and
		/// 1 after ':'. Quoted characters go to the name or the value accordingly and the quotes
		/// themselves are dropped. So a quoted "null" reads as null, and a quoted number goes
		/// through AutoType.Data like a bare one.
		/// </summary>
		private Packet JSONToPacket(string t, ref int i)
		{
			Packet p = new Packet();

			string name = String.Empty;
			string ss = String.Empty;
			Packet sp = null;
			ArrayList sa = null;

			int fl = 0;

			bool inquote = false;

			while (i < t.Length) {
				char c = t[i++];

				if (c == '\"') {
					inquote = !inquote;
					continue;
				}

				if (inquote) {
					if (c == '\\') {
						// A backslash at the very end of the text ends parsing, so JSONUnescape is
						// never asked to read past the end.
						if (i == t.Length)
							break;

						c = JSONUnescape(t, ref i);
					}

					switch (fl) {
						case 0:
							name += c;
							break;
						case 1:
							ss += c;
							break;
					}

					continue;
				}

				// Whitespace outside quotes is dropped, so a bare value cannot hold spaces: 1 2 is
				// read as 12.
				if (Char.IsWhiteSpace(c))
					continue;

				if (c == '}') {
					// A pair named "$type" in any case, or with an empty name, is discarded. Names
					// pass through ValidateName, so "first name" is stored as first_name.
					if (name.Length == 0 || String.Compare(name, "$type", true) == 0)
						break;

					string vn = ValidateName(name);

					// The pending value is committed in this order of priority: array, packet,
					// then bare text. Empty text, or text spelled null in any case, is stored as
					// null.
					if (sa != null)
						p.PushArrayList(vn, sa);
					else if (sp != null)
						p[vn] = sp;
					else if (ss.Length > 0)
						p[vn] = (String.Compare(ss, "null", true) == 0) ? null : AutoType.Data(ss);
					else
						p[vn] = null;

					break;
				}

				if (c == ',') {
					if (name.Length > 0 && String.Compare(name, "$type", true) != 0) {
						string vn = ValidateName(name);

						if (sa != null)
							p.PushArrayList(vn, sa);
						else if (sp != null)
							p[vn] = sp;
						else if (ss.Length > 0)
							p[vn] = (String.Compare(ss, "null", true) == 0) ? null : AutoType.Data(ss);
						else
							p[vn] = null;
					}

					name = String.Empty;
					ss = String.Empty;
					sp = null;
					sa = null;

					fl = 0;

					continue;
				}

				// A second ':' before the next ',' moves fl to 2. From then on, every character is
				// ignored by the switches until the ',' resets the state.
				if (c == ':') {
					fl++;
					continue;
				}

				switch (fl) {
					case 0:
						name += c;
						break;
					case 1:
						// Nested containers are parsed recursively and leave i just past their
						// closing bracket.
						if (c == '[')
							sa = JSONToArray(t, ref i);
						else if (c == '{')
							sp = JSONToPacket(t, ref i);
						else
							ss += c;
						break;
				}
			}

			return p;
		}

		/// <summary>
		/// Called with i just past '['. A ',' with nothing pending stores a null. A ']' with
		/// nothing pending adds a trailing null only if an element came before, so "[1,]" gives 1
		/// and null, "[,]" gives two nulls, and "[]" gives an empty list. An array inside an array
		/// is refused.
		/// </summary>
		private ArrayList JSONToArray(string t, ref int i)
		{
			ArrayList a = new ArrayList();

			string ss = String.Empty;
			Packet sp = null;

			bool inquote = false;

			while (i < t.Length) {
				char c = t[i++];

				if (c == '\"') {
					inquote = !inquote;
					continue;
				}

				if (inquote) {
					if (c == '\\') {
						if (i == t.Length)
							break;

						c = JSONUnescape(t, ref i);
					}

					ss += c;
					continue;
				}

				if (Char.IsWhiteSpace(c))
					continue;

				if (c == ']') {
					if (sp != null) {
						a.Add(sp);
						break;
					}

					if (ss.Length > 0) {
						a.Add((String.Compare(ss, "null", true) == 0) ? null : AutoType.Data(ss));
						break;
					}

					if (a.Count > 0)
						a.Add(null);
					
					break;
				}

				if (c == ',') {
					if (sp != null)
						a.Add(sp);
					else if (ss.Length > 0)
						a.Add((String.Compare(ss, "null", true) == 0) ? null : AutoType.Data(ss));
					else
						a.Add(null);

					ss = String.Empty;
					sp = null;

					continue;
				}

				if (c == '[')
					throw new Exception("Packet.JSONToArray() - An array element cannot be another array");

				if (c == '{')
					sp = JSONToPacket(t, ref i);
				else
					ss += c;
			}

			return a;
		}

		/// <summary>
		/// One level of data storage in a library
		/// </summary>
		protected class DataValue
		{
			public string name;
			public object data;

			public DataValue(string n)
			{
				name = n;
				data = null;
			}
		}

		/// <summary>
		/// One level of data storage in a library
		/// </summary>
		protected class DataArray
		{
			public string name;
			public int floor;
			public ArrayList data;

			public DataArray(string n)
			{
				name = n;
				floor = 0;
				data = new ArrayList();
			}

			public void Clear()
			{
				floor = 0;
				data.Clear();
			}

			public int Count {
				get { return data.Count; }
			}

			/// <summary>
			/// Any index outside [floor, floor + Count) yields null, the same as a stored null, so
			/// a caller here cannot tell an empty slot from a missing one.
			/// </summary>
			public object Get(int i)
			{
				object r = null;

				if (i >= floor && i < (data.Count + floor))
					r = data[i - floor];

				return r;
			}

			/// <summary>
			/// Grows the array in either direction so that index i always lands inside [floor,
			/// floor + Count). An index below floor inserts nulls at the front and lowers floor,
			/// and an index past the top appends nulls. With floor 0 and two items, Set(-2, x)
			/// gives floor -2 and four items with x first. Set(5, x) on the same array instead pads
			/// it to six items with x last.
			/// </summary>
			public void Set(int i, object d)
			{
				while (i < floor) {
					data.Insert(0, null);
					floor--;
				}

				while (i >= data.Count + floor)
					data.Add(null);

				data[i - floor] = d;
			}

			/// <summary>
			/// Only the range is checked, so a slot that holds null still counts as present.
			/// </summary>
			public bool Test(int i)
			{
				bool r = true;

				if (i < floor)
					r = false;
				if (i >= (data.Count + floor))
					r = false;

				return r;
			}
		}

		/// <summary>
		/// Data library
		/// </summary>
		protected class DataBank
		{
			/// <summary>
			/// Each table is kept twice. The ArrayList holds entries in creation order, and the
			/// Hashtable maps the upper-cased name to that entry's list position. Lookups are
			/// therefore case-insensitive while the stored name keeps its own case, and the two
			/// must always be changed together.
			/// </summary>
			private ArrayList l_value;
			private ArrayList l_array;
			private Hashtable h_value;
			private Hashtable h_array;

			/// <summary>
			/// Default constructor
			/// </summary>
			public DataBank()
			{
				l_value = new ArrayList();
				l_array = new ArrayList();
				h_value = new Hashtable();
				h_array = new Hashtable();
			}

			/// <summary>
			/// Property
			/// </summary>
			public bool IsEmpty {
				get {
					if (l_value.Count > 0)
						return false;
					if (l_array.Count > 0)
						return false;
					return true;
				}
			}

			/// <summary>
			/// Clear database
			/// </summary>
			public void Clear()
			{
				l_value.Clear();
				l_array.Clear();
				h_value.Clear();
				h_array.Clear();
			}

			/// <summary>
			/// Find data in the database by name
			/// </summary>
			/// <param name="name">Name</param>
			/// <returns>Data item</returns>
			public DataValue GetValue(string name)
			{
				DataValue r = null;
				string n = name.Trim();

				int i = FindValue(n);
				if (i == -1)
					throw new Exception("Library.Packet - Value \"" + n + "\" not found");

				r = (DataValue) l_value[i];
				return r;
			}

			/// <summary>
			/// Find data in the database by name
			/// </summary>
			/// <param name="name">Name</param>
			/// <returns>Data item</returns>
			public DataArray GetArray(string name)
			{
				DataArray r = null;
				string n = name.Trim();

				int i = FindArray(n);
				if (i == -1)
					throw new Exception("Library.Packet - Array \"" + n + "\" not found");

				r = (DataArray) l_array[i];

				return r;
			}

			/// <summary>
			/// Add or replace existing
			/// </summary>
			/// <param name="name">Name</param>
			/// <returns>Reference to data value</returns>
			public DataValue SetValue(string name)
			{
				DataValue r = null;
				string n = name.Trim();

				int i = FindValue(n);
				if (i == -1) {
					// The name is checked only when a new entry is created. An existing entry
					// found case-insensitively is returned as is, keeping its first spelling. An
					// empty name passes IsNameValid.
					if (Packet.IsNameValid(n)) {
						// The position is taken before Add, so it equals the new entry's index.
						h_value[n.ToUpper()] = l_value.Count;
						r = new DataValue(n);
						l_value.Add(r);
					} else
						throw new Exception("Library.Packet - Invalid name \"" + n + "\"");
				} else
					r = (DataValue) l_value[i];

				return r;
			}

			/// <summary>
			/// Add or replace existing
			/// </summary>
			/// <param name="name">Name</param>
			/// <returns>Reference to data item</returns>
			public DataArray SetArray(string name)
			{
				DataArray r = null;
				string n = name.Trim();

				int i = FindArray(n);
				if (i == -1) {
					if (Packet.IsNameValid(n)) {
						h_array[n.ToUpper()] = l_array.Count;
						r = new DataArray(n);
						l_array.Add(r);
					} else
						throw new Exception("Library.Packet - Invalid name \"" + n + "\"");
				} else
					r = (DataArray) l_array[i];

				return r;
			}

			/// <summary>
			/// List values
			/// </summary>
			/// <returns>List</returns>
			public string[] ListValue()
			{
				// Names are joined with tabs and split again. This relies on IsNameValid admitting
				// no tab. An empty bank gives a zero-length array.
				string[] r = new string[0];

				string s = String.Empty;
				int limit = l_value.Count;

				for (int i = 0; i < limit; i++) {
					DataValue dv = (DataValue) l_value[i];
					if (s.Length > 0)
						s += '\t';

					s += dv.name;
				}

				if (s.Length > 0)
					r = s.Split(new char[]{'\t'});
			
				return r;
			}

			/// <summary>
			/// List arrays
			/// </summary>
			/// <returns>List</returns>
			public string[] ListArray()
			{
				string[] r = new string[0];

				string s = String.Empty;
				int limit = l_array.Count;

				for (int i = 0; i < limit; i++) {
					DataArray da = (DataArray) l_array[i];
					if (s.Length > 0)
						s += '\t';

					s += da.name;
				}

				if (s.Length > 0)
					r = s.Split(new char[]{'\t'});

				return r;
			}

			/// <summary>
			/// Drop existing data
			/// </summary>
			/// <param name="name">Name</param>
			public void DropValue(string name)
			{
				string n = name.Trim();

				if (FindValue(n) == -1)
					throw new Exception("Library.Packet - Value \"" + n + "\" not found");

				// RemoveAt shifts every later entry down one place, so the whole name-to-position
				// map is rebuilt from the list. Patching only the removed key would leave later
				// names pointing one slot too far.
				l_value.RemoveAt(FindValue(n));
				h_value.Clear();
				int limit = l_value.Count;

				for (int i = 0; i < limit; i++) {
					DataValue dv = (DataValue) l_value[i];
					h_value[dv.name.ToUpper()] = i;
				}
			}

			/// <summary>
			/// Drop existing data
			/// </summary>
			/// <param name="name">Name</param>
			public void DropArray(string name)
			{
				string n = name.Trim();

				if (FindArray(n) == -1)
					throw new Exception("Library.Packet - Array \"" + n + "\" not found");

				// Same rebuild as in DropValue, for the array table.
				l_array.RemoveAt(FindArray(n));
				h_array.Clear();
				int limit = l_array.Count;

				for (int i = 0; i < limit; i++) {
					DataArray da = (DataArray) l_array[i];
					h_array[da.name.ToUpper()] = i;
				}
			}

			/// <summary>
			/// State of existance
			/// </summary>
			/// <param name="name">Name</param>
			/// <returns>Existance</returns>
			public bool TestValue(string name)
			{
				bool r = true;
				string n = name.Trim();

				if (FindValue(n) == -1)
					r = false;

				return r;
			}

			/// <summary>
			/// State of existance
			/// </summary>
			/// <param name="name">Name</param>
			/// <returns>Existance</returns>
			public bool TestArray(string name)
			{
				bool r = true;
				string n = name.Trim();

				if (FindArray(n) == -1)
					r = false;

				return r;
			}

			/// <summary>
			/// Begin text dump
			/// </summary>
			/// <returns>Text dump</returns>
			public string TextOut()
			{
				// One line per entry, values first: name="text", a null value as a bare name=, and
				// arrays as name={"a",,"c"} with null elements left empty. Only the types Format
				// knows are allowed, so a Packet or byte[] value throws. An array with a non-zero
				// floor also throws.
				string buf = String.Empty;

				int limit = l_value.Count;
				for (int i = 0; i < limit; i++) {
					DataValue dv = (DataValue) l_value[i];

					buf += dv.name + "=" + TextValue(dv.data) + "\r\n";
				}

				limit = l_array.Count;
				for (int i = 0; i < limit; i++) {
					DataArray da = (DataArray) l_array[i];
					if (da.floor == 0)
						buf += da.name + "=" + TextArray(da) + "\r\n";
					else
						throw new Exception("Library.Packet - \"TextOut\" cannot support non-zero base array");
				}

				return buf;
			}

			/// <summary>
			/// Begin text import
			/// </summary>
			/// <param name="t">Text dump</param>
			public void TextIn(string t)
			{
				string name = String.Empty;
				// flag tracks the expected token: 0 name, 1 '=', 2 value or '{', 3 element or ','
				// or '}', 4 ',' or '}' after an element. Each entry must end its line where shown;
				// any other layout throws with the line number.
				int flag = 0;

				TextParse tp = new TextParse();
				tp.FileText(t);

				while (!tp.EndOfFile) {
					int ln = tp.LineNumber;
					TextParseWord tw = tp.NextWord();

					switch (flag) {
						case 0:
							if (tp.EndOfLine)
								throw new Exception("Library.Packet - Invalid format in line " + ln);

							name = tw.text;
							flag = 1;
							break;
						case 1:
							if (String.Compare(tw.text, "=", true) == 0) {
								if (tp.EndOfLine) {
									// Null
									try {
										DataValue dv = SetValue(name);
										dv.data = null;
									} catch (Exception e) {
										throw new Exception(e.Message + " in line " + ln);
									}

									name = String.Empty;
									flag = 0;
								} else
									flag = 2;
							} else
								throw new Exception("Library.Packet - Invalid format in line " + ln);
							break;
						case 2:
							if (String.Compare(tw.text, "{", true) == 0) {
								if (tp.EndOfLine)
									throw new Exception("Library.Packet - Invalid format in line " + ln);
								flag = 3;
							} else if (tp.EndOfLine) {
								// In-Line value

								try {
									DataValue dv = SetValue(name);
									dv.data = tw.data;
								} catch (Exception e) {
									throw new Exception(e.Message + " in line " + ln);
								}

								name = String.Empty;
								flag = 0;
							} else
								throw new Exception("Library.Packet - Invalid format in line " + ln);
							break;
						case 3:
							// A '}' in state 3 closes an element slot left empty and appends a
							// null. So {"a",} reads as "a" then null, and {} reads as one null
							// element.
							if (String.Compare(tw.text, "}", true) == 0) {
								if (tp.EndOfLine) {
									// Empty array

									try {
										DataArray da = SetArray(name);
										da.Set(da.Count, null);
									} catch (Exception e) {
										throw new Exception(e.Message + " in line " + ln);
									}

									name = String.Empty;
									flag = 0;
								} else
									throw new Exception("Library.Packet - Invalid format in line " + ln);
							} else {
								if (tp.EndOfLine)
									throw new Exception("Library.Packet - Invalid format in line " + ln);
								// A ',' with no element before it appends a null and stays in
								// state 3, so {,"a"} reads as null then "a".
								if (String.Compare(tw.text, ",", true) == 0) {
									// Null value

									try {
										DataArray da = SetArray(name);
										da.Set(da.Count, null);
									} catch (Exception e) {
										throw new Exception(e.Message + " in line " + ln);
									}
								} else {
									// Data value

									try {
										DataArray da = SetArray(name);
										da.Set(da.Count, tw.data);
									} catch (Exception e) {
										throw new Exception(e.Message + " in line " + ln);
									}

									flag = 4;
								}
							}
							break;
						case 4:
							if (String.Compare(tw.text, "}", true) == 0) {
								if (tp.EndOfLine) {
									name = String.Empty;
									flag = 0;
								} else
									throw new Exception("Library.Packet - Invalid format in line " + ln);
							} else {
								if (tp.EndOfLine)
									throw new Exception("Library.Packet - Invalid format in line " + ln);
								if (String.Compare(tw.text, ",", true) == 0)
									flag = 3;
								else
									throw new Exception("Library.Packet - Invalid format in line " + ln);
							}
							break;
					}
				}
			}

			/// <summary>
			/// Export data as XML
			/// </summary>
			/// <param name="has_type">Write all as Type=</param>
			/// <returns>Markup text</returns>
			public string MarkupOut(bool has_type)
			{
				// Values come before arrays. A null value becomes an empty element. Array elements
				// are named "_" plus their index, and null elements are left out, so indices
				// (negative ones included) survive without padding.
				MemoryStream ms = new MemoryStream();
				UTF8Encoding utf = new UTF8Encoding();
				byte[] output = null;

				int limit = l_value.Count;
				for (int i = 0; i < limit; i++) {
					DataValue dv = (DataValue) l_value[i];
					if (dv.data == null) {
						output = utf.GetBytes("\t<" + dv.name + "/>\r\n");
						ms.Write(output, 0, output.Length);
					} else {
						output = utf.GetBytes(MarkupData(has_type, "\t", dv.name, dv.data));
						ms.Write(output, 0, output.Length);
					}
				}

				limit = l_array.Count;
				for (int i = 0; i < limit; i++) {
					DataArray da = (DataArray) l_array[i];
					output = utf.GetBytes("\t<" + da.name + ">\r\n");
					ms.Write(output, 0, output.Length);

					for (int j = 0; j < da.Count; j++) {
						int n = da.floor + j;
						object d = da.Get(n);
						if (d != null) {
							string i_name = "_" + MyConvert.ToString(n);
							output = utf.GetBytes(MarkupData(has_type, "\t\t", i_name, d));
							ms.Write(output, 0, output.Length);
						}
					}

					output = utf.GetBytes("\t</" + da.name + ">\r\n");
					ms.Write(output, 0, output.Length);
				}

				return utf.GetString(ms.ToArray());
			}

			/// <summary>
			/// Import data from XML
			/// </summary>
			/// <param name="t">Text data</param>
			/// <param name="r">Root element name</param>
			public void MarkupIn(string t, string r)
			{
				MyXML parser = new MyXML();
				parser.FileText(t);
				parser.Parse(new EventMyXMLItem(MarkupItem), new MarkupState(r));
			}

			/// <summary>
			/// Import data from XML
			/// </summary>
			/// <param name="parser">Parser</param>
			public void MarkupIn(MyXML parser)
			{
				parser.Parse(new EventMyXMLItem(MarkupItem), new MarkupState("Packet"));
			}

			// Private - Support Functions

			/// <summary>
			/// Parser of text data
			/// </summary>
			/// <param name="user">User data</param>
			/// <param name="item">Item formed from parser</param>
			private void MarkupItem(object user, object item)
			{
				// Until the root start tag arrives, other items are ignored, and a start tag with
				// a different name throws; the root name compares ignoring case. Inside the root,
				// st records whether an array, packet or file element is open. Stop tags close
				// these innermost first (file, packet, array), and the next one closes the root.
				MarkupState st = (MarkupState) user;

				if (st.open) {
					if (item is MyXMLTagStart) {
						#region {Start}
						MyXMLTagStart it = (MyXMLTagStart) item;

						if (st.packet || st.file)
							throw new Exception("Library.Packet - Markup error {Unexpected element}");

						string name = it.name;
						string type = it.list.Get("Type", String.Empty, "String").GetString();

						// A start tag without Type is an array container whose children are named
						// "_n".
						if (type.Length == 0)
							type = "Array";

						switch (type) {
							case "Array":
								if (st.array)
									throw new Exception("Library.Packet - Markup error {Unexpected element}");

								st.array = true;
								st.name = name;

								SetArray(st.name);
								return;
							case "Packet":
								st.packet = true;

								Packet p = new Packet();
								// The nested bank reads from the parent parser under its own root
								// "Packet".
								p.bank.MarkupIn(it.parent);

								if (st.array) {
									if (name[0] == '_') {
										int index = 0;
										try {
											// The index after "_" is parsed with invariant rules.
											// "_-1" is accepted and extends the array's floor
											// downward.
											index = Convert.ToInt32(name.Substring(1), NumberFormatInfo.InvariantInfo);
										} catch (Exception) {
											throw new Exception("Library.Packet - Markup error {Array index \"" + name + "\" is invalid}");
										}

										st.index = index;
										SetArray(st.name).Set(st.index, p);
									} else
										throw new Exception("Library.Packet - Markup error {Array index \"" + name + "\" is invalid}");
								} else {
									st.name = name;
									SetValue(st.name).data = p;
								}
								return;
							case "File":
								st.file = true;

								// The File entry is registered as null first. The content that
								// follows replaces it with the decoded bytes, so an element with
								// no content leaves null.
								byte[] c = null;

								if (st.array) {
									if (name[0] == '_') {
										int index = 0;
										try {
											index = Convert.ToInt32(name.Substring(1), NumberFormatInfo.InvariantInfo);
										} catch (Exception) {
											throw new Exception("Library.Packet - Markup error {Array index \"" + name + "\" is invalid}");
										}

										st.index = index;
										SetArray(st.name).Set(st.index, c);
									} else
										throw new Exception("Library.Packet - Markup error {Array index \"" + name + "\" is invalid}");
								} else {
									st.name = name;
									SetValue(st.name).data = c;
								}
								return;
						}

						throw new Exception("Library.Packet - Markup error {Element \"" + name + "\" has an unknown type \"" + type + "\"");
						#endregion
					} else if (item is MyXMLTagEmpty) {
						#region {Empty}
						MyXMLTagEmpty it = (MyXMLTagEmpty) item;

						if (st.packet || st.file)
							throw new Exception("Library.Packet - Markup error {Unexpected element}");

						string name = it.name;
						string type = it.list.Get("Type", String.Empty, "String").GetString();
						object data = null;

						MyXMLAtt a = it.list.Find("Data");
						if (a != null) {
							// Without a Type attribute, the type comes from the Data attribute as
							// reported by MyXMLAtt. An element with no Data attribute stores null.
							if (type.Length == 0)
								type = a.type;

							switch (type) {
								case "String":
									data = a.GetString();
									break;
								case "Int16":
									data = a.GetInt16();
									break;
								case "Int32":
									data = a.GetInt32();
									break;
								case "Int64":
									data = a.GetInt64();
									break;
								case "Single":
									data = a.GetSingle();
									break;
								case "Double":
									data = a.GetDouble();
									break;
								case "Decimal":
									data = a.GetDecimal();
									break;
								case "Boolean":
									data = a.GetBoolean();
									break;
								case "DateTime":
									data = a.GetDateTime();
									break;
								default:
									throw new Exception("Library.Packet - Markup error {Element \"" + name + "\" has an unknown type \"" + type + "\"");
							}
						}

						if (st.array) {
							if (name[0] == '_') {
								int index = 0;
								try {
									index = Convert.ToInt32(name.Substring(1), NumberFormatInfo.InvariantInfo);
								} catch (Exception) {
									throw new Exception("Library.Packet - Markup error {Array index \"" + name + "\" is invalid}");
								}

								st.index = index;
								SetArray(st.name).Set(st.index, data);
							} else
								throw new Exception("Library.Packet - Markup error {Array index \"" + name + "\" is invalid}");
						} else {
							st.name = name;
							SetValue(st.name).data = data;
						}
						return;
						#endregion
					} else if (item is MyXMLContent) {
						#region {Content}
						MyXMLContent it = (MyXMLContent) item;

						if (st.file) {
							byte[] c = Convert.FromBase64String(it.text);

							if (st.array) {
								SetArray(st.name).Set(st.index, c);
							} else {
								SetValue(st.name).data = c;
							}
							return;
						} else
							throw new Exception("Library.Packet - Markup error {Unexpected content}");
						#endregion
					} else if (item is MyXMLTagStop) {
						#region {Stop}
						if (st.file) {
							st.file = false;
							return;
						}
						if (st.packet) {
							st.packet = false;
							return;
						}
						if (st.array) {
							st.array = false;
							return;
						}

						st.open = false;
						return;
						#endregion
					}
				} else if (item is MyXMLTagStart) {
					#region {Root}
					MyXMLTagStart it = (MyXMLTagStart) item;
					string name = it.name;

					if (String.Compare(name, st.root, true) == 0) {
						st.open = true;
						return;
					} else
						throw new Exception("Library.Packet - Markup error {Invalid root \"" + name + "\" (expected \"" + st.root + "\")}");
					#endregion
				}
			}

			private string MarkupData(bool has_type, string tab, string name, object data)
			{
				string r = String.Empty;

				// A nested packet gets an inner <Packet> element because the reader hands nested
				// content to MarkupIn with the root "Packet".
				if (data is Packet)
					r += tab + "<" + name + " Type=\"Packet\">\r\n<Packet>\r\n" + ((Packet) data).MarkupOut(has_type) + "</Packet>\r\n" + tab + "</" + name + ">\r\n";
				else if (data is byte[])
					r += tab + "<" + name + " Type=\"File\">" + Convert.ToBase64String((byte[]) data) + "</" + name + ">\r\n";
				else {
					string type = String.Empty;
					string text = String.Empty;

					Format(data, ref type, ref text);
					text = MyXMLEscape.Out(text);

					// Type is written when has_type is set. It is also written when AutoType.Test
					// does not classify a string's text as String, so that the value reads back as
					// a String.
					if (has_type || (type == "String" && AutoType.Test(text) != "String"))
						r += tab + "<" + name + " Type=\"" + type + "\" Data=\"" + text + "\"/>\r\n";
					else
						r += tab + "<" + name + " Data=\"" + text + "\"/>\r\n";
				}

				return r;
			}

			/// <summary>
			/// Search for a name of a data item in the library
			/// </summary>
			/// <param name="n">Name</param>
			/// <returns>Index, or -1</returns>
			private int FindValue(string n)
			{
				// The map holds boxed int positions. A missing key comes back as null and is
				// turned into -1.
				object i = h_value[n.ToUpper()];
				if (i == null)
					i = -1;

				return (int) i;
			}

			/// <summary>
			/// Search for a name of a data array in the library
			/// </summary>
			/// <param name="n">Name</param>
			/// <returns>Index, or -1</returns>
			private int FindArray(string n)
			{
				object i = h_array[n.ToUpper()];
				if (i == null)
					i = -1;

				return (int) i;
			}

			/// <summary>
			/// Convert a simple data value to printable text with syntax type
			/// </summary>
			/// <param name="data">Data reference</param>
			/// <returns>Printable text string</returns>
			private string TextValue(object data)
			{
				string r = String.Empty;

				if (data != null) {
					string type = String.Empty;
					string text = String.Empty;

					Format(data, ref type, ref text);

					r = "\"" + TextEscape(text) + "\"";
				}

				return r;
			}

			/// <summary>
			/// Convert an array to printable text with syntax type
			/// </summary>
			/// <param name="d">Data reference</param>
			/// <returns>Printable text string</returns>
			private string TextArray(DataArray d)
			{
				string l = String.Empty;
				l += '{';
				int b = d.floor;
				int limit = d.Count;

				for (int i = 0; i < limit; i++) {
					int n = b + i;
					if (i > 0)
						l += ',';

					l += TextValue(d.Get(n));
				}

				l += '}';

				return l;
			}

			/// <summary>
			/// Format data types into a pair of strings with respective types
			/// </summary>
			/// <param name="data">Data</param>
			/// <param name="type">Type, string</param>
			/// <param name="text">Text, string</param>
			private void Format(object data, ref string type, ref string text)
			{
				// Covers scalar types only. Packet and byte[] must be handled by the caller before
				// this is reached.
				if (data is string) {
					type = "String";
					text = MyConvert.ToString(data);
				} else if (data is short) {
					type = "Int16";
					text = MyConvert.ToString(data);
				} else if (data is int) {
					type = "Int32";
					text = MyConvert.ToString(data);
				} else if (data is long) {
					type = "Int64";
					text = MyConvert.ToString(data);
				} else if (data is float) {
					type = "Single";
					text = MyConvert.ToString(data);
				} else if (data is double) {
					type = "Double";
					text = MyConvert.ToString(data);
				} else if (data is decimal) {
					type = "Decimal";
					text = MyConvert.ToString(data);
				} else if (data is bool) {
					type = "Boolean";
					text = MyConvert.ToString(data);
				} else if (data is DateTime) {
					type = "DateTime";
					text = MyConvert.ToString(data);
				} else
					throw new Exception("Cannot format unknown type \"" + data.GetType().Name + "\"");
			}

			/// <summary>
			/// Escape out special characters as necessary for required formatting
			/// </summary>
			/// <param name="t">Text of a string data item</param>
			/// <returns>Text of a string data item</returns>
			public string TextEscape(string t)
			{
				// Only quote, backslash, tab, CR and LF are escaped; every other character, other
				// control characters included, passes through unchanged. Used for both the text
				// format and JSON strings.
				string r = String.Empty;

				for (int i = 0; i < t.Length; i++) {
					char c = t[i];
					switch (c) {
						case '\"':
							r += "\\\"";
							break;
						case '\\':
							r += "\\\\";
							break;
						case '\t':
							r += "\\t";
							break;
						case '\r':
							r += "\\r";
							break;
						case '\n':
							r += "\\n";
							break;
						default:
							r += c;
							break;
					}
				}

				return r;
			}

			/// <summary>
			/// Part of XML parser
			/// </summary>
			protected class MarkupState
			{
				public string root;
				public bool open;
				public bool array;
				public bool packet;
				public bool file;
				public string name;
				public int index;

				public MarkupState(string r)
				{
					root = r;
					open = false;
					array = false;
					packet = false;
					file = false;
					name = String.Empty;
					index = 0;
				}
			}
		}
	}
}
