/*
 * Pins down the conversion, fallback, array-base, path, JSON, text and markup rules that Packet's
 * public calls depend on. Every case builds its own packets, and the error cases check only part
 * of the exception message.
 */
using System;
using Library;
using Xunit;

namespace Library.Tests
{
	/// <summary>
	/// Tests of the rules, branches and error paths that the uses of Packet rest on, called through Packet
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Each row gives a stored value and what GetInt32, GetBoolean and GetString must return
		/// for it, following the MyConvert rules: 3.6 rounds to 4, "12" reads as a number and so is
		/// true, and a DateTime, a packet or a byte array gives 0, false and its own text.
		/// </summary>
		public static TheoryData<object, int, bool, string> Conversions = new TheoryData<object, int, bool, string> {
			{ 3.6, 4, true, "3.6" },
			{ true, 1, true, "true" },
			{ false, 0, false, "false" },
			{ "12", 12, true, "12" },
			{ "abc", 0, false, "abc" },
			{ "true", 1, true, "true" },
			{ new DateTime(2026, 1, 2), 0, false, "2026-01-02 00:00:00" },
			{ new Packet(), 0, false, "Library.Packet" },
			{ new byte[] { 1 }, 0, false, "System.Byte[]" },
			{ null, 0, false, "" },
		};

		[Theory]
		[MemberData(nameof(Conversions))]
		public void TypedGettersConvert(object data, int number, bool truth, string text)
		{
			Packet p = new Packet();
			p["v"] = data;
			Assert.Equal(number, p.GetInt32("v"));
			Assert.Equal(truth, p.GetBoolean("v"));
			Assert.Equal(text, p.GetString("v"));
		}

		[Fact]
		public void GettersFallBack()
		{
			Packet p = new Packet();
			p["n"] = 5;
			Assert.Equal(String.Empty, p.GetString("missing"));
			Assert.Equal(0, p.GetInt64("missing"));
			Assert.False(p.GetBoolean("missing"));
			// GetDateTime falls back to today's date for a number or a missing name, not to 0
			// ticks, and GetPacket and GetFile fall back to empty results.
			Assert.Equal(DateTime.Today, p.GetDateTime("n"));
			Assert.Equal(DateTime.Today, p.GetDateTime("missing"));
			Assert.True(p.GetPacket("n").IsEmpty);
			Assert.Empty(p.GetFile("n"));
		}

		[Fact]
		public void NegativeBaseArray()
		{
			Packet p = new Packet();
			p["s", -1] = "a";
			p["s", 1] = "b";

			Packet q = new Packet();
			q.Import(p);
			Assert.Equal(-1, q.BaseArray("s"));
			Assert.Equal(3, q.SizeArray("s"));
			Assert.Equal("b", q["s", 1]);

			// An array whose base is below 0 is refused by PullArrayList and by TextOut, and each
			// names itself in the message.
			Assert.Contains("PullArrayList", Assert.Throws<Exception>(() => p.PullArrayList("s")).Message);
			Assert.Contains("TextOut", Assert.Throws<Exception>(() => p.TextOut()).Message);
		}

		[Fact]
		public void PathsMissOrSearchAmongValues()
		{
			Packet p = new Packet();
			string[] ids = { "c", "b", "a" };
			for (int i = 0; i < ids.Length; i++) {
				Packet item = new Packet();
				item["id"] = ids[i];
				item["v"] = i;
				p["items", i] = item;
			}

			// The ids run c, b, a at indices 0, 1, 2, and a;b lists two wanted ids; the result 1
			// is v at index 1, whose id is b.
			Assert.Equal(1, p.GetChainLink("items[id=a;b].v"));
			Assert.Null(p.GetChainLink("items[id=z].v"));
			Assert.False(p.TestChainLink("items[id=z].v"));
			Assert.Null(p.GetChainLink("other.v"));
			Assert.False(p.TestChainLink("items[0].w"));
			Assert.False(p.TestChainLink(" "));
		}

		[Fact]
		public void JSONMembers()
		{
			Packet p = new Packet();
			// The $type member is skipped, the null member is still listed as a value, and list
			// becomes an array of packets rather than a value.
			p.ImportJSON("{\"$type\": \"T\", \"a\": null, \"list\": [{\"id\": 1}, {\"id\": 2}]}", "o");
			Packet o = p.GetPacket("o");
			Assert.Equal(new string[] { "a" }, o.ListValue());
			Assert.Null(o["a"]);
			Assert.Equal(2, o.GetPacket("list", 1)["id"]);

			Exception e = Assert.Throws<Exception>(() => p.ImportJSON("[1, [2]]", "bad"));
			Assert.Contains("cannot be another array", e.Message);
		}

		[Fact]
		public void TextNullsAndQuotedSigns()
		{
			Packet p = new Packet();
			// An a= with nothing after it stores a null that TestValue still finds, the trailing
			// comma adds a null second element, and a quoted { stays text.
			p.TextIn("a=\r\nl={\"x\",}\r\nb=\"{\"\r\n");
			Assert.True(p.TestValue("a"));
			Assert.Null(p["a"]);
			Assert.Equal(2, p.SizeArray("l"));
			Assert.Null(p["l", 1]);
			Assert.Equal("{", p["b"]);
		}

		[Fact]
		public void MarkupKeepsTypesAndText()
		{
			Packet p = new Packet();
			p["i"] = (short) 3;
			p["f"] = 0.1f;
			p["m"] = 0.1234567890123456789m;
			// This is 2^53 + 1, which a double cannot hold exactly, so the typed round trip must
			// keep the long exact.
			p["l"] = 9007199254740993L;
			p["z"] = "007";
			p["s"] = "a\r\nb\t\"<&>\" ";
			p["b"] = new byte[] { 1, 2, 3 };
			// Even untyped markup marks "007" as String, because its text would otherwise read
			// back as the number 7.
			Assert.Contains("<z Type=\"String\" Data=\"007\"/>", p.MarkupOut(false));

			Packet q = new Packet();
			q.MarkupIn("<Packet>" + p.MarkupOut(true) + "</Packet>", "Packet");
			foreach (string n in p.ListValue())
				Assert.Equal(p[n], q[n]);

			Packet r = new Packet();
			r.MarkupIn("<Packet>" + p.MarkupOut(false) + "</Packet>", "Packet");
			Assert.Equal("007", r["z"]);
			Assert.Equal(p["s"], r["s"]);

			Exception e = Assert.Throws<Exception>(() => r.MarkupIn("<Packet><a Type=\"Color\" Data=\"red\"/></Packet>", "Packet"));
			Assert.Contains("unknown type \"Color\"", e.Message);
			Assert.Contains("Invalid root", Assert.Throws<Exception>(() => r.MarkupIn("<Data></Data>", "Packet")).Message);
		}

		[Fact]
		public void Base64KeepsArrayOfPackets()
		{
			Packet p = new Packet();
			for (int i = 0; i < 2; i++) {
				Packet item = new Packet();
				item["id"] = "n" + i;
				item["tags", 0] = "t" + i;
				p["items", i] = item;
			}

			Packet q = new Packet();
			q.Base64In(p.Base64Out());
			Assert.Equal(p.ExportJSON(false), q.ExportJSON(false));
		}
	}
}
