using System;

namespace DRADEVIO.OpenApiSDK.util
{
	/// <summary>
	/// SDK のバージョンと配置の情報
	/// </summary>
	public class SdkInfo
	{
		/// <summary>バージョン文字列 ("V20")</summary>
		public static string GetAssemblyVersion()
		{
			return "V20";
		}
		/// <summary>プログラムのフォルダ (末尾に区切り文字付き)</summary>
		public static string GetOpenApiCodeBase()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}
		/// <summary>Impl フォルダの名前</summary>
		public static string GetImplDirectory()
		{
			return "Impl";
		}
	}
}
