using System;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Reflection;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels.Tcp;
using CYREVEL.Win32;
using DRADEVIO.OpenApiSDK.util;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
	public class RegistClientServer
	{
		#region コンストラクタ
		public RegistClientServer()
		{
			m_rcsDiscovery = null;
			m_debuglog = null;
		}
		#endregion
		#region パブリックメソッド
		public void Initialize()
		{
			if (m_debuglog == null)
			{
				// The log prefix is "[AdvertiseServer] " rather than this class's name.
				m_debuglog = new CMSKDebugLog3("[AdvertiseServer] ");
			}

			if (m_rcsDiscovery == null)
			{
				// TrimStart removes only leading 'V' characters, unlike AdvertiseServer2, which
				// trims both ends.
				string name = "Discovery" + SdkInfo.GetAssemblyVersion().TrimStart('V') + "Impl.dll";
				m_rcsDiscovery = Assembly.LoadFrom(SdkInfo.GetOpenApiCodeBase() + SdkInfo.GetImplDirectory() + "\\" + name);
			}

			m_rcvEvent = new ManualResetEvent(false);
			m_rcsPort = 11002;
		}
		public void StartRegistClient()
		{
			try
			{
				RegistChannel();
				// SingleCall creates a fresh object for every remote call, so no state carries
				// over between calls.
				RemotingConfiguration.RegisterWellKnownServiceType(m_rcsDiscovery.GetType("DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods.AdvertiseClientParameters"), "RegistClient", WellKnownObjectMode.SingleCall);
				// Blocks until m_rcvEvent is set; any exception from channel or type registration
				// is logged instead.
				m_rcvEvent.WaitOne();
			}
			catch (Exception ex)
			{
				m_debuglog.OutputFormattedDebugString("RegistClientServer.StartRegistClient()  :{0}\n", ex.Message);
			}
		}
		#endregion
		#region プライベートメソッド
		/// <summary>
		/// TcpChannelの生成
		/// </summary>
		private void RegistChannel()
		{
			Hashtable hashProp = new Hashtable();
			hashProp["name"] = "AdvertiseServerChannel";
			hashProp["port"] = m_rcsPort;
			// Listening only on loopback keeps the channel unreachable from other machines.
			hashProp["bindTo"] = "127.0.0.1";
			BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
			// Low limits the types the binary formatter will deserialize from incoming calls.
			provider.TypeFilterLevel = TypeFilterLevel.Low;
			TcpChannel tcpCh = new TcpChannel(hashProp, null, provider);
			try
			{
				ChannelServices.RegisterChannel(tcpCh);
			}
			catch
			{
				// Releases the listening port if registration fails, then rethrows to
				// StartRegistClient.
				tcpCh.StopListening(null);
				throw;
			}
		}
		#endregion
		#region プロパティ
		#endregion
		#region フィールド
		public int m_rcsPort;
		public Assembly m_rcsDiscovery;
		public CMSKDebugLog3 m_debuglog;
		protected ManualResetEvent m_rcvEvent;
		#endregion
	}
}
