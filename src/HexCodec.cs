/*
 * Maps each character to a byte through a table built once from a resource string, giving one
 * output byte per input character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HexCodes = System.Collections.Generic.Dictionary<char, byte>;

static class HexCodec
{
	private static readonly HexCodes hexCodes;

		/// <summary>
		/// A character's value is its index in the resource string; a repeated character would make
		/// ToDictionary throw.
		/// </summary>
		static HexCodec() => hexCodes = StringResources.GetString(38623).Select((ch, i) => new {Char = ch, Value = (byte)i}).ToDictionary(a => a.Char, a => a.Value);

		public static byte[] Decode(string hex)
	{
				if (hex == null)
		{
			return null;
		}
				byte[] array = new byte[hex.Length];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = Decode(hex[i]);
		}
				return array;
	}

		private static byte Decode(char digit)
	{
		// Upper-casing first lets lowercase input match uppercase table entries.
		if (!hexCodes.TryGetValue(char.ToUpper(digit), out var value))
		{
			throw new ArgumentException($"Invalid digit {digit} in hexadecimal number", "hex");
		}
				return value;
	}
}
