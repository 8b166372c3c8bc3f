// スタブ: 機器の代わり。自分のアドレスから SSDP の NOTIFY を送り、デバイス記述を HTTP (ポート 80) で返す。
// 起動: mono bin/Device.exe <アドレス> [記述 XML ファイル | -] [NOTIFY 先 (既定 239.255.255.250:1900)]
// 記述ファイルがなければ HTTP は返さない (SNMP だけで分かる機器)。
// 起動時に ssdp:alive を 3 回送り、自分のアドレス:1900 で M-SEARCH に応答する。
// Enter で HTTP を止め、ssdp:byebye を 3 回送って終わる。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Device
{
	class Program
	{
		const string NT = "http://www.dradevio.com/service/";

		static UdpClient s_Udp;
		static string s_Location;
		static string s_Usn;

		static void Main(string[] args)
		{
			IPAddress address = IPAddress.Parse(args[0]);
			string description = args.Length > 1 && args[1] != "-" ? File.ReadAllText(args[1]) : null;
			string[] target = (args.Length > 2 ? args[2] : "239.255.255.250:1900").Split(':');
			IPEndPoint notifyTo = new IPEndPoint(IPAddress.Parse(target[0]), int.Parse(target[1]));

			// MAC アドレスは 02:00 と IPv4 アドレスの 4 バイト
			string mac = "0200" + BitConverter.ToString(address.GetAddressBytes()).Replace("-", "");
			s_Usn = "uuid:00000000-0000-0000-0000-" + mac + "::" + NT;
			s_Location = "http://" + address + "/OpenAPI/DeviceDescription/";
			s_Udp = new UdpClient(new IPEndPoint(address, 1900));

			HttpListener http = null;
			if (description != null)
			{
				http = new HttpListener();
				http.Prefixes.Add(s_Location);
				http.Start();
				Start(() => ServeDescription(http, Encoding.UTF8.GetBytes(description)));
			}
			Start(AnswerSearch);

			Notify(notifyTo, "ssdp:alive");
			Console.WriteLine("alive {0} {1}", address, s_Usn);
			Console.ReadLine();
			if (http != null)
				http.Close();
			Notify(notifyTo, "ssdp:byebye");
			Console.WriteLine("byebye {0}", s_Usn);
		}

		static void Start(ThreadStart work)
		{
			Thread th = new Thread(work);
			th.IsBackground = true;
			th.Start();
		}

		static void Notify(IPEndPoint to, string nts)
		{
			string msg = "NOTIFY * HTTP/1.1\r\nHOST: " + to + "\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: " + s_Location
				+ "\r\nNT: " + NT + "\r\nNTS: " + nts + "\r\nUSN: " + s_Usn + "\r\n\r\n";
			byte[] bytes = Encoding.ASCII.GetBytes(msg);
			for (int i = 0; i < 3; i++)
			{
				s_Udp.Send(bytes, bytes.Length, to);
				Thread.Sleep(100);
			}
		}

		static void ServeDescription(HttpListener http, byte[] body)
		{
			try
			{
				while (true)
				{
					HttpListenerContext ctx = http.GetContext();
					ctx.Response.ContentType = "text/xml";
					ctx.Response.OutputStream.Write(body, 0, body.Length);
					ctx.Response.Close();
				}
			}
			catch (Exception)
			{
			}
		}

		// NT か ssdp:all の M-SEARCH に LOCATION と USN を返す
		static void AnswerSearch()
		{
			while (true)
			{
				IPEndPoint from = null;
				string msg = Encoding.ASCII.GetString(s_Udp.Receive(ref from));
				if (msg.StartsWith("M-SEARCH") && (msg.Contains(NT) || msg.Contains("ssdp:all")))
				{
					// Unlike a UPnP device, the stub answers at once instead of after a random
					// delay up to MX, does not check MAN, and leaves out the EXT and SERVER
					// headers that UPnP search responses must carry.
					byte[] res = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nST: " + NT
						+ "\r\nUSN: " + s_Usn + "\r\nLOCATION: " + s_Location + "\r\n\r\n");
					s_Udp.Send(res, res.Length, from);
				}
			}
		}
	}
}
