/*
 * Tests the plug-in inside the game loaded in this process through InGame, with one separate
 * launcher for the splash. The areas covered are plug-in load and config, splash and credit line,
 * the F1 window, the main-menu ONLINE entry, unlock everything, and a new game played from the
 * menu. Input goes in as launcher lines, each applied on its own frames. The window is read from
 * StandInScreen lines, whose controls carry bracketed numbers. Every test shares one game and one
 * config file, so each test puts back what it changes in finally blocks: field text, the unlock
 * option set on, and players unassigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CrawlOnline;
using CrawlOnline.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Issues 3 and 4: the plug-in's load and config, splash and credit line, F1 window, main-menu ONLINE entry,
// unlock everything, and a game started from the menu.
public class UiTests
{
    static string CfgPath { get { return Path.Combine(InGame.Dir, "BepInEx", "config", "crawl.online.cfg"); } }

    // One launcher line, applied on its own frame as the launcher does.
    static void Line(string line) { LauncherHost.Enqueue(line); InGame.Frames(2); }

    // Frames on the wall clock (the game's menu steps are timed in real seconds).
    static bool Wait(Func<bool> done, double seconds = 10)
    {
        // The deadline uses the wall clock, and each pass runs one launcher frame and sleeps 5 ms;
        // the last call to done() means a condition met right at the deadline still counts.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { LauncherHost.Frame(); Thread.Sleep(5); }
        return done();
    }

    /// <summary>
    /// Gives the first screen line that holds the text, or null when none does.
    /// </summary>
    static string ScreenLine(string text) { return StandInScreen.Lines.FirstOrDefault(l => l.Contains(text)); }

    // The number the screen gives the control whose line holds this text.
    static int Control(string text)
    {
        string l = ScreenLine(text);
        Assert.True(l != null, "no control " + text);
        // Takes the first bracketed number on that line, e.g. `[7] button "Join"` gives 7.
        return int.Parse(Regex.Match(l, @"\[(\d+)\]").Groups[1].Value);
    }

    /// <summary>
    /// F1 is sent only when the window is hidden, so an open window never gets the key again.
    /// </summary>
    static void OpenWindow() { InGame.Ensure(); if (!Overlay.Visible) Line("key F1"); Assert.True(Overlay.Visible); }
    static void CloseWindow() { Line("click " + Control("button \"Close menu\"")); Assert.False(Overlay.Visible); }

    static void SetUnlockAll(bool on)
    {
        OpenWindow();
        // Clicks the toggle only when its `[x]` mark differs from the wanted state, then checks
        // that the config file holds the value once the window closes.
        if (ScreenLine("Unlock everything").Contains("[x]") != on) Line("click " + Control("Unlock everything"));
        CloseWindow();
        Assert.Contains("UnlockEverything = " + (on ? "true" : "false"), File.ReadAllText(CfgPath));
    }

    [Fact]
    public void PluginLoadsWithEveryPatchAndWritesAllSettings()
    {
        InGame.Ensure();
        Assert.Contains("Crawl Online 0.4.1 loaded", InGame.Log);
        Assert.DoesNotContain("Harmony patching failed", InGame.Log);
        // Compares the number of patch classes with the number of methods this plug-in owns a
        // patch on, so the counts match only when each class patches exactly one method.
        int patches = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
        int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.Equal(patches, patched);
        string[] cfg = File.ReadAllLines(CfgPath);
        // Every `Name = value` line must have a `## ` line above it, skipping lines that start
        // with "# ".
        for (int i = 0; i < cfg.Length; i++) if (Regex.IsMatch(cfg[i], @"^\w+ = ")) Assert.StartsWith("## ", cfg.Take(i).Last(l => !l.StartsWith("# ")));
        // Exactly sixteen settings are written.
        Assert.Equal(16, cfg.Count(l => Regex.IsMatch(l, @"^\w+ = ")));
        foreach (string s in new[] { "[General]", "MenuKey = F1", "[Network]", "UdpPort = 27015", "[Client]", "FpsLimit = 144", "[Debug]", "DevCommands = false" })
            Assert.Contains(s, cfg);
    }

    // Issue 3 run 2 with run 1's edited config: splash, a key cuts it to its fade, then the credit line,
    // gone while the window (now on F2; F1 does nothing) is open.
    [Fact]
    public void SplashThenCreditLineHiddenWhileWindowOpen()
    {
        // This launcher's config moves the window key to F2.
        using (var p = new LauncherProcess(config: "[General]\nMenuKey = F2"))
        {
            // The last screen holding this text, asked for every 0.1 s.
            Func<string, int, string> screen = (want, tries) =>
            {
                for (int i = 0; i < tries; i++)
                {
                    p.Send("screen");
                    Thread.Sleep(100);
                    string o = p.Output;
                    int at = o.LastIndexOf("scene: ");
                    string last = at < 0 ? "" : o.Substring(at);
                    if (last.Contains("menus:") && last.Contains(want)) return last;
                }
                return null;
            };
            // Waits up to about 15 s for the splash.
            string full = screen("texture 32x4 at 629.33,593.33", 150);
            Assert.NotNull(full);
            Assert.Contains("texture \"UnityWhite\" 4x4 at 0,0 1280x720", full);
            Assert.Matches(@"texture 40x40 uv [\d.]+,[\d.]+ 0\.2x0\.2", full);
            Assert.Contains("texture 32x8 uv 0,0", full);
            Assert.Contains("texture 32x4 at 629.33,533.33", full);
            // The key cuts the splash to its 0.5 s fade (the whole splash is 3.2 s).
            p.Send("key F1");
            string credit = screen("label \"PeldeRia co-op mods  ·  coop-series.example\"", 20);
            Assert.NotNull(credit);
            Assert.DoesNotContain("UnityWhite", credit);
            Assert.DoesNotContain("window", credit);
            p.Send("key F2");
            // F2 opens the window, with the key shown in its title, and the credit label must then
            // be hidden.
            string open = screen("window \"Crawl Online 0.4.1   [F2]\"", 50);
            Assert.NotNull(open);
            Assert.DoesNotContain("PeldeRia co-op mods  ·", open);
        }
    }

    [Fact]
    public void WindowReportsBadPortAndMissingAddressAndTogglesUnlock()
    {
        OpenWindow();
        if (!SteamManager.Initialized) Assert.NotNull(ScreenLine("label \"Steam is not available\""));
        // The port field is numbered one below the Host (UDP) button, and the address field two
        // below Join.
        int hostPort = Control("button \"Host (UDP)\"") - 1, join = Control("button \"Join\"");
        // The current field texts are saved so the finally block can type them back.
        string port = Regex.Match(StandInScreen.Lines.First(l => l.Contains("[" + hostPort + "] text field")), "\"(.*)\"").Groups[1].Value;
        string address = Regex.Match(StandInScreen.Lines.First(l => l.Contains("[" + (join - 2) + "] text field")), "\"(.*)\"").Groups[1].Value;
        try
        {
            Line("type " + hostPort + " abc");
            Line("click " + (hostPort + 1));
            Assert.NotNull(ScreenLine("label \"Invalid port\""));
            // Typing with no text empties the address, so Join must report that it is missing and
            // start no session.
            Line("type " + (join - 2));
            Line("click " + join);
            Assert.NotNull(ScreenLine("label \"Enter the host address\""));
            Assert.False(Online.InSession);
            // Two clicks leave the option on again; each click must already be written to the
            // config file.
            Line("click " + Control("Unlock everything"));
            Assert.Contains("UnlockEverything = false", File.ReadAllText(CfgPath));
            Line("click " + Control("Unlock everything"));
            Assert.Contains("UnlockEverything = true", File.ReadAllText(CfgPath));
        }
        finally
        {
            Line("type " + hostPort + " " + port);
            Line("type " + (join - 2) + " " + address);
            Online.LastError = "";
            CloseWindow();
        }
    }

    [Fact]
    public void OnlineEntrySecondInMainMenuOnlyAndItsPromptGoesBack()
    {
        InGame.Ensure();
        MenuMain main = UnityEngine.Object.FindObjectOfType<MenuMain>();
        // The entry's text follows the session a few times a second (ONLINE LOBBY while hosting).
        Assert.True(InGame.Until(() => main.m_menuMain.m_items[1].GetText() == "ONLINE"), main.m_menuMain.m_items[1].GetText());
        Line("menu ONLINE");
        MenuPrompt prompt = SystemMenu.GetTopPrompt();
        Assert.Equal("Play online", prompt.m_textTitle.text);
        if (!SteamManager.Initialized)
        {
            Assert.StartsWith("Steam is not available", prompt.m_textText.text);
            Assert.Equal(new[] { "Back" }, prompt.m_menu.m_items.Select(i => i.GetText()));
        }
        // FindObjectsOfTypeAll includes inactive items, so this proves ONLINE was added only once
        // across all menus.
        Assert.Single(Resources.FindObjectsOfTypeAll<MenuTextMenuItem>(), i => i.GetText() == "ONLINE");
        Line("menu Back");
        Assert.Null(SystemMenu.GetTopPrompt());
    }

    [Fact]
    public void UnlockEverythingKeepsPlatformLockSkipsPrologueAndOffRestoresTheSave()
    {
        InGame.Ensure();
        SystemUnlocks su = Singleton<SystemUnlocks>.Get;
        UserSaveData save = Singleton<SystemUsers>.Get.GetPrimaryUser().m_save;
        var own = new List<string>(save.m_unlocks);
        // The unlock name of the first PC platform-locked monster, which must stay locked even
        // with the option on.
        string platform = SystemUnlocks.GetUnlockName(Singleton<Constants>.Get.m_platformLockedObjectsPC[0].m_prefab, SystemUnlocks.eUnlockType.Monster);
        try
        {
            SetUnlockAll(true);
            foreach (string u in su.m_unlockableObjects) Assert.Equal(u == platform, SystemUnlocks.GetLocked(u));
            // With the option on, the tutorial must not start.
            Assert.False(SystemTutorial.GetShouldStartTutorial());
            SetUnlockAll(false);
            foreach (string u in su.m_unlockableObjects) Assert.Equal(!own.Contains(u) || u == platform, SystemUnlocks.GetLocked(u));
            // At least one unlock must be outside the player's own, or the locked-state check
            // above would prove nothing.
            Assert.Contains(su.m_unlockableObjects, u => !own.Contains(u) && u != platform);
            Assert.Equal(!save.m_tutorialComplete, SystemTutorial.GetShouldStartTutorial());
            // Turning the option off must leave the save's own unlock list exactly as copied.
            Assert.Equal(own, save.m_unlocks);
        }
        finally { SetUnlockAll(true); }
    }

    [Fact]
    public void NewGameLoadsCaveWithAssignedPlayerAndReturnsToMenu()
    {
        InGame.Ensure();
        UserSaveData save = Singleton<SystemUsers>.Get.GetPrimaryUser().m_save;
        var own = new List<string>(save.m_unlocks);
        try
        {
            Line("menu NEW GAME");
            // Waits on the wall clock, since menu steps are timed in real seconds.
            Assert.True(Wait(() => UnityEngine.Object.FindObjectOfType<MenuMain>().m_states.GetStateName() == "CharacterSelect"));
            Line("key Space");
            // The Space key must assign the keyboard to player 0.
            Assert.Equal(eController.Keyboard, SystemPlayers.GetPlayer(0).ControllerId);
            Line("menu START GAME");
            Assert.True(Wait(() => SceneManager.GetActiveScene().name == "Cave_01" && SystemPlayers.GetPlayer(0).GameObject != null));
            Assert.NotNull(SystemPlayers.GetPlayer(0).GameObject.GetComponent<Player>());
            Assert.False(Singleton<SystemTutorial>.Get.m_tutorialActive);
            Line("key Escape");
            Line("menu SAVE AND QUIT");
            Assert.True(Wait(() => SceneManager.GetActiveScene().name == "SceneMenuMain"));
            // A few more frames so the returned main menu can settle its ONLINE entry.
            InGame.Frames(3);
            Assert.Equal("ONLINE", UnityEngine.Object.FindObjectOfType<MenuMain>().m_menuMain.m_items[1].GetText());
            Assert.Single(Resources.FindObjectsOfTypeAll<MenuTextMenuItem>(), i => i.GetText() == "ONLINE");
            // The save holds the player's own unlocks, not the option's.
            Assert.Equal(own.Select(u => "unlock " + u), File.ReadAllLines(Path.Combine(InGame.Dir, "save.txt")).Where(l => l.StartsWith("unlock ")));
        }
        finally { Singleton<SystemPlayers>.Get.UnassignAll(); }
    }
}
