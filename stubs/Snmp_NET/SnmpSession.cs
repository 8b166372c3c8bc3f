// スタブ: SNMP ライブラリ Snmp_NET の代わり。
// 1 つの OID の GET を Debian の net-snmp (snmpget) に渡し、値の文字列を返す。
using System;
using System.Diagnostics;

namespace Snmp_NET
{
	public class SnmpSession
	{
		#region フィールド
		public bool m_V3;
		/// <summary>v1 はコミュニティ名, v3 はユーザ名</summary>
		public string m_Community;
		public string m_Context;
		/// <summary>"noauth" / "authnopriv" / "authpriv"</summary>
		public string m_SecurityLevel;
		public string m_AuthProtocol;
		public string m_AuthPassword;
		public string m_PrivProtocol;
		public string m_PrivPassword;
		public int m_Timeout;
		public int m_Retries;
		#endregion

		#region パブリックメソッド
		/// <summary>
		/// host:port の oid を取得する。応答がなければ null
		/// </summary>
		public string Get(string host, int port, string oid)
		{
			string args = "-Oqv -t " + Math.Max(1, m_Timeout / 1000) + " -r " + m_Retries;
			if (m_V3)
			{
				args += " -v 3 -u " + m_Community;
				if (m_Context != null && m_Context != "")
					args += " -n " + m_Context;
				if (m_SecurityLevel == "noauth")
					args += " -l noAuthNoPriv";
				else if (m_SecurityLevel == "authnopriv")
					args += " -l authNoPriv -a " + m_AuthProtocol.ToUpper() + " -A " + m_AuthPassword;
				else
					args += " -l authPriv -a " + m_AuthProtocol.ToUpper() + " -A " + m_AuthPassword
						+ " -x " + m_PrivProtocol.ToUpper() + " -X " + m_PrivPassword;
			}
			else
			{
				args += " -v 1 -c " + m_Community;
			}
			args += " " + host + ":" + port + " " + oid;

			ProcessStartInfo psi = new ProcessStartInfo("snmpget", args);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			using (Process p = Process.Start(psi))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0)
					return null;
				return output.Trim().Trim('"');
			}
		}
		#endregion
	}
}
