/*
 * Static helpers that read values out of discovery text and fetch a URL body; each returns null
 * instead of throwing when input is missing or the request fails.
 */
using System;
using System.IO;
using System.Net;

namespace DRADEVIO.OpenApiSDK.util
{
	public class HttpMethods
	{
		/// <summary>
		/// メッセージのヘッダ行 "TAG: value" の値。タグ名は全体一致 (大文字小文字は区別しない)。なければ null
		/// </summary>
		public static string GetTagValue(string tag, string message)
		{
			if (tag == null || message == null)
				return null;
			foreach (string line in message.Split('\n'))
			{
				int colon = line.IndexOf(':');
				if (colon > 0 && String.Compare(line.Substring(0, colon).Trim(), tag, true) == 0)
					return line.Substring(colon + 1).Trim(' ', '\r', '\0');
			}
			return null;
		}

		/// <summary>
		/// USN の uuid の末尾 12 桁を MAC アドレス (00:11:22:33:44:55) にする。取れなければ null
		/// </summary>
		public static string UsnToMacAddress(string usn)
		{
			if (usn == null)
				return null;
			string uuid = usn.Replace("uuid:", "");
			// Cuts a suffix such as "::upnp:rootdevice" before the dashes are stripped.
			int end = uuid.IndexOf("::");
			if (end >= 0)
				uuid = uuid.Substring(0, end);
			uuid = uuid.Replace("-", "");
			if (uuid.Length < 12)
				return null;
			// "uuid:abcd-0011-2233-4455::x" becomes "abcd001122334455", whose last 12 digits give
			// "00:11:22:33:44:55".
			uuid = uuid.Substring(uuid.Length - 12);
			string mac = uuid.Substring(0, 2);
			for (int i = 2; i < 12; i += 2)
				mac += ":" + uuid.Substring(i, 2);
			return mac;
		}

		/// <summary>
		/// url を GET する (proxy が null なら直接)。本文、失敗なら null
		/// </summary>
		public static string HttpRequest(string url, IWebProxy proxy)
		{
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				req.Proxy = proxy;
				// Timeouts after 5000 ms, HTTP error statuses and bad URLs all reach the catch and
				// yield null.
				req.Timeout = 5000;
				using (WebResponse res = req.GetResponse())
				using (StreamReader reader = new StreamReader(res.GetResponseStream()))
				{
					return reader.ReadToEnd();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
