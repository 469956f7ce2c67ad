using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

// The game in this test process, started once as the launcher starts it (the engine and Online are static).
static class InGame
{
    public static string Dir;

    public static void Ensure()
    {
        if (Dir != null) return;
        Dir = Path.Combine(Path.GetTempPath(), "crawl-tests-" + Guid.NewGuid().ToString("N"));
        LauncherHost.Start(Dir);
        Frames(5);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) LauncherHost.Frame(); }

    // Runs frames until the condition holds; false when it never does within the given frames.
    public static bool Until(Func<bool> done, int frames = 600)
    {
        for (int i = 0; i < frames; i++) { if (done()) return true; LauncherHost.Frame(); }
        return done();
    }

    public static string Log { get { return File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log")); } }
}

// A second launcher in its own process (a guest or a host), driven through stdin as a user would.
sealed class LauncherProcess : IDisposable
{
    readonly Process m_process;
    readonly List<string> m_out = new List<string>();
    public readonly string Dir;

    // config: lines of the plug-in's config file written before the start (e.g. "[Debug]\nDevCommands = true").
    public LauncherProcess(string args = "", IDictionary<string, string> env = null, string config = null)
    {
        Dir = Path.Combine(Path.GetTempPath(), "crawl-launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        if (config != null) File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "crawl.online.cfg"), config + "\n");
        var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Launcher.dll") + "\" --dir \"" + Dir + "\" " + args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        psi.Environment.Remove("STEAM_STANDIN_ID");
        if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        m_process = Process.Start(psi);
        m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_out) m_out.Add(e.Data); };
        m_process.BeginOutputReadLine();
    }

    public void Send(string line) { m_process.StandardInput.WriteLine(line); m_process.StandardInput.Flush(); }

    // Writes a debug console command file (Debug.DevCommands must be on).
    // Written beside it and moved in, so the console never reads it half written.
    public void Command(string text)
    {
        string file = Path.Combine(Dir, "BepInEx", "crawlonline_cmd.txt");
        File.WriteAllText(file + ".tmp", text + "\n");
        File.Move(file + ".tmp", file, true);
    }

    public string Output { get { lock (m_out) return string.Join("\n", m_out); } }

    // Waits for an output line containing the text; returns that line, or null on timeout.
    public string WaitFor(string text, double seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            lock (m_out) foreach (string l in m_out) if (l.Contains(text)) return l;
            Thread.Sleep(50);
        }
        return null;
    }

    public void Dispose()
    {
        try { if (!m_process.HasExited) { Send("quit"); if (!m_process.WaitForExit(5000)) m_process.Kill(true); } } catch { }
        m_process.Dispose();
    }
}
