using System;
using System.IO;
using System.Xml;

namespace Library
{
	/// <summary>
	/// Receiver of the items that the XML reader finds, in order
	/// </summary>
	/// <param name="user">User data</param>
	/// <param name="item">MyXMLTagStart, MyXMLTagEmpty, MyXMLContent or MyXMLTagStop</param>
	public delegate void EventMyXMLItem(object user, object item);

	/// <summary>
	/// A reader of XML text that hands each item of the text on to a delegate
	/// </summary>
	public class MyXML
	{
		private XmlReader reader;

		/// <summary>
		/// Default constructor
		/// </summary>
		public MyXML()
		{
			reader = null;
		}

		/// <summary>
		/// Set the text to read
		/// </summary>
		/// <param name="t">XML text</param>
		public void FileText(string t)
		{
			XmlReaderSettings s = new XmlReaderSettings();
			s.IgnoreWhitespace = true;
			s.IgnoreComments = true;
			s.IgnoreProcessingInstructions = true;

			reader = XmlReader.Create(new StringReader(t), s);
		}

		/// <summary>
		/// Read one element, from the place the reading stands at, and hand each item of it on to a delegate.
		/// Returns after the end tag that closes the element.
		/// </summary>
		/// <param name="e">Delegate</param>
		/// <param name="user">User data, handed on to the delegate</param>
		public void Parse(EventMyXMLItem e, object user)
		{
			int depth = 0;

			while (reader.Read()) {
				switch (reader.NodeType) {
					case XmlNodeType.Element:
						string name = reader.Name;
						bool empty = reader.IsEmptyElement;
						MyXMLAttList list = new MyXMLAttList();

						while (reader.MoveToNextAttribute())
							list.Add(new MyXMLAtt(reader.Name, reader.Value, AutoType.Test(reader.Value)));

						if (empty) {
							e(user, new MyXMLTagEmpty(name, list));
							if (depth == 0)
								return;
						} else {
							depth++;
							e(user, new MyXMLTagStart(name, list, this));
						}
						break;
					case XmlNodeType.EndElement:
						depth--;
						e(user, new MyXMLTagStop(reader.Name));
						if (depth == 0)
							return;
						break;
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
						e(user, new MyXMLContent(reader.Value));
						break;
				}
			}
		}
	}

	/// <summary>
	/// Start tag of an element
	/// </summary>
	public class MyXMLTagStart
	{
		/// <summary>
		/// Name of the element
		/// </summary>
		public string name;

		/// <summary>
		/// Attributes of the tag
		/// </summary>
		public MyXMLAttList list;

		/// <summary>
		/// Reader that found the tag, to read a nested element on from it
		/// </summary>
		public MyXML parent;

		/// <summary>
		/// Constructor
		/// </summary>
		public MyXMLTagStart(string n, MyXMLAttList l, MyXML p)
		{
			name = n;
			list = l;
			parent = p;
		}
	}

	/// <summary>
	/// Tag of an empty element
	/// </summary>
	public class MyXMLTagEmpty
	{
		/// <summary>
		/// Name of the element
		/// </summary>
		public string name;

		/// <summary>
		/// Attributes of the tag
		/// </summary>
		public MyXMLAttList list;

		/// <summary>
		/// Constructor
		/// </summary>
		public MyXMLTagEmpty(string n, MyXMLAttList l)
		{
			name = n;
			list = l;
		}
	}

	/// <summary>
	/// Text content of an element, with its entities resolved
	/// </summary>
	public class MyXMLContent
	{
		/// <summary>
		/// Text
		/// </summary>
		public string text;

		/// <summary>
		/// Constructor
		/// </summary>
		public MyXMLContent(string t)
		{
			text = t;
		}
	}

	/// <summary>
	/// End tag of an element
	/// </summary>
	public class MyXMLTagStop
	{
		/// <summary>
		/// Name of the element
		/// </summary>
		public string name;

		/// <summary>
		/// Constructor
		/// </summary>
		public MyXMLTagStop(string n)
		{
			name = n;
		}
	}
}
