using System;
using System.Collections;
using System.Net;
using DRADEVIO.OpenApiSDK.Inner.Base.DeviceManagement;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery
{
	/// <summary>
	/// Advertise の通知先クライアント (値渡しでサーバに登録される)
	/// </summary>
	[Serializable]
	public class AdvertiseClient
	{
		#region フィールド
		public string m_cId;
		public int m_cProcessId;
		/// <summary>通知を待つ 127.0.0.1 のポート</summary>
		public int m_cWaitPort;
		public IWebProxy m_proxy;
		public InterfaceLoader m_ifLoader;
		/// <summary>通知済みの sAddressInfo</summary>
		public ArrayList m_cIPAddressList;
		/// <summary>{機能情報, byebye 情報, 0:bootup/1:byebye, インデックス}</summary>
		public object[] m_cObjIn;
		public object[] m_cObjOut;
		#endregion
	}
}
