/*
 * Listens for SSDP multicast notifications on UDP port 1900 of the local address, keeps only those
 * whose NT header names m_ServiceName, and passes them on to DoAdvertiseByebye. Initialize must
 * run before StartServer, because every logging path uses m_debuglog and Initialize is what
 * creates it. StartServer starts the WatchClients thread and then blocks for good in a loop that
 * issues one BeginReceiveFrom at a time. The shared ReceiveStateObject carries each datagram
 * through ReceiveMessage, DecodeReceivedMessage and CanAdvertiseByebye. Its ManualResetEvent is
 * set in the callback's finally block, which lets the loop post the next receive.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.Remoting;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using System.Reflection;
using Snmp_NET;
using DRADEVIO.OpenApiSDK.util;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;
using CYREVEL.Win32;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
	public class AdvertiseServer2 : AdvertiseServerBase
	{
		#region フィールド
		/// <summary>
		/// SSDP multicast group joined on the local interface in StartServer.
		/// </summary>
		protected IPAddress mcastaddress;
		protected bool cbEnable;
		protected Component component;
		public Assembly m_asDiscovery;
		public CMSKDebugLog3 m_debuglog;
		protected string m_ServiceName;
		/// <summary>
		/// Static, so the throttling in CanAdvertiseByebye is shared by every instance in the
		/// process.
		/// </summary>
		protected static int cbAdvertiseCount = 0;
		protected static int cbByebyeCount = 0;
		#endregion
		/// <summary>
		/// Always answers false to the base class.
		/// </summary>
		override protected bool IsEnableBootupByebye()
		{
			return false;
		}
		#region パブリックメソッド
		public AdvertiseServer2()
		{
			mcastaddress = null;
			cbEnable = true;
			component = null;
			m_asDiscovery = null;
			m_debuglog = null;
			m_ServiceName = null;

			m_ifLoader = null;
			m_asDiscovery = null;
			m_debuglog = null;
			component = new Component();
			mcastaddress = IPAddress.Parse("239.255.255.250");

			m_ClassName = this.GetType().Name;
			m_Cmd = "ADVERTISE_BYEBYE_CALLBACK";
			m_ServiceName = "http://www.dradevio.com/service/";
		}
		public void Initialize()
		{
			if (m_debuglog == null)
			{
				m_debuglog = new CMSKDebugLog3("[AdvertiseServer2] ");
			}
			if (m_asDiscovery == null)
			{
				// Trim removes 'V' from both ends of the version string, so "V1.2" gives
				// "Discovery1.2Impl.dll".
				string name = "Discovery" + SdkInfo.GetAssemblyVersion().Trim('V') + "Impl.dll";
				m_asDiscovery = Assembly.LoadFrom(SdkInfo.GetOpenApiCodeBase() + SdkInfo.GetImplDirectory() + "\\" + name);
			}
			// Builds the two SNMP helpers held in the base fields; they differ in the leading
			// flag, the name passed (community "public" versus m_SecurityUserName) and the extra
			// string arguments.
			snmpv1 = Snmp.CreateSnmpBase(false, "public", m_ContextName, 5000, 3, "", "", "", "", "");
			snmpv3 = Snmp.CreateSnmpBase(true, m_SecurityUserName, m_ContextName, 5000, 3, "md5", "nopriv", "noauth", "", "");
		}
		public void StartServer()
		{
			//通信を受付スレッドの作成、開始
			Thread th = new Thread(WatchClients);
			th.Name = Thread.CurrentThread.Name + ":" + "WatchClients";
			if (th != null)
			{
				th.Start();
			}
			MulticastOption mulop = null;
			ReceiveStateObject so = new ReceiveStateObject(null, null);
			IPAddress localaddr = GetLocalIPAddress(false);
			Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// With no local IPv4 address there is no endpoint, and the early return below leaves
			// only WatchClients running.
			EndPoint localEP = (localaddr == null) ? null : new IPEndPoint(localaddr, 1900);

			try
			{
				if (localEP == null)
				{
					m_debuglog.OutputFormattedDebugString(m_ClassName + ".StartServer()  localEP is null.\n");
					return;
				}
				sock.Bind(localEP);
				mulop = new MulticastOption(this.mcastaddress, localaddr);
			}
			catch (Exception ex)
			{
				m_debuglog.OutputFormattedDebugString(m_ClassName + ".StartServer() NG(MulticastOption object can't generate.): {0}\n", ex.Message);
				if (sock != null)
				{
					sock.Close();
					sock = null;
				}
				return;
			}
			// Joins the multicast group on the bound interface so that multicast datagrams reach
			// this socket.
			sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mulop);
			// Placeholder that EndReceiveFrom overwrites with the sender's address and port.
			so.m_EndPoint = new IPEndPoint(IPAddress.Any, 0);
			so.m_WorkSocket = sock;
			ManualResetEvent resetEvent = new ManualResetEvent(false);
			so.m_ManualResetEvent = resetEvent;
			// Never exits, so StartServer does not return once it gets here.
			while (true)
			{
				try
				{
					// Reset must come before BeginReceiveFrom; otherwise WaitOne could return at
					// once and post a second receive into the same buffer.
					resetEvent.Reset();
					// DecodeReceivedMessage decodes the whole buffer, so bytes left over from a
					// longer earlier datagram would otherwise leak into the headers. A
					// SocketException from this block is swallowed and the loop simply tries
					// again.
					Array.Clear(so.m_Buffer, 0, so.m_BufferSize);
					sock.BeginReceiveFrom(so.m_Buffer, 0, so.m_BufferSize, SocketFlags.None, ref so.m_EndPoint, CreateSearchInfoCallback, so);
					resetEvent.WaitOne();
				}
				catch (SocketException)
				{
				}
			}
		}
		#endregion

		#region プライベートメソッド
		/// <summary>
		/// Runs the pipeline for one datagram and stops at the first step that returns false. The
		/// finally block always wakes StartServer's loop, even when a step fails.
		/// </summary>
		private void CreateSearchInfoCallback(IAsyncResult ar)
		{
			ReceiveStateObject so = (ReceiveStateObject)ar.AsyncState;
			try
			{
				if (!ReceiveMessage(ar))
				{
					return;
				}
				if (!DecodeReceivedMessage(so))
				{
					return;
				}
				if (!CanAdvertiseByebye(so))
				{
					return;
				}
				DoAdvertiseByebye(so);
			}
			finally
			{
				if (so.m_ManualResetEvent != null)
				{
					so.m_ManualResetEvent.Set();
				}
			}
		}
		/// <summary>
		/// Lets only the first of every three alive notices through, and likewise for non-alive
		/// notices. The counter goes 1 (pass), 2 (drop), then 3 (reset to 0, drop), and the next
		/// one counts as 1 again.
		/// </summary>
		private bool CanAdvertiseByebye(ReceiveStateObject so)
		{
			if (so.m_iValue == 0)
			{
				cbAdvertiseCount++;
				if (cbAdvertiseCount > 1)
				{
					if (cbAdvertiseCount == 3)
					{
						cbAdvertiseCount = 0;
					}
					return false;
				}
			}
			else
			{
				cbByebyeCount++;
				if (cbByebyeCount > 1)
				{
					if (cbByebyeCount == 3)
					{
						cbByebyeCount = 0;
					}
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Completes the receive and fills so.m_EndPoint. It returns false on a missing socket, a
		/// zero-length read or any exception, which it logs.
		/// </summary>
		private bool ReceiveMessage(IAsyncResult ar)
		{
			ReceiveStateObject so = (ReceiveStateObject)ar.AsyncState;
			try
			{
				Socket tmpSock = so.m_WorkSocket;
				if (tmpSock == null)
				{
					m_debuglog.OutputFormattedDebugString("AdvertiseServer.CreateSearchInfoCallback()  tmpSock is null.\n");
					return false;
				}
				int recvSize = tmpSock.EndReceiveFrom(ar, ref so.m_EndPoint);
				if (recvSize <= 0)
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				m_debuglog.OutputFormattedDebugString(m_ClassName + ".CreateSearchInfoCallback()  NG:{0}\n", ex.Message);
				return false;
			}
			return true;
		}
		private bool DecodeReceivedMessage(ReceiveStateObject so)
		{
			// The whole buffer is decoded, so trailing zero bytes become NUL characters and this
			// check only catches a zero-length buffer.
			string receiveMsg = Encoding.ASCII.GetString(so.m_Buffer);
			if (receiveMsg == null || receiveMsg == "")
			{
				return false;
			}
			string strNt = HttpMethods.GetTagValue("NT", receiveMsg);
			if (strNt == null || strNt == "")
			{
				m_debuglog.OutputFormattedDebugString(m_ClassName + ".CreateSearchInfoCallback()  NG(HttpMethods.GetTagValue()): strNt is null\n");
				return false;
			}
			// Substring match, so any NT value containing m_ServiceName is accepted.
			if (strNt.IndexOf(m_ServiceName) == -1)
			{//This device is not the target device.
				m_debuglog.OutputFormattedDebugString(m_ClassName + ".CreateSearchInfoCallback()  NG(HttpMethods.GetTagValue()): This device is not the target device.\n");
				return false;
			}
			string strType = HttpMethods.GetTagValue("NTS", receiveMsg);
			if (strType == null || strType=="")
			{
				m_debuglog.OutputFormattedDebugString(m_ClassName + ".CreateSearchInfoCallback()  NG(HttpMethods.GetTagValue()): strType is null\n");
				return false;
			}

			// Only an NTS starting with "ssdp:alive" counts as an advertise (0); any other value,
			// such as a byebye, becomes 1.
			if (strType.StartsWith("ssdp:alive"))
			{
				so.m_iValue = 0;
			}else
			{
				so.m_iValue =1;
			}

			// Stores the sender's IP address and the MAC derived from the USN header for
			// DoAdvertiseByebye to use.
			so.m_Object = ((IPEndPoint)so.m_EndPoint).Address;
			string usn = HttpMethods.GetTagValue("USN", receiveMsg);
			so.m_MacAddress = HttpMethods.UsnToMacAddress(usn);
			m_debuglog.OutputFormattedDebugString("Received multicast from {0} :\n {1}\n", so.m_EndPoint.ToString(), Encoding.ASCII.GetString(so.m_Buffer, 0, so.m_BufferSize));
			return true;
		}
		#endregion
	}
}
