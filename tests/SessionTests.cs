/*
 * Session tests over UDP, in both directions. Wire is a bare peer on the plug-in's UdpTransport;
 * it builds messages byte by byte and keeps everything it receives. With it, SessionHostTests
 * checks the in-process host's handshake, rejections, stats, resends and disconnects. Run steps
 * the in-process game until a condition holds, optionally polling a Wire, and Skip moves the clock
 * forward for timeouts. HostProcess keeps one launcher hosting on a fixed port for the whole
 * SessionGuestTests class, whose tests join it and cover mirroring, textures under lag, the
 * session window and kick, and every way a session ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using CrawlOnline;
using CrawlOnline.Client;
using CrawlOnline.Host;
using CrawlOnline.Net;
using CrawlOnline.UI;
using CrawlOnline.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// A bare peer on the plug-in's own UdpTransport that writes and reads messages by hand.
sealed class Wire : IDisposable
{
    public readonly UdpTransport T;
    public readonly List<byte[]> Got = new List<byte[]>();

    public Wire(int bindPort, int hostPort) { T = hostPort > 0 ? new UdpTransport(bindPort, "127.0.0.1", hostPort) : new UdpTransport(bindPort, null, 0); }

    /// <summary>
    /// By default a message is sent reliably to peer 1; only the written length of the buffer is
    /// sent.
    /// </summary>
    public void Send(Action<ByteWriter> write, bool reliable = true, ulong peer = 1)
    {
        ByteWriter w = new ByteWriter(64);
        write(w);
        T.Send(peer, w.Buffer, w.Length, reliable);
    }

    /// <summary>
    /// Type 1 carries the mod version and the name "wire"; the host answers with type 2 on accept,
    /// or type 3 holding the rejection text.
    /// </summary>
    public void Hello(string mod) { Send(w => { w.U8(1); w.U16(2); w.Str(mod); w.Str("wire"); }); }

    // Acks snapshots up to seq (and the 64 before it), as a guest's input message does.
    public void Ack(uint seq) { Send(w => { w.U8(11); w.U32(seq); w.U64(ulong.MaxValue); w.U32(0); w.U32(seq); w.U8(0); w.U8(0); }, false); }

    /// <summary>
    /// Each payload is copied from offset o into its own array of length l. Got is locked because
    /// Last and the tests read it too.
    /// </summary>
    public void Poll() { T.Poll((p, b, o, l, r) => { byte[] a = new byte[l]; Array.Copy(b, o, a, 0, l); lock (Got) Got.Add(a); }); }

    /// <summary>
    /// Returns the newest received message whose first byte is the type, or null when there is
    /// none.
    /// </summary>
    public byte[] Last(int type) { lock (Got) return Got.LastOrDefault(b => b[0] == type); }

    /// <summary>
    /// Skips the type byte and reads the string after it, as rejection messages carry.
    /// </summary>
    public static string Text(byte[] msg) { return new ByteReader(msg, 1, msg.Length - 1).Str(); }

    public void Dispose() { T.Shutdown(); }
}

static class Run
{
    // Frames of the in-process game (paced a little so the other process and sockets keep up)
    // until the condition holds or the seconds pass.
    public static bool Until(Func<bool> done, double seconds = 10, Wire poll = null)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            // The wire is polled before the check, so messages that arrived during the last frame
            // count.
            if (poll != null) poll.Poll();
            if (done()) return true;
            LauncherHost.Frame();
            Thread.Sleep(2);
        }
        // One last check after the time runs out, so a condition met on the final frame still
        // passes.
        return done();
    }

    /// <summary>
    /// The part is escaped so it is counted literally, brackets and dots included.
    /// </summary>
    public static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

    // Realtime jumps forward (for timeouts); the idle menu must not take it for an idle player.
    public static void Skip(float seconds)
    {
        Engine.AdvanceClock(seconds);
        LauncherHost.Frame();
        // Setting the last input time to now means the clock jump leaves no idle time on the menu.
        if (SystemMenu.m_instance != null) SystemMenu.m_instance.m_lastInputTime = Time.realtimeSinceStartup;
    }

    // The plug-in's config entry of that name.
    public static BepInEx.Configuration.ConfigEntry<T> Cfg<T>(string name)
    {
        // Reads public and non-public static fields alike; a wrong type argument makes the cast
        // throw.
        return (BepInEx.Configuration.ConfigEntry<T>)typeof(Plugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
    }

    public static string Scene { get { return SceneManager.GetActiveScene().name; } }
}

// The in-process game hosts over UDP; bare wire guests join it.
public class SessionHostTests
{
    [Fact]
    public void Host_TakesAGuest_RejectsOtherVersionAndFull_LogsStats_AndSeesItLeave()
    {
        InGame.Ensure();
        // The limit is saved and lowered to 1 so a second guest is turned away; finally puts it
        // back.
        int max = Run.Cfg<int>("CfgMaxConnections").Value;
        Run.Cfg<int>("CfgMaxConnections").Value = 1;
        try
        {
            Assert.True(Online.StartHostUdp(27220));
            // Hosting turns runInBackground on; after the session stops, it must match
            // CfgRunInBackground again, which is checked after finally.
            Assert.True(Application.runInBackground);
            using (Wire a = new Wire(0, 27220))
            using (Wire b = new Wire(0, 27220))
            {
                // An older version is refused with a message naming both versions; the same wire
                // then retries with the host's version and becomes P2.
                a.Hello("0.3.9");
                Assert.True(Run.Until(() => a.Last(3) != null, 5, a));
                Assert.Equal("Crawl Online version mismatch: host has 0.4.1, you have 0.3.9. Use the same version.", Wire.Text(a.Last(3)));
                a.Hello("0.4.1");
                Assert.True(Run.Until(() => a.Last(2) != null, 5, a));
                Assert.Matches(@"\[Host\] wire joined \(127\.0\.0\.1:\d+, mod 0\.4\.1\) -> P2", InGame.Log);
                b.Hello("0.4.1");
                Assert.True(Run.Until(() => b.Last(3) != null, 5, b));
                Assert.Equal("Session is full", Wire.Text(b.Last(3)));
                Assert.Equal(1, Online.Host.ClientCount);

                // A stats line per guest every 10 s.
                int stats = Run.Count(InGame.Log, "[Host] stats wire:");
                // A jump of 10.2 s must produce exactly one new stats line.
                Run.Skip(10.2f);
                Assert.True(Run.Until(() => Run.Count(InGame.Log, "[Host] stats wire:") == stats + 1, 2, a));
                a.Ack(0);
                Run.Until(() => false, 0.2, a);
                // Five seconds later no new line has come; 5.2 s more, 10.4 s after the last line,
                // brings the next one.
                Run.Skip(5f);
                Run.Until(() => false, 0.2, a);
                Assert.Equal(stats + 1, Run.Count(InGame.Log, "[Host] stats wire:"));
                Run.Skip(5.2f);
                Assert.True(Run.Until(() => Run.Count(InGame.Log, "[Host] stats wire:") == stats + 2, 2, a));

                // Unfocused, the host keeps running: the audio's focus handling is skipped.
                Engine.SetFocus(false);
                LauncherHost.Frame();
                // The audio still reports focus even though the window lost it.
                Assert.True(SystemAudio.m_instance.m_hasFocus);
                Engine.SetFocus(true);

                // Type 4 with a reason is the leave message; the host logs that reason and drops
                // the client.
                a.Send(w => { w.U8(4); w.Str("left"); });
                Assert.True(Run.Until(() => InGame.Log.Contains("[Host] wire disconnected: left"), 5, a));
                Assert.Equal(0, Online.Host.ClientCount);
            }
        }
        finally { Online.Stop("test"); Run.Cfg<int>("CfgMaxConnections").Value = max; }
        Assert.Equal(Run.Cfg<bool>("CfgRunInBackground").Value, Application.runInBackground);
    }

    // Changed records ride in every snapshot until the guest acks one carrying them; a destroyed
    // entity is announced the same way and forgotten once every guest acked its removal.
    [Fact]
    public void Host_ResendsUntilAcked_AndForgetsDestroyedEntitiesOnceAcked()
    {
        InGame.Ensure();
        GameObject probe = null;
        try
        {
            Assert.True(Online.StartHostUdp(27221));
            using (Wire a = new Wire(0, 27221))
            {
                a.Hello("0.4.1");
                Assert.True(Run.Until(() => a.Last(2) != null, 5, a));
                // Type 10 messages are snapshots; newest reads the 32-bit sequence right after the
                // type byte.
                Func<byte[][]> snaps = () => { lock (a.Got) return a.Got.Where(m => m[0] == 10).ToArray(); };
                Func<uint> newest = () => snaps().Max(m => BitConverter.ToUInt32(m, 1));
                // After a short settle and a clear, one second of snapshots is collected with no
                // acks, and their bytes are summed.
                Run.Until(() => false, 0.3, a);
                a.Got.Clear();
                Run.Until(() => false, 1, a);
                int unacked = snaps().Sum(m => m.Length);
                // Then every received snapshot is acked as it comes, and another second is
                // measured the same way.
                Run.Until(() => { a.Ack(newest()); return false; }, 0.5, a);
                a.Got.Clear();
                Run.Until(() => { if (snaps().Length > 0) a.Ack(newest()); return false; }, 1, a);
                int acked = snaps().Sum(m => m.Length);
                // Unacked traffic must exceed 300 bytes and be more than four times the acked
                // traffic.
                Assert.True(unacked > 300 && unacked > 4 * acked, "unacked records are resent: " + unacked + " bytes/s, acked " + acked);

                // A text object the host's capture must pick up, raising its entity count.
                probe = new GameObject("probe");
                probe.layer = 5;
                GameContent.AddText(probe, "PROBE", 8f, TextAnchor.MiddleCenter);
                int before = Online.Host.Capture.EntityCount;
                Assert.True(Run.Until(() => Online.Host.Capture.EntityCount > before, 3, a));
                // Once destroyed, the record stays flagged as destroyed while the wire acks
                // nothing, even after 0.3 s.
                UnityEngine.Object.Destroy(probe);
                Assert.True(Run.Until(() => Online.Host.Capture.Renderers.Any(e => e.Destroyed), 3, a));
                Run.Until(() => false, 0.3, a);
                Assert.True(Online.Host.Capture.Renderers.Any(e => e.Destroyed), "kept until the guest acks the removal");
                // Acking the newest snapshot lets the host forget the record, bringing the count
                // back to its earlier value.
                Assert.True(Run.Until(() => { a.Ack(newest()); return !Online.Host.Capture.Renderers.Any(e => e.Destroyed); }, 5, a));
                Assert.Equal(before, Online.Host.Capture.EntityCount);
            }
        }
        finally { Online.Stop("test"); if (probe != null) UnityEngine.Object.Destroy(probe); }
    }
}

/// <summary>
/// One launcher process hosting on Port. Through IClassFixture it is shared by all
/// SessionGuestTests tests and disposed after them.
/// </summary>
public sealed class HostProcess : IDisposable
{
    public const int Port = 27210;
    internal readonly LauncherProcess P = new LauncherProcess("", null, "[Debug]\nDevCommands = true");

    public HostProcess()
    {
        // The host command is sent only after the plug-in reports its menu entry.
        Assert.NotNull(P.WaitFor("ONLINE entry added"));
        P.Command("host udp " + Port);
        Assert.NotNull(P.WaitFor("[Host] started on UDP"));
    }

    // Waits until the output has more than n lines containing the text.
    public bool WaitCount(string text, int n, double seconds = 10)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Checks the output every 50 ms; callers pass the count taken before an action, so only a
        // new line satisfies it.
        while (clock.Elapsed.TotalSeconds < seconds) { if (Run.Count(P.Output, text) > n) return true; Thread.Sleep(50); }
        return false;
    }

    public void Dispose() { P.Dispose(); }
}

// A launcher process hosts over UDP; the in-process game joins it as Online does.
public class SessionGuestTests : IClassFixture<HostProcess>
{
    readonly HostProcess m_host;

    /// <summary>
    /// xUnit builds a new instance for each test, sharing the one HostProcess; Ensure starts the
    /// in-process game when needed.
    /// </summary>
    public SessionGuestTests(HostProcess host) { m_host = host; InGame.Ensure(); }

    static ClientSession Client { get { return Online.Client; } }

    static void Join(int port = HostProcess.Port)
    {
        Online.JoinUdp("127.0.0.1", port);
        // Connected is not enough: the wait also needs mirrored TextMesh objects in the scene.
        // LastError goes into the failure message.
        Assert.True(Run.Until(() => Client != null && Client.State == ClientSession.States.Connected
            && UnityEngine.Object.FindObjectsOfType<TextMesh>().Length > 0, 15), "joined: " + Online.LastError);
    }

    static void Leave()
    {
        Online.Stop("left");
        Assert.True(Run.Until(() => Run.Scene == "SceneMenuMain" && MenuLoop(), 5));
    }

    /// <summary>
    /// Passes when MenuMain exists and its state machine reports MenuLoop.
    /// </summary>
    static bool MenuLoop() { MenuMain mm = UnityEngine.Object.FindObjectOfType<MenuMain>(); return mm != null && mm.m_states.GetStateName() == "MenuLoop"; }

    static List<TextMesh> Texts() { return UnityEngine.Object.FindObjectsOfType<TextMesh>().ToList(); }

    [Fact]
    public void Guest_LeavesItsLevel_JoinsParked_LocalWorkBlocked_SettingsRestored()
    {
        // The frame cap is saved to check that it comes back after leaving.
        int fps = Application.targetFrameRate;
        SystemMain.LoadLevel("Cave_01");
        Assert.True(SystemMain.GetIsGameLevel());
        int joined = Run.Count(m_host.P.Output, "joined (");
        Join();
        string log = InGame.Log;
        // Joining from a level must save and quit first: that log line comes before the connected
        // line.
        Assert.True(log.LastIndexOf("[Game] save and quit") < log.LastIndexOf("[Client] connected to " + Client.HostName + " (mod 0.4.1)"));
        Assert.True(m_host.WaitCount("joined (127.0.0.1:", joined));
        Assert.Matches(@"\[Host\] \S+ joined \(127\.0\.0\.1:\d+, mod 0\.4\.1\) -> P2", m_host.P.Output);
        Assert.Equal("CrawlOnline Client", Run.Scene);
        // Slot 1 is the player the host names P2.
        Assert.Equal(1, Client.MyPlayerSlot);

        // While connected, local scene loads, saves, sound playback and attract mode are blocked,
        // and the client frame cap and background running apply.
        SystemMain.LoadLevel("Cave_01");
        Assert.Contains("[Client] blocked local scene load: Cave_01", InGame.Log);
        Assert.Equal("CrawlOnline Client", Run.Scene);
        Assert.Null(SystemSave.m_instance.SaveAllUsers());
        Assert.Null(SystemAudio.Play(GameContent.CueSelect.m_clips[0], 0, null, false, 1f, 1f, 0));
        SystemMenu.m_instance.StartAttractMode();
        Assert.False(SystemMenu.GetAttractMode());
        Assert.Equal(Run.Cfg<int>("CfgClientFpsLimit").Value, Application.targetFrameRate);
        Assert.True(Application.runInBackground);

        Leave();
        Assert.Equal(fps, Application.targetFrameRate);
        Assert.Equal(Run.Cfg<bool>("CfgRunInBackground").Value, Application.runInBackground);
    }

    [Fact]
    public void Guest_MirrorsHostScreen_Letterboxed_FollowsTheHostIntoTheLevel()
    {
        // Local menu texts with position and layer are recorded, leaving out ONLINE ones; each
        // must reappear among the mirrored texts.
        var local = Texts().Where(t => !t.text.Contains("ONLINE")).Select(t => t.text + " @" + t.transform.position + " L" + t.gameObject.layer).ToList();
        Assert.NotEmpty(local);
        // A square window forces letterboxing.
        Screen.SetResolution(1000, 1000, false);
        try
        {
            Join();
            Assert.True(Run.Until(() => Texts().Any(t => t.text == "ONLINE LOBBY"), 3));
            var mirrored = Texts().Select(t => t.text + " @" + t.transform.position + " L" + t.gameObject.layer).ToList();
            Assert.All(local, l => Assert.Contains(l, mirrored));

            // A 16:9 picture in a 1000x1000 window is 562.5 pixels tall, a height of 0.5625, with
            // (1 - 0.5625) / 2 = 0.21875 above it.
            Rect box = new Rect(0f, 0.21875f, 1f, 0.5625f);
            Assert.Equal(box, Client.Mirror.Letterbox);
            // Exactly one camera carries PixelEffect, and it takes the letterbox rect and these
            // effect settings.
            Camera main = Camera.allCameras.Single(c => c.GetComponent<PixelEffect>() != null);
            Assert.Equal(box, main.rect);
            PixelEffect fx = main.GetComponent<PixelEffect>();
            Assert.Equal(GameContent.ShFx.name, fx.m_shader.name);
            Assert.Equal(GameContent.TexRamp.name, fx.m_ramp.name);
            Assert.Equal(0.35f, fx.m_intensity);
            Assert.Equal(new Color(1f, 0.95f, 0.85f, 1f), fx.m_tint);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip.name == "MusicMenu");

            // When the host loads the cave level, the mirror plays the cave ambience, drops the
            // lobby text and shows wall textures.
            m_host.P.Command("scene Cave_01");
            Assert.True(Run.Until(() => UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip.name == "AmbienceCave"), 5));
            Assert.True(Run.Until(() => !Texts().Any(t => t.text == "ONLINE LOBBY"), 3));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Renderer>(), r => r.sharedMaterial != null && r.sharedMaterial.mainTexture == GameContent.TexWall);
        }
        finally
        {
            // The host scene and the window size are put back so the other tests in the class
            // start from the menu.
            m_host.P.Command("scene SceneMenuMain");
            Screen.SetResolution(1280, 720, false);
            Leave();
        }
    }

    [Fact]
    public void Guest_GetsMissingAndRecolouredTextures_UnderLag()
    {
        Join();
        try
        {
            // Lag is set at both ends: the host by dev command, and this process through
            // UdpTransport's static simulation values.
            int lagged = Run.Count(m_host.P.Output, "[Dev] lag 100ms jitter 20ms loss 5%");
            m_host.P.Command("lag 100 20 5");
            UdpTransport.SimLatencyMs = 100f; UdpTransport.SimJitterMs = 20f; UdpTransport.SimLossPercent = 5f;
            Assert.True(m_host.WaitCount("[Dev] lag 100ms jitter 20ms loss 5%", lagged));
            int received = Run.Count(InGame.Log, "[Client] received texture hero_body_P1 16x16");
            // A new game recolours the hero textures, so this client receives one it lacks.
            m_host.P.Command("startgame 2");
            Assert.True(Run.Until(() => Run.Count(InGame.Log, "[Client] received texture hero_body_P1 16x16") > received, 10));
            // The arrived texture goes onto the mirrored sprites once their material is next applied.
            Texture2D got = null;
            Run.Until(() => (got = UnityEngine.Object.FindObjectsOfType<Renderer>().Select(r => r.sharedMaterial != null ? r.sharedMaterial.mainTexture as Texture2D : null)
                .FirstOrDefault(t => t != null && t.name == "hero_body_P1")) != null, 10);
            Assert.NotNull(got);
            Color p1 = SystemPlayers.Colour(0);
            // Expected pixels: every pixel with some alpha whose channels are all at least 0.99
            // takes P1's colour and keeps its alpha; all other pixels are unchanged.
            Color32[] want = GameContent.TexBody.GetPixels().Select(c => (Color32)(c.a > 0f && c.r >= 0.99f && c.g >= 0.99f && c.b >= 0.99f ? new Color(p1.r, p1.g, p1.b, c.a) : c)).ToArray();
            Assert.Equal(want, got.GetPixels32());
            // The 5% simulated loss must show up as counted lost packets.
            Assert.True(Run.Until(() => Client.LostPackets > 0, 10), "lost packets counted");

            // Recoloured again on the host (a new game assigns the colours): pushed without a request.
            int requests = Run.Count(InGame.Log, "requesting texture hero_body_P1");
            received = Run.Count(InGame.Log, "[Client] received texture hero_body_P1 16x16");
            m_host.P.Command("startgame 2");
            Assert.True(Run.Until(() => Run.Count(InGame.Log, "[Client] received texture hero_body_P1 16x16") > received, 10));
            Assert.Equal(requests, Run.Count(InGame.Log, "requesting texture hero_body_P1"));
            Assert.Equal(ClientSession.States.Connected, Client.State);
        }
        finally
        {
            // The simulated lag is cleared at both ends, and the host must confirm zero before
            // leaving.
            UdpTransport.SimLatencyMs = 0f; UdpTransport.SimJitterMs = 0f; UdpTransport.SimLossPercent = 0f;
            m_host.P.Command("lag");
            Assert.NotNull(m_host.P.WaitFor("[Dev] lag 0ms jitter 0ms loss 0%"));
            m_host.P.Command("scene SceneMenuMain");
            Leave();
        }
    }

    [Fact]
    public void Guest_WindowShowsSession_HostWindowListsAndKicksIt()
    {
        Join();
        // Overlay.Toggle shows the session window, whose text StandInScreen.Lines holds; the wait
        // is for a ping above 0 ms.
        Overlay.Toggle();
        try
        {
            Assert.True(Run.Until(() => StandInScreen.Lines.Any(l => l.Contains("Ping ") && !l.Contains("Ping 0 ms")), 5));
            string screen = string.Join("\n", StandInScreen.Lines);
            Assert.Contains("label \"Connected to " + Client.HostName + "\"", screen);
            Assert.Contains("label \"You play as P2\"", screen);
            Assert.Matches(@"Ping \d+ ms   download \d+ KB/s   lost packets \d+", screen);
            Assert.Matches("label \"  " + Regex.Escape(Client.HostName) + @"  \d+ ms  \(\d+ controllers\)", screen);

            // On the host, F1 opens its window and screen prints it; the guest's row must be
            // followed by a Kick button numbered 1.
            int screens = Run.Count(m_host.P.Output, "screen:");
            m_host.P.Send("key F1");
            m_host.P.Send("screen");
            Assert.True(m_host.WaitCount("screen:", screens));
            Assert.True(m_host.WaitCount("button \"Kick\"", 0));
            Assert.Matches(@"label ""P2  \S+   \d+ ms   \d+ KB/s   controllers: 0""\n\s+\[1\] button ""Kick""", m_host.P.Output);
            // Clicking that button kicks this guest back to the main menu, with the kick reason as
            // its error.
            m_host.P.Send("click 1");
            Assert.True(Run.Until(() => Client == null && MenuLoop(), 10));
            Assert.Equal("Host closed the session: kicked by host", Online.LastError);
            Assert.Equal("SceneMenuMain", Run.Scene);
        }
        finally { m_host.P.Send("key F1"); if (Overlay.Visible) Overlay.Toggle(); Online.Stop("left"); }
    }

    [Fact]
    public void Guest_LeavesAndIsLeft_HostStopped_HostSilent12s_NoHost25s()
    {
        // Counted before joining, so WaitCount sees only the new leave line.
        int left = Run.Count(m_host.P.Output, "disconnected: left");
        Join();
        Online.Stop("left");
        Assert.True(m_host.WaitCount("disconnected: left", left));

        Join();
        int started = Run.Count(m_host.P.Output, "[Host] started on UDP");
        // Stopping the host ends this guest with the dev-command reason; the host is restarted for
        // the tests that follow.
        m_host.P.Command("stop");
        Assert.True(Run.Until(() => Client == null && MenuLoop(), 10));
        Assert.Equal("Host closed the session: dev command", Online.LastError);
        m_host.P.Command("host udp " + HostProcess.Port);
        Assert.True(m_host.WaitCount("[Host] started on UDP", started));

        // Nothing answers on 27299: the client still exists after 24 s and is gone after 25.5 s,
        // with a timeout error.
        Online.JoinUdp("127.0.0.1", 27299);
        Assert.True(Run.Until(() => Client != null, 2));
        Run.Skip(24f);
        Assert.NotNull(Client);
        Run.Skip(1.5f);
        Assert.True(Run.Until(() => Client == null, 2));
        Assert.Equal("Could not reach the host (timeout)", Online.LastError);

        // A Wire bound to 27298 plays the host: once the client's first message arrives, it sends
        // a hand-written type 2 accept.
        using (Wire fake = new Wire(27298, 0))
        {
            Online.JoinUdp("127.0.0.1", 27298);
            Assert.True(Run.Until(() => fake.Got.Count > 0, 5, fake));
            fake.Send(w => { w.U8(2); w.U16(2); w.U8(0); w.Str("fake"); w.Str("0.4.1"); w.U8(1); });
            Assert.True(Run.Until(() => Client != null && Client.State == ClientSession.States.Connected, 5, fake));
            // After 11 s of silence the client stays connected; at 12.5 s it gives up.
            Run.Skip(11f);
            Assert.NotNull(Client);
            Run.Skip(1.5f);
            Assert.True(Run.Until(() => Client == null && MenuLoop(), 5));
            Assert.Equal("Host stopped responding", Online.LastError);
        }
    }
}
