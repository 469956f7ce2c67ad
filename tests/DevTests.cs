/*
 * Tests the plug-in's debug console inside the in-process game. On starts the console once per
 * run, and Poll steps the clock so the console reads its command files. Call reaches the console's
 * internal static methods by reflection. One test queues command files and reads the log. The
 * other injects a timed press on an empty slot and checks it frame by frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using CrawlOnline;
using UnityEngine;
using Xunit;

// The debug console (Debug.DevCommands): the polled command files and `press` (DevInput).
public class DevTests
{
    /// <summary>
    /// Static, because xUnit makes a new class instance per test; after the first On, later tests
    /// reuse the running console.
    /// </summary>
    static bool s_on;

    static string Cmd(string name) { return Path.Combine(InGame.Dir, "BepInEx", name); }

    /// <summary>
    /// Looks up a type in CrawlOnline.Dev and invokes a static method of any visibility on it; a
    /// missing type or method ends in an exception.
    /// </summary>
    static object Call(string type, string method, params object[] args)
    {
        return typeof(Plugin).Assembly.GetType("CrawlOnline.Dev." + type)
            .GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
    }

    // One frame past the console's 0.25 s poll interval.
    static void Poll() { Engine.AdvanceClock(0.3f); InGame.Frames(1); }

    // The in-process game starts with DevCommands off: its file is never polled. Then the flag is set as the
    // config file edit would and the console starts as the plug-in's start does.
    static void On()
    {
        InGame.Ensure();
        if (s_on) return;
        // Before Init, a command file must survive a poll: this proves the console is still off
        // and nothing consumes the file.
        File.WriteAllText(Cmd("crawlonline_cmd.txt"), "log off\n");
        Poll();
        Assert.True(File.Exists(Cmd("crawlonline_cmd.txt")));
        File.Delete(Cmd("crawlonline_cmd.txt"));
        // The config flag is true only around Init, so the console starts while the stored setting
        // goes back to false.
        var flag = (ConfigEntry<bool>)typeof(Plugin).GetField("CfgDevCommands", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        flag.Value = true;
        Call("DevCommands", "Init");
        flag.Value = false;
        s_on = true;
    }

    [Fact]
    public void ConsoleRunsEachFileInOrderRemovesItAndLogsUnknownAndFailingLines()
    {
        On();
        int from = InGame.Log.Length;
        // The per-process file carries this process id; its line is expected to run before the
        // shared file's lines.
        string pidFile = Cmd("crawlonline_cmd_" + Process.GetCurrentProcess().Id + ".txt");
        File.WriteAllText(pidFile, "log own file\n");
        File.WriteAllLines(Cmd("crawlonline_cmd.txt"), new[] {
            "log one", "", "  # log skipped", "nosuch 1", "kill", "timescale x", "timescale 0.5", "log two" });
        Poll();
        Assert.False(File.Exists(pidFile));
        Assert.False(File.Exists(Cmd("crawlonline_cmd.txt")));
        Assert.Equal(0.5f, Time.timeScale);
        Time.timeScale = 1f;

        string log = InGame.Log.Substring(from);
        Assert.DoesNotContain("skipped", log);
        // Each expected step is searched from the end of the previous match, so a missing or
        // out-of-order step fails.
        int at = 0;
        foreach (string step in new[] { "[cmd] log own file", "[cmd] log one", "Unknown command: nosuch",
            "Command 'kill' failed: System.IndexOutOfRangeException", "Command 'timescale x' failed: System.FormatException",
            "> timescale 0.5", "[cmd] log two" })
        {
            int i = log.IndexOf(step, at, StringComparison.Ordinal);
            Assert.True(i >= 0, "missing in order: " + step + "\n" + log);
            at = i + step.Length;
        }
    }

    [Fact]
    public void PressHoldsTheBitsOnTheSlotAfterTheDelayWithOneDownEdge()
    {
        On();
        Assert.Equal(65, Call("DevInput", "ParseButtons", "left+Start+nosuch"));
        // Slot 3 (Controller4) has no device, so every bit there comes from the injection.
        Call("DevCommands", "Execute", "press 3 left+start 3 2");
        SystemInput si = SystemInput.m_instance;
        for (int frame = 1; frame <= 6; frame++)
        {
            InGame.Frames(1);
            bool held = frame >= 3 && frame <= 5, first = frame == 3;
            Assert.Equal(held, SystemInput.InputHeld(eInput.Left, eController.Controller4));
            Assert.Equal(held, SystemInput.InputHeld(eInput.Start, eController.Controller4));
            Assert.False(SystemInput.InputHeld(eInput.Right, eController.Controller4));
            Assert.Equal(first, SystemInput.InputDown(eInput.Start, eController.Controller4));
            // The down mask holds both injected bits only on the first held frame; the held mask
            // keeps them for all three.
            Assert.Equal(first, (si.m_inputDown.Value & 65) == 65);
            Assert.Equal(held, (si.m_input.Value & 65) == 65);
            Assert.Equal(held ? new Vector2(-1f, 0f) : Vector2.zero, SystemInput.GetAxes(eController.Controller4));
        }
    }
}
