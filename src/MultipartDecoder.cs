/*
 * Splits a multipart body into parts, each returned as its parsed header lines paired with its
 * body bytes. Decode finds each delimiter with Find, copies the part out with Substring, and lets
 * HttpStream read header lines off the front and the rest as body. Parsing stops at the first
 * delimiter not followed by CRLF, such as a closing one ending in two dashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quatezo.Emulator
{
	public static class MultipartDecoder
	{
		public static Tuple<HttpHeaders, byte[]>[] Decode(byte[] content, string boundary)
		{
			List<Tuple<HttpHeaders, byte[]>> bodies = new List<Tuple<HttpHeaders, byte[]>>();
			int partStart = 0;
			while (Find(content, partStart, "--" + boundary + "\r\n") == partStart)
			{
				// Skips the two dashes, the boundary and the CRLF: with boundary "xyz" at offset
				// 0, the headers start at 0+3+4=7.
				int headerStart = partStart + boundary.Length + 4;
				int bodyEnd = Find(content, headerStart, "\r\n--" + boundary);
				byte[] headers = Substring(content, headerStart, bodyEnd - headerStart);
				HttpHeaders result = new HttpHeaders();
				using (MemoryStream stream = new MemoryStream(headers))
				{
					using (HttpStream httpStream = new HttpStream(stream))
					{
						string key, value;
						while (httpStream.ReadHeaderLine(out key, out value))
							result[key] = value;
						// The body can never be longer than the part's bytes, so a buffer of that
						// size always holds it.
						byte[] buf = new byte[headers.Length];
						int offset = 0, len;
						while ((len = httpStream.Read(buf, offset, headers.Length - offset)) > 0)
							offset += len;
						byte[] body = new byte[offset];
						Array.Copy(buf, body, offset);
						bodies.Add(Tuple.Create(result, body));
					}
				}
				// Steps over the CRLF before the next delimiter, so the loop test finds "--" at
				// partStart.
				partStart = bodyEnd + 2;
			}

			return bodies.ToArray();
		}

		private static byte[] Substring(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}

		/// <summary>
		/// Returns the index where the match for find begins, or -1; searching "ab" in "xab"
		/// completes at i=2 and returns 2-2+1=1.
		/// </summary>
		private static int Find(byte[] data, int offset, string find)
		{
			int matched = 0;
			for (int i = offset; i < data.Length; ++i)
			{
				if (data[i] == find[matched])
				{
					++matched;
					if (matched == find.Length)
						return i - matched + 1;
				}
				else
					matched = data[i] == find[0] ? 1 : 0;
			}

			return -1; // not found
		}
	}
}
