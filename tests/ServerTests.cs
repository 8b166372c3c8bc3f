/*
 * End-to-end tests that run AdvertiseServer, the Example client, the Device stub and sometimes
 * snmpd as separate processes on loopback addresses, then check their console output. They cover
 * startup and shutdown with no client, a missing implementation DLL, a registered client keeping
 * the server alive, SSDP bootup and byebye delivery, SNMP-only devices with and without a v3 user,
 * and relaying when port 1900 is already taken.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// サーバは固定ポート (11002, 1900, 11003, 80, 161) を使うので、テストは 1 つずつ動かす
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerTests
{
	const string Usn1 = "uuid:00000000-0000-0000-0000-02007F000002::http://www.dradevio.com/service/";
	const string Bootup1 = "bootup IpAddress=127.0.0.2 ModelName=DR-100 Location=Office 1F";

	[Fact]
	public void Start_PrintsStartLines_ThenEndsWithoutClient()
	{
		using (Proc server = Proc.Mono("AdvertiseServer.exe"))
		{
			Assert.True(server.WaitFor("RegistClientServer START"), server.Output);
			Assert.True(server.WaitFor("AdvertiseServer START (AdvertiseServer2 Class)"), server.Output);
			// With no client, the server must still be running after 8 seconds and must then end
			// on its own within 15 more.
			Assert.False(server.WaitExit(8));
			Assert.True(server.WaitExit(15), server.Output);
		}
	}

	[Fact]
	public void Start_WithoutDiscoveryImpl_EndsWithLoadError()
	{
		string dir = Path.Combine(Path.GetTempPath(), "advsrv-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// Discovery20Impl.dll is copied only to the top folder and no Impl folder is created, so
		// the server is expected to name that DLL and quit before RegistClientServer starts.
		foreach (string file in new[] { "AdvertiseServer.exe", "AdvertiseServer.exe.config", "Discovery20Impl.dll", "CYREVEL.Win32.dll", "Snmp_NET.dll" })
			File.Copy(Path.Combine(Proc.Bin, file), Path.Combine(dir, file));
		using (Proc server = Proc.Mono(Path.Combine(dir, "AdvertiseServer.exe")))
		{
			Assert.True(server.WaitExit(10));
			Assert.Contains("Discovery20Impl.dll", server.Output);
			Assert.Equal(0, server.Count("RegistClientServer START"));
		}
		Directory.Delete(dir, true);
	}

	[Fact]
	public void RegisteredClient_KeepsServerAlive_UntilItsProcessEnds()
	{
		using (Proc server = Server(""))
		using (Proc example = Proc.Mono("Example.exe"))
		{
			Assert.True(example.WaitFor("registered"), example.Output);
			// While Example runs, the server must outlast the window in which it ends without
			// clients; killing Example must then let it end within another 15 seconds.
			Assert.False(server.WaitExit(15), server.Output);
			example.Dispose();
			Assert.True(server.WaitExit(15), server.Output);
		}
	}

	[Fact]
	public void Ssdp_BootupOnceAndByebye_ReachClient_OtherServicesIgnored()
	{
		using (Proc server = Server(""))
		using (Proc example = Proc.Mono("Example.exe"))
		{
			Assert.True(example.WaitFor("registered"), example.Output);
			// サービス名のない NOTIFY は通知されない
			using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.5"), 1900)))
			{
				byte[] msg = Encoding.ASCII.GetBytes("NOTIFY * HTTP/1.1\r\nNT: urn:other:service\r\nNTS: ssdp:alive\r\nUSN: uuid:00000000-0000-0000-0000-020000000005\r\n\r\n");
				other.Send(msg, msg.Length, "127.0.0.1", 1900);
			}
			Assert.True(server.WaitFor("This device is not the target device."), server.Output);

			using (Proc device = Proc.Mono("Device.exe", "127.0.0.2 ../stubs/device1.xml 127.0.0.1:1900"))
			{
				Assert.True(example.WaitFor(Bootup1), example.Output + server.Output);
				// The Device stub sends each NOTIFY three times, so waiting two seconds and still
				// counting a single bootup shows that the repeats are not forwarded.
				Thread.Sleep(2000);
				Assert.Equal(1, example.Count("bootup"));

				// Enter makes the stub send ssdp:byebye three times, and again only one byebye
				// line may reach Example.
				device.Enter();
				Assert.True(example.WaitFor("byebye Usn=" + Usn1), example.Output + server.Output);
				Thread.Sleep(2000);
				Assert.Equal(1, example.Count("byebye"));
			}
		}
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void Snmp_DeviceWithoutHttp_BootupFromSysDescrAndSysLocation(bool agentKnowsV3User)
	{
		string dir = Path.Combine(Path.GetTempPath(), "snmpd-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		string conf = File.ReadAllText(Path.Combine(Proc.Stubs, "snmpd.conf"));
		// Without the v3 user lines the agent does not know user initial, so the server has to
		// fall back to SNMPv1, as the second assertion checks.
		if (!agentKnowsV3User)
			conf = conf.Replace("createUser initial", "").Replace("rouser initial noauth", "");
		File.WriteAllText(Path.Combine(dir, "snmpd.conf"), conf);

		// SNMP_PERSISTENT_DIR keeps snmpd's persistent state in the temp folder, and -C makes it
		// read only the given config file. The agent listens on the address the Device stub
		// announces.
		using (new Proc("snmpd", "-f -Lo -C -c " + Path.Combine(dir, "snmpd.conf") + " udp:127.0.0.3:161", "SNMP_PERSISTENT_DIR=" + dir))
		using (Proc server = Server(""))
		using (Proc example = Proc.Mono("Example.exe"))
		{
			Assert.True(example.WaitFor("registered"), example.Output);
			// The "-" argument gives the device no HTTP description, so ModelName and Location can
			// only come from SNMP.
			using (Proc device = Proc.Mono("Device.exe", "127.0.0.3 - 127.0.0.1:1900"))
			{
				Assert.True(example.WaitFor("bootup IpAddress=127.0.0.3 ModelName=DR-SNMP-200 Location=Server Room B", 30), example.Output + server.Output);
				Assert.True(server.WaitFor(agentKnowsV3User ? "SdkSnmpBase object is for SNMPv3." : "SdkSnmpBase object is for SNMPv1."), server.Output);
			}
		}
		Directory.Delete(dir, true);
	}

	[Fact]
	public void SsdpPortTaken_FinderRelaysBootupAndByebye()
	{
		// Holding port 1900 before the server starts is expected to put it in the AdvertiseServer
		// Class mode, which takes device reports on port 11003.
		using (UdpClient holder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1900)))
		{
			using (Proc server = Server("http://www.dradevio.com/service/"))
			using (Proc example = Proc.Mono("Example.exe"))
			{
				Assert.Contains("AdvertiseServer START  (AdvertiseServer Class)", server.Output);
				// 受信前にリセットされた接続の後も、IP アドレスでない BASEURL の後も、受付は続く
				using (Socket reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					reset.Connect("127.0.0.1", 11003);
					// A zero linger time makes closing the socket send a TCP reset instead of a
					// normal close.
					reset.LingerState = new LingerOption(true, 0);
				}
				using (TcpClient named = new TcpClient("127.0.0.1", 11003))
				{
					byte[] msg = Encoding.ASCII.GetBytes("NTS: ssdp:alive\r\nBASEURL: http://device1/OpenAPI/DeviceDescription/\r\nUSN: " + Usn1 + "\r\n");
					named.GetStream().Write(msg, 0, msg.Length);
					named.GetStream().Read(new byte[256], 0, 256);
				}

				using (Proc device = Proc.Mono("Device.exe", "127.0.0.2 ../stubs/device1.xml 127.0.0.1:1900"))
				{
					Assert.True(example.WaitFor(Bootup1, 30), example.Output + server.Output);
					// SEARCHCOMPLETE には NTS がないので断られ、サーバはそのまま続ける
					Assert.True(server.WaitFor("SearchComplete!!"), server.Output);
					Assert.True(server.WaitFor("strType is null"), server.Output);

					device.Enter();
					Assert.True(example.WaitFor("byebye Usn=" + Usn1, 30), example.Output + server.Output);
					Assert.Equal(1, example.Count("bootup"));
				}
			}
		}
	}

	// サーバを起動し、アドバタイズが始まるまで待つ
	static Proc Server(string args)
	{
		Proc server = Proc.Mono("AdvertiseServer.exe", args);
		Assert.True(server.WaitFor("AdvertiseServer START"), server.Output);
		return server;
	}
}
