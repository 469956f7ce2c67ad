// The host's part (what the game executable and the BepInEx loader do): sets the game folder and
// screen size, attaches stand-in controllers, starts the game stand-in, loads the plug-in as
// BepInEx does and runs frames at Application.targetFrameRate. The user's keyboard and mouse
// arrive as lines on stdin (key, mouse, click, type, menu, screen, quit), one line per frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class LauncherHost
{
    static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
    static readonly List<KeyCode> s_keysDown = new List<KeyCode>();

    public static BaseUnityPlugin Plugin { get; private set; }
    public static List<StandInPad> Pads { get; } = new List<StandInPad>();
    // Set by a `quit` line or the end of input; the run loop stops on it.
    public static bool QuitRequested { get; private set; }

    public static BaseUnityPlugin Start(string dir, int width = 1280, int height = 720, int pads = 1)
    {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        Paths.SetRoot(Path.Combine(dir, "BepInEx"));
        GameStandIn.Dir = dir;
        Screen.SetResolution(width, height, false);
        for (int i = Pads.Count; i < pads; i++)
        {
            StandInPad pad = new StandInPad(i + 1);
            Pads.Add(pad);
            InputManager.AttachDevice(pad);
        }
        GameStandIn.Start();
        Plugin = LoadPlugin();
        return Plugin;
    }

    // As BepInEx's chainloader: the first BaseUnityPlugin subclass carrying BepInPlugin in the
    // plug-in assembly, added to a persistent manager object.
    static BaseUnityPlugin LoadPlugin()
    {
        Assembly asm = null;
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == "CrawlOnline") asm = a;
        if (asm == null) asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CrawlOnline.dll"));
        foreach (Type t in asm.GetTypes())
        {
            if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
            if (t.GetCustomAttribute<BepInPlugin>() == null) continue;
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(t);
        }
        throw new InvalidOperationException("no plug-in found in " + asm.Location);
    }

    // Queues a line for the start of a later frame (one line per frame).
    public static void Enqueue(string line) { s_lines.Enqueue(line); }

    // One frame: keys pressed last frame are released, the next queued line is applied, then
    // the engine runs the frame (`screen` prints after it, so even the first frame has a screen).
    public static void Frame()
    {
        foreach (KeyCode k in s_keysDown) StandInInput.KeyUp(k);
        s_keysDown.Clear();
        string line;
        bool screen = s_lines.TryDequeue(out line) && line.Trim() == "screen";
        if (line != null && !screen) Apply(line);
        Engine.Frame();
        if (screen) Apply(line);
    }

    // Applies one input line now and returns what it printed (null if nothing).
    public static string Apply(string line)
    {
        string text = line.Trim();
        if (text.Length == 0) return null;
        int sp = text.IndexOf(' ');
        string cmd = sp < 0 ? text : text.Substring(0, sp);
        string rest = sp < 0 ? "" : text.Substring(sp + 1).Trim();
        string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string output = null;
        try
        {
            switch (cmd)
            {
                case "key":
                    KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), rest, true);
                    StandInInput.KeyDown(key);
                    s_keysDown.Add(key);
                    break;
                case "mouse":
                    StandInInput.SetMouse(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture));
                    break;
                case "click":
                    StandInScreen.Click(int.Parse(rest));
                    break;
                case "type":
                    // Everything after the number is the text, spaces included.
                    int n = int.Parse(a[0]);
                    string typed = line.TrimStart().Substring(sp + 1).TrimStart();
                    StandInScreen.Type(n, typed.Length > a[0].Length ? typed.Substring(a[0].Length + 1) : "");
                    break;
                case "menu":
                    if (!GameStandIn.ChooseMenuItem(rest)) output = "no menu item \"" + rest + "\"";
                    break;
                case "screen":
                    output = DescribeScreen();
                    break;
                case "quit":
                    QuitRequested = true;
                    break;
                default:
                    output = "unknown line: " + text + " (key, mouse, click, type, menu, screen, quit)";
                    break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
        {
            output = "bad line: " + text + " (" + e.Message + ")";
        }
        if (output != null) Console.Out.WriteLine(output);
        return output;
    }

    public static string DescribeScreen()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("scene: ").Append(SceneManager.GetActiveScene().name).AppendLine();
        sb.AppendLine("screen:");
        foreach (string l in StandInScreen.Lines) sb.Append("  ").AppendLine(l);
        sb.AppendLine("menus:");
        foreach (string l in GameStandIn.DescribeMenus()) sb.Append("  ").AppendLine(l);
        return sb.ToString().TrimEnd();
    }

    // Reads stdin on a background thread; the end of input counts as `quit`.
    public static void ReadInput(TextReader input)
    {
        Thread t = new Thread(() =>
        {
            string line;
            while ((line = input.ReadLine()) != null) s_lines.Enqueue(line);
            s_lines.Enqueue("quit");
        });
        t.IsBackground = true;
        t.Name = "stdin";
        t.Start();
    }

    // Frames at Application.targetFrameRate (60 when unset) until quit, then the engine's quit.
    public static void Run()
    {
        Stopwatch clock = Stopwatch.StartNew();
        double next = 0;
        while (!QuitRequested && !Engine.QuitRequested)
        {
            Frame();
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            next += 1.0 / fps;
            double now = clock.Elapsed.TotalSeconds;
            if (next < now - 0.25) next = now; // fell far behind: don't rush to catch up
            if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
        }
        Engine.Quit();
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        string dir = Directory.GetCurrentDirectory();
        int width = 1280, height = 720, pads = 1;
        // Arguments the launcher doesn't know are the game's (e.g. +connect_lobby <id>); the
        // plug-in reads them from the process arguments.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i])
            {
                case "--dir": dir = args[++i]; break;
                case "--width": width = int.Parse(args[++i]); break;
                case "--height": height = int.Parse(args[++i]); break;
                case "--pads": pads = int.Parse(args[++i]); break;
            }
        }
        LauncherHost.Start(dir, width, height, pads);
        LauncherHost.ReadInput(Console.In);
        LauncherHost.Run();
        return 0;
    }
}
