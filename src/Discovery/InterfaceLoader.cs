using System;

namespace DRADEVIO.OpenApiSDK.Inner.Base.DeviceManagement
{
	/// <summary>
	/// コマンド名からその通知の情報クラスを生成するインタフェースローダ (クライアントが渡す)
	/// </summary>
	[Serializable]
	public class InterfaceLoader
	{
		public const string ADVERTISE_BYEBYE_CALLBACK = "ADVERTISE_BYEBYE_CALLBACK";

		/// <summary>cmd の Advertise 情報。知らないコマンドなら null</summary>
		public object CreateAdvertiseInfo(string cmd)
		{
			return cmd == ADVERTISE_BYEBYE_CALLBACK ? new AdvertiseInfo() : null;
		}
		/// <summary>cmd の Byebye 情報。知らないコマンドなら null</summary>
		public object CreateByebyeInfo(string cmd)
		{
			return cmd == ADVERTISE_BYEBYE_CALLBACK ? new ByebyeInfo() : null;
		}
	}

	/// <summary>機器の機能情報 (bootup)</summary>
	[Serializable]
	public class AdvertiseInfo
	{
		public string IpAddress;
		public string ModelName;
		public string Location;
	}

	/// <summary>byebye した機器の情報</summary>
	[Serializable]
	public class ByebyeInfo
	{
		public string Usn;
	}
}
