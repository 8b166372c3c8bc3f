// README の例: SDK を使うアプリケーション。
// AdvertiseServer (tcp://127.0.0.1:11002/RegistClient) に AdvertiseClient を登録し、
// 待ち受けポートに来る通知ごとに m_cObjIn を取って bootup / byebye を表示し、応答する。
// 起動: mono bin/Example.exe [key] [id] [待ち受けポート]
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods;
using DRADEVIO.OpenApiSDK.Inner.Base.DeviceManagement;

namespace Example
{
	class Program
	{
		static void Main(string[] args)
		{
			string key = args.Length > 0 ? args[0] : "Example";
			string id = args.Length > 1 ? args[1] : "1";
			int waitPort = args.Length > 2 ? int.Parse(args[2]) : 11010;

			TcpListener listener = new TcpListener(IPAddress.Loopback, waitPort);
			listener.Start();

			ChannelServices.RegisterChannel(new TcpClientChannel(), false);
			AdvertiseClientParameters server = (AdvertiseClientParameters)Activator.GetObject(
				typeof(AdvertiseClientParameters), "tcp://127.0.0.1:11002/RegistClient");
			AdvertiseClient client = new AdvertiseClient();
			client.m_cId = id;
			client.m_cProcessId = Process.GetCurrentProcess().Id;
			client.m_cWaitPort = waitPort;
			client.m_ifLoader = new InterfaceLoader();
			server.Regist(key, client);
			Console.WriteLine("registered key={0} id={1} port={2}", key, id, waitPort);

			byte[] bytes = new byte[256];
			while (true)
			{
				using (TcpClient notify = listener.AcceptTcpClient())
				{
					NetworkStream stream = notify.GetStream();
					for (int n = 0, r = 1; n < bytes.Length && r > 0; n += r)
						r = stream.Read(bytes, n, bytes.Length - n);
					object[] objIn = server.GetObjIn(key, id);
					if (objIn != null && (int)objIn[2] == 0)
					{
						foreach (object info in (object[])objIn[0])
							Print("bootup", info);
					}
					else if (objIn != null)
					{
						Print("byebye", objIn[1]);
					}
					stream.Write(bytes, 0, bytes.Length);
				}
			}
		}

		static void Print(string kind, object info)
		{
			string line = kind;
			if (info != null)
			{
				foreach (FieldInfo field in info.GetType().GetFields())
					line += " " + field.Name + "=" + field.GetValue(info);
			}
			Console.WriteLine(line);
		}
	}
}
