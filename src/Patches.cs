/*
 * Harmony patches tie the game's systems to the online session; a prefix that returns false skips
 * the game's original method. Sprite-mesh, plane and colour-swap postfixes report changes to
 * SceneCapture and TextureVersions. Input postfixes drive DeviceView's virtual devices when it is
 * active. On the host, menu, mouse and player-slot patches route remote mice per player and keep
 * reserved slots. Focus handling is suppressed on the host, and while ClientStage.Active scene
 * loads, saves, attract mode and audio playback are blocked.
 */
using UnityEngine;
using HarmonyLib;
using InControl;
using System.Collections.Generic;
using System;
using CrawlOnline.Host;
using CrawlOnline.UI;
using CrawlOnline.Client;
using CrawlOnline.Dev;

namespace CrawlOnline
{
    /// <summary>
    /// Each sprite-type UpdateMesh postfix passes the rebuilt mesh to SceneCapture.
    /// </summary>
    [HarmonyPatch(typeof(exSprite), "UpdateMesh")]
    internal static class Patch_exSprite_UpdateMesh
    {
        private static void Postfix(Mesh _mesh) { SceneCapture.OnMeshUpdated(_mesh); }
    }

    [HarmonyPatch(typeof(exSpriteFont), "UpdateMesh")]
    internal static class Patch_exSpriteFont_UpdateMesh
    {
        private static void Postfix(Mesh _mesh) { SceneCapture.OnMeshUpdated(_mesh); }
    }

    [HarmonyPatch(typeof(exSpriteBorder), "UpdateMesh")]
    internal static class Patch_exSpriteBorder_UpdateMesh
    {
        private static void Postfix(Mesh _mesh) { SceneCapture.OnMeshUpdated(_mesh); }
    }

    [HarmonyPatch(typeof(exPlane), "OnEnable")]
    internal static class Patch_exPlane_OnEnable
    {
        private static void Postfix(exPlane __instance) { SceneCapture.OnPlaneEnabled(__instance); }
    }

    [HarmonyPatch(typeof(ColorSwapper), "Apply")]
    internal static class Patch_ColorSwapper_Apply
    {
        /// <summary>
        /// Marks the texture ColorSwapper just wrote as changed.
        /// </summary>
        private static void Postfix(ColorSwapper __instance) { TextureVersions.Bump(__instance.m_texture); }
    }

    // ---------- devices ----------

    [HarmonyPatch(typeof(InputManager), "UpdateDevices")]
    internal static class Patch_InputManager_UpdateDevices
    {
        /// <summary>
        /// Does nothing unless DeviceView is active. Sync runs before the virtual devices update so
        /// they work from the current device list for this tick.
        /// </summary>
        private static void Postfix(float deltaTime)
        {
            if (!DeviceView.Active) { return; }
            DeviceView.Sync();
            DeviceView.UpdateVirtual(InputManager.currentTick, deltaTime);
        }
    }

    [HarmonyPatch(typeof(InputManager), "CommitDevices")]
    internal static class Patch_InputManager_CommitDevices
    {
        /// <summary>
        /// Commits the virtual devices with the same tick and delta the game used for its own
        /// commit.
        /// </summary>
        private static void Postfix(float deltaTime)
        {
            if (!DeviceView.Active) { return; }
            DeviceView.CommitVirtual(InputManager.currentTick, deltaTime);
        }
    }

    [HarmonyPatch(typeof(SystemInput), "GetAngleSmoothingEnabledImpl")]
    internal static class Patch_SystemInput_AngleSmoothing
    {
        private static void Postfix(eController controllerId, ref bool __result)
        {
            // This can only turn smoothing on, never off. A true result, an inactive DeviceView or
            // a non-controller id are left alone; smoothing is enabled only for a keyboard-fed
            // device not in mouse mode.
            if (__result || !DeviceView.Active || !SystemInput.IsController(controllerId)) { return; }
            var gp = DeviceView.FindByDeviceIndex((int)controllerId);
            if (gp != null && gp.FromKeyboard && !gp.MouseMode) { __result = true; }
        }
    }

    // ---------- ONLINE menu entry ----------

    [HarmonyPatch(typeof(MenuTextMenu), "Initialise")]
    internal static class Patch_MenuTextMenu_Initialise
    {
        private static void Postfix(MenuTextMenu __instance)
        {
            // Exceptions are logged so a failed entry cannot break the game's own menu
            // initialisation.
            try { OnlineMenu.TryAttach(__instance); }
            catch (Exception ex) { Plugin.Log.LogError("ONLINE menu entry failed: " + ex); }
        }
    }

    /// <summary>The game's button menus read input through controller-based gates, so a virtual mouse
    /// needs them retargeted onto the virtual pad while the menu runs (host only).</summary>
    internal static class MenuMouseContext
    {
        /// <summary>
        /// On a client the context is always null. On the host it is that player's remote mouse,
        /// and ContextPlayer is -1 when the player has none.
        /// </summary>
        public static void Enter(int playerId)
        {
            RemoteMouse.Context = Online.IsHost ? RemoteMouse.ForPlayer(playerId) : null;
            RemoteMouse.ContextPlayer = RemoteMouse.Context != null ? playerId : -1;
        }

        public static void Exit()
        {
            RemoteMouse.Context = null;
            RemoteMouse.ContextPlayer = -1;
        }
    }

    [HarmonyPatch(typeof(MenuTextMenu), "Update")]
    internal static class Patch_MenuTextMenu_Update
    {
        /// <summary>
        /// The prefix and postfix bracket the menu's Update, so redirection applies only while that
        /// menu runs.
        /// </summary>
        private static void Prefix(MenuTextMenu __instance) { MenuMouseContext.Enter(__instance.m_playerId); }
        private static void Postfix() { MenuMouseContext.Exit(); }
    }

    [HarmonyPatch(typeof(MenuButtonMenu), "Update")]
    internal static class Patch_MenuButtonMenu_Update
    {
        private static void Prefix(MenuButtonMenu __instance) { MenuMouseContext.Enter(__instance.m_playerId); }
        private static void Postfix() { MenuMouseContext.Exit(); }
    }

    [HarmonyPatch(typeof(SystemPlayers), "GetPlayerWithController")]
    internal static class Patch_SystemPlayers_GetPlayerWithController
    {
        /// <summary>
        /// While a context is set, lookups for the virtual pad resolve to the context's player
        /// instead.
        /// </summary>
        private static void Postfix(eController controller, ref PlayerData __result)
        {
            if (controller == RemoteMouse.VirtualPad && RemoteMouse.Context != null)
            {
                __result = SystemPlayers.GetPlayer(RemoteMouse.ContextPlayer);
            }
        }
    }

    [HarmonyPatch(typeof(SystemInput), "GetMouseOver")]
    internal static class Patch_SystemInput_GetMouseOver
    {
        /// <summary>
        /// On the host, hover tests for a player with a remote mouse use that mouse's menu
        /// position; every other case runs the original.
        /// </summary>
        private static bool Prefix(Rect rect, int playerId, ref bool __result)
        {
            if (!Online.IsHost) { return true; }
            var gp = RemoteMouse.ForPlayer(playerId);
            if (gp == null) { return true; }
            __result = rect.Contains(RemoteMouse.MenuWorldPos(gp));
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemInput), "GetMousePos")]
    internal static class Patch_SystemInput_GetMousePos
    {
        /// <summary>
        /// The cursor position is replaced only inside a menu context.
        /// </summary>
        private static bool Prefix(ref Vector2 __result)
        {
            if (RemoteMouse.Context == null) { return true; }
            __result = RemoteMouse.MenuWorldPos(RemoteMouse.Context);
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemInput), "InputDown", new Type[] { typeof(eInput), typeof(eController) })]
    internal static class Patch_SystemInput_InputDownController
    {
        // Input queried on the virtual pad is answered from the context's real device index.
        private static bool Prefix(eInput input, eController controllerId, ref bool __result)
        {
            if (controllerId != RemoteMouse.VirtualPad || RemoteMouse.Context == null) { return true; }
            __result = SystemInput.InputDown(input, (eController)RemoteMouse.Context.DeviceIndex);
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemPlayers), "AssignPlayer", new Type[] { typeof(eController) })]
    internal static class Patch_SystemPlayers_AssignPlayerController
    {
        // On the host, a controller with a reserved slot goes straight to that slot, unless an
        // active human already holds it on a different controller. For example, a controller
        // reserved for slot 2 where a bot sits is assigned to slot 2.
        private static bool Prefix(SystemPlayers __instance, eController controllerId, ref int __result)
        {
            if (!Online.IsHost) { return true; }
            int player = Online.Host.ReservedPlayerFor(controllerId);
            if (player < 0) { return true; }
            var d = SystemPlayers.GetPlayer(player);
            if (d == null) { return true; }
            if (d.IsActiveNonTemporary && !d.IsBot && d.ControllerId != controllerId) { return true; }
            __instance.AssignPlayer(player, controllerId);
            __result = player;
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemPlayers), "FindUnassignedPlayer")]
    internal static class Patch_SystemPlayers_FindUnassignedPlayer
    {
        /// <summary>
        /// Returns the first slot that is neither an active human nor reserved. With slot 0 human,
        /// slot 1 reserved and slot 2 a bot, the result is 2; if no slot qualifies, the original
        /// runs.
        /// </summary>
        private static bool Prefix(SystemPlayers __instance, ref int __result)
        {
            if (!Online.IsHost) { return true; }
            var ps = __instance.m_players;
            if (ps == null) { return true; }
            for (int i = 0; i < ps.Length; i++)
            {
                var d = ps[i];
                if (d.IsActiveNonTemporary && !d.IsBot) { continue; }
                if (Online.Host.IsReserved(i)) { continue; }   // hold the slot for its reconnecting client
                __result = i;
                return false;
            }
            return true;
        }
    }

    /// <summary>Feed the overlay / dev commands after the engine has built the input snapshot.</summary>
    [HarmonyPatch(typeof(SystemInput), "UpdateInternal")]
    internal static class Patch_SystemInput_UpdateInternal
    {
        /// <summary>
        /// DevInput always runs first; while capturing, LocalInput takes the snapshot and the
        /// overlay clearing below is skipped.
        /// </summary>
        private static void Postfix(SystemInput __instance)
        {
            DevInput.Apply(__instance);

            if (LocalInput.Capturing)
            {
                LocalInput.AfterSystemInputUpdate(__instance);
                return;
            }
            if (UI.Overlay.WantsKeyboard)
            {
                var ci = __instance.m_controllerInput;
                if (ci == null) { return; }
                // While the overlay wants the keyboard, input for controllers 4 to 7 (bounded by
                // the array length) is wiped, so the game does not act on typed keys.
                for (int c = 4; c <= 7 && c < ci.Length; c++)
                {
                    var d = ci[c];
                    if (d == null) { continue; }
                    d.m_input.Clear();
                    d.m_inputDown.Clear();
                    d.m_inputUp.Clear();
                    d.m_axes = Vector2.zero;
                }
            }
        }
    }

    [HarmonyPatch(typeof(SystemInput), "UpdateMouseInput")]
    internal static class Patch_SystemInput_UpdateMouseInput
    {
        /// <summary>
        /// Mouse processing is skipped entirely while the overlay is visible.
        /// </summary>
        private static bool Prefix() { return !UI.Overlay.Visible; }

        private static void Postfix(SystemInput __instance)
        {
            // On a client, the game's cursor and direction indicator are hidden again every frame.
            if (!Online.IsClient) { return; }
            if (__instance.m_mouseCursor != null && __instance.m_mouseCursor.activeSelf)
            {
                __instance.m_mouseCursor.SetActive(false);
            }
            if (__instance.m_mouseDirectionIndicator != null && __instance.m_mouseDirectionIndicator.gameObject.activeSelf)
            {
                __instance.m_mouseDirectionIndicator.gameObject.SetActive(false);
            }
        }
    }

    [HarmonyPatch(typeof(SystemLevel), "OnApplicationFocus")]
    internal static class Patch_SystemLevel_OnApplicationFocus
    {
        /// <summary>
        /// The host skips the level's focus handling so play continues while unfocused.
        /// </summary>
        private static bool Prefix() { return !Online.IsHost; }
    }

    [HarmonyPatch(typeof(SystemAudio), "OnApplicationFocus")]
    internal static class Patch_SystemAudio_OnApplicationFocus
    {
        private static bool Prefix(SystemAudio __instance)
        {
            if (!Online.IsHost) { return true; }
            // Host audio always counts as focused and the original focus handling is skipped.
            __instance.m_hasFocus = true;
            return false;
        }
    }

    // ---------- block direct scene loads ----------

    [HarmonyPatch(typeof(SystemMain), "LoadLevel", new Type[] { typeof(string) })]
    internal static class Patch_SystemMain_LoadLevelName
    {
        // The string overload logs the blocked load; the other load patches block silently.
        private static bool Prefix(string levelName)
        {
            if (!ClientStage.Active) { return true; }
            Plugin.Log.LogInfo("[Client] blocked local scene load: " + levelName);
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemMain), "LoadLevel", new Type[] { typeof(int) })]
    internal static class Patch_SystemMain_LoadLevelIndex
    {
        private static bool Prefix() { return !ClientStage.Active; }
    }

    /// <summary>
    /// All four SceneManager.LoadScene overloads are blocked the same way while the client stage is
    /// active.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.SceneManagement.SceneManager), "LoadScene",
        new Type[] { typeof(string), typeof(UnityEngine.SceneManagement.LoadSceneMode) })]
    internal static class Patch_SceneManager_LoadSceneName
    {
        private static bool Prefix() { return !ClientStage.Active; }
    }

    [HarmonyPatch(typeof(UnityEngine.SceneManagement.SceneManager), "LoadScene",
        new Type[] { typeof(int), typeof(UnityEngine.SceneManagement.LoadSceneMode) })]
    internal static class Patch_SceneManager_LoadSceneIndex
    {
        private static bool Prefix() { return !ClientStage.Active; }
    }

    [HarmonyPatch(typeof(UnityEngine.SceneManagement.SceneManager), "LoadScene", new Type[] { typeof(string) })]
    internal static class Patch_SceneManager_LoadSceneNameOnly
    {
        private static bool Prefix() { return !ClientStage.Active; }
    }

    [HarmonyPatch(typeof(UnityEngine.SceneManagement.SceneManager), "LoadScene", new Type[] { typeof(int) })]
    internal static class Patch_SceneManager_LoadSceneIndexOnly
    {
        private static bool Prefix() { return !ClientStage.Active; }
    }

    // ---------- no local saves while a client ----------

    [HarmonyPatch(typeof(SystemSave), "SaveAllUsers")]
    internal static class Patch_SystemSave_SaveAllUsers
    {
        /// <summary>
        /// Callers receive a null coroutine instead of a save.
        /// </summary>
        private static bool Prefix(ref Coroutine __result)
        {
            if (!ClientStage.Active) { return true; }
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemMenu), "StartAttractMode")]
    internal static class Patch_SystemMenu_StartAttractMode
    {
        /// <summary>
        /// Attract mode is blocked both during the client stage and while hosting.
        /// </summary>
        private static bool Prefix() { return !ClientStage.Active && !Online.IsHost; }
    }

    // ---------- audio ----------

    [HarmonyPatch(typeof(SystemAudio), "Play",
        new Type[] { typeof(AudioCue), typeof(Transform), typeof(float), typeof(List<SystemAudio.ClipInfo>) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    internal static class Patch_SystemAudio_PlayCue
    {
        // Both Play overloads return a null AudioSource while the client stage is active, so
        // callers must cope with null.
        private static bool Prefix(ref AudioSource __result)
        {
            if (!ClientStage.Active) { return true; }
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(SystemAudio), "Play",
        new Type[] { typeof(AudioClip), typeof(int), typeof(Transform), typeof(bool), typeof(float), typeof(float), typeof(int) })]
    internal static class Patch_SystemAudio_PlayClip
    {
        private static bool Prefix(ref AudioSource __result)
        {
            if (!ClientStage.Active) { return true; }
            __result = null;
            return false;
        }
    }
}
