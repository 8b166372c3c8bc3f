/*
 * Forwards a decoded alive or byebye notice to every AdvertiseClient registered in
 * SdkDiscoveryBase.m_AdvertiseClientTable, where each key maps to an ArrayList of clients. For
 * alive, the device address is recorded in each client's IP list and in m_AddressInfoTable,
 * capabilities are fetched over HTTP (or else SNMPv3 or SNMPv1), and the client is notified. For
 * byebye, the client is sent an instance filled from the USN header instead. NotifyAdvertise
 * delivers each event by storing the argument array on the client object and signalling over a
 * loopback TCP connection, then waiting for the client's reply. WatchClients polls the registered
 * client processes and kills the current process when its checks say none are left or none
 * registered within ten seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using CYREVEL.Win32;
using DRADEVIO.OpenApiSDK.util;
using DRADEVIO.OpenApiSDK.Inner.Base.Convert;
using DRADEVIO.OpenApiSDK.Inner.Base.DeviceManagement;
using DRADEVIO.OpenApiSDK.Inner.Base.Discovery;

namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
  public abstract class AdvertiseServerBase : DiscoveryMethods
  {
    private CMSKDebugLog3 m_debuglog = new CMSKDebugLog3("[AdvertiseServerBase]");
    protected AdvertiseServerBase()
    {
    }

    /// <summary>Bootup/byebye通知を はき出すかどうかフラグ.
    /// デフォルトはtrue.
    /// </summary>
    protected virtual bool IsEnableBootupByebye()
    {
      // Because this returns true, the condition in CreateByebyeData short-circuits and byebye is
      // forwarded without probing the device; an override that returns false forwards byebye only
      // when the device description URL does not answer.
      return true;
    }

    protected void DoAdvertiseByebye(ReceiveStateObject so)
    {
      // m_iValue is set by DecodeReceivedMessage: 0 for ssdp:alive, and any other value is treated
      // as byebye.
      if (so.m_iValue == 0)
        DoAdvertise(so);
      else
        DoByebye(so);
    }

    private void DoAdvertise(ReceiveStateObject so)
    {
      try
      {
        IPAddress objIp = (IPAddress)so.m_Object;
        sAddressInfo addrInfo = new sAddressInfo();
        addrInfo.IpAddress = objIp.ToString();
        addrInfo.MacAddress = so.m_MacAddress;
        // 161 is the standard SNMP port; it matters only if GetDeviceCapability falls back to
        // SNMP.
        addrInfo.Port = 161;
        // The device description URL is built from the IP alone, not from the BASEURL path, and it
        // overwrites the shared instance field m_Url on every alive notice.
        m_Url = "http://" + addrInfo.IpAddress + "/OpenAPI/DeviceDescription/";
        addrInfo.Url = m_Url;
        m_debuglog.OutputFormattedDebugString("Start CreateSearchInfoCallback() IP={0}, MacAddress={1}\n"
                      , addrInfo.IpAddress, addrInfo.MacAddress);
        if (addrInfo.HostName == null || addrInfo.HostName == "")
          addrInfo.HostName = addrInfo.IpAddress;
        // With no registered clients there is nothing to notify, and no address is recorded.
        if (SdkDiscoveryBase.m_AdvertiseClientTable == null)
          return;
        if (m_Url != null && m_Url != "")
        {
          if (m_Url.EndsWith("/DeviceDescription/") ||
                m_Url.IndexOf("/DeviceDescription") > -1)
          {
            CreateAdvertiseData(addrInfo);
          }
        }
      }
      catch (Exception e)
      {
        // Failures in the address and URL setup are logged and swallowed here; CreateAdvertiseData
        // catches its own per-client failures.
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateSearchInfoCallback() NG: {0}\n"
                      , e.Message);
      }
    }

    private void CreateAdvertiseData(sAddressInfo addrInfo)
    {
      ArrayList alAdvertiseClient = null;
      object objIns = null;
      object validIns = null;
      try
      {
        if (SdkDiscoveryBase.m_AdvertiseClientTable == null)
        {
          m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateAdvertiseData_ByHttp()"
                        + "  NG: m_AdvertiseClientTable is null.\n"
          );
          return;
        }
        // A null list is skipped; every client in every non-null list gets the address recorded
        // and a notification.
        foreach (DictionaryEntry dEntry in SdkDiscoveryBase.m_AdvertiseClientTable)
        {
          if (dEntry.Value != null)
          {
            alAdvertiseClient = (ArrayList)dEntry.Value;

            foreach (AdvertiseClient advertiseClient in alAdvertiseClient)
            {
              // AddressInfoTable作成
              try
              {
                // CheckIPAddressList returns false only when it has just added this IP, so the
                // table is written once per new address per client. If Add throws, the catch
                // removes the key and stores the list through the indexer, so the key ends up
                // mapped to this client's list.
                if (CheckIPAddressList(ref advertiseClient.m_cIPAddressList, addrInfo) == false)
                  SdkDiscoveryBase.m_AddressInfoTable.Add(dEntry.Key, advertiseClient.m_cIPAddressList);
              }
              catch (Exception e)
              {
                m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateAdvertiseData_ByHttp()"
                              + "  NG: {0}\n"
                              , e.Message);

                SdkDiscoveryBase.m_AddressInfoTable.Remove(dEntry.Key);
                SdkDiscoveryBase.m_AddressInfoTable[dEntry.Key] = advertiseClient.m_cIPAddressList;
              }
              try
              {
                // Each client gets its own capability query; a failure for one client is logged
                // and the loop moves on to the next client.
                objIns = null;
                validIns = null;

                // 機能情報取得
                m_HashKey = dEntry.Key.ToString();

                // Uses this client's proxy and loader, so two clients can get different results
                // for the same device.
                GetDeviceCapability(advertiseClient, addrInfo, ref objIns, ref validIns);

                // Argument layout shared with the byebye path: slot 0 holds the capability
                // instance here and slot 1 holds the byebye instance there, slot 2 is 0 for alive
                // and 1 for byebye, and slot 3 is -1 in both.
                object[] objIn = new object[4];
                objIn[0] = objIns;
                objIn[2] = 0;
                objIn[3] = -1;

                // DoAdvertiseのコール通知
                NotifyAdvertise(advertiseClient, objIn, null);
                // The same array was handed to the client as m_cObjIn, so clearing it also empties
                // what the client holds; this runs only after NotifyAdvertise has waited for the
                // client's reply.
                Array.Clear(objIn, 0, objIn.Length);
              }
              catch (Exception ee)
              {
                m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateAdvertiseData_ByHttp()"
                              + "  NG: {0}\n"
                              , ee.Message);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateAdvertiseData_ByHttp()"
                      + "  NG: {0}\n"
                      , e.Message);
      }
    }

    // リストに同じ値がなければ、リストに追加してfalseを返す
    // リストに同じ値があれば、trueを返す
    // あるIPアドレスだけマッチ条件で処理
    private bool CheckIPAddressList(ref ArrayList ipList, sAddressInfo addrInfo)
    {
      // A null list is created here and, through ref, stored back into the client's
      // m_cIPAddressList.
      if (ipList == null)
      {
        ipList = new ArrayList();
      }
      foreach (sAddressInfo info in ipList)
      {
        // Entries match only on the exact IP string; a byebye entry carries a ":Byebye" suffix, so
        // it never matches the alive entry for the same host.
        if (info.IpAddress == addrInfo.IpAddress)
          return true;
      }
      ipList.Add(addrInfo);
      return false;
    }

    private void GetDeviceCapability(AdvertiseClient ac, sAddressInfo ai,
                         ref object objIns, ref object validIns)
    {
      string xmlcmd;
      // One device is queried per call.
      const int rows = 1;

      // A null response means the device description could not be fetched, and that triggers the
      // SNMP path.
      xmlcmd = HttpMethods.HttpRequest(ai.Url, ac.m_proxy);
      if (xmlcmd != null)
      {
        // Only the Configuration element of the response is passed on for capability parsing.
        xmlcmd = XmlMethods.GetXmlString(xmlcmd, "Configuration");
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateSearchInfoCallback() ===== DeviceConfiguration ======\n");
        m_debuglog.OutputFormattedDebugString("{0}\n", xmlcmd);
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateSearchInfoCallback() ============= END ==============\n");
        base.HttpGetDeviceCapability(ac.m_ifLoader, true, ai.IpAddress, ai.Port,
                       ref objIns, ref validIns, rows, false, xmlcmd);
      }
      else
      {
        // HTTPで取得できない場合はSNMPで取りに行く
        ai.isSNMPv3 = TrySnmpV3(snmpv3, ai.IpAddress, ai.Port);
        // SNMPv3 is tried first; if TrySnmpV3 reports failure, the SNMPv1 helper is used.
        if (ai.isSNMPv3 == true)
        {
          //SNMPv3対応
          m_SdkSnmpBase = snmpv3;
          m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateSearchInfoCallback()"
                        + "  SdkSnmpBase object is for SNMPv3.\n");
        }
        else
        {
          ai.isSNMPv3 = false;
          //SNMPv1対応
          m_SdkSnmpBase = snmpv1;
          m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateSearchInfoCallback()"
                        + "  SdkSnmpBase object is for SNMPv1.\n");
        }
        // m_SdkSnmpBase and the snmpv1/snmpv3 helpers are shared instance objects, so every query
        // overwrites their loader with this client's loader.
        m_SdkSnmpBase.m_ifLoader = ac.m_ifLoader;
        ai.snmpBase = m_SdkSnmpBase;

        // SnmpGetDeviceCapability takes a list of address entries, and here the list holds just
        // this one.
        ArrayList alAddrInfo = new ArrayList();
        alAddrInfo.Add(ai);

        base.SnmpGetDeviceCapability(ac.m_ifLoader, ref objIns, ref validIns,
                       rows, alAddrInfo);
      }
    }

    private void DoByebye(ReceiveStateObject so)
    {
      // byebye
      try
      {
        IPAddress objIp = (IPAddress)so.m_Object;
        sAddressInfo addrInfo = new sAddressInfo();
        // The ":Byebye" suffix keeps the byebye entry apart from the alive entry in each client's
        // IP list, while HostName keeps the bare IP for the device description probe.
        addrInfo.IpAddress = objIp.ToString() + ":Byebye";
        addrInfo.HostName = objIp.ToString();
        m_debuglog.OutputFormattedDebugString("Start CreateSearchInfoCallback() IP={0}\n"
                      , addrInfo.IpAddress);
        if (SdkDiscoveryBase.m_AdvertiseClientTable == null)
          return;
        object objIns = null;
        object validIns = null;
        // The whole buffer is decoded again so that CreateByebyeData can read the USN header from
        // it.
        CreateByebyeData
            (
        System.Text.Encoding.UTF8.GetString(so.m_Buffer),
        addrInfo,
        ref objIns,
        ref validIns
            );
      }
      catch (Exception e)
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateSearchInfoCallback() NG: {0}\n"
                      , e.Message);
      }
    }

    private bool CreateByebyeData(string rcvMsg, sAddressInfo addrInfo
                    , ref object objIns, ref object validIns)
    {
      object[] objIn = null;
      int objIndex = -1;

      try
      {
        if (SdkDiscoveryBase.m_AdvertiseClientTable == null)
        {
          m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateByebyeData()"
                        + "  NG: m_AdvertiseClientTable is null.\n"
          );
          return false;
        }
        foreach (DictionaryEntry dEntry in SdkDiscoveryBase.m_AdvertiseClientTable)
        {
          if (dEntry.Value != null)
          {
            ArrayList alAdvertiseClient = (ArrayList)dEntry.Value;

            // Each client is notified when IsEnableBootupByebye is true, or, when that is
            // overridden to false, only when the device description no longer answers through that
            // client's proxy.
            foreach (AdvertiseClient advertiseClient in alAdvertiseClient)
            {
              // http://<host>/OpenAPI/DeviceDescription/を参照できない場合はbyebyeとして扱い
              if (IsEnableBootupByebye() == true || IsAliveDeviceDescription(addrInfo.HostName, advertiseClient.m_proxy) == false)
              {
                // AddressInfoTable作成
                try
                {
                  // Same record-then-overwrite rule as the alive path, applied to the suffixed
                  // address.
                  if (CheckIPAddressList(ref advertiseClient.m_cIPAddressList, addrInfo) == false)
                    SdkDiscoveryBase.m_AddressInfoTable.Add(dEntry.Key, advertiseClient.m_cIPAddressList);
                }
                catch (Exception e)
                {
                  m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateByebyeData()"
                                + "  NG: {0}\n"
                                , e.Message);

                  SdkDiscoveryBase.m_AddressInfoTable.Remove(dEntry.Key);
                  SdkDiscoveryBase.m_AddressInfoTable[dEntry.Key] = advertiseClient.m_cIPAddressList;
                }
                try
                {
                  m_ifLoader = advertiseClient.m_ifLoader;
                  object validation = null;
                  TypeConverter converter = null;
                  string usn = HttpMethods.GetTagValue("USN", rcvMsg);
                  objIns = base.CreateByebyeInfoInstance("ADVERTISE_BYEBYE_CALLBACK");
                  if (objIns != null)
                  {
                    // Every public field of the instance is set to the whole USN string converted
                    // to that field's type, and without a USN the fields keep their defaults. A
                    // conversion that throws skips NotifyAdvertise for this client through the
                    // catch below.
                    FieldInfo[] fieldInfos = objIns.GetType().GetFields();
                    foreach (FieldInfo fldInfo in fieldInfos)
                    {
                      if (usn != null)
                      {
                        converter = TypeDescriptor.GetConverter(fldInfo.FieldType);
                        validation = converter.ConvertTo(usn, fldInfo.FieldType);
                        fldInfo.SetValue(objIns, validation);
                      }
                    }
                  }
                  // Slot 1 carries the byebye instance, slot 2 is 1 for byebye and slot 3 is -1;
                  // slot 0 stays null.
                  objIn = new object[4];
                  objIn[1] = objIns;
                  objIn[2] = 1;
                  objIn[3] = objIndex;

                  // ByebyeのコールNotify
                  NotifyAdvertise(advertiseClient, objIn, null);
                  Array.Clear(objIn, 0, objIn.Length);
                }
                catch (Exception e)
                {
                  m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateByebyeData()"
                                + "  NG: {0}\n"
                                , e.Message);
                }
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".CreateByebyeData()"
                      + "  NG: {0}\n"
                      , e.Message);
        // Returns false only when the table is missing or the iteration itself fails; per-client
        // failures still end in true.
        return false;
      }
      return true;
    }

    private bool IsAliveDeviceDescription(string host, IWebProxy proxy)
    {
      // Any non-null HTTP response counts as the device being alive.
      string url = "http://" + host + "/OpenAPI/DeviceDescription/";
      string strHttpRes = HttpMethods.HttpRequest(url, proxy);
      return strHttpRes != null;
    }

    // For advertiseServer
    protected static bool NotifyAdvertise(AdvertiseClient advertiseClient, object[] objIn, object[] objOut)
    {
      // The method is static, so it builds its own logger instead of using the instance one.
      CMSKDebugLog3 logger = new CMSKDebugLog3("[AdvertiseServer] ");
      TcpClient client = null;

      try
      {
        if (advertiseClient == null)
        {
          logger.OutputFormattedDebugString("NotifyAdvertise()  NG: advertiseClient object is null.\n");
          return false;
        }

        // The 256 zero bytes serve only as a signal; the event data is handed over through the
        // client object's fields.
        byte[] bytes = new byte[256];

        // ソケットの作成
        client = new TcpClient();
        if (client == null)
        {
          logger.OutputFormattedDebugString("NotifyAdvertise()  NG: client is null.\n");
          return false;
        }

        // The client is expected to listen on the loopback interface at its m_cWaitPort.
        IPEndPoint ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), advertiseClient.m_cWaitPort);
        client.Connect(ep);
        logger.OutputFormattedDebugString("NotifyAdvertise()  Connect to 127.0.0.1:{0}"
                      , advertiseClient.m_cWaitPort.ToString());

        Array.Clear(bytes, 0, bytes.Length);
        bytes[0] = 0;

        NetworkStream stream = client.GetStream();
        if (stream == null)
        {
          logger.OutputFormattedDebugString("NotifyAdvertise()  NG: stream is null.\n");
          return false;
        }
        stream.Write(bytes, 0, bytes.Length);

        // objIn and objOut are attached after the signal is written and before the wait for the
        // reply.
        advertiseClient.m_cObjIn = objIn;
        advertiseClient.m_cObjOut = objOut;

        // The Read below blocks until the client replies or closes the connection, which marks the
        // event as handled; callers clear objIn only after this method returns.
        Array.Clear(bytes, 0, bytes.Length);

        // Bootup/Byebyeの受信完了を待つ
        stream.Read(bytes, 0, bytes.Length);

        // ストリームとソケットを閉じる
        if (stream != null)
          stream.Close();
        if (client != null)
          client.Close();
      }
      catch (Exception e)
      {
        // Connect, write and read failures are logged and reported as false; the callers shown
        // ignore the result.
        logger.OutputFormattedDebugString("NotifyAdvertise()  NG: {0}\n"
                      , e.Message);
        // 失敗してもソケットとストリームを閉じる
        if (client != null)
          client.Close();
        return false;
      }
      return true;
    }

    private bool ExitAll()
    {
      int pid = 0;
      Process prc = null;
      ArrayList alAdvertiseClient = null;

      try
      {
        // An empty table returns false here, so WatchClients handles that case with its ten-second
        // rule.
        if (SdkDiscoveryBase.m_AdvertiseClientTable.Count == 0)
          return false;

        foreach (DictionaryEntry dEntry in SdkDiscoveryBase.m_AdvertiseClientTable)
        {
          if (dEntry.Value != null)
          {
            alAdvertiseClient = (ArrayList)dEntry.Value;

            // A key with an empty client list counts as still active and stops the check at once.
            if (alAdvertiseClient.Count == 0)
              return false;

            foreach (AdvertiseClient advertiseClient in alAdvertiseClient)
            {
              // プロセスが存在しているかチェック
              // プロセスが見つからない、もしくはプロセスが終了していたら終了フラグを立てる
              try
              {
                // GetProcessById throws when no process has that id; the catch logs this and moves
                // on, so a missing process counts as exited.
                pid = System.Convert.ToInt32(advertiseClient.m_cProcessId);
                prc = Process.GetProcessById(pid);
                if ( SdkUtil.NeedAlternativeProcessClass() == true )
                {
                  // On this path any process that is found counts as running, and its handle is
                  // closed before returning.
                  if ( prc == null )
                  {
                    continue;
                  }
                  // 閉じないと Mono は次の GetProcessById で終了したプロセスのハンドルを返す
                  prc.Close();
                  return false;
                }
                else
                {
                  // A process keeps the server alive if it has not exited or if it still responds.
                  if (prc.HasExited == false || prc.Responding == true)
                  {
                    return false;
                  }
                }
              }
              catch (Exception e)
              {
                m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".ExitAll()"
                              + "  AdvertiseClient[{0}][{1}]  NG: {2}\n"
                              , dEntry.Key.ToString()
                              , advertiseClient.m_cId
                              , e.Message);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        // An exception outside the per-client loop also falls through to true, which makes
        // WatchClients kill the process.
        m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".ExitAll()"
                      + "  NG: {0}\n"
                      , e.Message);
      }
      // true means every listed client process was missing, had exited, or could not be checked.
      return true;
    }

    protected void WatchClients()
    {
      // Start time for the ten-second rule, measured from when this watcher thread begins.
      int startTickCount = System.Environment.TickCount;
      while (true)
      {
        // Kill ends the whole process, including the thread blocked in AcceptSocket, so neither
        // branch comes back to the loop.
        if (ExitAll() == true)
        {
          m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".WatchClients()"
            + "  ########## AdvertiseServer End ##########\n");
          Process.GetCurrentProcess().Kill();
        }
        //10秒間、委譲登録が１つも追加されなかったら終了
        if ((SdkDiscoveryBase.m_AdvertiseClientTable.Count == 0) && ((System.Environment.TickCount - startTickCount) > 10000))
        {
          m_debuglog.OutputFormattedDebugString(this.m_ClassName + ".WatchClients()"
            + "  ########## AdvertiseServer End ##########\n");
          Process.GetCurrentProcess().Kill();
        }
        // Checks run every five seconds, so with no registrations the kill comes at the first
        // check past ten seconds, after two or three sleeps.
        Thread.Sleep(5000);
      }
    }
  }
}
