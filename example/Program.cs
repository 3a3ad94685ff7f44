/*
 * Builds an order packet with a nested customer packet and three indexed item packets, prints it
 * through the text, JSON and markup writers, then packs it to Base64 and reads that into a fresh
 * packet. The lookups and checksums then run on the copy, so they show what survived the Base64
 * round trip.
 */
using System;
using Library;

namespace Example
{
	/// <summary>
	/// A short tour of Library.Packet: fill a packet, write it out in each format, pack it and read it back
	/// </summary>
	public class Program
	{
		/// <summary>
		/// Entry point
		/// </summary>
		public static void Main(string[] args)
		{
			Packet order = new Packet();
			order["id"] = "A-1001";
			order["total"] = 12.5;
			order["paid"] = true;
			order["date"] = new DateTime(2026, 12, 10, 9, 30, 0);

			Packet customer = new Packet();
			customer["name"] = "Ada Lovelace";
			customer["city"] = "London";
			order["customer"] = customer;

			for (int i = 0; i < 3; i++) {
				Packet item = new Packet();
				item["sku"] = "S" + i;
				item["qty"] = i + 1;
				order["items", i] = item;
			}

			Console.WriteLine("Text:\r\n" + customer.TextOut());
			Console.WriteLine("JSON:\r\n" + order.ExportJSON() + "\r\n");
			Console.WriteLine("Markup:\r\n" + order.MarkupOut(false));

			string packed = order.Base64Out();
			Console.WriteLine("Base64: " + packed.Substring(0, 40) + "... (" + packed.Length + " characters)");

			Packet copy = new Packet();
			copy.Base64In(packed);
			Console.WriteLine("Read back, customer.name: " + copy.GetChainLink("customer.name"));
			// The item written at i = 2 has sku "S2" and qty 3 (i + 1), so this path selects that
			// item by a field value.
			Console.WriteLine("Read back, items[sku=S2].qty: " + copy.GetChainLink("items[sku=S2].qty"));
			Console.WriteLine("CRC16: 0x" + copy.GetCRC16().ToString("X4") + ", CRC32: 0x" + copy.GetCRC32().ToString("X8"));
		}
	}
}
