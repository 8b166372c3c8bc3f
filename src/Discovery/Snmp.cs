/*
 * Factory and wrapper for SNMP reads: CreateSnmpBase copies the version, credential and timing
 * settings into a new SdkSnmpBase's session, and GetValue forwards each single-OID GET to that
 * session.
 */
using System;
using Snmp_NET;
using DRADEVIO.OpenApiSDK.Inner.Base.DeviceManagement;

namespace DRADEVIO.OpenApiSDK.util
{
	public class Snmp
	{
		/// <summary>
		/// SNMP の設定を持つ SdkSnmpBase を作る (v3 でなければ communityOrUser はコミュニティ名)
		/// </summary>
		public static SdkSnmpBase CreateSnmpBase(bool v3, string communityOrUser, string context, int timeout, int retries,
			string authProtocol, string privProtocol, string securityLevel, string authPassword, string privPassword)
		{
			SdkSnmpBase snmpBase = new SdkSnmpBase();
			SnmpSession session = snmpBase.m_Session;
			session.m_V3 = v3;
			session.m_Community = communityOrUser;
			session.m_Context = context;
			session.m_Timeout = timeout;
			session.m_Retries = retries;
			session.m_AuthProtocol = authProtocol;
			session.m_PrivProtocol = privProtocol;
			session.m_SecurityLevel = securityLevel;
			session.m_AuthPassword = authPassword;
			session.m_PrivPassword = privPassword;
			return snmpBase;
		}
	}

	public class SdkSnmpBase
	{
		#region フィールド
		/// <summary>
		/// CreateSnmpBase does not set this field, so it stays null unless a caller assigns it.
		/// </summary>
		public InterfaceLoader m_ifLoader;
		public SnmpSession m_Session = new SnmpSession();
		#endregion

		/// <summary>
		/// (ip, port) の機器から oid の値を取得する。取れなければ null
		/// </summary>
		public string GetValue(string ip, int port, string oid)
		{
			// Each call is a separate GET with no caching, so reading the same OID again queries
			// the device again.
			return m_Session.Get(ip, port, oid);
		}
	}
}
