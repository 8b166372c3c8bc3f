/*
 * Runs a TCP accept loop on port 11003 of the local address and receives one SSDP-style notice per
 * connection. It checks the notice's NTS header for alive or byebye and hands it to a worker
 * thread, which decodes the sender's address and MAC and forwards the event through the inherited
 * DoAdvertiseByebye. The accept loop and the worker share one ReceiveStateObject and one
 * ManualResetEvent: the loop starts the worker and blocks until the worker sets the event, so
 * notices are handled one at a time and the shared buffer is not overwritten during decoding.
 * Initialize must run before StartServer, because StartServer logs through m_debuglog and the base
 * class uses the SNMP helpers that Initialize creates.
 */
using System;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Text;
using System.Threading;
using CYREVEL.Win32;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;
using DRADEVIO.OpenApiSDK.util;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
  public class AdvertiseServer : AdvertiseServerBase
  {
    protected static int cbAdvertiseCount = 0;
    protected static int cbByebyeCount = 0;
    protected bool disposed;
    protected String localhost;
    protected IPAddress mcastaddress;
    protected bool cbEnable;
    protected Component component;

    public Assembly m_asDiscovery;
    public CMSKDebugLog3 m_debuglog;
    /// <summary>
    /// Single buffer and result holder reused for every connection; the worker thread reads it
    /// while the accept loop waits, and DecodeReceivedMessage writes the decoded type, address and
    /// MAC back into it.
    /// </summary>
    private ReceiveStateObject stateObject;

    //================================================
    public AdvertiseServer()
    {
      disposed = false;
      localhost = null;
      mcastaddress = null;
      cbEnable = true;
      component = null;
      m_asDiscovery = null;
      m_debuglog = null;
      stateObject = null;

      m_ifLoader = null;
      m_asDiscovery = null;
      m_debuglog = null;

      component = new Component();
      this.m_ClassName = this.GetType().Name;
      this.m_Cmd = "ADVERTISE_BYEBYE_CALLBACK";
    }

    public void Initialize()
    {
      if (m_debuglog == null)
        m_debuglog = new CMSKDebugLog3("[AdvertiseServer] ");
      if (m_asDiscovery == null)
      {
        // The 'V' characters are trimmed from both ends of the SDK version, so a version string
        // such as V1.2 yields Discovery1.2Impl.dll; the assembly is loaded only while
        // m_asDiscovery is still null.
        string dllImplName ="Discovery"
          + SdkInfo.GetAssemblyVersion().Trim(new char[] { 'V' }) + "Impl.dll";
        m_asDiscovery = Assembly.LoadFrom(SdkInfo.GetOpenApiCodeBase()
                          + SdkInfo.GetImplDirectory() + "\\" + dllImplName);
      }
      // The SNMPv1 helper (community "public") and the SNMPv3 helper are rebuilt on each call;
      // GetDeviceCapability in the base class falls back to them when the HTTP device description
      // cannot be read.
      snmpv1 = Snmp.CreateSnmpBase(false, "public",
                     m_ContextName, 5000, 3, "", "", "", "", "");
      snmpv3 = Snmp.CreateSnmpBase(true, m_SecurityUserName,
                     m_ContextName, 5000, 3, "md5", "nopriv", "noauth", "", "");
    }

    public void StartServer()
    {
      int cbytes = 0;

      // 終了条件チェックが一定時間ごと
      Thread clientsThread = new Thread(new ThreadStart(this.WatchClients));
      // The watcher starts before the listener, so the client-process checks keep running while
      // this thread blocks in AcceptSocket.
      clientsThread.Name = Thread.CurrentThread.Name + ":WatchClients";
      if (clientsThread != null)
        clientsThread.Start();

      //クライアントからのソケット、受信したデータを取得するためのコンテナ
      stateObject = new ReceiveStateObject(null, null);

      //ローカルのIPアドレスを取得する
      IPAddress localaddr = GetLocalIPAddress(false);
      // Without a local address no listener is opened and the method returns, but the watcher
      // thread that has already started keeps running.
      if (localaddr == null)
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName
                        + ".CreateSearchInfoCallback()  NG: localIPAddress is null.\n");
        return;
      }
      m_debuglog.OutputFormattedDebugString(this.m_ClassName
                      + ".CreateSearchInfoCallback()  localIPAddress={0}\n"
                      , localaddr.ToString());
      TcpListener listener = new TcpListener(localaddr, 11003);
      listener.Start();

      // The event reaches the worker through stateObject; the worker sets it in a finally block,
      // so the WaitOne below returns even when decoding fails.
      ManualResetEvent manualEvent = new ManualResetEvent(false);
      stateObject.m_ManualResetEvent = manualEvent;

      String strAccept = "Notify Accept";

      try
      {
        while (true)
        {
          // Reset before each accept, so that WaitOne waits for this connection's worker and not
          // for a signal left over from the previous one.
          manualEvent.Reset();

          Socket sock = listener.AcceptSocket();

          // 1 つの接続の受信・送信の失敗では受付を止めない
          try
          {
            // The buffer is cleared because DecodeReceivedMessage decodes the whole buffer rather
            // than cbytes bytes, so leftovers from a longer earlier message would otherwise be
            // parsed. Only one Receive is made, so only what arrives in that call is handled.
            Array.Clear(stateObject.m_Buffer, 0, stateObject.m_BufferSize);
            cbytes = sock.Receive(stateObject.m_Buffer, 0,
                        stateObject.m_BufferSize, SocketFlags.None);

            if (cbytes > 0)
            {
              m_debuglog.OutputFormattedDebugString(this.m_ClassName
                              + ".CreateSearchInfoCallback()  RECEIVE: {0}\n"
                              , System.Text.Encoding.UTF8.GetString(stateObject.m_Buffer));
              String strResponse = System.Text.Encoding.UTF8.GetString(stateObject.m_Buffer, 0, cbytes);

              if ((strResponse.IndexOf("SEARCHCOMPLETE") >= 0))
              {
                m_debuglog.OutputFormattedDebugString(this.m_ClassName
                                + ".CreateSearchInfoCallback()  SearchComplete!!\n");
              }

              string strType = HttpMethods.GetTagValue("NTS", strResponse);
              // A message without an NTS value is dropped: the socket is closed without the Notify
              // Accept reply.
              if (strType == null || strType == "")
              {
                m_debuglog.OutputFormattedDebugString(this.m_ClassName
                                + ".CreateSearchInfoCallback()"
                                + "  NG(HttpMethods.GetTagValue()): strType is null\n");
                sock.Close();
                continue;
              }
              // Quoted and unquoted forms of both NTS values are accepted; any other NTS value
              // skips processing but still gets the reply below.
              if (strType.StartsWith("ssdp:alive") || strType.StartsWith("\"ssdp:alive\"")
                                || strType.StartsWith("ssdp:byebye") || strType.StartsWith("\"ssdp:byebye\""))
              {
                Thread t = new Thread(new ThreadStart(this.CreateSearchInfoCallback));
                t.Name = Thread.CurrentThread.Name + ":CreateSearchInfoCallback";
                t.Start();
                // Blocks until the worker has finished forwarding to the clients, so the reply is
                // sent only afterward and the next Receive cannot overwrite the buffer while the
                // worker reads it.
                manualEvent.WaitOne();
              }
            }

            // The byte count comes from the string length, which equals the UTF-8 byte count
            // because the reply is plain ASCII.
            cbytes = sock.Send(System.Text.Encoding.UTF8.GetBytes(strAccept), 0,
                      strAccept.Length, SocketFlags.None);
          }
          catch (SocketException se)
          {
            // A socket error on one connection is logged, the socket is closed below, and the loop
            // goes on to the next accept.
            m_debuglog.OutputFormattedDebugString(this.m_ClassName
                            + ".StartServer()  NG:{0}\n", se.Message);
          }
          sock.Close();
        }
      }
      catch (SocketException se)
      {
        // Reached when AcceptSocket itself fails; the loop ends and the listener and the event are
        // released.
        m_debuglog.OutputFormattedDebugString(this.m_ClassName
                        + ".StartServer()  NG:{0}\n", se.Message);
      }
      if (listener != null)
        listener.Stop();
      if (manualEvent != null)
        manualEvent.Close();
    }

    private void CreateSearchInfoCallback()
    {
      // Works on the shared object set up by StartServer; the finally block sets the event even
      // after a decode failure or an exception, which releases the accept loop.
      ReceiveStateObject so = this.stateObject;
      try
      {
        if (DecodeReceivedMessage(so) == false)
          return;
        DoAdvertiseByebye (so);
 
      }
      finally
      {
        if (so.m_ManualResetEvent != null)
          so.m_ManualResetEvent.Set();
      }
    }

    private bool DecodeReceivedMessage(ReceiveStateObject so)
    {
      // Decodes the whole cleared buffer, so the zero bytes after the message become part of the
      // string that the tag parser receives.
      string rcvStr = System.Text.Encoding.UTF8.GetString(so.m_Buffer);
      if (rcvStr == null || rcvStr == "")
        return false;

      string nts_string = HttpMethods.GetTagValue("NTS", rcvStr);

      if (nts_string == null || nts_string == "")
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName
                        + ".CreateSearchInfoCallback()"
                        + "  NG(HttpMethods.GetTagValue()): strType is null\n");
        return false;
      }
      // m_iValue is 0 for alive and 1 for everything else; StartServer starts the worker only for
      // alive or byebye, so 1 means byebye here, and DoAdvertiseByebye branches on this value.
      if (nts_string.StartsWith("ssdp:alive") || nts_string.StartsWith("\"ssdp:alive\""))
        so.m_iValue = 0; //bootup
      else
        so.m_iValue = 1; //byebye

      string baseUrlString = HttpMethods.GetTagValue("BASEURL", rcvStr);
      if (baseUrlString == null || baseUrlString == "")
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName
                        + ".CreateSearchInfoCallback()"
                        + "  NG(HttpMethods.GetTagValue()): strBaseUrl is null\n");
        return false;
      }
      string tmpStr = baseUrlString.Replace("BASEURL", "");
      tmpStr = tmpStr.Replace("http://", "");
      tmpStr = tmpStr.TrimStart(' ');
      string[] hostInfo = tmpStr.Split(new char[] { ':', '/' });
      IPAddress hostAddr;
      // Only a literal IP address is accepted; a host name fails TryParse and the message is
      // dropped.
      if (IPAddress.TryParse(hostInfo[0], out hostAddr) == false)
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName
                        + ".CreateSearchInfoCallback()"
                        + "  NG(IPAddress.TryParse()): BASEURL host is not an IP address\n");
        return false;
      }
      // The address is stored as object; DoAdvertise and DoByebye cast it back to IPAddress.
      so.m_Object = hostAddr;

      string strUsn = HttpMethods.GetTagValue("USN", rcvStr);
      so.m_MacAddress = HttpMethods.UsnToMacAddress(strUsn);
      m_debuglog.OutputFormattedDebugString("\nReceived from {0} :\n {1}\n"
                      , so.m_Object.ToString()
                      , rcvStr);
      return true;
    }
  }
}
