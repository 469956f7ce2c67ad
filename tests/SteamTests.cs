/*
 * Runs real launcher processes that share one folder of lobby files, and checks hosting, the
 * server list, joining, invites and the online menu. It also makes in-process checks for when
 * Steam is unavailable. Start passes each launcher its id, name and the shared folder through
 * environment variables, then waits for a ready line in its output. Screen and WaitScreen poll the
 * launcher's `screen` dump, and Click and Prompt parse that dump for control numbers and prompt
 * lines. Lobby reads a lobby file back as escaped key=value lines, and LobbyHas polls it until a
 * key holds a value. Each test instance gets its own folder, made in the constructor and removed
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CrawlOnline;
using CrawlOnline.Net;
using Steamworks;
using UnityEngine;
using Xunit;

// Steam: two launchers signed in as Alice (100) and Bob (200) over one stand-in folder.
public class SteamTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives each test its own folder, because xUnit builds a fresh
    /// instance for every test, so lobby files never leak between tests.
    /// </summary>
    readonly string m_steam = Path.Combine(Path.GetTempPath(), "steam-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The lobbies subfolder must exist before OtherLobby writes into it, since File.WriteAllText
    /// does not create folders.
    /// </summary>
    public SteamTests() { Directory.CreateDirectory(Path.Combine(m_steam, "lobbies")); }

    /// <summary>
    /// Only an IOException from the recursive delete is swallowed, so a folder that can't be
    /// removed does not fail a test that passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(m_steam, true); } catch (IOException) { } }

    /// <summary>
    /// The caller's config is appended after a [Debug] section that turns on DevCommands, which the
    /// `Command` calls in these tests rely on.
    /// </summary>
    LauncherProcess Start(ulong id, string name, string args = "", string config = "", string ready = "main menu state MenuLoop")
    {
        var env = new Dictionary<string, string> { ["STEAM_STANDIN_ID"] = id.ToString(), ["STEAM_STANDIN_NAME"] = name, ["STEAM_STANDIN_DIR"] = m_steam };
        var p = new LauncherProcess(args, env, "[Debug]\nDevCommands = true\n" + config);
        // If the ready line never arrives, the process is disposed before the assertion throws, so
        // no launcher is left running.
        if (p.WaitFor(ready) == null) { p.Dispose(); Assert.Fail("no \"" + ready + "\" from " + name); }
        return p;
    }

    /// <summary>
    /// The text is escaped, so it is counted literally, and matches don't overlap.
    /// </summary>
    static int Count(string text, string what) { return Regex.Matches(text, Regex.Escape(what)).Count; }

    // The launcher's `screen` output, once it has all arrived.
    static string Screen(LauncherProcess p)
    {
        // The count from before the request lets the loop tell the new dump apart from older ones
        // still in the output.
        int before = Count(p.Output, "scene: ");
        p.Send("screen");
        // The sleep sits in the loop's increment, so the first check runs at once, and the loop
        // gives up after 200 tries of 50 ms, about 10 s, returning "".
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
        {
            string o = p.Output;
            int at = o.LastIndexOf("scene: ");
            // A dump counts as complete once a newer "scene: " exists and "players:" follows the
            // last one; the text from that last "scene: " to the end is returned.
            if (Count(o, "scene: ") > before && o.IndexOf("players:", at) > 0) return o.Substring(at);
        }
        return "";
    }

    /// <summary>
    /// Each try fetches a fresh dump, and a single Screen call can itself take up to 10 s, so the
    /// total wait can go past `seconds`.
    /// </summary>
    static string WaitScreen(LauncherProcess p, string text, double seconds = 15)
    {
        string s = "";
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            if ((s = Screen(p)).Contains(text)) return s;
        Assert.Fail("no \"" + text + "\" on the screen:\n" + s + "\n" + p.Output);
        // This return is never reached, because Assert.Fail throws, but the compiler needs it.
        return s;
    }

    // Clicks the IMGUI control with that text (after the line holding `after`, if given).
    static void Click(LauncherProcess p, string label, string after = null)
    {
        // With `after`, the dump is cut at that text so the first matching control after it wins,
        // e.g. Join after "Cave Party" picks that row's button rather than another row's.
        string s = WaitScreen(p, after ?? "\"" + label + "\"");
        if (after != null) s = s.Substring(s.IndexOf(after));
        // The pattern matches a line such as `[12] button "Join"`, allowing an optional
        // one-character bracket like `[x]` before the label; group 1 is the control number.
        p.Send("click " + Regex.Match(s, @"\[(\d+)\] \w+( \[.\])? """ + Regex.Escape(label) + "\"").Groups[1].Value);
    }

    /// <summary>
    /// Returns from "prompt" to the end of that line, since `.` stops at a newline, in the first
    /// dump that holds `text`.
    /// </summary>
    static string Prompt(LauncherProcess p, string text) { return Regex.Match(WaitScreen(p, text), "prompt .*").Value; }

    static string LobbyId(LauncherProcess p)
    {
        string line = p.WaitFor("[Host] Steam lobby ");
        Assert.True(line != null, p.Output);
        // Only the digits after "lobby " are kept; they also name the lobby file under the lobbies
        // folder.
        return Regex.Match(line, @"lobby (\d+)").Groups[1].Value;
    }

    Dictionary<string, string> Lobby(string id)
    {
        var d = new Dictionary<string, string>();
        try
        {
            // Each line is split at its first '=', and both halves are unescaped, so an escaped
            // '=' inside a value survives.
            foreach (string l in File.ReadAllLines(Path.Combine(m_steam, "lobbies", id + ".txt")))
                d[Uri.UnescapeDataString(l.Substring(0, l.IndexOf('=')))] = Uri.UnescapeDataString(l.Substring(l.IndexOf('=') + 1));
        }
        catch (IOException) { }
        // A missing file gives an empty dictionary, which the close-lobby test reads as the lobby
        // being gone.
        return d;
    }

    /// <summary>
    /// Polls every 100 ms for up to 8 s and returns false on timeout instead of throwing.
    /// </summary>
    bool LobbyHas(string id, string key, string value, double seconds = 8)
    {
        string v;
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            if (Lobby(id).TryGetValue(key, out v) && v == value) return true;
        return false;
    }

    // A lobby of another game that the server list finds (the data the plug-in's host writes).
    void OtherLobby(int n, string name, int players, string version)
    {
        // The file name is a fixed base plus n, so each n gets its own lobby; owner and sole
        // member are 900+n, max is 4 and state "In game", with only name, player count and version
        // varying.
        File.WriteAllText(Path.Combine(m_steam, "lobbies", (0x0186000000000000UL + (ulong)n) + ".txt"),
            "owner=" + (900 + n) + "\ntype=k_ELobbyTypePublic\nlimit=8\nmembers=" + (900 + n) + "\ndata.name=" + Uri.EscapeDataString(name)
            + "\ndata.players=" + players + "\ndata.max=4\ndata.state=In%20game\ndata.version=" + version + "\n");
    }

    [Fact]
    public void HostingFromTheWindowMakesTheLobbyAndKeepsItsData()
    {
        using (var alice = Start(100, "Alice"))
        {
            // F1 opens the window, and Friends only is picked before Host lobby, so the lobby is
            // created friends-only before it is switched to invite only.
            alice.Send("key F1");
            Click(alice, "Friends only");
            Click(alice, "Host lobby");
            string id = LobbyId(alice);
            Assert.NotNull(alice.WaitFor("invite dialog for lobby " + id));
            WaitScreen(alice, "Hosting (Steam, Friends only lobby)");
            Assert.Contains("Lobby \"Alice's game\"", Screen(alice));
            Assert.Equal("Alice's game", Lobby(id)["data.name"]);
            Assert.Equal("k_ELobbyTypeFriendsOnly", Lobby(id)["type"]);
            Click(alice, "Invite only");
            Assert.True(LobbyHas(id, "type", "k_ELobbyTypePrivate"));
            // Changing the visibility must reach both the lobby data and the saved config key.
            Assert.Contains("LobbyType = invite", File.ReadAllText(Path.Combine(alice.Dir, "BepInEx", "config", "crawl.online.cfg")));
            // The checks are joined with &&, so later ones are skipped once one fails; each can
            // wait up to 8 s.
            Assert.True(LobbyHas(id, "data.players", "1") && LobbyHas(id, "data.max", "4") && LobbyHas(id, "data.state", "In menu"));
            alice.Command("startgame");
            Assert.True(LobbyHas(id, "data.state", "In game"));
        }
    }

    [Fact]
    public void ServerListFindsTheLobbyAndJoinsOverSteam()
    {
        // One lobby with an older version and one already full, so the list must show both with a
        // disabled Join.
        OtherLobby(1, "Old Crew", 1, "0.3.0");
        OtherLobby(2, "Packed", 4, Plugin.Version);
        using (var alice = Start(100, "Alice", "", "[Network]\nLobbyName = Cave Party"))
        using (var bob = Start(200, "Bob"))
        {
            alice.Command("host steam");
            string id = LobbyId(alice);
            Assert.True(LobbyHas(id, "data.players", "1"));
            bob.Send("key F1");
            // The host's lobby row reads name, players/max and state, and is marked as a friend's.
            string list = WaitScreen(bob, "\"[friend] Cave Party   1/4   In menu\"");
            Assert.Matches(@"Old Crew   1/4   In game   v0\.3\.0 \(incompatible\)""\s+\[\d+\] button ""Join"" \(disabled\)", list);
            Assert.Matches(@"Packed   4/4   In game   full""\s+\[\d+\] button ""Join"" \(disabled\)", list);
            Click(bob, "Join", "Cave Party");
            WaitScreen(bob, "Connection: Steam (direct)");
            Assert.Contains("200", Lobby(id)["members"]);
            // The mirrored screen: entities arrive in the host's snapshots.
            for (int i = 0; i < 20 && !Regex.IsMatch(bob.Output, "CLIENT state=Connected .* entities=[1-9]"); i++) { bob.Command("status"); Thread.Sleep(250); }
            Assert.Matches("CLIENT state=Connected .* entities=[1-9]", bob.Output);
            alice.Command("menu");
            Click(alice, "Kick");
            Assert.NotNull(bob.WaitFor("kicked by host"));
            // After the kick, the members list must shrink back to the host alone.
            Assert.True(LobbyHas(id, "members", "100"));
            Click(bob, "Join a friend (Steam)");
            Assert.NotNull(bob.WaitFor("overlay opened: friends"));
        }
    }

    [Fact]
    public void InvitesAndConnectLobbyJoinOnce()
    {
        using (var alice = Start(100, "Alice"))
        {
            alice.Command("host steam");
            string id = LobbyId(alice);
            // The guest joins through the `+connect_lobby` argument, and its ready line is the
            // connection message itself.
            using (var bob = Start(200, "Bob", "+connect_lobby " + id, "", "connected to Alice"))
            {
                bob.Command("stop");
                Assert.NotNull(alice.WaitFor("Bob disconnected"));
                alice.Command("menu");
                Click(alice, "Invite friends (Steam overlay)");
                Assert.NotNull(bob.WaitFor("join request for lobby " + id));
                // The invite must lead to a second connection; this waits up to 5 s for the count
                // to reach 2.
                for (int i = 0; i < 100 && Count(bob.Output, "connected to Alice") < 2; i++) Thread.Sleep(50);
                Click(alice, "Invite friends (Steam overlay)");
                // A second invite while already connected gives another join request, and the
                // checks below require it to cause no third connection and no refusal text.
                for (int i = 0; i < 100 && Count(bob.Output, "join request") < 2; i++) Thread.Sleep(50);
                bob.Send("key F1");
                Assert.DoesNotContain("disconnect first", WaitScreen(bob, "Connected to Alice"));
                Assert.Equal(2, Count(bob.Output, "connected to Alice"));
                bob.Command("joinsteam 12345");
                // A direct join while in a session is refused with this message.
                WaitScreen(bob, "Already in a session - disconnect first");
            }
        }
    }

    [Fact]
    public void OnlineMenuHostsAndRunsTheLobby()
    {
        using (var bob = Start(200, "Bob"))
        using (var alice = Start(100, "Alice"))
        {
            alice.Send("menu ONLINE");
            Assert.Contains("[Server list] Host lobby  Join a friend  Back", Prompt(alice, "prompt \"Play online\""));
            alice.Send("menu Join a friend");
            Assert.NotNull(alice.WaitFor("overlay opened: friends"));
            alice.Send("menu ONLINE");
            alice.Send("menu Host lobby");
            Assert.Contains("[Public] Friends only  Invite only  Back", Prompt(alice, "prompt \"Host lobby\""));
            alice.Send("menu Friends only");
            Assert.NotNull(bob.WaitFor("connected to Alice"));
            WaitScreen(alice, "Character Menu (P1): [START GAME] BACK");
            alice.Send("menu BACK");
            WaitScreen(alice, "ONLINE LOBBY");
            string id = LobbyId(alice);
            alice.Send("menu ONLINE LOBBY");
            // The lobby prompt lists each slot with its player, the host marked as such.
            Assert.Contains("P1  Alice  (host) / P2  Bob", Prompt(alice, "P2  Bob"));
            bob.Command("stop");
            // Once the guest stops, its slot reads "waiting..." and the lobby's own options
            // follow.
            Assert.Contains("-- [Invite friends] Visibility: Friends only  Close lobby  Back", Prompt(alice, "P2  waiting..."));
            alice.Send("menu Visibility: Friends only");
            // Choosing the visibility item switches it from friends only to invite only.
            Prompt(alice, "Visibility: Invite only");
            alice.Send("menu Close lobby");
            Prompt(alice, "prompt \"Close the lobby?\"");
            // The first Close lobby opens a confirmation, and this second one confirms it.
            alice.Send("menu Close lobby");
            // Waits up to 5 s for the lobby file to vanish, which Lobby reports as an empty
            // dictionary.
            for (int i = 0; i < 100 && Lobby(id).Count > 0; i++) Thread.Sleep(50);
            Assert.Empty(Lobby(id));
            string menu = "";
            // The pattern needs ONLINE followed directly by OPTIONS, so it fails while the entry
            // still reads ONLINE LOBBY; the `]?` allows for a bracketed selection.
            for (int i = 0; i < 20 && !Regex.IsMatch(menu, @"Main Menu: .*ONLINE\]? +OPTIONS"); i++) menu = Screen(alice);
            Assert.Matches(@"Main Menu: .*ONLINE\]? +OPTIONS", menu);
        }
    }

    [Fact]
    public void ServerListPromptPagesFourAndExplainsRefusals()
    {
        // Five lobbies in all, three joinable, one old and one full, so at four per page the list
        // has two pages.
        for (int i = 1; i <= 3; i++) OtherLobby(i, "Game " + i, 1, Plugin.Version);
        OtherLobby(4, "Old Crew", 1, "0.3.0");
        OtherLobby(5, "Packed", 4, Plugin.Version);
        using (var bob = Start(200, "Bob"))
        {
            bob.Send("menu ONLINE");
            bob.Send("menu Server list");
            string page1 = Prompt(bob, "5 games  -  page 1/2");
            // Entries read as name plus players for joinable games, or a OLD or FULL tag for
            // refused ones.
            Assert.Equal(4, Regex.Matches(page1, @"Game \d 1/4|Old Crew OLD|Packed FULL").Count);
            Assert.EndsWith("Next page  Refresh  Back", page1);
            bob.Send("menu Next page");
            string page2 = Prompt(bob, "page 2/2");
            Assert.Single(Regex.Matches(page2, @"Game \d 1/4|Old Crew OLD|Packed FULL"));
            // The order of lobbies is not fixed, so if the old one isn't the single entry on page
            // 2, it must be on page 1.
            if (!page2.Contains("Old Crew")) { bob.Send("menu Next page"); Prompt(bob, "page 1/2"); }
            bob.Send("menu Old Crew OLD");
            Prompt(bob, "This game runs Crawl Online 0.3.0, you have 0.4.1");
            bob.Send("menu OK");
            bob.Send("menu ONLINE");
            bob.Send("menu Server list");
            if (!Prompt(bob, "page 1/2").Contains("Packed")) { bob.Send("menu Next page"); Prompt(bob, "page 2/2"); }
            bob.Send("menu Packed FULL");
            Prompt(bob, "This lobby is full.");
        }
    }

    [Fact]
    public void WithoutSteamEverySteamPathSaysSoAndUdpWorks()
    {
        // Expects Steam to be unavailable in this process, and every Steam entry point must report
        // the same error.
        InGame.Ensure();
        Assert.False(Online.StartHostSteam(ELobbyType.k_ELobbyTypePublic));
        Assert.Equal("Steam is not available", Online.LastError);
        LobbyBrowser.Refresh();
        Assert.Equal("Steam is not available", LobbyBrowser.Error);
        // The error is cleared first because the lobby join reports it only after some frames,
        // shown by the wait below.
        Online.LastError = "";
        Online.JoinSteamLobby(12345);
        InGame.Frames(3);
        Assert.Equal("Steam is not available", Online.LastError);
        Assert.True(GameStandIn.ChooseMenuItem("ONLINE"));
        InGame.Frames(2);
        Assert.Contains(GameStandIn.DescribeMenus(), l => l.Contains("Steam is not available. Use the F1 menu") && l.EndsWith("[Back]"));
        GameStandIn.ChooseMenuItem("Back");
        // UDP hosting must still work, and a separate launcher joins it over loopback.
        Assert.True(Online.StartHostUdp(27310));
        try
        {
            using (var guest = new LauncherProcess("", null, "[Debug]\nDevCommands = true"))
            {
                Assert.NotNull(guest.WaitFor("main menu state MenuLoop"));
                guest.Command("join 127.0.0.1 27310");
                Assert.True(InGame.Until(() => { Thread.Sleep(10); return Online.Host.ClientCount == 1; }, 1000));
            }
        }
        finally { Online.Stop("test over"); InGame.Frames(2); }
    }

    [Fact]
    public void LobbyPanelListsThePlayersWhileHosting()
    {
        InGame.Ensure();
        Assert.True(Online.StartHostUdp(27311));
        try
        {
            TextMesh panel = null;
            // Moves the clock forward so the panel's next refresh is already due.
            Engine.AdvanceClock(0.3f);
            // The panel's text follows the session a few times a second.
            const string rows = "ONLINE LOBBY.*\n.*P1  .*\n.*P2  waiting.*\n.*P3  waiting.*\n.*P4  waiting";
            // Polls until the panel exists, is active and shows the host row followed by three
            // waiting slots.
            InGame.Until(() => (panel = FindPanel()) != null && panel.gameObject.activeInHierarchy && System.Text.RegularExpressions.Regex.IsMatch(panel.text, rows));
            Assert.Matches(rows, panel.text);
        }
        finally { Online.Stop("test over"); Engine.AdvanceClock(0.3f); InGame.Frames(2); }
        // After the session stops, the panel must either be gone or inactive.
        Assert.False(FindPanel() != null && FindPanel().gameObject.activeInHierarchy);
    }

    static TextMesh FindPanel()
    {
        // FindObjectsOfTypeAll also returns inactive objects, so a hidden panel is still found;
        // the `t` check skips destroyed ones.
        foreach (TextMesh t in Resources.FindObjectsOfTypeAll<TextMesh>()) if (t && t.gameObject.name == "Online Lobby Panel") return t;
        return null;
    }

    [Fact]
    public void LobbyEntryJoinsOnlySameVersionWithRoom()
    {
        // CanJoin requires the same version and a lobby that isn't full.
        Func<string, int, int, LobbyEntry> e = (v, players, max) => new LobbyEntry { Version = v, Players = players, Max = max };
        Assert.True(e(Plugin.Version, 1, 4).CanJoin);
        Assert.False(e("0.3.0", 1, 4).Compatible);
        Assert.False(e("0.3.0", 1, 4).CanJoin);
        Assert.True(e(Plugin.Version, 4, 4).Full);
        Assert.False(e(Plugin.Version, 4, 4).CanJoin);
        // A lobby that has not said its limit yet is not full.
        Assert.True(e(Plugin.Version, 1, 0).CanJoin);
    }

    [Fact]
    public void LobbyTypeKeysRoundTripAndDefaultToPublic()
    {
        // Every type must survive turning into a key and being parsed back.
        foreach (ELobbyType t in new[] { ELobbyType.k_ELobbyTypePublic, ELobbyType.k_ELobbyTypeFriendsOnly, ELobbyType.k_ELobbyTypePrivate })
            Assert.Equal(t, Online.ParseLobbyType(Online.LobbyTypeKey(t)));
        Assert.Equal(new[] { "public", "friends", "invite" }, new[] { Online.LobbyTypeKey(ELobbyType.k_ELobbyTypePublic), Online.LobbyTypeKey(ELobbyType.k_ELobbyTypeFriendsOnly), Online.LobbyTypeKey(ELobbyType.k_ELobbyTypePrivate) });
        // Parsing ignores case, and null or unknown text falls back to public.
        Assert.Equal(ELobbyType.k_ELobbyTypeFriendsOnly, Online.ParseLobbyType("FRIENDS"));
        Assert.Equal(ELobbyType.k_ELobbyTypePublic, Online.ParseLobbyType(null));
        Assert.Equal(ELobbyType.k_ELobbyTypePublic, Online.ParseLobbyType("everyone"));
        Assert.Equal("Friends only", SteamLobby.TypeName(ELobbyType.k_ELobbyTypeFriendsOnly));
        Assert.Equal("Invite only", SteamLobby.TypeName(ELobbyType.k_ELobbyTypePrivate));
    }
}
