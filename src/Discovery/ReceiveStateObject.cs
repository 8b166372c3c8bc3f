/*
 * Keeps a socket, its endpoint and a receive buffer together with an event and fields describing
 * the device that the received data concerns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery
{
	/// <summary>
	/// 受信したソケットとデータのコンテナ
	/// </summary>
	public class ReceiveStateObject
	{
		#region フィールド
		public int m_BufferSize = 2048;
		public byte[] m_Buffer;
		public Socket m_WorkSocket;
		public EndPoint m_EndPoint;
		public ManualResetEvent m_ManualResetEvent;
		/// <summary>0: bootup, 1: byebye</summary>
		public int m_iValue;
		/// <summary>機器の IPAddress</summary>
		public object m_Object;
		public string m_MacAddress;
		#endregion

		public ReceiveStateObject(Socket workSocket, EndPoint endPoint)
		{
			// The buffer takes its size from m_BufferSize at construction, so changing that field
			// afterwards does not resize it.
			m_Buffer = new byte[m_BufferSize];
			m_WorkSocket = workSocket;
			m_EndPoint = endPoint;
		}
	}
}
