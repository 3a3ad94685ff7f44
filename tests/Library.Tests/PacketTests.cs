/*
 * Exercises Packet one area per fact: typed values and getters, indexed arrays, merging and
 * dropping, name rules, bracketed paths, the JSON, text, markup and Base64 round trips, and the
 * checksums. Each fact builds fresh packets, so no state is shared between them. Round-trip facts
 * write from one packet, read into another and then compare the values or the re-exported text.
 */
using System;
using System.Collections;
using Library;
using Xunit;

namespace Library.Tests
{
	/// <summary>
	/// One short test for each use of Library.Packet, called as a caller's code calls it
	/// </summary>
	public class PacketTests
	{
		[Fact]
		public void Values()
		{
			Packet p = new Packet();
			p.SetData("12", "n");
			p["d"] = 2.5;
			p["t"] = new DateTime(2026, 1, 2, 3, 4, 5);
			p["sub"] = new Packet();
			p["f"] = new byte[] { 1, 2 };

			Assert.Equal("12", p.GetData("n"));
			Assert.Equal(2.5, p["d"]);
			// The string "12" is converted on read by every integer getter, and 2.5 feeds the
			// float, double, decimal and boolean getters, where any non-zero number gives true.
			Assert.Equal((short) 12, p.GetInt16("n"));
			Assert.Equal(12, p.GetInt32("n"));
			Assert.Equal(12L, p.GetInt64("n"));
			Assert.Equal(2.5f, p.GetSingle("d"));
			Assert.Equal(2.5, p.GetDouble("d"));
			Assert.Equal(2.5m, p.GetDecimal("d"));
			Assert.True(p.GetBoolean("d"));
			Assert.Equal("2026-01-02 03:04:05", p.GetString("t"));
			Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), p.GetDateTime("t"));
			// Assert.Same checks that GetPacket returns the stored instance, not a copy.
			Assert.Same(p["sub"], p.GetPacket("sub"));
			Assert.Equal(new byte[] { 1, 2 }, p.GetFile("f"));
			Assert.Null(p["missing"]);
		}

		[Fact]
		public void Arrays()
		{
			Packet p = new Packet();
			// Writing index -1 and then index 1 makes the array span -1 to 1, so its base is -1
			// and its size is 3; index 0 was never set and reads as null.
			p["s", -1] = "a";
			p["s", 1] = "b";
			Assert.Equal(-1, p.BaseArray("s"));
			Assert.Equal(3, p.SizeArray("s"));
			Assert.Equal("a", p.GetData("s", -1));
			Assert.Null(p["s", 0]);

			// After the first of 4, 5, 6 is removed and the list is pushed back, the array holds
			// two items, with 6 at index 1.
			p.ImportArray("n", new int[] { 4, 5, 6 });
			ArrayList l = p.PullArrayList("n");
			Assert.Equal(new object[] { 4, 5, 6 }, l.ToArray());

			l.RemoveAt(0);
			p.PushArrayList("n", l);
			Assert.Equal(2, p.SizeArray("n"));
			Assert.Equal(6, p.GetInt32("n", 1));
		}

		[Fact]
		public void Structure()
		{
			Packet p = new Packet();
			Assert.True(p.IsEmpty);
			p["a"] = 1;
			p["b"] = 2;
			p["s", 0] = "x";

			Packet q = new Packet();
			q["a"] = 10;
			q["c"] = 30;
			Packet kept = new Packet();
			// The plain Import overwrites, while Import(q, false) only adds names that are
			// missing: a stays 1 and c arrives as 30, then the second plain Import sets a to 10.
			kept.Import(p);
			kept.Import(q, false);
			Assert.Equal(1, kept["a"]);
			Assert.Equal(30, kept["c"]);
			kept.Import(q);
			Assert.Equal(10, kept["a"]);
			Assert.Equal(new string[] { "a", "b", "c" }, kept.ListValue());
			Assert.Equal(new string[] { "s" }, kept.ListArray());

			// Looking up "A" finds "a", so value names match regardless of case.
			Assert.True(p.TestValue("A"));
			Assert.True(p.TestArray("s"));
			p.DropValue("b");
			p.DropArray("s");
			Assert.False(p.TestValue("b"));
			Assert.False(p.TestArray("s"));

			// DropPacket removes the names that q holds, a and c, which leaves only b.
			kept.DropPacket(q);
			Assert.Equal(new string[] { "b" }, kept.ListValue());
			kept.Reset();
			Assert.True(kept.IsEmpty);
		}

		[Fact]
		public void Names()
		{
			// The leading digit and the space each become an underscore, and the hyphen stays.
			Assert.Equal("_a_b-c", Packet.NameNormal("9a b-c"));
			Assert.Equal("_a_b-c", new Packet().ValidateName("9a b-c"));
			Assert.True(Packet.IsNameValid("a-1"));
			Assert.True(Packet.IsNameValid("_1"));
			Assert.False(Packet.IsNameValid(""));
			Assert.False(Packet.IsNameValid("1a"));
			Assert.False(Packet.IsNameValid("-a"));

			Exception e = Assert.Throws<Exception>(() => new Packet().SetData(1, "a b"));
			Assert.StartsWith("Library.Packet - Invalid name", e.Message);
		}

		[Fact]
		public void Paths()
		{
			Packet p = new Packet();
			Packet a = new Packet();
			p["a"] = a;
			for (int i = 0; i < 3; i++) {
				Packet item = new Packet();
				item["id"] = "x" + i;
				item["b"] = i * 10;
				a["items", i] = item;
			}

			// A bracket selects either by index or, written as name=value, by the element whose id
			// is x2, which is index 2 with b = 20; index 3 lies past the last of the three items.
			Assert.Equal(20, p.GetChainLink("a.items[id=x2].b"));
			Assert.Equal(10, p.GetChainLink("a.items[1].b"));
			Assert.True(p.TestChainLink("a.items[2].b"));
			Assert.False(p.TestChainLink("a.items[3].b"));
		}

		[Fact]
		public void JSON()
		{
			Packet p = new Packet();
			p["n"] = 1;
			p["ok"] = true;
			p["s", 0] = "x";
			p["s", 1] = 2.5;
			Assert.Equal("{\"n\":1,\"ok\":true,\"s\":[\"x\",2.5]}", p.ExportJSON(false));

			Packet q = new Packet();
			q.ImportJSON(p.ExportJSON(), "obj");
			q.ImportJSON("[1, 2]", "arr");
			Assert.Equal(p.ExportJSON(false), q.GetPacket("obj").ExportJSON(false));
			Assert.Equal(2, q.GetData("arr", 1));

			Packet e = new Packet();
			e["s"] = "say \"hi\"\r\n\tto\\all";
			e["d"] = new DateTime(2026, 12, 10, 9, 30, 0);
			e["f"] = new byte[] { 1, 2, 3 };
			// Quotes, backslashes, CR, LF and tab get JSON escapes, the DateTime is written as
			// text, and the bytes 1, 2, 3 become the Base64 string AQID.
			Assert.Equal("{\"s\":\"say \\\"hi\\\"\\r\\n\\tto\\\\all\",\"d\":\"2026-12-10 09:30:00\",\"f\":\"AQID\"}", e.ExportJSON(false));
			q.ImportJSON(e.ExportJSON(), "esc");
			Assert.Equal(e["s"], q.GetPacket("esc")["s"]);
			Assert.Equal(e["d"], q.GetPacket("esc")["d"]);
			q.ImportJSON("[\"a\\u0041\\/\"]", "u");
			Assert.Equal("aA/", q["u", 0]);
		}

		[Fact]
		public void Text()
		{
			Packet p = new Packet();
			p["s"] = "say \"hi\"\r\n\tto\\all";
			p["n"] = 5;
			p["l", 0] = "a";
			p["l", 1] = "b";
			// Each entry is one name=value line ending in CRLF: the number 5 is written quoted,
			// and an array is a braced, comma-separated list.
			Assert.Equal("s=\"say \\\"hi\\\"\\r\\n\\tto\\\\all\"\r\nn=\"5\"\r\nl={\"a\",\"b\"}\r\n", p.TextOut());

			Packet q = new Packet();
			q.TextIn(p.TextOut());
			Assert.Equal(p["s"], q["s"]);
			Assert.Equal(5, q.GetInt32("n"));
			Assert.Equal("b", q["l", 1]);

			Exception e = Assert.Throws<Exception>(() => q.TextIn("a=\"1\"\r\n\r\nb \"2\"\r\n"));
			Assert.Equal("Library.Packet - Invalid format in line 3", e.Message);
		}

		[Fact]
		public void Markup()
		{
			Packet p = new Packet();
			Packet sub = new Packet();
			sub["x"] = (short) 7;
			p["sub"] = sub;
			p["f", 0] = new byte[] { 0, 255, 9 };
			p["d"] = new DateTime(2026, 12, 10, 8, 0, 0);

			Packet q = new Packet();
			// The test adds the root element itself and passes its name to MarkupIn, and the
			// short, the bytes and the DateTime come back with their types.
			q.MarkupIn("<Packet>" + p.MarkupOut(true) + "</Packet>", "Packet");
			Assert.Equal((short) 7, q.GetPacket("sub")["x"]);
			Assert.Equal(new byte[] { 0, 255, 9 }, q.GetFile("f", 0));
			Assert.Equal(p["d"], q["d"]);

			Exception e = Assert.Throws<Exception>(() => q.MarkupIn("<Other></Other>", "Packet"));
			Assert.Contains("Invalid root", e.Message);
		}

		[Fact]
		public void Base64()
		{
			Packet p = new Packet();
			p["name"] = "Ada";
			p["n", 0] = 1;

			Packet q = new Packet();
			q.Base64In(p.Base64Out());
			Assert.Equal("Ada", q["name"]);
			Assert.Equal(1, q["n", 0]);
			Assert.Equal(p.MarkupOut(true), q.MarkupOut(true));
		}

		[Fact]
		public void Checksums()
		{
			Packet p = new Packet();
			p["a"] = 1;
			// Untyped markup writes a tab-indented element with a Data attribute and no Type
			// attribute.
			Assert.Equal("\t<a Data=\"1\"/>\r\n", p.MarkupOut(false));
			Assert.Equal(0xC1D8, p.GetCRC16());
			Assert.Equal(0xBDA93BB2L, p.GetCRC32());

			p["a"] = 2;
			Assert.NotEqual(0xC1D8, p.GetCRC16());
			Assert.NotEqual(0xBDA93BB2L, p.GetCRC32());
		}
	}
}
