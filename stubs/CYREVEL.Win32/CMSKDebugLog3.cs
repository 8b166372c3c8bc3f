// スタブ: Win32 デバッグログライブラリ CYREVEL.Win32 の代わり。
// OutputDebugString の代わりに、接頭辞と整形した文字列を標準エラーに書く。
using System;

namespace CYREVEL.Win32
{
	public class CMSKDebugLog3
	{
		private string m_Prefix;

		public CMSKDebugLog3(string prefix)
		{
			m_Prefix = prefix;
		}

		public void OutputFormattedDebugString(string format, params object[] args)
		{
			Console.Error.Write(m_Prefix + String.Format(format, args));
		}
	}
}
