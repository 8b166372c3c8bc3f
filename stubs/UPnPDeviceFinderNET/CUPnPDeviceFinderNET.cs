// スタブ: Windows の UPnP デバイスファインダの代わり。Impl/UPnPDeviceFinderNET.dll として読み込まれる。
// uri を ST にした M-SEARCH を SSDP アドレス (設定 SsdpAddress, 既定 239.255.255.250:1900) に送り、
// 応答した機器を SDK のローカルアドレス:11003 に "NTS: ssdp:alive / BASEURL / USN" で中継する。
// 最初の検索の後に SEARCHCOMPLETE を送り、数秒ごとに検索し直して、応答しなくなった機器を ssdp:byebye で中継する。
using System;
using System.Collections;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;

namespace UPnPDeviceFinderNET
{
	public class CUPnPDeviceFinderNET
	{
		public static void AsyncFindUPnPDeviceA(string uri)
		{
			Thread th = new Thread(() => Find(uri));
			th.IsBackground = true;
			th.Start();
		}

		static void Find(string uri)
		{
			string[] ssdp = (ConfigurationManager.AppSettings["SsdpAddress"] ?? "239.255.255.250:1900").Split(':');
			IPEndPoint searchTo = new IPEndPoint(IPAddress.Parse(ssdp[0]), int.Parse(ssdp[1]));
			IPAddress local = SdkDiscoveryBase.GetLocalIPAddress(false);
			IPEndPoint server = new IPEndPoint(local, 11003);

			// USN → LOCATION
			Hashtable known = new Hashtable();
			// Devices are tracked only by repeating M-SEARCH every five seconds. Unlike the
			// Windows UPnP device finder, which also reacts to announcements, the stub never
			// listens for NOTIFY, so a byebye is relayed only after a device stops answering.
			for (bool first = true; ; first = false)
			{
				Hashtable found = Search(local, searchTo, uri);
				foreach (DictionaryEntry device in found)
				{
					if (!known.Contains(device.Key))
						Relay(server, "NTS: ssdp:alive\r\nBASEURL: " + device.Value + "\r\nUSN: " + device.Key + "\r\n", true);
				}
				foreach (DictionaryEntry device in known)
				{
					if (!found.Contains(device.Key))
						Relay(server, "NTS: ssdp:byebye\r\nBASEURL: " + device.Value + "\r\nUSN: " + device.Key + "\r\n", true);
				}
				known = found;
				if (first)
					Relay(server, "SEARCHCOMPLETE\r\n", false);
				Thread.Sleep(5000);
			}
		}

		// M-SEARCH を送り、2 秒の間に応答した機器を集める
		static Hashtable Search(IPAddress local, IPEndPoint searchTo, string uri)
		{
			Hashtable found = new Hashtable();
			using (UdpClient udp = new UdpClient(new IPEndPoint(local, 0)))
			{
				byte[] msg = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + searchTo + "\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + uri + "\r\n\r\n");
				udp.Send(msg, msg.Length, searchTo);
				udp.Client.ReceiveTimeout = 2000;
				try
				{
					while (true)
					{
						IPEndPoint from = null;
						string res = Encoding.ASCII.GetString(udp.Receive(ref from));
						string usn = Header(res, "USN");
						if (usn != null)
							found[usn] = Header(res, "LOCATION");
					}
				}
				catch (SocketException)
				{
				}
			}
			return found;
		}

		static string Header(string msg, string name)
		{
			Match m = Regex.Match(msg, "^" + name + ":[ ]*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : null;
		}

		// server に送り、waitReply なら応答 (Notify Accept) を待つ
		static void Relay(IPEndPoint server, string msg, bool waitReply)
		{
			try
			{
				using (TcpClient client = new TcpClient())
				{
					client.Connect(server);
					byte[] bytes = Encoding.ASCII.GetBytes(msg);
					client.GetStream().Write(bytes, 0, bytes.Length);
					if (waitReply)
						client.GetStream().Read(new byte[256], 0, 256);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
