using System;

namespace DRADEVIO.OpenApiSDK.util
{
	public class SdkUtil
	{
		/// <summary>
		/// 他プロセスの HasExited/Responding が信用できない環境 (Windows NT 以外、Linux の Mono など) なら true
		/// </summary>
		public static bool NeedAlternativeProcessClass()
		{
			return Environment.OSVersion.Platform != PlatformID.Win32NT;
		}
	}
}
