using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using CrawlOnline;
using CrawlOnline.Client;
using CrawlOnline.Host;
using CrawlOnline.UI;
using InControl;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Remote controllers, remote mouse, prediction and vibration (jobs 8-11) between this game and a launcher.
public class InputTests
{
    const string Dev = "[Debug]\nDevCommands = true\n";

    // Frames at about the launcher's pace until done; false when the seconds run out first.
    static bool Wait(Func<bool> done, double seconds = 15)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !done(); LauncherHost.Frame(), Thread.Sleep(10))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    static PlayerData P(int id) { return SystemPlayers.GetPlayer(id); }

    static string Menus { get { return string.Join("\n", GameStandIn.DescribeMenus()); } }

    // A press on this game's own stand-in controller (Controller1).
    static void Pad(InputControlType t)
    {
        LauncherHost.Pads[0].Set(t, 1f); InGame.Frames(2);
        LauncherHost.Pads[0].Set(t, 0f); InGame.Frames(2);
    }

    static ConfigEntry<bool> Cfg(string name)
    {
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
        Assert.True(Wait(() => Online.Host.ClientCount == 1));
        OnlineMenu.ContinueToCharacterSelect();
        Assert.True(Wait(() => Menus.Contains("state: CharacterSelect")));
        return g;
    }

    static void End(LauncherProcess p)
    {
        p.Dispose();
        Online.Stop("test over");
        Singleton<SystemPlayers>.Get.UnassignAll();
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
            NetGamepad pad = DeviceView.Virtual[0];
            Assert.Same(LauncherHost.Pads[0], InputManager.Devices[0]);
            Assert.Same(pad, InputManager.Devices[1]);
            Assert.Equal(eController.Controller2, P(1).ControllerId);

            Pad(InputControlType.Action1);   // START GAME
            Assert.True(Wait(() => P(1).GameObject != null));
            float x = P(1).GameObject.transform.position.x;
            g.Command("press 0 left 40");
            Assert.True(Wait(() => P(1).GameObject.transform.position.x < x - 5f));

            // Alt recolours the player: two quick presses are two recolours.
            int colour = P(1).ColourIndex;
            g.Command("press 0 alt 1 0\npress 0 alt 1 2");
            Assert.True(Wait(() => P(1).ColourIndex == colour + 2));
            InGame.Frames(10);
            Assert.Equal(colour + 2, P(1).ColourIndex);

            g.Send("quit");
            Assert.True(Wait(() => Online.Host.ClientCount == 0));
            Assert.True(P(1).IsBot);
            Assert.DoesNotContain(pad, InputManager.Devices);
        }
        finally { End(g); }
    }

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
            foreach (int px in new[] { 660, 700, 740, 800 }) g.Send("mouse " + px + " 360");

            Func<GameObject> cursor = () => Owned(32 + c.Slot);
            Assert.True(Wait(() => cursor() != null && cursor().activeSelf));
            Color tint = HostCursors.PointerColor((Color)typeof(HostSession).GetMethod("ClientColor",
                BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { c }));
            Color shown = cursor().GetComponentInChildren<exSprite>().color;
            Assert.Equal(tint.r, shown.r, 3);
            Assert.Equal(tint.b, shown.b, 3);

            // Steering toward the pointer, with the arrow faded by the distance.
            NetGamepad pad = c.Pads[4];
            Assert.True(pad.MouseMode);
            Assert.True(Wait(() => P(1).GameObject.transform.position.x > x + 5f));
            Assert.True(Wait(() => Owned(48 + c.Slot) != null && Owned(48 + c.Slot).activeSelf));
            Vector2 dir; float dist; Vector3 origin;
            Assert.True(RemoteMouse.GameDirection(pad, out dir, out dist, out origin));
            SystemInput si = SystemInput.m_instance;
            Assert.Equal(Utils.Interpolate(0f, 1f, si.m_mouseArrowFadeRadius.m_min, si.m_mouseArrowFadeRadius.Max, dist),
                Owned(48 + c.Slot).GetComponent<exSprite>().color.a, 2);

            // The guest's pause menu: its pointer hovers the items; idle, the cursor hides.
            g.Send("key Escape");
            Assert.True(Wait(() => Menus.Contains("Pause Menu P2 (P2): [RESUME]")));
            g.Send("mouse 640 322");
            Assert.True(Wait(() => Menus.Contains("(P2): RESUME  [SAVE AND QUIT]")));
            Assert.True(cursor().activeSelf);
            DateTime moved = DateTime.UtcNow;
            Assert.True(Wait(() => !cursor().activeSelf, 5));
            Assert.InRange((DateTime.UtcNow - moved).TotalSeconds, 1.2, 3);
            Cfg("CfgShowCursors").Value = false;
            g.Send("mouse 640 326");
            Assert.False(Wait(() => cursor().activeSelf, 0.5));
            Cfg("CfgShowCursors").Value = true;
            g.Send("mouse 640 324");
            Assert.True(Wait(() => cursor().activeSelf));

            g.Send("key Mouse0");
            Assert.True(Wait(() => SceneManager.GetActiveScene().name == "SceneMenuMain"));
            // Left in a menu, the guest's player is unassigned.
            g.Send("quit");
            Assert.True(Wait(() => Online.Host.ClientCount == 0));
            Assert.False(P(1).IsActive);
            Assert.Contains("[Host] player 1 unassigned", InGame.Log);
        }
        finally { Cfg("CfgShowCursors").Value = true; End(g); }
    }
}
