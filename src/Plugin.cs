/*
 * Registers the mod with BepInEx, binds its settings into the config file, applies the Harmony
 * patches found in this assembly and then starts the shared runtime. Awake stores the instance and
 * logger in statics first, because other code, such as Runner's error handler, logs through
 * Plugin.Log. The config entries it binds are read later through these statics, for example by
 * Unlocks.Enabled inside the patched lock query. A Harmony failure is logged rather than thrown,
 * so Runner.Create and Boot.Init still run after it.
 */
using BepInEx;
using HarmonyLib;
using System;

namespace CrawlOnline
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id when the patches are applied in Awake.
        /// </summary>
        public const string Guid = "crawl.online";
        public const string Name = "Crawl Online";
        public const string Version = "0.4.1";

        /// <summary>
        /// Null until Awake runs; anything that logs before then would dereference null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        internal static Harmony HarmonyInstance;

        // ---- config ----
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgDevCommands;
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgRunInBackground;
        internal static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> CfgOverlayKey;
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgShowStatus;
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgShowCursors;
        /// <summary>
        /// Unlocks.Enabled checks this for null before reading Value, so a lock query that arrives
        /// before Awake binds it is answered as if the option were off.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgUnlockAll; // ignore unlock requirements + skip prologue
        internal static BepInEx.Configuration.ConfigEntry<int> CfgUdpPort;
        internal static BepInEx.Configuration.ConfigEntry<string> CfgLastAddress;
        internal static BepInEx.Configuration.ConfigEntry<int> CfgMaxConnections;
        internal static BepInEx.Configuration.ConfigEntry<int> CfgSendRate;
        internal static BepInEx.Configuration.ConfigEntry<string> CfgLobbyType; // public | friends | invite
        internal static BepInEx.Configuration.ConfigEntry<string> CfgLobbyName;
        internal static BepInEx.Configuration.ConfigEntry<float> CfgClientVolume;
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgClientVibration;
        internal static BepInEx.Configuration.ConfigEntry<int> CfgClientFpsLimit;
        internal static BepInEx.Configuration.ConfigEntry<bool> CfgClientPrediction;


        void Awake()
        {
            // Assigned before any binding or patching so that the catch block below and every
            // later caller already have a logger.
            Instance = this;
            Log = Logger;

            CfgOverlayKey = Config.Bind("General", "MenuKey", UnityEngine.KeyCode.F1,
                "Key that opens the Crawl Online menu");
            CfgShowStatus = Config.Bind("General", "ShowStatusLine", true,
                "Show a small status line while in an online session");
            CfgShowCursors = Config.Bind("General", "ShowPlayerCursors", true,
                "Show the mouse pointers of the other players (coloured like their characters)");
            // Defaults to true, so a fresh config file starts with every unlock answered as
            // unlocked and the prologue skipped.
            CfgUnlockAll = Config.Bind("General", "UnlockEverything", true,
                "Everything is available without unlocking it first (and the prologue is skipped). " +
                "Your save keeps your real progress: set to false to get it back");
            CfgRunInBackground = Config.Bind("General", "AlwaysRunInBackground", false,
                "Keep the game running when the window is not focused (always forced on during a session)");
            CfgUdpPort = Config.Bind("Network", "UdpPort", 27015, "Port for direct (non-Steam) connections");
            CfgLastAddress = Config.Bind("Network", "LastJoinAddress", "127.0.0.1",
                "Last address used for a direct connection");
            CfgMaxConnections = Config.Bind("Network", "MaxConnections", 3,
                "Maximum remote connections when hosting (the game has 4 player slots; one connection may " +
                "bring several controllers; extra connections just spectate)");
            CfgSendRate = Config.Bind("Network", "SendRate", 60, "Host screen updates per second (30-120)");
            CfgLobbyType = Config.Bind("Network", "LobbyType", "public",
                "Steam lobby visibility when hosting: public (listed in the server list), friends, invite");
            CfgLobbyName = Config.Bind("Network", "LobbyName", "",
                "Name shown in the server list (empty = \"<your name>'s game\")");
            CfgClientVolume = Config.Bind("Client", "Volume", 1.0f,
                "Volume multiplier for the host's sounds (your in-game volume settings also apply)");
            CfgClientVibration = Config.Bind("Client", "Vibration", true,
                "Forward controller rumble from the host");
            CfgClientFpsLimit = Config.Bind("Client", "FpsLimit", 144,
                "Frame rate cap while connected as a client (0 = unlimited)");
            CfgClientPrediction = Config.Bind("Client", "Prediction", true,
                "Move your own character at once (client-side prediction) instead of waiting for the host");
            // Copies the value once at startup, since SettingChanged only fires on later edits;
            // the handler on the next line keeps the flag in step after that.
            Client.ClientPrediction.Enabled = CfgClientPrediction.Value;
            CfgClientPrediction.SettingChanged += (s, e) => Client.ClientPrediction.Enabled = CfgClientPrediction.Value;
            CfgDevCommands = Config.Bind("Debug", "DevCommands", false,
                "Poll BepInEx/crawlonline_cmd.txt for debug commands");

            // Only ever sets runInBackground to true; when the option is false, Unity's current
            // setting is left as it is.
            if (CfgRunInBackground.Value) UnityEngine.Application.runInBackground = true;

            try
            {
                HarmonyInstance = new Harmony(Guid);
                // PatchAll scans the assembly for every [HarmonyPatch] class, which includes the
                // GetLocked prefix and the tutorial postfix.
                HarmonyInstance.PatchAll(typeof(Plugin).Assembly);
            }
            catch (Exception e) { Log.LogError("Harmony patching failed: " + e); }

            // Runner.Create runs before Boot.Init, so Runner.Instance already exists when
            // Boot.Init is called.
            Runner.Create();
            Boot.Init();
            Log.LogInfo(Name + " " + Version + " loaded");
        }
    }
}
