using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Telderix.Applications.Common
{
	/// <summary>
	/// String, date, time and network helpers shared across the suite, all exposed as extension
	/// methods.
	/// </summary>
	public static class ExtensionMethods
	{
		public static string ToTitleCase(this string text)
		{
			// Title casing follows the calling thread's culture, so the same input can give
			// different output on differently configured threads.
			return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(text);
		}

		/// <summary>
		/// Characters with no mapping below are dropped silently rather than replaced. For example
		/// "Caf€" becomes "Caf" because the euro sign has no branch. Null and empty input are
		/// returned unchanged.
		/// </summary>
		public static string UTF8ToASCII(this string text)
		{
			StringBuilder sb;

			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			sb = new StringBuilder();
			foreach (char c in text)
			{
				//Characters 0 to 31 are control characters.
				//Characters 32 to 126 are the standard ASCII characters
				if (c > 31 && c < 127)
				{
					sb.Append(c);
				}
				//163 is the pound symbol.
				else if (163 == c || '\t' == c || '\n' == c || '\r' == c)
				{
					sb.Append(c);
				}
				//Enhanced HTML character codes
				else if (161 == c)
				{
					sb.Append('!');
				}
				else if (166 == c)
				{
					sb.Append('|');
				}
				else if (169 == c)
				{
					sb.Append("(C)");
				}
				else if (171 == c)
				{
					sb.Append("<<");
				}
				else if (174 == c)
				{
					sb.Append("(R)");
				}
				else if (175 == c)
				{
					sb.Append('-');
				}
				else if (187 == c)
				{
					sb.Append(">>");
				}
				else if (188 == c)
				{
					sb.Append("1/4");
				}
				else if (189 == c)
				{
					sb.Append("1/2");
				}
				else if (190 == c)
				{
					sb.Append("3/4");
				}
				else if (191 == c)
				{
					sb.Append('?');
				}
				else if (192 <= c && c <= 197)
				{
					sb.Append('A');
				}
				else if (199 == c)
				{
					sb.Append('C');
				}
				else if (200 <= c && c <= 203)
				{
					sb.Append('E');
				}
				else if (204 <= c && c <= 207)
				{
					sb.Append('I');
				}
				else if (208 == c)
				{
					sb.Append('D');
				}
				else if (209 == c)
				{
					sb.Append('N');
				}
				else if (210 <= c && c <= 214)
				{
					sb.Append('O');
				}
				else if (215 == c)
				{
					sb.Append('x');
				}
				else if (216 == c)
				{
					sb.Append('O');
				}
				else if (217 <= c && c <= 220)
				{
					sb.Append('U');
				}
				else if (221 == c)
				{
					sb.Append('Y');
				}
				else if (223 == c)
				{
					sb.Append('B');
				}
				else if (224 <= c && c <= 229)
				{
					sb.Append('a');
				}
				else if (231 == c)
				{
					sb.Append('c');
				}
				else if (232 <= c && c <= 235)
				{
					sb.Append('e');
				}
				else if (236 <= c && c <= 239)
				{
					sb.Append('i');
				}
				else if (240 == c || 248 == c || (242 <= c && c <= 246))
				{
					sb.Append('o');
				}
				else if (241 == c)
				{
					sb.Append('n');
				}
				else if (247 == c)
				{
					sb.Append('/');
				}
				else if (249 <= c && c <= 252)
				{
					sb.Append('u');
				}
				else if (253 == c || 255 == c)
				{
					sb.Append('y');
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Uses the current culture's calendar and digits; only the pattern is fixed.
		/// </summary>
		public static string ToBlmDateFormat(this DateTime date)
		{
			return date.ToString("yyyy-MM-dd HH:mm:ss");
		}

		public static string ToRtdDateTimeFormat(this DateTime date)
		{
			return date.ToString("dd-MM-yyyy HH:mm:ss");
		}

		public static string ToRtdDateFormat(this DateTime date)
		{
			return date.ToString("dd-MM-yyyy");
		}

		/// <summary>
		/// Throws on null text, because Length is read before the null check in the overload.
		/// </summary>
		public static string TrimToLastWord(this string text)
		{
			return TrimToLastWord(text, text.Length);
		}

		/// <summary>
		/// Cuts to maxLength, then back to the last space so no word is split. For example "hello
		/// big world" with 10 gives "hello big" (cut "hello big ", space at 9). With no space after
		/// index 0 the hard cut is kept. A maxLength of zero or less returns the text untouched.
		/// </summary>
		public static string TrimToLastWord(this string text, int maxLength)
		{
			string trimmedString = text;

			if (maxLength > 0 && null != trimmedString && trimmedString.Length > maxLength)
			{
				trimmedString = trimmedString.Substring(0, maxLength);

				// The search starts at maxLength, but the string is now exactly maxLength long, so
				// it scans from the end.
				int lastSpacePosition = trimmedString.LastIndexOf(" ", maxLength);
				if (lastSpacePosition > 0)
				{
					trimmedString = trimmedString.Substring(0, lastSpacePosition).Trim();
				}
			}

			return trimmedString;
		}

		public static int Occurs(this string text, char target)
		{
			int count = 0;
			foreach (char c in text)
			{
				if (c == target)
				{
					count++;
				}
			}

			return count;
		}

		public static string Escape(this string text)
		{
			return SecurityElement.Escape(text);
		}

		/// <summary>
		/// Unlike UTF8ToASCII, tabs are always dropped here. When keepCarriageReturnLineFeed is
		/// false, CR and LF are dropped as well. Throws on null text.
		/// </summary>
		public static string ConvertToStandardAscii(this string text, bool keepCarriageReturnLineFeed = true)
		{
			// Indexed by code minus 128, so it must keep exactly 41 entries covering 128 to 168.
			// For example 130 maps to index 2, 'e'.
			char[] nonStandardAscii = new char[] {  'C', 'u', 'e', 'a', 'a', 'a', 'a', 'c', 'e', 'e', 'e', 'i', 'i', 'i', 'A', //128-142
													'A', 'E', ' ', ' ', 'o', 'o', 'o', 'u', 'u', 'y', 'O', 'U', 'c', '#', '#', //143-157
													'#', 'f', 'a', 'i', 'o', 'u', 'n', 'N', 'a', 'o', '?'}; //158-168

			StringBuilder sb = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				//Characters 32 to 126 are the standard ASCII characters
				if (c >= 32 && c <= 126)
				{
					sb.Append(c);
				}
				//Characters 128 to 168 are non-standard ASCII that we want to translate
				else if (c >= 128 && c <= 168)
				{
					// Safe only because the range check above bounds the index to 0..40.
					sb.Append(nonStandardAscii[c - 128]);
				}
				//Chracter 174 is a left pointing double angle quotation mark.
				else if (174 == c)
				{
					sb.Append('<');
				}
				//Chracter 175 is a right pointing double angle quotation mark.
				else if (175 == c)
				{
					sb.Append('>');
				}
				//If we have requested the carriage returns and line feeds keep them
				else if(keepCarriageReturnLineFeed)
				{
					if('\r' == c ||'\n' == c)
					{
						sb.Append(c);
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Zero parts are skipped, and milliseconds always close the string. For example 1 day, 2
		/// h, 0 m, 5 s, 0 ms gives "1 day, 2 hours, 5 seconds, 0 milliseconds". A negative interval
		/// has all parts negative, so it gives "0 milliseconds".
		/// </summary>
		public static string ToLongString(this TimeSpan interval)
		{
			StringBuilder sb = new StringBuilder();

			// Days is not capped, so 40 days prints as "40 days", not weeks or months.
			if (interval.Days > 0)
			{
				if (1 == interval.Days)
				{
					sb.Append("1 day, ");
				}
				else
				{
					sb.AppendFormat("{0} days, ", interval.Days);
				}
			}

			if (interval.Hours > 0)
			{
				if (1 == interval.Hours)
				{
					sb.Append("1 hour, ");
				}
				else
				{
					sb.AppendFormat("{0} hours, ", interval.Hours);
				}
			}

			if (interval.Minutes > 0)
			{
				if (1 == interval.Minutes)
				{
					sb.Append("1 minute, ");
				}
				else
				{
					sb.AppendFormat("{0} minutes, ", interval.Minutes);
				}
			}

			if (interval.Seconds > 0)
			{
				if (1 == interval.Seconds)
				{
					sb.Append("1 second, ");
				}
				else
				{
					sb.AppendFormat("{0} seconds, ", interval.Seconds);
				}
			}

			if (interval.Milliseconds > 0)
			{
				if (1 == interval.Milliseconds)
				{
					sb.Append("1 millisecond");
				}
				else
				{
					sb.AppendFormat("{0} milliseconds", interval.Milliseconds);
				}
			}
			else
			{
				sb.Append("0 milliseconds");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Removes everything up to and including the first dot only. "a.b.example.com" gives
		/// "b.example.com". A host with no dot comes back whole, since IndexOf returns -1 and the
		/// cut starts at 0.
		/// </summary>
		public static string DomainName(this Uri uri)
		{
			//Gets the URI domain name without the prefix. For instance www.myco.com becomes myco.com
			return uri.Host.Substring(uri.Host.IndexOf('.') + 1);
		}

		/// <summary>
		/// Only these characters split words, so tabs, newlines and commas do not separate words.
		/// Empty pieces from repeated delimiters are not counted.
		/// </summary>
		public static int WordCount(this string text)
		{
			char[] delimiters = new[] { ' ', '.', '?', '!', '&' };
			return text.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Length;
		}

		/// <summary>
		/// Only rejects ASCII digits. Punctuation, spaces and an empty string all count as
		/// alphabetic.
		/// </summary>
		public static bool IsAlphabetic(this string text)
		{
			return -1 == text.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
		}

		public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
		{
			foreach (T item in enumerable)
			{
				action(item);
			}
		}

		/// <summary>
		/// Returns on the first matching filter. Blank filters are skipped, and each non-string
		/// item throws while iterating.
		/// </summary>
		public static bool MatchesFilter(this string inputString, IEnumerable list, bool ignoreCase = true)
		{
			bool isMatching = false;

			// Only the input is lowered here; filters are lowered per branch below.
			string loweredInput = ignoreCase ? inputString.ToLower() : inputString;
			foreach (string filter in list)
			{
				if (!string.IsNullOrEmpty(filter.Trim()))
				{
					//If the filter is an asterisk, match anything
					if ("*" == filter)
					{
						isMatching = true;
						break;
					}
					//Only match a part of the domain as the name does not always end .com or .net
					else if ('.' == filter[0] && loweredInput.EndsWith(filter, ignoreCase, null))
					{
						isMatching = true;
						break;
					}
					else if (ignoreCase)
					{
						if (loweredInput.Contains(filter.ToLower()))
						{
							isMatching = true;
							break;
						}
					}
					else
					{
						if (loweredInput.Contains(filter))
						{
							isMatching = true;
							break;
						}
					}
				}
			}

			return isMatching;
		}

		/// <summary>
		/// Any exception, including an invalid pattern, is logged and that filter is skipped; the
		/// scan goes on with the next filter.
		/// </summary>
		public static bool MatchesRegExFilter(this string inputString, IEnumerable list, bool ignoreCase = true)
		{
			bool isMatching = false;

			foreach (string filter in list)
			{
				try
				{
					if (!string.IsNullOrEmpty(filter.Trim()))
					{
						if (ignoreCase)
						{
							isMatching = Regex.IsMatch(inputString, filter, RegexOptions.IgnoreCase);
						}
						else
						{
							isMatching = Regex.IsMatch(inputString, filter);
						}

						if (isMatching) break;
					}
				}
				catch (Exception ex)
				{
					//An error occurred matching the input against the filter. The most likely cause is an invalid filter format.
					TraceIt.Singleton.LogError("Unexpected exception : {0}", ex);
				}
			}
			return isMatching;
		}

		/// <summary>
		/// Bit numbers run from 0 to 31. Negative values are masked to their low 5 bits rather
		/// than rejected.
		/// </summary>
		public static int SetBit(this int input, int bitNumber, bool setBit)
		{
			if (bitNumber > 31)
			{
				throw new ArgumentException("The bitNumber can't exceed the size of an int.", "bitNumber");
			}

			int mask = 1 << bitNumber;
			if (setBit)
			{
				//Set the bit at the bitNumber location
				input |= mask;
			}
			else
			{
				//Clear the bit at the bitNumber location
				input &= ~mask;
			}

			return input;
		}

		public static string NetworkAddress(this TcpClient client)
		{
			//Returns an identification string with which the client can be uniquely identified on the network.
			IPEndPoint remoteIpEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
			return string.Format("{0}:{1}", remoteIpEndPoint.Address, remoteIpEndPoint.Port);
		}

		/// <summary>
		/// No offset or "Z" is written, so the value carries no time zone.
		/// </summary>
		public static string ToISO8601DateTimeString(this DateTime dt)
		{
			// ISO 8601:2004 - http://en.wikipedia.org/wiki/ISO_8601
			return dt.ToString("yyyy-MM-ddTHH:mm:ss");
		}
	}
}
