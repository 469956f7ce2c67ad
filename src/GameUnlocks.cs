using HarmonyLib;
using System;
using System.Collections.Generic;

namespace CrawlOnline
{
    internal static class Unlocks
    {
        /// <summary>
        /// Null until the first query, then holds the platform-locked names for the rest of the
        /// session.
        /// </summary>
        private static HashSet<string> s_platformLocked;

        public static bool Enabled
        {
            // False until Awake has bound the setting, so lock queries made earlier get the game's
            // normal answer.
            get { return Plugin.CfgUnlockAll != null && Plugin.CfgUnlockAll.Value; }
        }

        // Objects the game keeps locked on this platform stay locked.
        public static bool IsPlatformLocked(string unlockName)
        {
            if (s_platformLocked == null)
            {
                var set = new HashSet<string>();
                try
                {
                    SystemUnlocks.UnlockAdditional[] entries = Singleton<Constants>.Get.m_platformLockedObjectsPC;
                    if (entries != null)
                    {
                        foreach (SystemUnlocks.UnlockAdditional entry in entries)
                        {
                            if (entry != null)
                                set.Add(SystemUnlocks.GetUnlockName(entry.m_prefab, entry.m_type));
                        }
                    }
                }
                catch
                {
                    // The set is not cached on failure, so the next query retries; until then
                    // nothing counts as platform-locked.
                    return false;
                }
                s_platformLocked = set;
            }
            return s_platformLocked.Contains(unlockName);
        }
    }

    // "Unlock Everything": answer every lock query as unlocked, except platform-locked objects.
    // Only the answer changes; the saved progress is left alone.
    [HarmonyPatch(typeof(SystemUnlocks), "GetLocked", new Type[] { typeof(string) })]
    static class Patch_SystemUnlocks_GetLocked
    {
        static bool Prefix(string unlockName, ref bool __result)
        {
            // Returning true lets the game's own lock check run unchanged.
            if (!Unlocks.Enabled) return true;
            // True here means locked, so only platform-locked names keep their lock.
            __result = Unlocks.IsPlatformLocked(unlockName);
            return false; // skip every other lock layer
        }
    }

    // "Unlock Everything" also skips the prologue.
    [HarmonyPatch(typeof(SystemTutorial), "GetShouldStartTutorial")]
    static class Patch_SystemTutorial_GetShouldStartTutorial
    {
        static void Postfix(ref bool __result)
        {
            // A postfix runs after the game's method, so that method's own work still happens;
            // only its answer is overridden.
            if (Unlocks.Enabled) __result = false;
        }
    }
}
