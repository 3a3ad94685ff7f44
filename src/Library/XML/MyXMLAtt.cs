using System;
using System.Collections;

namespace Library
{
	/// <summary>
	/// An attribute of an XML tag
	/// </summary>
	public class MyXMLAtt
	{
		/// <summary>
		/// Name of the attribute
		/// </summary>
		public string name;

		/// <summary>
		/// Value of the attribute
		/// </summary>
		public string value;

		/// <summary>
		/// Type that the value reads as (see AutoType)
		/// </summary>
		public string type;

		/// <summary>
		/// Constructor
		/// </summary>
		public MyXMLAtt(string n, string v, string t)
		{
			name = n;
			value = v;
			type = t;
		}

		/// <summary>
		/// Value as a <b>string</b>
		/// </summary>
		public string GetString()
		{
			return MyConvert.ToString(value);
		}

		/// <summary>
		/// Value as a <b>short</b>
		/// </summary>
		public short GetInt16()
		{
			return MyConvert.ToInt16(value);
		}

		/// <summary>
		/// Value as an <b>integer</b>
		/// </summary>
		public int GetInt32()
		{
			return MyConvert.ToInt32(value);
		}

		/// <summary>
		/// Value as a <b>long</b>
		/// </summary>
		public long GetInt64()
		{
			return MyConvert.ToInt64(value);
		}

		/// <summary>
		/// Value as a <b>float</b>
		/// </summary>
		public float GetSingle()
		{
			return MyConvert.ToSingle(value);
		}

		/// <summary>
		/// Value as a <b>double</b>
		/// </summary>
		public double GetDouble()
		{
			return MyConvert.ToDouble(value);
		}

		/// <summary>
		/// Value as a <b>decimal</b>
		/// </summary>
		public decimal GetDecimal()
		{
			return MyConvert.ToDecimal(value);
		}

		/// <summary>
		/// Value as a <b>bool</b>
		/// </summary>
		public bool GetBoolean()
		{
			return MyConvert.ToBoolean(value);
		}

		/// <summary>
		/// Value as a <b>DateTime</b>
		/// </summary>
		public DateTime GetDateTime()
		{
			return MyConvert.ToDateTime(value);
		}
	}

	/// <summary>
	/// The attributes of an XML tag
	/// </summary>
	public class MyXMLAttList
	{
		private ArrayList l_att;

		/// <summary>
		/// Constructor
		/// </summary>
		public MyXMLAttList()
		{
			l_att = new ArrayList();
		}

		/// <summary>
		/// Add an attribute
		/// </summary>
		/// <param name="a">Attribute</param>
		public void Add(MyXMLAtt a)
		{
			l_att.Add(a);
		}

		/// <summary>
		/// Find an attribute by name. Returns null if not found.
		/// </summary>
		/// <param name="n">Name</param>
		/// <returns>Attribute</returns>
		public MyXMLAtt Find(string n)
		{
			foreach (MyXMLAtt a in l_att)
				if (a.name == n)
					return a;

			return null;
		}

		/// <summary>
		/// Find an attribute by name. Returns a new attribute of the value and type given if not found.
		/// </summary>
		/// <param name="n">Name</param>
		/// <param name="v">Value if not found</param>
		/// <param name="t">Type if not found</param>
		/// <returns>Attribute</returns>
		public MyXMLAtt Get(string n, string v, string t)
		{
			MyXMLAtt r = Find(n);
			if (r == null)
				r = new MyXMLAtt(n, v, t);

			return r;
		}
	}
}
