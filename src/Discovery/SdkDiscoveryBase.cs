using System;
using System.Collections;
using System.Configuration;
using System.Net;
using System.Net.Sockets;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery
{
	public class SdkDiscoveryBase
	{
		#region フィールド
		/// <summary>キー → AdvertiseClient の ArrayList</summary>
		public static Hashtable m_AdvertiseClientTable;
		/// <summary>キー → sAddressInfo の ArrayList</summary>
		public static Hashtable m_AddressInfoTable;
		#endregion

		#region パブリックメソッド
		/// <summary>
		/// SSDP ポート (ローカルアドレス:1900) を UDP でバインドできるか
		/// </summary>
		public static bool SSDPPortCheck()
		{
			try
			{
				using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					// Mono は SO_REUSEADDR を付けるので、外して他のソケットが持つポートを使用中と判定する
					sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
					sock.Bind(new IPEndPoint(GetLocalIPAddress(false), 1900));
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// ホスト名 (設定 LocalHostName があればその名前) の最初のアドレス (ipv6 なら IPv6, でなければ IPv4)。なければ null
		/// </summary>
		public static IPAddress GetLocalIPAddress(bool ipv6)
		{
			AddressFamily family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			string hostName = ConfigurationManager.AppSettings["LocalHostName"];
			foreach (IPAddress addr in Dns.GetHostAddresses(hostName != null ? hostName : Dns.GetHostName()))
			{
				if (addr.AddressFamily == family)
					return addr;
			}
			return null;
		}
		#endregion
	}
}
