using System;
using System.Collections.Generic;
using System.Linq;
using HexCodes = System.Collections.Generic.Dictionary<char, byte>;

static class HexCodec
{
	private static readonly HexCodes hexCodes;

		/// <summary>
		/// Each value is the character's index; a repeated character throws.
		/// </summary>
		static HexCodec() => hexCodes = StringResources.GetString(38623).Select((ch, i) => new {Char = ch, Value = (byte)i}).ToDictionary(a => a.Char, a => a.Value);

		public static byte[] Decode(string a)
	{
				// Null returns null; empty input returns an empty array.
				if (a == null)
		{
			return null;
		}
				byte[] array = new byte[a.Length];
		for (int num = 0; num < array.Length; num++)
		{
			array[num] = Decode(a[num]);
		}
				return array;
	}

		private static byte Decode(char a)
	{
		// Lowercase input matches only through uppercase table keys.
		if (!hexCodes.TryGetValue(char.ToUpper(a), out var value))
		{
			throw new ArgumentException($"Invalid digit {a} in hexadecimal number", "hex");
		}
				return value;
	}
}
