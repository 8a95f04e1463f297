/*
 * Helpers for UTF-8 byte spans. They turn a range of bytes into a string, strip doubled escape
 * bytes, decode JSON string escapes and copy a span into an array. JsonDecode relies on the two
 * lookup tables and on GetUnicodeCharBytes to turn backslash sequences into bytes before the whole
 * buffer is decoded once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace DraleLio.Utils.TypeExtensions {
	public static class SpanExtensions {
		/// <summary>
		/// Maps the letter that follows a backslash to the byte it stands for; a quote and a
		/// backslash map to themselves.
		/// </summary>
		public static readonly Dictionary<byte, byte> JsonReverseSpecialChars =
			new Dictionary<byte, byte>() {
				{ (byte) '"', (byte) '"' },
				{ (byte) '\\', (byte) '\\' },
				{ (byte) 'b', (byte) '\b' },
				{ (byte) 'f', (byte) '\f' },
				{ (byte) 'n', (byte) '\n' },
				{ (byte) 'r', (byte) '\r' },
				{ (byte) 't', (byte) '\t' },
			};

		/// <summary>
		/// Hex digit values in both letter cases, used to read the digits after a backslash and
		/// 'u'.
		/// </summary>
		public static readonly Dictionary<byte, int> UnicodeCharValues =
			new Dictionary<byte, int>() {
				{ (byte) '0', 0 },
				{ (byte) '1', 1 },
				{ (byte) '2', 2 },
				{ (byte) '3', 3 },
				{ (byte) '4', 4 },
				{ (byte) '5', 5 },
				{ (byte) '6', 6 },
				{ (byte) '7', 7 },
				{ (byte) '8', 8 },
				{ (byte) '9', 9 },
				{ (byte) 'A', 10 },
				{ (byte) 'B', 11 },
				{ (byte) 'C', 12 },
				{ (byte) 'D', 13 },
				{ (byte) 'E', 14 },
				{ (byte) 'F', 15 },
				{ (byte) 'a', 10 },
				{ (byte) 'b', 11 },
				{ (byte) 'c', 12 },
				{ (byte) 'd', 13 },
				{ (byte) 'e', 14 },
				{ (byte) 'f', 15 }
			};

		private static readonly byte unicodePrefixByte = (byte) 'u';
		/// <summary>
		/// The UTF-8 form of a NUL char, a single zero byte, returned when no hex digit follows.
		/// </summary>
		private static readonly byte[] zeroCharArray = Encoding.UTF8.GetBytes(new[] { (char) 0 });
		/// <summary>
		/// Place values for the second, third and fourth digit from the right of a four-digit hex
		/// escape.
		/// </summary>
		private const int unicode2Mult	= 16;
		private const int unicode3Mult	= 16 * 16;
		private const int unicode4Mult	= 16 * 16 * 16;


		public static string GetUtf8String(this Span<byte> bytes) { return GetUtf8String(bytes, 0, bytes.Length); }
		public static string GetUtf8String(this ReadOnlySpan<byte> bytes) { return GetUtf8String(bytes, 0, bytes.Length); }

		public static string GetUtf8String(this byte[] bytes) { return GetUtf8String((ReadOnlySpan<byte>) bytes); }
		public static string GetUtf8String(this byte[] bytes, int startIndex, int length) { return GetUtf8String((ReadOnlySpan<byte>) bytes, startIndex, length); }

		public static string GetUtf8String(this Span<byte> bytes, int length) { return GetUtf8String(bytes, 0, length); }
		public static string GetUtf8String(this ReadOnlySpan<byte> bytes, int length) { return GetUtf8String(bytes, 0, length); }

		/// <summary>
		/// Returns an empty string when length is zero or less, or when startIndex is at or past
		/// the end. Otherwise the length is clamped to the bytes remaining: 10 bytes, start 8 and
		/// length 5 decode 2 bytes. Returns null if decoding throws.
		/// </summary>
		public static unsafe string GetUtf8String(this Span<byte> bytes, int startIndex, int length) {
			if(bytes == null) return null;
			int arrayLen = bytes.Length;
			if(length <= 0 || startIndex >= arrayLen) return String.Empty;

			if(startIndex > 0 || length != arrayLen)
				bytes = bytes.Slice(startIndex, startIndex + length > arrayLen ? arrayLen - startIndex : length);

			try {
				fixed(byte* bytesPtr = &bytes.GetPinnableReference()) {
					try { return Encoding.UTF8.GetString(bytesPtr, bytes.Length); }
					catch { }
				}
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Same range rules and null-on-exception result as the Span overload.
		/// </summary>
		public static unsafe string GetUtf8String(this ReadOnlySpan<byte> bytes, int startIndex, int length) {
			if(bytes == null) return null;
			int arrayLen = bytes.Length;
			if(length <= 0 || startIndex >= arrayLen) return String.Empty;

			if(startIndex > 0 || length != arrayLen)
				bytes = bytes.Slice(startIndex, startIndex + length > arrayLen ? arrayLen - startIndex : length);

			try {
				fixed(byte* bytesPtr = &bytes.GetPinnableReference()) {
					try { return Encoding.UTF8.GetString(bytesPtr, bytes.Length); }
					catch { }
				}
			}
			catch { }
			return null;
		}



		/// <summary>
		/// A run of escape bytes directly before charBeingEscaped is halved, so with a backslash
		/// escaping a quote, backslash-quote gives a quote and two backslashes then a quote give
		/// backslash-quote. A run before any other byte is kept whole, and an escape byte in the
		/// last position is never counted, so trailing escape bytes are kept.
		/// </summary>
		public static string RemoveEscapeChars(this ReadOnlySpan<byte> utf8Bytes, byte charBeingEscaped, byte escapeChar) {
			int len = utf8Bytes.Length;
			int lastByteNdx = len - 1;
			List<byte> byteList = new List<byte>(Math.Max(len - 1, 0));
			int numEscapeChar = 0;
			byte curByte;

			for(int curNdx=0; curNdx < len; curNdx++) {
				curByte = utf8Bytes[curNdx];

				if(curByte == charBeingEscaped) {
					if(numEscapeChar > 0) {
						numEscapeChar /= 2; //escapeChar must be doubled for a single occurance; divide by 2 to remove the escaping instances
						for(int i=0; i < numEscapeChar; i++)
							byteList.Add(escapeChar);
						numEscapeChar = 0;
					}
					byteList.Add(curByte);
				}else if(curByte == escapeChar && curNdx < lastByteNdx) {
					numEscapeChar++;
				}else if(numEscapeChar > 0) {
					for(int i=0; i < numEscapeChar; i++)
						byteList.Add(escapeChar);
					byteList.Add(curByte);
					numEscapeChar = 0;
				}else
					byteList.Add(curByte);
			}
			return Encoding.UTF8.GetString(byteList.ToArray());
		}


		/// <summary>
		/// A backslash before a mapped letter gives its control byte. Before 'u' it reads up to
		/// four hex digits as one UTF-8 encoded char, or a surrogate pair of two such escapes as
		/// one char. Before any other byte it is dropped and the byte kept. A trailing lone
		/// backslash is dropped.
		/// </summary>
		public static string JsonDecode(this ReadOnlySpan<byte> utf8Bytes) {
			int len = utf8Bytes.Length;
			List<byte> byteList = new List<byte>(Math.Max(len - 1, 0));
			bool nextCharIsSpecial = false;
			byte curByte, mapByte;

			for(int curNdx=0; curNdx < len; curNdx++) {
				curByte = utf8Bytes[curNdx];

				// This byte follows a backslash, which was itself not written to the output.
				if(nextCharIsSpecial) {
					nextCharIsSpecial = false;
					if(JsonReverseSpecialChars.TryGetValue(curByte, out mapByte)) {
						byteList.Add(mapByte);
					}else if(curByte == unicodePrefixByte) {
						//decode unicode char
						curNdx++;
						// For "u00e9", curNdx moves to the first digit and four digits give 0xE9,
						// which is written as its two UTF-8 bytes. Adding numChars minus 1 leaves
						// curNdx on the last digit, and the loop's increment steps past it. A
						// trailing backslash and u reads no digits and yields a NUL char.
						byteList.AddRange(GetUnicodeCharBytes(utf8Bytes, curNdx, out int numChars));
						// Skips the bytes consumed. With no digits, numChars is 0, so the byte
						// after 'u' is read again as plain text after a NUL char's bytes.
						curNdx += numChars - 1;
					}else{
						byteList.Add(curByte);
					}
				}else if(curByte == (byte) '\\') {
					nextCharIsSpecial = true;
				}else{
					byteList.Add(curByte);
				}
			}

			return Encoding.UTF8.GetString(byteList.ToArray());
		}


		/// <summary>
		/// Writes each item in turn from targetIndex onward; a target array too short for the span
		/// throws when the write passes its end.
		/// </summary>
		public static void CopyTo<T>(this ReadOnlySpan<T> source, T[] target, int targetIndex) {
			if(source == null)
				return;
			foreach(T item in source) {
				target[targetIndex] = item;
				targetIndex++;
			}
		}


		public static byte[] GetUnicodeCharBytes(this ReadOnlySpan<byte> utf8Bytes, int startIdx, out int numChars) {
			numChars = 0;
			if(utf8Bytes == null)
				return zeroCharArray;
			// Limits reading to the bytes left after startIdx, so a short tail such as "4A" at the
			// end is read as two digits.
			int maxChars = Math.Min(4, utf8Bytes.Length - startIdx);
			int[] charValues = new int[maxChars];
			while(numChars < maxChars) {
				if(!UnicodeCharValues.TryGetValue(utf8Bytes[startIdx + numChars], out int intVal))
					break;
				charValues[numChars] = intVal;
				numChars++;
			}

			char unicodeChar;
			// Digits are combined most significant first: "004A" gives 0*4096 + 0*256 + 4*16 + 10
			// = 74, the char 'J'.
			if(numChars == 4) unicodeChar = (char) (charValues[0] * unicode4Mult
					+ charValues[1] * unicode3Mult + charValues[2] * unicode2Mult + charValues[3]);
			else if(numChars == 3) unicodeChar = (char) (charValues[0] * unicode3Mult
					+ charValues[1] * unicode2Mult + charValues[2]);
			else if(numChars == 2) unicodeChar = (char) (charValues[0] * unicode2Mult + charValues[1]);
			else if(numChars == 1) unicodeChar = (char) charValues[0];
			else return zeroCharArray;

			// A high surrogate followed by an escaped low surrogate ("\uD83D\uDE00") is one char
			// outside the basic plane: the second escape is consumed too and the pair encoded.
			if(char.IsHighSurrogate(unicodeChar) && utf8Bytes.Length - startIdx >= 10
					&& utf8Bytes[startIdx + 4] == (byte) '\\' && utf8Bytes[startIdx + 5] == unicodePrefixByte) {
				int lowChar = 0, lowIdx = startIdx + 6;
				for(; lowIdx < startIdx + 10 && UnicodeCharValues.TryGetValue(utf8Bytes[lowIdx], out int intVal); lowIdx++)
					lowChar = lowChar * unicode2Mult + intVal;
				// The low half must have exactly four hex digits and be a low surrogate. Otherwise
				// only the high surrogate is encoded on its own and the following escape is
				// decoded separately.
				if(lowIdx == startIdx + 10 && char.IsLowSurrogate((char) lowChar)) {
					// Four digits, the backslash and 'u', and four more digits make 10 bytes
					// consumed in total.
					numChars += 6;
					return Encoding.UTF8.GetBytes(new[] { unicodeChar, (char) lowChar });
				}
			}

			return Encoding.UTF8.GetBytes(new[] { unicodeChar });
		}
	}
}
