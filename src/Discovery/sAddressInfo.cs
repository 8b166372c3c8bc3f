/*
 * Value type for one found device, holding its addresses and port and the SNMP settings chosen for
 * querying it.
 */
using System;
using DRADEVIO.OpenApiSDK.util;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery
{
	/// <summary>
	/// 機器のアドレス情報
	/// </summary>
	public struct sAddressInfo
	{
		public string IpAddress;
		public string MacAddress;
		public string HostName;
		public string Url;
		public int Port;
		public bool isSNMPv3;
		public SdkSnmpBase snmpBase;
	}
}
