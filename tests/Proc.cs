/*
 * Starts a child process with redirected standard streams and gathers its output and error lines
 * into one locked list. Tests can then wait for lines, count them, dump them or send Enter to the
 * process. Lines from the two streams are interleaved in arrival order, and disposal kills a
 * process that is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

// テスト用: 子プロセスを起動し、標準出力と標準エラーの行を集める
class Proc : IDisposable
{
	public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// Data files such as device descriptions and snmpd.conf are looked up in the stubs folder
	/// beside the bin folder.
	/// </summary>
	public static readonly string Stubs = Path.Combine(Bin, "..", "stubs");

	readonly Process m_Process;
	readonly List<string> m_Lines = new List<string>();

	public Proc(string file, string args, string env = null)
	{
		ProcessStartInfo psi = new ProcessStartInfo(file, args);
		psi.WorkingDirectory = Bin;
		psi.UseShellExecute = false;
		psi.RedirectStandardInput = true;
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		psi.EnvironmentVariables["MONO_IOMAP"] = "all";
		if (env != null)
			psi.EnvironmentVariables[env.Split('=')[0]] = env.Split('=')[1];
		m_Process = new Process { StartInfo = psi };
		m_Process.OutputDataReceived += (s, e) => Add(e.Data);
		m_Process.ErrorDataReceived += (s, e) => Add(e.Data);
		m_Process.Start();
		m_Process.BeginOutputReadLine();
		m_Process.BeginErrorReadLine();
	}

	/// <summary>bin/ の exe を mono で起動する</summary>
	public static Proc Mono(string exe, string args = "")
	{
		return new Proc("mono", exe + " " + args);
	}

	void Add(string line)
	{
		// Data is null when a stream closes, and the handlers run on threads other than the
		// test's, which is why the list is locked.
		if (line != null)
			lock (m_Lines) m_Lines.Add(line);
	}

	public string Output
	{
		get { lock (m_Lines) return string.Join("\n", m_Lines); }
	}

	/// <summary>text を含む行の数</summary>
	public int Count(string text)
	{
		lock (m_Lines) return m_Lines.FindAll(l => l.Contains(text)).Count;
	}

	/// <summary>text を含む行が出るまで待つ</summary>
	public bool WaitFor(string text, int seconds = 20)
	{
		// The loop polls every 100 ms, so the default of 20 seconds gives 200 checks.
		for (int i = 0; i < seconds * 10; i++)
		{
			if (Count(text) > 0)
				return true;
			Thread.Sleep(100);
		}
		return false;
	}

	public bool WaitExit(int seconds)
	{
		if (!m_Process.WaitForExit(seconds * 1000))
			return false;
		// 時間指定の WaitForExit は非同期の出力の読み終わりを待たない
		m_Process.WaitForExit();
		return true;
	}

	public bool HasExited
	{
		get { return m_Process.HasExited; }
	}

	public void Enter()
	{
		m_Process.StandardInput.WriteLine();
	}

	public void Dispose()
	{
		try
		{
			// Dispose can run twice, since a test may call it before its using block ends; on the
			// second call the process has already exited, and the InvalidOperationException raised
			// for an exited or unstarted process is ignored.
			if (!m_Process.HasExited)
				m_Process.Kill();
			m_Process.WaitForExit(5000);
		}
		catch (InvalidOperationException)
		{
		}
	}
}
