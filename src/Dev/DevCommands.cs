/*
 * Polls for command files in the BepInEx root at most every quarter second of real time, reads and
 * deletes each one, and runs every non-blank line not starting with # as a space-separated
 * command. When the dev-command config flag is set, Init hooks Poll onto Runner.OnUpdate and fills
 * a case-insensitive table that maps command words to handlers. Each handler receives the whole
 * split line, with the command word at index 0, so the first argument is a[1]. Execute looks up
 * the word, logs the line and calls the handler inside a try, so a bad argument or failing call is
 * logged rather than escaping into the update loop. Handlers cover hosting and joining, level
 * loading, player assignment, synthetic input, simulated network conditions, screenshots and
 * diagnostic dumps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using CrawlOnline.Client;
using CrawlOnline.Host;
using CrawlOnline.Net;
using Object = UnityEngine.Object;

namespace CrawlOnline.Dev
{
    /// <summary>
    /// Tiny stdin-less console: a FileSystemWatcher-free poll of a file in the
    /// BepInEx directory. Lets a CLI/monitor drive a running client:
    ///   host udp 17777 / join 127.0.0.1 17777 / unlocks / scene Cave_01 /
    ///   dump / stop / log &lt;text&gt;
    /// Only active when the config flag is set, to keep release builds quiet.
    /// </summary>
    internal static class DevCommands
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Dump" and "dump" reach the same handler;
        /// Register overwrites an existing entry, so the last registration under a name wins.
        /// </summary>
        private static readonly Dictionary<string, Action<string[]>> s_commands
            = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

        public static void Init()
        {
            // With the flag off this returns before subscribing or registering, so no files are
            // polled and the table stays empty.
            if (!Plugin.CfgDevCommands.Value) return;
            Runner.OnUpdate += Poll;

            Register("dump", a => Diagnostics.Dump());
            // With no argument the screenshot goes to shot.png in the BepInEx root; otherwise a[1]
            // is used as the path.
            Register("shot", a => UnityEngine.Application.CaptureScreenshot(
                a.Length > 1 ? a[1] : Path.Combine(BepInEx.Paths.BepInExRootPath, "shot.png")));
            // A missing level name makes a[1] throw IndexOutOfRangeException, which Execute
            // catches and logs; the same holds for every handler that indexes a required argument.
            Register("scene", a => SystemMain.LoadLevel(a[1]));
            Register("startgame", a => StartGame(a));
            Register("log", a => Plugin.Log.LogInfo("[cmd] " + string.Join(" ", a)));
            Register("host", a => {
                // The port is read from a[2], not a[1]: "host udp 17777" uses 17777, while "host"
                // or "host udp" falls back to the configured UDP port, and "host steam" ignores
                // any port.
                if (a.Length > 1 && a[1] == "steam") Online.StartHostSteam();
                else Online.StartHostUdp(a.Length > 2 ? int.Parse(a[2]) : Plugin.CfgUdpPort.Value);
            });
            Register("unlocks", a => {
                var su = Singleton<SystemUnlocks>.m_instance;
                if (su == null) { Plugin.Log.LogInfo("[Dev] no SystemUnlocks"); return; }
                int total = 0, locked = 0, byNature = 0;
                foreach (string u in su.m_unlockableObjects) {
                    total++;
                    // "locked now" counts what SystemUnlocks.GetLocked reports at this moment,
                    // which can differ from the progress-based count below.
                    if (SystemUnlocks.GetLocked(u)) locked++;
                    bool personal = false;
                    foreach (var kv in su.m_usersData)
                        if (kv.Value.m_unlocks.Contains(u)) { personal = true; break; }
                    // An unlockable counts as locked by progress when no user's data lists it as
                    // unlocked, or when it is in the forced-lock set even if some user has it.
                    if (!personal || su.m_forcedLocks.Contains(u)) byNature++;
                }
                Plugin.Log.LogInfo("[Dev] unlockables=" + total +
                    " locked by your progress=" + byNature +
                    " locked now=" + locked +
                    " (option " + (Unlocks.Enabled ? "on" : "off") + ")");
            });
            Register("gods", a => {
                var sb = new StringBuilder("[Dev] gods:");
                foreach (Deity d in SystemDeity.GetDeities()) {
                    // Each deity gets its own line listing its starting monsters, with "-"
                    // standing in for null prefab entries.
                    sb.Append("\n  " + d.m_name + (d.m_isTrial ? " (trial)" : "") + ": ");
                    if (d.m_startingMonsters != null)
                        foreach (GameObject m in d.m_startingMonsters)
                            sb.Append(m != null ? m.name + " " : "- ");
                }
                Plugin.Log.LogInfo(sb.ToString());
            });
            Register("kill", a => {
                // a[1] is a player index. The 9999 damage is applied without a source, and
                // DamageNoSource's return value is logged as is.
                PlayerData pd = SystemPlayers.GetPlayer(int.Parse(a[1]));
                Health health = pd != null && pd.GameObject != null
                    ? pd.GameObject.GetComponentInChildren<Health>() : null;
                Plugin.Log.LogInfo("[Dev] kill P" + a[1] + ": " +
                    (health != null ? health.DamageNoSource(9999f).ToString() : "no health"));
            });
            // Spawn a monster prefab for the first ghost, next to the hero:
            //   spawn <prefab name> [x offset]
            Register("spawn", a => {
                Player proto = null;
                foreach (Player pl in Resources.FindObjectsOfTypeAll(typeof(Player))) {
                    // FindObjectsOfTypeAll also returns loaded assets, and a prefab's GameObject
                    // has no valid scene, so this picks the prefab template rather than a live
                    // instance with the same name.
                    if (pl.name == a[1] && !pl.gameObject.scene.IsValid()) { proto = pl; break; }
                }
                if (proto == null) { Plugin.Log.LogWarning("[Dev] unknown monster " + a[1]); return; }
                PlayerData hero = SystemLevel.GetHeroPlayerData();
                PlayerData ghost = null;
                // The spawner is the first active, non-hero player by index who is not alive, that
                // is, the first ghost.
                for (int p = 0; p < SystemPlayers.GetMaxPlayers(); p++) {
                    PlayerData pd = SystemPlayers.GetPlayer(p);
                    if (pd != null && pd.IsActive && !pd.IsHero && !pd.IsAlive) { ghost = pd; break; }
                }
                if (hero == null || hero.GameObject == null || ghost == null) {
                    Plugin.Log.LogWarning("[Dev] need a hero and a ghost");
                    return;
                }
                // Invariant culture makes "1.5" parse the same on any system locale. Without an
                // offset, the spawn point is 40 units to the right of the hero on the same height.
                float dx = a.Length > 2 ? float.Parse(a[2], CultureInfo.InvariantCulture) : 40f;
                Vector2 at = (Vector2)hero.GameObject.transform.position + new Vector2(dx, 0f);
                // The result of SpawnMonster is only logged; a false result leaves nothing to
                // undo.
                bool ok = Singleton<SystemLevel>.Get.SpawnMonster(ghost, proto.gameObject, at, false);
                Plugin.Log.LogInfo("[Dev] spawn " + a[1] + " for P" + ghost.Id + ": " + ok);
            });
            // Series of screenshots at a fixed real-time interval:
            //   burst <count> <seconds> <path prefix>
            Register("burst", a => {
                // Usage example: "burst 3 0.5 cap" writes cap_00.png, cap_01.png and cap_02.png at
                // about 0, 0.5 and 1.0 seconds of real time.
                int n = int.Parse(a[1]);
                float every = float.Parse(a[2], CultureInfo.InvariantCulture);
                string prefix = a[3];
                int i = 0;
                // next starts at the current time, so the first frame already captures. Advancing
                // next from the scheduled time, rather than from the capture time, keeps late
                // frames from accumulating drift. At most one shot is taken per frame.
                float next = Time.realtimeSinceStartup;
                // tick is declared before it is assigned so the lambda can unsubscribe itself once
                // i reaches n. With n of 0 or less, one shot is still taken before it removes
                // itself.
                Action tick = null;
                tick = () => {
                    if (Time.realtimeSinceStartup < next) return;
                    next += every;
                    UnityEngine.Application.CaptureScreenshot(prefix + "_" + i.ToString("00") + ".png");
                    if (++i >= n) Runner.OnUpdate -= tick;
                };
                Runner.OnUpdate += tick;
            });
            // Realtime intervals such as burst and Poll are unaffected by this, since they read
            // realtimeSinceStartup.
            Register("timescale", a => Time.timeScale = float.Parse(a[1], CultureInfo.InvariantCulture));
            Register("stop", a => Online.Stop("dev command"));
            Register("menu", a => UI.Overlay.Toggle());

            // Force sequencing for headless captures. These bypass the overlay --
            // minimising during a capture drops the backbuffer to black.
            Register("toselect", a =>
                UI.OnlineMenu.ContinueToCharacterSelect());
            // Join but do not auto-start (the "detailed lobby" wait):
            //   join 127.0.0.1 17777
            Register("join", a => Online.JoinUdp(
                a[1], a.Length > 2 ? int.Parse(a[2]) : Plugin.CfgUdpPort.Value));
            // a[1] is the Steam lobby id parsed as a ulong; a non-numeric value throws and is
            // logged.
            Register("joinsteam", a => Online.JoinSteamLobby(ulong.Parse(a[1])));
            // Shove fake buttons into a controller slot: `press 1 left+action`.
            // Frames and start delay are optional.
            Register("press", a => DevInput.Add(int.Parse(a[1]),
                DevInput.ParseButtons(a[2]),
                a.Length > 3 ? int.Parse(a[3]) : 3,
                a.Length > 4 ? int.Parse(a[4]) : 0));
            // Writes one snapshot line to the log; repeated "status" commands give a time series.
            Register("status", a => Status());
            // Frame rate cap: at ~23 fps the arena runs over a quarter of a
            // second of simulation between captures, which is what made the
            // trial attacks look like they were teleporting.
            Register("fps", a => UnityEngine.Application.targetFrameRate = int.Parse(a[1]));
            // Prediction and simulated network conditions, for measuring replay
            // error and exercising the jitter buffer / ack loss handling:
            //   lag 100 20 2      added latency, jitter(ms), loss(%)
            //   predict off
            Register("lag", a => {
                var inv = CultureInfo.InvariantCulture;
                // Each missing argument resets its setting to 0, so "lag" alone turns simulation
                // off, and "lag 100" sets latency while also zeroing jitter and loss.
                UdpTransport.SimLatencyMs = a.Length > 1 ? float.Parse(a[1], inv) : 0f;
                UdpTransport.SimJitterMs  = a.Length > 2 ? float.Parse(a[2], inv) : 0f;
                UdpTransport.SimLossPercent = a.Length > 3 ? float.Parse(a[3], inv) : 0f;
                Plugin.Log.LogInfo("[Dev] lag " + UdpTransport.SimLatencyMs + "ms jitter "
                    + UdpTransport.SimJitterMs + "ms loss " + UdpTransport.SimLossPercent + "%");
            });
            Register("predict", a => {
                // Only the exact argument "off" disables prediction; no argument or any other word
                // enables it.
                ClientPrediction.Enabled = a.Length < 2 || a[1] != "off";
                Plugin.Log.LogInfo("[Dev] prediction " + (ClientPrediction.Enabled ? "on" : "off"));
            });
            // Dump material property references around each visible renderer,
            // to see which shared atlas a sprite rides on. Optional property
            // name argument (default _ColorRamp).
            Register("matdump", a => MatDump(a.Length > 1 ? a[1] : "_ColorRamp"));
            // Write a host cursor into the store directly, bypassing the
            // recorder that only emits on movement, so the cursor renderer
            // can be verified with the game held still.
            //   fakecursor 640 400
            Register("fakecursor", a => Host.HostCursors.DebugPlace(
                99, new Vector2(float.Parse(a[1], CultureInfo.InvariantCulture) / Screen.width,
                                float.Parse(a[2], CultureInfo.InvariantCulture) / Screen.height), Color.red));
            Register("mouse", a => {
                var inv = CultureInfo.InvariantCulture;
                // The arguments are normalized screen coordinates: "mouse 0.5 0.5" on a 1280x800
                // screen writes the raw position (640, 400). When SystemInput is absent, nothing
                // is written.
                Vector2 n = new Vector2(float.Parse(a[1], inv),
                                        float.Parse(a[2], inv));
                SystemInput si = Singleton<SystemInput>.m_instance;
                if (si != null)
                    si.m_mousePositionRaw = new Vector2(n.x * Screen.width, n.y * Screen.height);
            });
        }

        /// <summary>
        /// Emits one line per renderer-material pair whose material has the property, so a renderer
        /// with several such materials appears several times.
        /// </summary>
        private static void MatDump(string prop)
        {
            var sb = new StringBuilder("matdump " + prop + "\n");
            Renderer[] rs = (Renderer[])Object.FindObjectsOfType(typeof(Renderer));
            foreach (Renderer r in rs) {
                // Disabled or currently invisible renderers are skipped, so the dump reflects what
                // the cameras can show right now.
                if (!r.enabled || !r.isVisible) continue;
                // sharedMaterials is used rather than materials, which in Unity would clone
                // per-renderer instances and change the instance IDs being reported.
                Material[] ms = r.sharedMaterials;
                foreach (Material m in ms) {
                    if (m == null) continue;
                    if (!m.HasProperty(prop)) continue;
                    Texture t = m.GetTexture(prop);
                    // The instance IDs tell apart materials or textures that share a name, which
                    // shows whether two sprites really use the same atlas.
                    sb.AppendLine("  " + r.name + " @" + (r.transform.position).ToString("F0")
                        + " mat='" + m.name + "'#" + m.GetInstanceID()
                        + " shader=" + m.shader.name
                        + " " + prop + "=" + (t != null ? t.name + "#" + t.GetInstanceID() : "null")
                        + " main=" + (m.mainTexture != null ? m.mainTexture.name : "null"));
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static void Status()
        {
            var sb = new StringBuilder();
            sb.Append("scene=" + SceneManager.GetActiveScene().name
                + " fps=" + (1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)).ToString("F0"));

            if (Online.IsHost)
            {
                HostSession h = Online.Host;
                sb.Append(" HOST clients=" + h.ClientCount
                    + " entities=" + h.Capture.EntityCount
                    + " visible=" + h.Capture.VisibleRenderers
                    + " geoms=" + h.Capture.Defs.GeomCount
                    + " capture=" + h.Capture.LastCaptureMs.ToString("F2") + "ms"
                    + " tick=" + h.Capture.Tick);
                // Null entries in the client list are skipped, so client slots may be sparse.
                foreach (HostSession.Client c in h.Clients)
                {
                    if (c == null) continue;
                    // Rtt is multiplied by 1000 and labelled ms, and BwOut is divided by 1024 and
                    // labelled KB/s; the client section below uses the same scaling.
                    sb.Append(" [" + c.Name + " mouse=" + c.MouseActive + "@" + c.MousePos +
                        " rtt=" + (c.Rtt * 1000f).ToString("F0") +
                        "ms out=" + (c.BwOut / 1024f).ToString("F1") +
                        "KB/s sent=" + c.PacketsSent + " acked=" + c.PacketsAcked + "]");
                }
            }

            // This is checked independently of IsHost, so if both flags are set, both sections are
            // appended.
            if (Online.IsClient)
            {
                ClientSession c = Online.Client;
                sb.Append(" CLIENT state=" + c.State + " rtt=" + (c.Rtt * 1000f).ToString("F0") +
                    "ms in=" + (c.BwIn / 1024f).ToString("F1") + "KB/s lost=" + c.LostPackets);
                if (c.Mirror != null)
                    sb.Append(" entities=" + c.Mirror.EntityCount + " geoms=" + c.Mirror.GeomCount);
                sb.Append(" predict:" + c.Prediction.Describe());
                sb.Append(" mousePx=" + LocalInput.MousePx +
                    " movedAgo=" + (Time.realtimeSinceStartup - LocalInput.MouseMovedAt).ToString("F1") +
                    " lock=" + Cursor.lockState);
            }

            for (int p = 0; p < SystemPlayers.GetMaxPlayers(); p++)
            {
                PlayerData pd = SystemPlayers.GetPlayer(p);
                if (pd == null) continue;
                // Each existing slot shows its controller id, "bot", or "-" when inactive; null
                // slots are left out entirely.
                sb.Append(" P" + p + "=" + (pd.IsActive ? (pd.IsBot ? "bot" : pd.ControllerId.ToString()) : "-"));
            }
            sb.Append(" status='" + Online.Status + "' err='" + Online.LastError + "'");
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// This is public so other code can add or replace commands; commands registered while the
        /// flag is off are never reached, since Poll is not hooked.
        /// </summary>
        public static void Register(string name, Action<string[]> fn)
        {
            s_commands[name] = fn;
        }

        /// <summary>
        /// Starts at 0, so the first Poll after Init reads files immediately.
        /// </summary>
        private static float s_nextPoll;

        private static void Poll()
        {
            // Throttling to 0.25 s of real time keeps file-system checks out of most frames and
            // works independently of Time.timeScale.
            if (Time.realtimeSinceStartup < s_nextPoll) return;
            s_nextPoll = Time.realtimeSinceStartup + 0.25f;
            string dir = BepInEx.Paths.BepInExRootPath;

            // Per-process command files let several clients share one BepInEx
            // folder; each instance only reads its own.
            TryRun(Path.Combine(dir, "crawlonline_cmd_" +
                System.Diagnostics.Process.GetCurrentProcess().Id + ".txt"));
            // Plus the shared one as a fallback for single-instance scripts.
            TryRun(Path.Combine(dir, "crawlonline_cmd.txt"));
        }

        /// <summary>
        /// The file is deleted right after reading so its commands run only once. An IOException
        /// from either step skips the file for this poll. If the delete is the step that fails,
        /// nothing runs, and the file is read again on a later poll.
        /// </summary>
        private static void TryRun(string file)
        {
            if (!File.Exists(file)) return;
            string[] all;
            try { all = File.ReadAllLines(file); File.Delete(file); }
            catch (IOException) { return; }
            foreach (string raw in all)
            {
                string line = raw.Trim();
                // Lines are trimmed first, so indented comments and whitespace-only lines are
                // skipped too.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Execute(line);
            }
        }

        public static void Execute(string line)
        {
            // Empty entries are removed, so repeated spaces do not create empty arguments; tabs
            // are not separators.
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Action<string[]> fn;
            // An unknown word is only warned about; the rest of the file still runs, since TryRun
            // calls Execute line by line.
            if (!s_commands.TryGetValue(parts[0], out fn))
            {
                Plugin.Log.LogWarning("Unknown command: " + parts[0]);
                return;
            }
            // The line is logged before the handler runs, so a failing command appears in the log
            // both as the echo and as the error.
            try { Plugin.Log.LogInfo("> " + line); fn(parts); }
            catch (Exception e) { Plugin.Log.LogError("Command '" + line + "' failed: " + e); }
        }

        private static void StartGame(string[] a)
        {
            // Without an argument, one human plays; count is not checked against the number of
            // slots.
            int count = a.Length > 1 ? int.Parse(a[1]) : 1;   // 1..4
            bool swap = a.Length > 2 && a[2] == "swap";
            SystemPlayers pm = Singleton<SystemPlayers>.Get;
            // Clearing every assignment first keeps earlier controller or bot assignments from
            // lingering into the new game.
            pm.UnassignAll();
            // Host normally drives P0; optionally let the guest take it so the
            // client's inputs drive the real player.
            pm.AssignPlayer(0, swap && count > 1 ? eController.Controller1 : eController.Keyboard);
            // Slots at or above count become bots. Humans otherwise get consecutive controllers
            // from Controller1, for example count 3 gives P1 Controller1 and P2 Controller2. With
            // "startgame 2 swap", P0 gets Controller1 and P1 gets the keyboard.
            for (int p = 1; p < SystemPlayers.GetMaxPlayers(); p++)
            {
                bool human = p < count;
                if (!human) pm.AssignBot(p);
                else pm.AssignPlayer(p, swap && p == 1
                    ? eController.Keyboard
                    : (eController)((int)eController.Controller1 + (p - 1)));
            }
            // The new game starts only after every slot is assigned, so it begins with this player
            // setup.
            SystemMain.StartNewGame();
        }
    }
}
