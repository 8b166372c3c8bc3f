/*
 * Main starts a discovery process. It first creates two shared synchronized tables and loads a
 * versioned Discovery implementation assembly. It hands that assembly and a single debug log to a
 * client-registration worker, which runs on its own thread. It then checks the SSDP port. If the
 * check passes, an AdvertiseServer2 thread is started; otherwise an AdvertiseServer thread is
 * started and Main waits in DeviceFinder.WaitNotify with the command-line arguments. Main never
 * calls Application.Run, so Form1 is not shown here.
 */
namespace DRADEVIO.OpenApiSDK.Inner.Base.Discovery.Methods
{
	using System;
	using System.Reflection;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Threading;
	using System.Windows.Forms;
	using DRADEVIO.OpenApiSDK.util;
	using CYREVEL.Win32;

	/// <summary>
	/// Form1 の概要の説明です。
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose; the finalizer path
			// skips them.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(296, 237);
			this.Name = "Form1";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// デバッグログ
			CMSKDebugLog3  DebugLog = new CMSKDebugLog3("[AdvertiseServer] ");

			// サーバ用テーブル
			DRADEVIO.OpenApiSDK.Inner.Base.Discovery.SdkDiscoveryBase.m_AddressInfoTable = Hashtable.Synchronized(new Hashtable());
			// Both static tables are replaced before any worker is created, so the threads started
			// below find them already in place. The Synchronized wrapper lets those threads share
			// them.
			DRADEVIO.OpenApiSDK.Inner.Base.Discovery.SdkDiscoveryBase.m_AdvertiseClientTable = Hashtable.Synchronized(new Hashtable());

			// Discovery.dllのアセンブリ読み込み
			string discoveryFileName = "Discovery" + SdkInfo.GetAssemblyVersion().Trim('V') + "Impl.dll";
			// Trim('V') strips V from both ends, so a version string "V1.2" would give
			// "Discovery1.2Impl.dll". This call is outside any try, so a missing file ends Main
			// with an exception.
			Assembly discovery = Assembly.LoadFrom(SdkInfo.GetOpenApiCodeBase() + SdkInfo.GetImplDirectory() + @"\" + discoveryFileName);

			// Advertiseする対象のクライアントリストを保持するクラスを起動
			try
			{
				RegistClientServer regClientServer = new RegistClientServer();
				if (regClientServer == null)
				{
					DebugLog.OutputFormattedDebugString(" regClientServer is null.\n");
					return;
				}
				// The log and the assembly are assigned before Initialize and before the thread
				// starts.
				regClientServer.m_debuglog = DebugLog;
				regClientServer.m_rcsDiscovery = discovery;
				regClientServer.Initialize();

				// スレッドを立ててクライアント登録を開始する
				Thread regClientThread = new Thread(new ThreadStart(regClientServer.StartRegistClient));
				if (regClientThread != null)
				{
					// The main thread's Name is null unless set, and null concatenates as empty,
					// so this name would then be ":StartRegistClient".
					regClientThread.Name = Thread.CurrentThread.Name + ":StartRegistClient";
					// After Start, Main sleeps one second so registration can begin before
					// advertising does. There is no other synchronization with this thread.
					regClientThread.Start();
					DebugLog.OutputFormattedDebugString(" ########## RegistClientServer START ##########\n");

					// スレッドが開始する時間を待つ
					Thread.Sleep(1000);
				}
			}
			catch( Exception exp )
			{
				// A failure here ends Main before the port check, so no advertiser is started.
				DebugLog.OutputFormattedDebugString( " RegistClientServer NG:{0}\n", exp.Message );
				return;
			}

			// ポートチェックする
			if (DRADEVIO.OpenApiSDK.Inner.Base.Discovery.SdkDiscoveryBase.SSDPPortCheck())
			{
				// The result of SSDPPortCheck selects the advertiser class. Only the else branch
				// also runs DeviceFinder.
				try
				{
					// サーバ用AdvertiseControllerを作成する
					AdvertiseServer2 advServer = new AdvertiseServer2();
					if (advServer == null)
					{
						DebugLog.OutputFormattedDebugString(" advServer is null.\n");
						return;
					}
					advServer.m_debuglog = DebugLog;
					advServer.m_asDiscovery = discovery;
					advServer.Initialize();

					// スレッドを立ててサーバアドバタイズを開始する
					Thread advServerThread = new Thread(new ThreadStart(advServer.StartServer));
					if (advServerThread != null)
					{
						advServerThread.Name = Thread.CurrentThread.Name + ":StartServer";
						advServerThread.Start();
						DebugLog.OutputFormattedDebugString(" ########## AdvertiseServer START (AdvertiseServer2 Class) ##########\n");
					}
				}
				catch( Exception exp2 )
				{
					// The failure is only logged. Main then returns, and any already started
					// threads keep running.
					DebugLog.OutputFormattedDebugString(" AdvertiseServer2 NG:{0}\n", exp2.Message);
				}
			}
			else
			{
				try
				{
					// サーバ用AdvertiseControllerを作成する
					AdvertiseServer srvAdvertise = new AdvertiseServer();
					if (srvAdvertise == null)
					{
						DebugLog.OutputFormattedDebugString(" advServer is null.\n");
						return;
					}
					srvAdvertise.m_debuglog = DebugLog;
					srvAdvertise.m_asDiscovery = discovery;
					srvAdvertise.Initialize();

					// スレッドを立ててサーバアドバタイズを開始する
					Thread advertiseServerThread = new Thread(new ThreadStart(srvAdvertise.StartServer));
					if (advertiseServerThread != null)
					{
						advertiseServerThread.Name = Thread.CurrentThread.Name + ":StartServer";
						advertiseServerThread.Start();
						DebugLog.OutputFormattedDebugString(" ########## AdvertiseServer START  (AdvertiseServer Class) ##########\n");
					}
				}
				catch( Exception exp3 )
				{
					DebugLog.OutputFormattedDebugString(" AdvertiseServer NG:{0}\n", exp3.Message);
				}

				// This block is separate from the one above, so DeviceFinder still runs if
				// AdvertiseServer setup failed.
				try
				{
					////--------------DeviceFinder作成-Start--------------////
					DeviceFinder deviceFinder = new DeviceFinder();

					////--------------DeviceFinder作成-End--------------////


					////--------------マルチキャスト受信待受状態に入る-Start--------------////
					deviceFinder.WaitNotify( args );
					////--------------マルチキャスト受信待受状態に入る-End--------------////
				}
				catch( Exception exp4 )
				{
					// Whether WaitNotify returns or throws, Main ends after this point.
					DebugLog.OutputFormattedDebugString(" DeviceFinder NG:{0}\n", exp4.Message);
				}
			}
		}

		/// <summary>
		/// Wired in InitializeComponent; it does nothing.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{

		}
	}
}
