/*
 * Builds the capability objects that go to registered clients with bootup notifications, filling
 * them either from an XML device description or from SNMP queries, and makes byebye objects. Each
 * builder returns two parallel arrays of rows entries through its ref parameters: the info objects
 * the InterfaceLoader creates for m_Cmd, and, for each row, a list of the field names actually
 * set. SetCapability feeds both arrays, so a name is listed only when FieldConverter stored its
 * value.
 */
using System;
using System.Collections;
using System.Xml;
using DRADEVIO.OpenApiSDK.util;
using DRADEVIO.OpenApiSDK.Inner.Base.Convert;
using DRADEVIO.OpenApiSDK.Inner.Base.DeviceManagement;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery
{
	/// <summary>
	/// 機器の検索・通知の共通処理
	/// </summary>
	public class DiscoveryMethods : SdkDiscoveryBase
	{
		#region 定数
		protected const string OID_SYSDESCR = "1.3.6.1.2.1.1.1.0";
		protected const string OID_SYSLOCATION = "1.3.6.1.2.1.1.6.0";
		#endregion

		#region フィールド
		protected string m_ClassName;
		/// <summary>通知のコマンド名</summary>
		protected string m_Cmd;
		protected string m_Url;
		protected string m_HashKey;
		protected string m_ContextName = "";
		/// <summary>SNMPv3 のユーザ名</summary>
		protected string m_SecurityUserName = "initial";
		protected SdkSnmpBase snmpv1;
		protected SdkSnmpBase snmpv3;
		protected SdkSnmpBase m_SdkSnmpBase;
		protected InterfaceLoader m_ifLoader;
		#endregion

		#region プロテクトメソッド
		/// <summary>
		/// デバイス記述の Configuration 要素 (xml) から rows 個の機能情報を作る。
		/// setAddress なら IpAddress に ip (withPort なら ip:port) を入れる
		/// </summary>
		protected void HttpGetDeviceCapability(InterfaceLoader ifLoader, bool setAddress, string ip, int port,
			ref object objIns, ref object validIns, int rows, bool withPort, string xml)
		{
			XmlElement conf = null;
			if (xml != null)
			{
				XmlDocument doc = new XmlDocument();
				// LoadXml throws XmlException on malformed text, and nothing here catches it, so
				// the caller receives the exception.
				doc.LoadXml(xml);
				conf = doc.DocumentElement;
			}
			object[] infos = new object[rows];
			object[] valids = new object[rows];
			for (int i = 0; i < rows; i++)
			{
				ArrayList valid = new ArrayList();
				// Every row gets the same address and the same description values; rows only sets
				// how many copies are made.
				infos[i] = ifLoader.CreateAdvertiseInfo(m_Cmd);
				if (setAddress)
					SetCapability(infos[i], valid, "IpAddress", withPort ? ip + ":" + port : ip);
				if (conf != null)
				{
					// The indexer yields the first child element with that name; a missing element
					// passes null, which SetCapability skips.
					SetCapability(infos[i], valid, "ModelName", conf["ModelName"] == null ? null : conf["ModelName"].InnerText);
					SetCapability(infos[i], valid, "Location", conf["Location"] == null ? null : conf["Location"].InnerText);
				}
				valids[i] = valid;
			}
			objIns = infos;
			validIns = valids;
		}

		/// <summary>
		/// addrInfos の各機器から SNMP (sysDescr → ModelName, sysLocation → Location) で rows 個の機能情報を作る
		/// </summary>
		protected void SnmpGetDeviceCapability(InterfaceLoader ifLoader, ref object objIns, ref object validIns,
			int rows, ArrayList addrInfos)
		{
			object[] infos = new object[rows];
			object[] valids = new object[rows];
			// Rows past addrInfos.Count stay null in both arrays, so callers must allow null
			// entries.
			for (int i = 0; i < rows && i < addrInfos.Count; i++)
			{
				sAddressInfo ai = (sAddressInfo)addrInfos[i];
				ArrayList valid = new ArrayList();
				infos[i] = ifLoader.CreateAdvertiseInfo(m_Cmd);
				SetCapability(infos[i], valid, "IpAddress", ai.IpAddress);
				// Each device costs two SNMP GETs, and each can block for the session's timeout
				// and retries when the device is silent; a null reply leaves the field unset.
				SetCapability(infos[i], valid, "ModelName", ai.snmpBase.GetValue(ai.IpAddress, ai.Port, OID_SYSDESCR));
				SetCapability(infos[i], valid, "Location", ai.snmpBase.GetValue(ai.IpAddress, ai.Port, OID_SYSLOCATION));
				valids[i] = valid;
			}
			objIns = infos;
			validIns = valids;
		}

		/// <summary>
		/// m_ifLoader で cmd の Byebye 情報を作る
		/// </summary>
		protected object CreateByebyeInfoInstance(string cmd)
		{
			return m_ifLoader == null ? null : m_ifLoader.CreateByebyeInfo(cmd);
		}

		/// <summary>
		/// 機器がこの SNMPv3 ユーザに応答するか
		/// </summary>
		protected bool TrySnmpV3(SdkSnmpBase snmp, string ip, int port)
		{
			// Only sysDescr is probed, and any non-null reply counts as an answer.
			return snmp.GetValue(ip, port, OID_SYSDESCR) != null;
		}
		#endregion

		#region プライベートメソッド
		// 値があれば info のフィールドに入れ、そのフィールド名を valid に加える
		private void SetCapability(object info, ArrayList valid, string name, string value)
		{
			// A null info, which the loader gives for an unknown command, adds nothing, so valid
			// stays empty.
			if (info != null && FieldConverter.SetField(info, name, value))
				valid.Add(name);
		}
		#endregion
	}
}
