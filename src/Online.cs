/*
 * Keeps at most one host or client session, plus an optional Steam lobby, as static state, and
 * drives it from the Runner update, late-update and end-of-frame hooks that Init registers.
 * Hosting starts at once over a Steam or UDP transport. Joins are queued and only run from Update
 * once the local game is no longer busy. Each frame Update ticks the host, pushes lobby metadata
 * every two seconds, ticks the lobby browser and the client, and tears the client down once it
 * reports Closed. Stop and EndClient clear the session, leave any lobby and undo the application
 * settings applied when the session began.
 */
using CrawlOnline.Net;
using CrawlOnline.Host;
using CrawlOnline.Client;
using System;
using UnityEngine;
using Steamworks;

namespace CrawlOnline
{
    /// <summary>Session API: host or client with Steam P2P or LAN direct UDP.</summary>
    public static class Online
    {
        /// <summary>
        /// Non-null from BeginHost until Stop; IsHost and InSession are derived from it.
        /// </summary>
        public static HostSession Host { get; private set; }
        /// <summary>
        /// Set by BeginClient and cleared by EndClient, which also runs when the session closes on
        /// its own.
        /// </summary>
        public static ClientSession Client { get; private set; }
        /// <summary>
        /// Created both when hosting over Steam and when joining a Steam lobby; UDP sessions leave
        /// it null.
        /// </summary>
        public static SteamLobby Lobby { get; private set; }

        public static string Status = "";
        public static string LastError = "";

        public static bool IsHost { get { return Host != null; } }
        public static bool IsClient { get { return Client != null; } }
        public static bool InSession { get { return Host != null || Client != null; } }

        // ---------- lifecycle ----------

        private static Action s_pendingJoin;
        /// <summary>
        /// Real-time deadline for the next lobby metadata push; starting at 0 makes the first push
        /// happen on the first host frame with a lobby.
        /// </summary>
        private static float s_nextLobbyData;
        private static string s_pendingJoinLabel;
        /// <summary>
        /// Global Steam callbacks are registered once, on the first Update where Steam reports
        /// ready.
        /// </summary>
        private static bool s_steamCallbacksReady;
        /// <summary>
        /// The launch command line is read only once, after the Steam callbacks are ready and the
        /// main menu scene is active.
        /// </summary>
        private static bool s_commandLineChecked;

        /// <summary>
        /// Each call adds the handlers again, so this must run only once; quitting the game stops
        /// any session with the reason "game closed".
        /// </summary>
        public static void Init()
        {
            Runner.OnUpdate += Update;
            Runner.OnLateUpdate += LateUpdate;
            Runner.OnEndOfFrame += EndOfFrame;
            Runner.OnQuit += delegate { Stop("game closed"); };

            SteamLobby.OnJoinRequested += JoinSteamLobby;
        }

        private static void Update()
        {
            if (!s_steamCallbacksReady && SteamLobby.SteamReady)
            {
                s_steamCallbacksReady = true;
                SteamLobby.InitGlobalCallbacks();
            }

            // "Play Together" from the Steam Library puts +connect_lobby in the command line
            if (s_steamCallbacksReady && !s_commandLineChecked
                && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "SceneMenuMain")
            {
                s_commandLineChecked = true;
                // A result of 0 is treated as no lobby on the command line.
                var lobbyId = SteamLobby.LobbyFromCommandLine();
                if (lobbyId != 0) { JoinSteamLobby(lobbyId); }
            }

            // A queued join waits until no session is active and CanStartClientNow allows it. That
            // check may start a save-and-quit of the local level and return false, so the join is
            // retried on later frames.
            if (s_pendingJoin != null && !InSession && CanStartClientNow())
            {
                // The pending action is cleared before it runs, so it runs exactly once even if it
                // fails or queues another join.
                var start = s_pendingJoin;
                s_pendingJoin = null;
                start();
            }

            if (Host != null)
            {
                // Host failures are logged rather than thrown, so the lobby update, lobby browser
                // and client ticks below still run this frame.
                try { Host.Update(); }
                catch (Exception ex) { Plugin.Log.LogError("[Host] update failed: " + ex); }

                if (Lobby != null && Time.realtimeSinceStartup >= s_nextLobbyData)
                {
                    // Real time is used, so the 2-second interval does not change with game time
                    // scale.
                    s_nextLobbyData = Time.realtimeSinceStartup + 2.0f;
                    try
                    {
                        // The advertised maximum counts the host plus at most 3 connections:
                        // MaxConnections 7 gives 4, and MaxConnections 2 gives 3.
                        int max = 1 + Mathf.Min(Host.MaxConnections, 3);
                        string state = SystemMain.GetIsGameLevel() ? "In game" : "In menu";
                        // The player count includes the host, so 2 connected clients are reported
                        // as 3.
                        Lobby.UpdateHostData(1 + Host.ClientCount, max, state);
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("[Host] lobby data: " + ex.Message); }
                }
            }

            LobbyBrowser.Tick();

            if (Client != null)
            {
                Client.Update();
                // A client whose state became Closed during this update is torn down on the same
                // frame.
                if (Client != null && Client.State == ClientSession.States.Closed)
                {
                    EndClient();
                }
            }
        }

        private static void LateUpdate()
        {
            if (Client != null) { Client.LateUpdate(); }
        }

        private static void EndOfFrame()
        {
            if (Host != null)
            {
                try { Host.EndOfFrame(); }
                catch (Exception ex) { Plugin.Log.LogError("[Host] end of frame failed: " + ex); }
            }
        }

        /// <summary>
        /// Prefers the Steam persona name; if Steam is not ready or the call throws, it falls back
        /// to the OS user name.
        /// </summary>
        private static string LocalName()
        {
            try
            {
                if (SteamLobby.SteamReady) { return SteamFriends.GetPersonaName(); }
            }
            catch { }
            return Environment.UserName;
        }

        /// <summary>
        /// int.MinValue marks that nothing is saved. The original frame rate is captured only once,
        /// so a second apply cannot overwrite it with the limit.
        /// </summary>
        private static int s_savedTargetFrameRate = int.MinValue;

        private static void ApplySessionSettings()
        {
            // keep sim and rendering running while the window is unfocused
            Application.runInBackground = true;

            // Only clients with a positive limit are capped; a limit of 0 or below leaves the
            // frame rate alone.
            if (IsClient && Plugin.CfgClientFpsLimit.Value > 0)
            {
                if (s_savedTargetFrameRate == int.MinValue)
                {
                    s_savedTargetFrameRate = Application.targetFrameRate;
                }
                Application.targetFrameRate = Plugin.CfgClientFpsLimit.Value;
            }
            // host keeps the game's own frame rate
        }

        private static void RestoreSessionSettings()
        {
            // runInBackground returns to the configured value, not to whatever it was before the
            // session.
            Application.runInBackground = Plugin.CfgRunInBackground.Value;
            if (s_savedTargetFrameRate != int.MinValue)
            {
                // The sentinel is reset so the next session captures the frame rate afresh.
                Application.targetFrameRate = s_savedTargetFrameRate;
                s_savedTargetFrameRate = int.MinValue;
            }
        }

        // ---------- start actions ----------

        public static bool StartHostSteam()
        {
            return StartHostSteam(ParseLobbyType(Plugin.CfgLobbyType.Value));
        }

        public static ELobbyType ParseLobbyType(string s)
        {
            // Matching ignores case and treats null as empty; anything unrecognised, including
            // empty, falls to public. For example, "Friends" gives friends-only.
            switch ((s ?? "").ToLowerInvariant())
            {
                default:
                case "public": return ELobbyType.k_ELobbyTypePublic;
                case "friends": return ELobbyType.k_ELobbyTypeFriendsOnly;
                case "invite": return ELobbyType.k_ELobbyTypePrivate;
            }
        }

        /// <summary>
        /// Inverse of ParseLobbyType, so the value written to config parses back to the same type.
        /// </summary>
        public static string LobbyTypeKey(ELobbyType t)
        {
            if (t == ELobbyType.k_ELobbyTypeFriendsOnly) return "friends";
            if (t == ELobbyType.k_ELobbyTypePrivate) return "invite";
            return "public";
        }

        public static string LobbyName()
        {
            var name = Plugin.CfgLobbyName.Value;
            // A null, empty or whitespace-only name becomes "<local name>'s game"; otherwise the
            // trimmed name is used.
            return string.IsNullOrEmpty(name) || name.Trim().Length == 0 ? LocalName() + "'s game" : name.Trim();
        }

        public static bool StartHostSteam(ELobbyType type)
        {
            // The chosen type is saved to config before the checks, so it persists even when
            // hosting is refused.
            Plugin.CfgLobbyType.Value = LobbyTypeKey(type);
            if (InSession) { return false; }
            if (!SteamLobby.SteamReady)
            {
                LastError = "Steam is not available";
                return false;
            }
            try
            {
                // The host transport accepts every peer.
                var transport = new SteamTransport { AcceptFilter = delegate { return true; } };
                BeginHost(transport, LocalName());

                // The host session exists before the lobby, so if Create throws, Stop in the catch
                // block tears both down.
                Lobby = new SteamLobby();
                Status = "Creating Steam lobby...";
                Lobby.Create(8, type, LobbyName(), delegate(bool ok, string err)
                {
                    if (ok)
                    {
                        Status = "Hosting (Steam, " + SteamLobby.TypeName(type) + " lobby)";
                        Plugin.Log.LogInfo("[Host] Steam lobby " + Lobby.LobbyId.m_SteamID);
                        // An invite requested before the lobby was ready is sent here and then
                        // cleared.
                        if (s_inviteWhenReady)
                        {
                            s_inviteWhenReady = false;
                            Lobby.Invite();
                        }
                    }
                    else
                    {
                        // A lobby failure leaves the host running; only the error and status
                        // change.
                        LastError = err; Status = "Hosting (Steam, lobby failed - friends can still join via Steam profile)"; Plugin.Log.LogWarning("[Host] " + err);
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Host failed: " + ex.Message;
                Plugin.Log.LogError(ex);
                Stop("error");
                return false;
            }
        }

        public static bool StartHostUdp(int port)
        {
            if (InSession) { return false; }
            try
            {
                // The host binds the requested local port with no remote endpoint, the reverse of
                // a UDP client.
                var transport = new UdpTransport(port, null, 0);
                BeginHost(transport, LocalName());
                Status = "Hosting (UDP port " + transport.LocalPort + ")";
                return true;
            }
            catch (Exception ex)
            {
                LastError = "UDP host failed: " + ex.Message;
                Plugin.Log.LogError(ex);
                return false;
            }
        }

        private static void BeginHost(ITransport transport, string name)
        {
            Host = new HostSession(transport);
            Host.HostName = name;
            // Clamped to 1..7, so a config value of 10 gives 7 and 0 gives 1.
            Host.MaxConnections = Mathf.Clamp(Plugin.CfgMaxConnections.Value, 1, 7);
            Host.SendRate = Plugin.CfgSendRate.Value;
            // Informational messages from the host replace the visible status.
            Host.OnInfo += delegate(string s) { Status = s; };
            LastError = "";
            ApplySessionSettings();
            Plugin.Log.LogInfo("[Host] started on " + transport.Name);
        }

        /// <summary>
        /// Set when an invite is asked for before the Steam lobby exists; the lobby's Create
        /// callback consumes it.
        /// </summary>
        private static bool s_inviteWhenReady;

        public static void InviteFriends()
        {
            // Invites at once when in a lobby, defers while hosting without one, and otherwise
            // does nothing.
            if (Lobby != null && Lobby.InLobby) { Lobby.Invite(); }
            else if (IsHost) { s_inviteWhenReady = true; }
        }

        private static bool CanStartClientNow()
        {
            // While the local game is busy this returns false. Save-and-quit is triggered only if
            // a level is loaded and not already unloading, so later frames just wait for the
            // unload.
            if (ClientStage.LocalGameBusy)
            {
                if (SystemMain.GetIsGameLevel() && !SystemMain.GetDeloadInProgress())
                {
                    Status = "Leaving local game...";
                    try { SystemMain.SaveAndQuitLevel(); } catch (Exception ex) { Plugin.Log.LogError(ex); }
                }
                return false;
            }
            return true;
        }

        private static void QueueJoin(string label, Action a)
        {
            // Refused while a session is active; a new join otherwise replaces any join still
            // pending.
            if (InSession) { LastError = "Leave the current session first"; return; }
            s_pendingJoin = a;
            s_pendingJoinLabel = label;
            Status = "Joining " + label + "...";
        }

        public static void JoinUdp(string address, int port)
        {
            QueueJoin(address + ":" + port, delegate
            {
                try
                {
                    var transport = new UdpTransport(0, address, port);
                    // UDP sessions use a fixed host peer id of 1.
                    BeginClient(transport, 1UL);
                }
                catch (Exception ex)
                {
                    LastError = "Connect failed: " + ex.Message; Status = "";
                }
            });
        }

        public static void JoinSteamLobby(ulong lobby)
        {
            // A repeated request for the lobby this client already joined is ignored.
            if (IsClient && Lobby != null && Lobby.LobbyId.m_SteamID == lobby) { return; }
            if (InSession)
            {
                LastError = "Already in a session - disconnect first to accept the invite"; return;
            }
            QueueJoin("Steam lobby", delegate
            {
                // Steam readiness is checked when the queued action runs, not when it is queued.
                if (!SteamLobby.SteamReady) { LastError = "Steam is not available"; return; }
                Lobby = new SteamLobby();
                Status = "Entering Steam lobby...";
                Lobby.Join(lobby, delegate(bool ok, ulong owner, string err)
                {
                    // On failure the half-joined lobby is left and dropped.
                    if (!ok) { LastError = err; Status = ""; Lobby.Leave(); Lobby = null; return; }
                    // The lobby owner becomes the host peer for the Steam connection.
                    JoinSteamUser(owner);
                });
            });
        }

        public static void JoinSteamUser(ulong hostId)
        {
            try
            {
                // The client transport only accepts the host's Steam id.
                var transport = new SteamTransport { AcceptFilter = delegate(ulong id) { return id == hostId; } };
                BeginClient(transport, hostId);
            }
            catch (Exception ex) { LastError = "Connect failed: " + ex.Message; }
        }

        private static void BeginClient(ITransport transport, ulong hostPeer)
        {
            Client = new ClientSession(transport, hostPeer, LocalName());
            Status = "Connecting to host...";
            LastError = "";
            ApplySessionSettings();
        }

        private static void EndClient()
        {
            if (Client == null) { return; }
            // An empty reason or "left" is not shown as an error.
            if (!string.IsNullOrEmpty(Client.CloseReason) && Client.CloseReason != "left")
            {
                LastError = Client.CloseReason;
            }
            Client = null;
            if (Lobby != null) { Lobby.Leave(); Lobby = null; }
            Status = "";
            RestoreSessionSettings();
        }

        public static void Stop(string reason)
        {
            // Also drops a queued join so it cannot start after the stop.
            s_pendingJoin = null;
            if (Host != null)
            {
                try { Host.Shutdown(reason); } catch (Exception ex) { Plugin.Log.LogError(ex); }
                Host = null;
            }
            if (Client != null)
            {
                try { Client.Close(reason, true); } catch (Exception ex) { Plugin.Log.LogError(ex); }
                // EndClient runs after Close so the lobby and settings are cleaned up in one
                // place.
                EndClient();
            }
            if (Lobby != null) { Lobby.Leave(); Lobby = null; }
            Status = "";
            RestoreSessionSettings();
        }
    }
}
