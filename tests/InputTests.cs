/*
 * Integration tests of remote input between the in-process game and a second launcher process,
 * plus two direct unit checks. Guest makes this game the host and brings a launcher in as a guest
 * up to character select. End tears the session down and returns to MenuLoop, so every test starts
 * from the same menu. Wait steps LauncherHost frames until a condition holds, and Pad presses and
 * releases Controller1. Each test restores any config value it changes in its finally block.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using CrawlOnline;
using CrawlOnline.Client;
using CrawlOnline.Host;
using CrawlOnline.UI;
using CrawlOnline.Util;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Remote controllers, remote mouse, prediction and vibration (jobs 8-11) between this game and a launcher.
public class InputTests
{
    /// <summary>
    /// Config text given to each launcher so it accepts dev commands such as join, press, host and
    /// toselect.
    /// </summary>
    const string Dev = "[Debug]\nDevCommands = true\n";

    // Frames at about the launcher's pace until done; false when the seconds run out first.
    static bool Wait(Func<bool> done, double seconds = 15)
    {
        // The condition is tested before each frame, so one that already holds returns at once;
        // each round sleeps 10 ms.
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !done(); LauncherHost.Frame(), Thread.Sleep(10))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    static PlayerData P(int id) { return SystemPlayers.GetPlayer(id); }

    static string Menus { get { return string.Join("\n", GameStandIn.DescribeMenus()); } }

    // A press on this game's own stand-in controller (Controller1).
    static void Pad(InputControlType t)
    {
        // Two frames after each edge let the game see the press and the release as separate
        // states.
        LauncherHost.Pads[0].Set(t, 1f); InGame.Frames(2);
        LauncherHost.Pads[0].Set(t, 0f); InGame.Frames(2);
    }

    static ConfigEntry<bool> Cfg(string name)
    {
        // Reads a static non-public ConfigEntry<bool> of Plugin; setting Value changes the running
        // game, so callers restore it afterwards.
        return (ConfigEntry<bool>)typeof(Plugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    }

    // This game hosts on the port, a launcher joins it, and the host goes on to character select.
    static LauncherProcess Guest(int port)
    {
        InGame.Ensure();
        Assert.True(Online.StartHostUdp(port));
        var g = new LauncherProcess("", null, Dev);
        Assert.NotNull(g.WaitFor("main menu state MenuLoop"));
        g.Command("join 127.0.0.1 " + port);
        // The join counts only once the host reports exactly one client.
        Assert.True(Wait(() => Online.Host.ClientCount == 1));
        OnlineMenu.ContinueToCharacterSelect();
        Assert.True(Wait(() => Menus.Contains("state: CharacterSelect")));
        return g;
    }

    static void End(LauncherProcess p)
    {
        p.Dispose();
        Online.Stop("test over");
        // Clearing every player assignment stops held slots from carrying into the next test.
        Singleton<SystemPlayers>.Get.UnassignAll();
        // LoadLevel runs only when away from the main menu scene; either way the wait lasts until
        // the menu state machine is back in MenuLoop.
        if (SceneManager.GetActiveScene().name != "SceneMenuMain") SystemMain.LoadLevel("SceneMenuMain");
        Assert.True(Wait(() => Menus.Contains("state: MenuLoop")));
    }

    [Fact]
    public void RemotePadTakesItsReservedPlayerMovesItPressesTwiceAndGoesToABotOnLeave()
    {
        LauncherProcess g = Guest(27601);
        try
        {
            Pad(InputControlType.Action1);
            LauncherHost.Enqueue("key Return");
            InGame.Frames(3);
            // P2 is held for the guest: the host's keyboard gets P3.
            Assert.Equal(eController.Controller1, P(0).ControllerId);
            Assert.Equal(eController.Keyboard, P(2).ControllerId);
            Assert.False(P(1).IsActive);

            g.Command("press 0 action");
            Assert.True(Wait(() => P(1).IsActive));
            Assert.Contains(": controller #1 -> Controller2", InGame.Log);
            // The guest's first remote controller is the first virtual device, listed right after
            // the local pad.
            NetGamepad pad = DeviceView.Virtual[0];
            Assert.Same(LauncherHost.Pads[0], InputManager.Devices[0]);
            Assert.Same(pad, InputManager.Devices[1]);
            Assert.Equal(eController.Controller2, P(1).ControllerId);

            Pad(InputControlType.Action1);   // START GAME
            Assert.True(Wait(() => P(1).GameObject != null));
            float x = P(1).GameObject.transform.position.x;
            // Held long enough that the player must end up more than 5 units left of where it
            // spawned.
            g.Command("press 0 left 40");
            Assert.True(Wait(() => P(1).GameObject.transform.position.x < x - 5f));

            // Alt recolours the player: two quick presses are two recolours.
            int colour = P(1).ColourIndex;
            // Two one-frame presses at delays 0 and 2 leave a released frame between them, so the
            // host sees two separate down edges.
            g.Command("press 0 alt 1 0\npress 0 alt 1 2");
            Assert.True(Wait(() => P(1).ColourIndex == colour + 2));
            // Ten more frames confirm that no third recolour arrives late.
            InGame.Frames(10);
            Assert.Equal(colour + 2, P(1).ColourIndex);

            g.Send("quit");
            Assert.True(Wait(() => Online.Host.ClientCount == 0));
            // Leaving mid-level hands the player to a bot, and the guest's virtual pad leaves the
            // device list.
            Assert.True(P(1).IsBot);
            Assert.DoesNotContain(pad, InputManager.Devices);
        }
        finally { End(g); }
    }

    /// <summary>
    /// Searches every loaded object, inactive ones included, for one that SceneCapture's owner
    /// overrides map to the given number.
    /// </summary>
    static GameObject Owned(int slot)
    {
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            int s;
            if (go != null && SceneCapture.OwnerOverrides.TryGetValue(go.GetInstanceID(), out s) && s == slot) return go;
        }
        return null;
    }

    [Fact]
    public void RemoteMouseShowsTheTintedCursorSteersItsPlayerAndHoversAndClicksItsMenu()
    {
        LauncherProcess g = Guest(27602);
        try
        {
            g.Send("key Return");
            Assert.True(Wait(() => P(1).IsActive));
            Pad(InputControlType.Action1);
            Pad(InputControlType.Action1);
            Assert.True(Wait(() => P(1).GameObject != null));
            HostSession.Client c = Array.Find(Online.Host.Clients, k => k != null);
            float x = P(1).GameObject.transform.position.x;
            // A run of pointer positions moving right along one row, sent as separate mouse
            // messages.
            foreach (int px in new[] { 660, 700, 740, 800 }) g.Send("mouse " + px + " 360");

            // The test takes 32 plus the client slot as the owner number of the client's cursor;
            // below, 48 plus the slot is the direction arrow.
            Func<GameObject> cursor = () => Owned(32 + c.Slot);
            Assert.True(Wait(() => cursor() != null && cursor().activeSelf));
            // The expected tint is HostSession's private ClientColor passed through
            // HostCursors.PointerColor; only red and blue are compared, to three decimals.
            Color tint = HostCursors.PointerColor((Color)typeof(HostSession).GetMethod("ClientColor",
                BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { c }));
            Color shown = cursor().GetComponentInChildren<exSprite>().color;
            Assert.Equal(tint.r, shown.r, 3);
            Assert.Equal(tint.b, shown.b, 3);

            // Steering toward the pointer, with the arrow faded by the distance.
            NetGamepad pad = c.Pads[4];
            // The guest's mouse feeds pad index 4 of its client, which must be in mouse mode for
            // the player to steer toward the pointer.
            Assert.True(pad.MouseMode);
            Assert.True(Wait(() => P(1).GameObject.transform.position.x > x + 5f));
            Assert.True(Wait(() => Owned(48 + c.Slot) != null && Owned(48 + c.Slot).activeSelf));
            Vector2 dir; float dist; Vector3 origin;
            Assert.True(RemoteMouse.GameDirection(pad, out dir, out dist, out origin));
            SystemInput si = SystemInput.m_instance;
            // The expected alpha is Utils.Interpolate over the fade radius bounds, taking the
            // distance GameDirection returned, compared to two decimals.
            Assert.Equal(Utils.Interpolate(0f, 1f, si.m_mouseArrowFadeRadius.m_min, si.m_mouseArrowFadeRadius.Max, dist),
                Owned(48 + c.Slot).GetComponent<exSprite>().color.a, 2);

            // The guest's pause menu: its pointer hovers the items; idle, the cursor hides.
            g.Send("key Escape");
            Assert.True(Wait(() => Menus.Contains("Pause Menu P2 (P2): [RESUME]")));
            g.Send("mouse 640 322");
            Assert.True(Wait(() => Menus.Contains("(P2): RESUME  [SAVE AND QUIT]")));
            Assert.True(cursor().activeSelf);
            // After the last move, the cursor must hide by itself between 1.2 and 3 seconds later.
            DateTime moved = DateTime.UtcNow;
            Assert.True(Wait(() => !cursor().activeSelf, 5));
            Assert.InRange((DateTime.UtcNow - moved).TotalSeconds, 1.2, 3);
            // With CfgShowCursors off, a new move must not show the cursor within half a second;
            // once it is back on, the next move shows it again.
            Cfg("CfgShowCursors").Value = false;
            g.Send("mouse 640 326");
            Assert.False(Wait(() => cursor().activeSelf, 0.5));
            Cfg("CfgShowCursors").Value = true;
            g.Send("mouse 640 324");
            Assert.True(Wait(() => cursor().activeSelf));

            // The click lands on the hovered SAVE AND QUIT, which takes the host back to the main
            // menu scene.
            g.Send("key Mouse0");
            Assert.True(Wait(() => SceneManager.GetActiveScene().name == "SceneMenuMain"));
            // Left in a menu, the guest's player is unassigned.
            g.Send("quit");
            Assert.True(Wait(() => Online.Host.ClientCount == 0));
            // Leaving from a menu unassigns the player, where leaving mid-level turned it into a
            // bot.
            Assert.False(P(1).IsActive);
            Assert.Contains("[Host] player 1 unassigned", InGame.Log);
        }
        finally { Cfg("CfgShowCursors").Value = true; End(g); }
    }

    static bool Out(LauncherProcess p, string text) { return Wait(() => p.Output.Contains(text)); }

    [Fact]
    public void GuestPredictsItsOwnPlayerShowsItsOwnCursorAndRumblesWithTheHostsMotors()
    {
        InGame.Ensure();
        // Here the launcher hosts and the in-process game joins it, so prediction, the own cursor
        // and vibration all run on this side.
        var h = new LauncherProcess("", null, Dev);
        ConfigEntry<bool> vibration = Cfg("CfgClientVibration");
        try
        {
            Assert.NotNull(h.WaitFor("main menu state MenuLoop"));
            h.Command("host udp 27603");
            Assert.NotNull(h.WaitFor("[Host] started"));
            Online.JoinUdp("127.0.0.1", 27603);
            Assert.True(Wait(() => Online.Client != null && Online.Client.State == ClientSession.States.Connected));
            h.Command("toselect");
            Assert.True(Out(h, "state CharacterSelect"));
            // The local pad press joins this guest's player; the host assigns it Controller2 and
            // names it P2.
            Pad(InputControlType.Action1);
            Assert.True(Out(h, "P2 assigned to Controller2"));
            // The host's first press assigns its own P1, and the second starts the game and spawns
            // P2.
            h.Command("press 0 action");
            Assert.True(Out(h, "P1 assigned"));
            h.Command("press 0 action");
            Assert.True(Out(h, "spawned Adventurer P2"));

            // Prediction: the own player runs ahead of the host's anchors and is reconciled with them. The spikes
            // it runs into rumble the host's motor levels, then stop; with Client.Vibration off the next hit rumbles nothing.
            StandInPad pad = LauncherHost.Pads[0];
            // Describe returns text that the regex below reads for lead and n; the same text is
            // the failure message when the wait times out.
            ClientPrediction pr = Online.Client.Prediction;
            pad.Set(InputControlType.LeftStickLeft, 1f);
            Assert.True(Wait(() =>
            {
                // Passes once P1 predicts in slot 0 with a lead of at least 1 and n above zero.
                Match m = Regex.Match(pr.Describe(), @"\[P1 predicting slot=0 lead=([\d.]+) .* n=(\d+)");
                return m.Success && float.Parse(m.Groups[1].Value) >= 1f && int.Parse(m.Groups[2].Value) > 0;
            }), pr.Describe());
            pad.Set(InputControlType.LeftStickLeft, 0f);
            pad.Set(InputControlType.LeftStickRight, 1f);
            float felt = 0f;
            // The peak left motor level is tracked while the player walks right into the spikes,
            // until the host logs the hit.
            Assert.True(Wait(() => (felt = Math.Max(felt, pad.LeftMotor)) >= 0f && h.Output.Contains("P2 took 1 damage from Spikes")));
            pad.Set(InputControlType.LeftStickRight, 0f);
            // Then the wait lasts until the rumble was felt and has stopped; the peak must be
            // exactly 0.5 on the left motor while the right motor stays at 0.
            Assert.True(Wait(() => (felt = Math.Max(felt, pad.LeftMotor)) > 0f && pad.LeftMotor == 0f));
            Assert.Equal(0.5f, felt);
            Assert.Equal(0f, pad.RightMotor);
            // Vibration is off and the motors are cleared, so any level seen after this would come
            // from the next hit.
            vibration.Value = false;
            pad.Vibrate(0f, 0f);
            felt = 0f;
            int hits = Regex.Matches(h.Output, "damage from Spikes").Count;
            // Stepping to and fro over the spikes until the next hit.
            Assert.True(Wait(() =>
            {
                // Ticks are 100 ns, so dividing by 3,000,000 flips the direction every 0.3 s,
                // walking the player back and forth over the spikes.
                bool right = DateTime.UtcNow.Ticks / 3000000 % 2 == 0;
                pad.Set(InputControlType.LeftStickRight, right ? 1f : 0f);
                pad.Set(InputControlType.LeftStickLeft, right ? 0f : 1f);
                felt = Math.Max(felt, pad.LeftMotor);
                return Regex.Matches(h.Output, "damage from Spikes").Count > hits;
            }));
            pad.Set(InputControlType.LeftStickRight, 0f);
            pad.Set(InputControlType.LeftStickLeft, 0f);
            InGame.Frames(10);
            // Ten frames after the new hit, neither the peak nor the current level may be above
            // zero.
            Assert.Equal(0f, Math.Max(felt, pad.LeftMotor));
            vibration.Value = true;
            // The first hit is logged with health 3 left.
            Assert.Contains("P2 took 1 damage from Spikes, health 3", h.Output);

            pad.Set(InputControlType.LeftStickLeft, 1f);
            // With prediction disabled, Describe must report P1 off with zero lead within five
            // seconds, even while left is held.
            ClientPrediction.Enabled = false;
            Assert.True(Wait(() => pr.Describe().Contains("[P1 off slot=0 lead=0.0"), 5));
            ClientPrediction.Enabled = true;
            pad.Set(InputControlType.LeftStickLeft, 0f);

            // The guest's own pointer, tinted in its roster colour.
            for (int px = 600; px <= 700; px += 20) { StandInInput.SetMouse(px, 300); InGame.Frames(1); }
            // The mouse moved in 20-pixel steps from 600 to 700 must leave the object named Own
            // Cursor active.
            GameObject own = Array.Find(Resources.FindObjectsOfTypeAll<GameObject>(), o => o != null && o.name == "Own Cursor");
            Assert.True(own != null && own.activeSelf);
            Assert.Equal(OwnPointer.MyColor.g, own.GetComponentInChildren<exSprite>().color.g, 3);
            // MyColor must differ from this fixed colour value.
            Assert.NotEqual(new Color(0.35f, 0.95f, 0.95f), OwnPointer.MyColor);
        }
        finally
        {
            // Restored even on failure, since the config entry, the static prediction switch and
            // the pad state outlive the test.
            vibration.Value = true;
            ClientPrediction.Enabled = true;
            LauncherHost.Pads[0].Set(InputControlType.LeftStickRight, 0f);
            LauncherHost.Pads[0].Set(InputControlType.LeftStickLeft, 0f);
            Online.Stop("test over");
            End(h);
        }
    }

    // Press counters: each queued press is its own edge, a counter that went back resyncs; the stick is
    // scaled into the game's dead-zone range, a held direction bit giving full deflection.
    [Fact]
    public void VirtualPadDeliversQueuedPressesResyncsOnResetAndScalesIntoTheDeadZone()
    {
        InGame.Ensure();
        var g = new NetGamepad("t", 0, 0, 0);
        byte[] k = new byte[8];
        // Each tick runs one Update and one Commit of 16 ms and then reads the control, so a
        // single press edge reads 1 for one tick.
        Func<InputControlType, float> tick = t => { g.Update(1, 0.016f); g.Commit(1, 0.016f); return g.GetControl(t).Value; };
        Func<string> presses = () => { string r = ""; for (int i = 0; i < 5; i++) r += tick(InputControlType.Action1); return r; };
        // Byte 4 is the Action1 counter. The first value, 5, only sets the baseline ("00000").
        // Going to 7 is two presses, "10100", with a release tick between them. Going back to 3
        // resyncs with no press, and 4 is then one press.
        k[4] = 5;
        g.SetState(0, 0f, 0f, k);
        Assert.Equal("00000", presses());
        k[4] = 7;
        g.SetState(0, 0f, 0f, k);
        Assert.Equal("10100", presses());
        k[4] = 3;
        g.SetState(0, 0f, 0f, k);
        Assert.Equal("00000", presses());
        k[4] = 4;
        g.SetState(0, 0f, 0f, k);
        Assert.Equal("10000", presses());

        SystemInput si = SystemInput.m_instance;
        // The stick is mapped into the dead-zone range: an input of 0.5 reads lo + 0.5 * (hi -
        // lo), and 0 stays 0.
        float lo = si.m_deadZoneLower, hi = si.m_deadZoneUpper;
        g.SetState(0, 0.5f, 0f, k);
        Assert.Equal(lo + 0.5f * (hi - lo), tick(InputControlType.LeftStickRight), 4);
        g.SetState(0, 0f, 0f, k);
        Assert.Equal(0f, tick(InputControlType.LeftStickRight));
        g.SetState(2, 0f, 0f, k);
        Assert.Equal(hi, tick(InputControlType.LeftStickRight), 4);
        g.SetState(0, 0.9f, 0f, k);
        Assert.Equal(lo + 0.45f * (hi - lo), tick(InputControlType.LeftStickRight), 4);
    }

    // The guest's ack window: the newest sequence and a bit per earlier one; an ack for a reused ring
    // slot or a repeated ack counts nothing.
    [Fact]
    public void InputAcksTheNewestSequenceAndItsMaskOnceEach()
    {
        InGame.Ensure();
        Assert.True(Online.StartHostUdp(27604));
        try
        {
            HostSession h = Online.Host;
            var c = new HostSession.Client();
            // The ring has 2048 slots; slots 0 to 49 hold sequences 2048 to 2097, as if reused by
            // newer packets, and every other slot holds its own index.
            for (uint s = 0; s < 2048; s++) c.Ring[s] = new HostSession.SentPacket { Seq = s < 50 ? s + 2048 : s };
            var w = new ByteWriter();
            Action<uint, ulong> ack = (newest, mask) =>
            {
                w.Reset(); w.U32(newest); w.U64(mask); w.U32(0); w.U32(1); w.U8(0);
                // The message goes into HostSession's private reader, and HandleInput is called on
                // it directly, with no socket involved. Newest and mask come first; the remaining
                // fields take fixed values.
                BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
                ((ByteReader)typeof(HostSession).GetField("m_reader", f).GetValue(h)).Set(w.Buffer, 0, w.Length);
                typeof(HostSession).GetMethod("HandleInput", f).Invoke(h, new object[] { c });
            };
            // Mask bit k stands for newest - 1 - k: acking 150 with bits 0 and 2 marks 150, 149
            // and 147, which is 3 packets.
            ack(150, 0b101);
            Assert.Equal(3, c.PacketsAcked);
            Assert.True(c.Ring[150].Acked && c.Ring[149].Acked && c.Ring[147].Acked && !c.Ring[148].Acked);
            // Bits 0 to 2 cover 149, 148 and 147, and bit 63 covers 150 - 64 = 86; only 148 and 86
            // are new, so the total rises to 5.
            ack(150, 1UL << 63 | 0b111);
            Assert.Equal(5, c.PacketsAcked);
            Assert.True(c.Ring[148].Acked && c.Ring[86].Acked && !c.Ring[85].Acked);
            // 50 + 4096 falls on ring slot 50, but that slot holds sequence 50, so nothing is
            // marked and the count stays 5.
            ack(50 + 2 * 2048, 0);
            Assert.False(c.Ring[50].Acked);
            Assert.Equal(5, c.PacketsAcked);
        }
        finally { Online.Stop("test over"); InGame.Frames(2); }
    }
}
