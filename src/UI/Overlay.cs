/*
 * Builds the in-game online menu with Unity's immediate-mode GUI, plus a one-line session status
 * bar shown while the menu is closed. Init seeds the text fields from saved config and hooks
 * Update and Draw into the Runner's per-frame events. Update handles the toggle key, input
 * suppression and cursor state. Draw picks the host, client or idle panel from Online's current
 * mode each GUI pass. Text fields keep their edits in static strings between frames, and only a
 * button press validates them and writes them back to config.
 */
using CrawlOnline.Client;
using CrawlOnline.Net;
using UnityEngine;

namespace CrawlOnline.UI
{
    public static class Overlay
    {
        public static bool Visible { get; private set; }
        static Vector2 s_listScroll;                 // the server browser's scroll position
        /// <summary>
        /// Text-field contents kept across frames; each is written back to config only when its
        /// Host or Join button is pressed and its value checks out.
        /// </summary>
        static string s_lobbyName, s_address, s_port, s_hostPort;

        // True while the overlay is open and one of its controls holds the
        // keyboard.
        public static bool WantsKeyboard => Visible && GUIUtility.keyboardControl != 0;

        public static void Init()
        {
            s_address = Plugin.CfgLastAddress.Value;
            s_lobbyName = Plugin.CfgLobbyName.Value;
            // Both port fields start from the same saved UDP port, but after that they are edited
            // separately.
            s_port = Plugin.CfgUdpPort.Value.ToString();
            s_hostPort = Plugin.CfgUdpPort.Value.ToString();
            Runner.OnUpdate += Update;
            Runner.OnGuiDraw += Draw;
        }

        /// <summary>
        /// Closing the menu clears keyboard focus so WantsKeyboard drops to false. It hides the
        /// cursor but does not lock it again.
        /// </summary>
        public static void Toggle()
        {
            Visible = !Visible;
            if (Visible) { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }
            else { GUIUtility.keyboardControl = 0; Cursor.visible = false; }
        }

        // Unity resets Cursor.visible and lockState on scene/menu loads, so
        // re-asserting only at toggle time is not enough: re-assert every frame
        // while the overlay is open.  Local input is suppressed while it is open,
        // so pointing with the mouse does not also steer your character.
        static void Update()
        {
            // The toggle runs before Suppress is set, so input is suppressed on the same frame the
            // menu opens.
            if (Input.GetKeyDown(Plugin.CfgOverlayKey.Value)) Toggle();
            LocalInput.Suppress = Visible;
            if (Visible)
            {
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
        }

        static GUIStyle s_title, s_error, s_small, s_status;
        static bool s_stylesReady;

        /// <summary>
        /// GUI.skin can only be read inside a GUI call, so the styles are built lazily on the first
        /// Draw rather than in Init.
        /// </summary>
        static void EnsureStyles()
        {
            if (s_stylesReady) return;
            s_stylesReady = true;
            s_title = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            s_error = new GUIStyle(GUI.skin.label) { wordWrap = true };
            s_error.normal.textColor = new Color(1f, 0.45f, 0.4f);
            s_small = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
            s_status = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
            s_status.normal.textColor = new Color(1f, 0.9f, 0.6f);
        }

        static Rect s_window = new Rect(20, 20, 560, 10);

        /// <summary>
        /// Everything is drawn under a uniform scale based on a 900-pixel-high reference, and it
        /// never shrinks below 1. At 1080 px the scale is 1.2; at 720 px it is Max(1, 0.8) = 1.
        /// </summary>
        static void Draw()
        {
            EnsureStyles();
            float s = Mathf.Max(1f, Screen.height / 900f);
            var prev = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));

            // The previous matrix is restored on both return paths, so later GUI drawing in the
            // same pass is not scaled.
            if (!Visible)
            {
                if (Plugin.CfgShowStatus.Value && Online.InSession)
                    GUI.Label(new Rect(8, 4, 900, 24), StatusLine(), s_status);
                GUI.matrix = prev;
                return;
            }

            int id = 3082;
            // GUILayout.Window returns the rect after dragging and layout, so storing it keeps the
            // window's position between frames. The height of 10 only seeds the window, which
            // grows to fit its content.
            s_window = GUILayout.Window(id, s_window, DrawWindow, "Crawl Online " + Plugin.Version + "   [" + Plugin.CfgOverlayKey.Value + "]");
            GUI.matrix = prev;
        }

        /// <summary>
        /// Rtt is in seconds. For example, 0.0834 becomes RoundToInt(83.4) = 83 ms. The method
        /// returns an empty string when there is neither a host nor a client.
        /// </summary>
        static string StatusLine()
        {
            if (Online.IsHost)
                return "ONLINE HOST  |  " + Online.Host.ClientCount + " connected  |  " + Plugin.CfgOverlayKey.Value + " - menu";
            if (Online.IsClient)
            {
                var c = Online.Client;
                if (c.State == ClientSession.States.Connecting) return "Connecting...  |  " + Plugin.CfgOverlayKey.Value + " - menu";
                return "ONLINE  |  host: " + c.HostName + "  |  " + Mathf.RoundToInt(c.Rtt * 1000) + " ms" + (c.Link.Relay ? " (Steam relay)" : "") + "  |  " + Plugin.CfgOverlayKey.Value + " - menu";
            }
            return "";
        }

        static void DrawWindow(int id)
        {
            // Only one of the three panels is drawn. Clients get no unlock toggle, and the shared
            // footer follows every panel.
            if (Online.IsHost) DrawHost();
            else if (Online.IsClient) DrawClient();
            else DrawIdle();

            // The toggle returns its new state. Config is flipped only when that differs from the
            // stored value, so it is written only on a click.
            if (!Online.IsClient)
                if (GUILayout.Toggle(Plugin.CfgUnlockAll.Value, " Unlock everything (weapons, monsters, gods...; your save is not changed)") != Plugin.CfgUnlockAll.Value)
                    Plugin.CfgUnlockAll.Value = !Plugin.CfgUnlockAll.Value;

            if (!string.IsNullOrEmpty(Online.Status))
                GUILayout.Label(Online.Status, s_small);

            GUILayout.Label("PeldeRia co-op mods series  ·  coop-series.example", s_small);

            if (!string.IsNullOrEmpty(Online.LastError))
                GUILayout.Label(Online.LastError, s_error);

            GUILayout.Space(4);
            if (GUILayout.Button("Close menu")) Toggle();
            GUI.DragWindow();
        }

        static void DrawIdle()
        {
            GUILayout.Label("Play online", s_title);
            GUILayout.Label("The host runs the game; everyone else sees the host's screen and plays with their own controllers/keyboard.", s_small);
            GUILayout.Space(6);

            GUILayout.Label("Host a Steam lobby", s_status);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Lobby name", GUILayout.Width(90));
            // The field is limited to 32 characters. When it is empty, the default that
            // Online.LobbyName() supplies is shown beside it in parentheses.
            s_lobbyName = GUILayout.TextField(s_lobbyName ?? "", 32, GUILayout.Width(220));
            GUILayout.Label(string.IsNullOrEmpty(s_lobbyName) ? "(" + Online.LobbyName() + ")" : "", s_small);
            GUILayout.EndHorizontal();

            var type = Online.ParseLobbyType(Plugin.CfgLobbyType.Value);
            GUILayout.BeginHorizontal();
            // The three button-styled toggles act as a radio group. A click on an unselected type
            // returns true and gets saved. A click on the selected one returns false and is
            // ignored, so one type always stays selected.
            foreach (var t in new[] { Steamworks.ELobbyType.k_ELobbyTypePublic, Steamworks.ELobbyType.k_ELobbyTypeFriendsOnly, Steamworks.ELobbyType.k_ELobbyTypePrivate })
                if (GUILayout.Toggle(type == t, SteamLobby.TypeName(t), GUI.skin.button) && type != t)
                    Plugin.CfgLobbyType.Value = Online.LobbyTypeKey(t);
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Host lobby", GUILayout.Height(32)))
            {
                Online.LastError = "";
                // The trimmed name is saved before StartHostSteam, and the type is parsed again
                // from config, so the host starts with exactly what was stored.
                Plugin.CfgLobbyName.Value = (s_lobbyName ?? "").Trim();
                var sel = Online.ParseLobbyType(Plugin.CfgLobbyType.Value);
                if (Online.StartHostSteam(sel))
                {
                    // Friends only / private lobbies are not searchable;
                    // inviting through the friends overlay is the way in.
                    if (sel != Steamworks.ELobbyType.k_ELobbyTypePublic) Online.InviteFriends();
                    OnlineMenu.ContinueToCharacterSelect();
                }
            }

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Server list", s_status);
            if (GUILayout.Button(LobbyBrowser.Searching ? "Searching..." : "Refresh", GUILayout.Width(110))) LobbyBrowser.Refresh();
            if (GUILayout.Button("Join a friend (Steam)", GUILayout.Width(160)))
            {
                // Any exception from the Steam call is swallowed, so a failed overlay request
                // leaves the menu working.
                try { Steamworks.SteamFriends.ActivateGameOverlay("friends"); } catch (System.Exception) { }
            }
            GUILayout.EndHorizontal();

            // While no search has finished (Generation 0) and none is running, drawing this panel
            // starts one, so the list fills without pressing Refresh.
            if (LobbyBrowser.Generation == 0 && !LobbyBrowser.Searching) LobbyBrowser.Refresh();
            if (!string.IsNullOrEmpty(LobbyBrowser.Error))
                GUILayout.Label(LobbyBrowser.Error, s_error);

            s_listScroll = GUILayout.BeginScrollView(s_listScroll, GUILayout.Height(170));
            if (LobbyBrowser.Results.Count == 0)
                GUILayout.Label(LobbyBrowser.Searching ? "Searching..." : "No games found. Host one or ask a friend to invite you.", s_small);
            foreach (var lob in LobbyBrowser.Results)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label((lob.Friend ? "[friend] " : "") + lob.Name + "   " + lob.Players + "/" + lob.Max + "   " + lob.State + (lob.Compatible ? "" : "   v" + lob.Version + " (incompatible)") + (lob.Full && lob.Compatible ? "   full" : ""), GUILayout.Width(400));
                // Lobbies that can't be joined still show a greyed Join button. GUI.enabled is
                // reset right after, or every control below would be disabled too.
                GUI.enabled = lob.CanJoin;
                if (GUILayout.Button("Join", GUILayout.Width(70))) Online.JoinSteamLobby(lob.Id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Space(8);
            GUILayout.Label("Direct connection (LAN / port forwarding)");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Host on UDP port", GUILayout.Width(130));
            s_hostPort = GUILayout.TextField(s_hostPort, 6, GUILayout.Width(70));
            if (GUILayout.Button("Host (UDP)"))
            {
                Online.LastError = "";
                int port;
                // The port must parse and fall within 1–65535. For example, "70000" parses but
                // fails the range check and gives "Invalid port". A valid port is saved to config
                // before hosting starts.
                if (int.TryParse(s_hostPort, out port) && port > 0 && port < 65536) { Plugin.CfgUdpPort.Value = port; Online.StartHostUdp(port); }
                else Online.LastError = "Invalid port";
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Join address", GUILayout.Width(130));
            s_address = GUILayout.TextField(s_address, 64, GUILayout.Width(170));
            GUILayout.Label(":", GUILayout.Width(8));
            s_port = GUILayout.TextField(s_port, 6, GUILayout.Width(60));
            if (GUILayout.Button("Join"))
            {
                Online.LastError = "";
                int port;
                // The port is checked before the address, so when both are wrong only "Invalid
                // port" is shown. The address is trimmed before it is saved and joined.
                if (!int.TryParse(s_port, out port) || port <= 0 || port > 65535) Online.LastError = "Invalid port";
                else if (string.IsNullOrWhiteSpace(s_address)) Online.LastError = "Enter the host address";
                else { Plugin.CfgLastAddress.Value = s_address.Trim(); Online.JoinUdp(s_address.Trim(), port); }
            }
            GUILayout.EndHorizontal();
        }

        static void DrawHost()
        {
            var h = Online.Host;
            GUILayout.Label("Hosting", s_title);
            // The lobby controls appear only when a Steam lobby is active, and a UDP host has
            // none.
            if (Online.Lobby != null && Online.Lobby.InLobby)
            {
                GUILayout.Label("Lobby \"" + Online.Lobby.Name + "\"");
                GUILayout.BeginHorizontal();
                foreach (var t in new[] { Steamworks.ELobbyType.k_ELobbyTypePublic, Steamworks.ELobbyType.k_ELobbyTypeFriendsOnly, Steamworks.ELobbyType.k_ELobbyTypePrivate })
                    if (GUILayout.Toggle(Online.Lobby.Type == t, SteamLobby.TypeName(t), GUI.skin.button) && Online.Lobby.Type != t)
                    {
                        // The live lobby is changed first, then the choice is saved to config as
                        // the default for the next lobby.
                        Online.Lobby.SetType(t);
                        Plugin.CfgLobbyType.Value = Online.LobbyTypeKey(t);
                    }
                GUILayout.EndHorizontal();
                if (GUILayout.Button("Invite friends (Steam overlay)", GUILayout.Height(30))) Online.InviteFriends();
            }
            GUILayout.Space(4);
            GUILayout.Label("Connected players: " + h.ClientCount + " / " + h.MaxConnections);
            foreach (var c in h.Clients)
            {
                // Empty entries in Clients are skipped, so the listed rows can be fewer than the
                // entries.
                if (c == null) continue;
                GUILayout.BeginHorizontal();
                // Only non-null entries in Pads count as connected controllers.
                int pads = 0; foreach (var gp in c.Pads) if (gp != null) pads++;
                // A negative PlayerSlot means spectator; slot 0 shows as P1. BwOut is bytes per
                // second, so 15360 shows as "15 KB/s".
                GUILayout.Label((c.PlayerSlot < 0 ? "spectator  " : "P" + (c.PlayerSlot + 1) + "  ") + c.Name + "   " + Mathf.RoundToInt(c.Rtt * 1000) + " ms" + (c.Link.Relay ? " relay" : "") + "   " + (c.BwOut / 1024f).ToString("F0") + " KB/s   controllers: " + pads);
                // Kick uses the connection's Slot, not its PlayerSlot, so spectators can be kicked
                // as well.
                if (GUILayout.Button("Kick", GUILayout.Width(50))) h.Kick(c.Slot);
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("Remote players join like local ones: press a button on the character select screen.", s_small);
            var capture = h.Capture;
            GUILayout.Label("entities " + capture.EntityCount + ", visible sprites " + capture.VisibleRenderers
                + ", meshes " + capture.Defs.GeomCount
                + ", capture " + capture.LastCaptureMs.ToString("F2") + " ms", s_small);
            GUILayout.Space(6);
            if (GUILayout.Button("Stop hosting", GUILayout.Height(28))) Online.Stop("host stopped the session");
        }

        static void DrawClient()
        {
            var c = Online.Client;
            // While connecting, only a Cancel button is shown, and the stats below are not read.
            if (c.State == ClientSession.States.Connecting)
            {
                GUILayout.Label("Connecting...", s_title);
                if (GUILayout.Button("Cancel", GUILayout.Height(28))) Online.Stop("cancelled");
                return;
            }

            GUILayout.Label("Connected to " + c.HostName, s_title);
            // A negative MyPlayerSlot means no player slot was free, so this client only watches.
            GUILayout.Label(c.MyPlayerSlot >= 0 ? "You play as P" + (c.MyPlayerSlot + 1) : "All player slots are taken - you are spectating");
            GUILayout.Label("Ping " + Mathf.RoundToInt(c.Rtt * 1000) + " ms   download " + (c.BwIn / 1024f).ToString("F0") + " KB/s   lost packets " + c.LostPackets);
            // Jitter is in seconds and is shown in milliseconds, like the ping.
            GUILayout.Label("Connection: " + c.Transport.Name + (c.Link.Relay ? " via Steam relay servers" : " (direct)") + "   max frame gap " + Mathf.RoundToInt(c.Jitter * 1000) + " ms   send queue " + c.Link.QueuedBytes + " B", s_small);
            foreach (var p in c.Roster) GUILayout.Label("  " + p, s_small);
            if (GUILayout.Toggle(Plugin.CfgClientPrediction.Value, " Move my character instantly (prediction: hides the ping for your own movement)") != Plugin.CfgClientPrediction.Value)
                Plugin.CfgClientPrediction.Value = !Plugin.CfgClientPrediction.Value;
            GUILayout.Label("Your controllers and keyboard are sent to the host. On the character select screen press Action (A / X / Space) to join. Enter = Start/Pause, Escape = Back.", s_small);
            if (GUILayout.Button("Disconnect", GUILayout.Height(28))) Online.Stop("left");
        }
    }
}
