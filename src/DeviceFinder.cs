/*
 * Starts one DeviceFinderThread per URI, each on its own named thread running FindUPnPDevice. The
 * threads are started one second apart.
 */
using System;
using System.Threading;
using CYREVEL.Win32;
using DRADEVIO.OpenApiSDK.util;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
	public class DeviceFinder
	{
		#region フィールド
		/// <summary>
		/// デバッグログインスタンス
		/// </summary>
		protected CMSKDebugLog3 m_debuglog = null;
		#endregion
		#region パブリックメソッド
		/// <summary>
		/// constructor
		/// </summary>
		public DeviceFinder()
		{
			m_debuglog = new CMSKDebugLog3("[DeviceFinder] ");
		}
		/// <summary>
		/// A null list is logged and ignored. An exception aborts the URIs not yet started, but
		/// threads already running keep going.
		/// </summary>
		public void WaitNotify(string[] uriList)
		{
			if (uriList == null)
			{
				m_debuglog.OutputFormattedDebugString(" WaitNotify()  Uri is null.\n");
				return;
			}
			try
			{
				DeviceFinderThread threadClass;
				Thread th;
				foreach (string uri in uriList)
				{
					threadClass = new DeviceFinderThread(uri);
					if (threadClass == null)
					{
						m_debuglog.OutputFormattedDebugString(" WaitNotify()  dfThread is null. uri={0}\n", uri);
						continue;
					}
					th = new Thread(new ThreadStart(threadClass.FindUPnPDevice));
					if (th != null)
					{
						th.Name = Thread.CurrentThread.Name + ":" + "FindUPnPDevice_" + uri;
						th.Start();
						m_debuglog.OutputFormattedDebugString(" WaitNotify()  DeviceFinderThread.FindUPnPDevice: {0}\n", uri);
						// Spaces out the thread starts, so n URIs take about n seconds before this
						// method returns.
						Thread.Sleep(1000);
					}
				}
			}
			catch (Exception ex)
			{
				m_debuglog.OutputFormattedDebugString(" WaitNotify() NG:{0}\n", ex.Message);
			}
		}
		#endregion
	}
}
