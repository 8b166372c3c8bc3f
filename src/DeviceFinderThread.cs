/*
 * Holds one URI and, when run as a thread body, loads UPnPDeviceFinderNET.dll from the SDK
 * implementation directory. It then starts that library's asynchronous UPnP search for the URI
 * through reflection.
 */
using System;
using System.Reflection;
using CYREVEL.Win32;
using DRADEVIO.OpenApiSDK.util;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
	public class DeviceFinderThread
	{
		#region フィールド
		/// <summary>
		/// URI handed to the search; a null or empty value makes FindUPnPDevice log and return.
		/// </summary>
		public string m_Uri;
		/// <summary>
		/// デバッグログインスタンス
		/// </summary>
		protected CMSKDebugLog3 m_debuglog = null;
		/// <summary>
		/// Cached per instance, so each new DeviceFinderThread loads the assembly again through
		/// LoadFrom.
		/// </summary>
		protected Assembly m_deviceFinderDLL = null;
		#endregion
		#region パブリックメソッド
		/// <summary>
		/// constructor
		/// </summary>
		public DeviceFinderThread()
		{
			m_Uri = null;
			m_debuglog = new CMSKDebugLog3("[DeviceFinderThread] ");
		}
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="uri"></param>
		public DeviceFinderThread(string uri)
		{
			m_Uri = uri;
			m_debuglog = new CMSKDebugLog3("[DeviceFinderThread] ");
		}
		public void FindUPnPDevice()
		{
			if (m_Uri == null || m_Uri == "")
			{
				m_debuglog.OutputFormattedDebugString(" FindUPnPDevice() NG: Uri is null!!\n");
				return;
			}
			if (m_deviceFinderDLL == null)
			{
				m_deviceFinderDLL = Assembly.LoadFrom(SdkInfo.GetOpenApiCodeBase() + SdkInfo.GetImplDirectory() + "\\" + "UPnPDeviceFinderNET.dll");
			}
			// The type is looked up by its full name, so a renamed class makes GetType return null
			// and the method logs and stops.
			Type TypeDeviceFinder = m_deviceFinderDLL.GetType("UPnPDeviceFinderNET.CUPnPDeviceFinderNET");
			if (TypeDeviceFinder == null)
			{
				m_debuglog.OutputFormattedDebugString(" FindUPnPDevice() NG: TypeDeviceFinder is null!!\n");
				return;
			}
			object[] args = new object[] { m_Uri };
			// Calls a public static method with no target instance and the URI as its only
			// argument; any exception from the call is not caught here.
			TypeDeviceFinder.InvokeMember("AsyncFindUPnPDeviceA", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, args);
		}
		#endregion
	}
}
