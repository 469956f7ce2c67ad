/*
 * Parks the local game while the client runs and brings it back afterwards. Enter stops attract
 * mode, silences audio and unpauses the game. It then creates an empty scene, makes it the active
 * scene and unloads every other scene. Exit reloads the primary user's save and loads the main
 * menu scene. Active guards both methods, so a repeated Enter or Exit does nothing. LocalGameBusy
 * is true when a level outside attract mode is loaded or a deload is running.
 */
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace CrawlOnline.Client
{
    // Title and attract live behind the overlay; gameplay shuts them off. Returning to the title reloads the saved profile
    public static class ClientStage
    {
        public static bool Active { get; private set; }

        public static bool LocalGameBusy
        {
            // A map loaded, or a deload is still in progress
            get { return (SystemMain.GetIsGameLevel() && !SystemMenu.GetAttractMode()) || SystemMain.GetDeloadInProgress(); }
        }

        public static void Enter()
        {
            if (Active) { return; }
            // Attract mode is stopped before Active is set, so a failure there is logged and Enter
            // still goes on.
            StopAttractMode();
            Active = true;
            try { SystemAudio.StopAllSounds(0f); } catch { }
            // Calls UnPauseGame again and again until Paused reads false.
            try { while (SystemTime.Paused) { SystemTime.UnPauseGame(); } } catch { }
            // The new scene exists before any unload, so a loaded scene remains after the others
            // are gone.
            var world = SceneManager.CreateScene("CrawlOnline Client");
            // The other scenes are collected first, because unloading while iterating would change
            // sceneCount and the indexes.
            var old = new List<Scene>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                if (s != world) { old.Add(s); }
            }
            SceneManager.SetActiveScene(world);
            foreach (var s in old)
            {
                // A failed unload is logged and the remaining scenes are still tried.
                try { SceneManager.UnloadScene(s); }
                catch (Exception e) { Plugin.Log.LogWarning("Unload " + s.name + " failed: " + e.Message); }
            }
            Plugin.Log.LogInfo("[Client] local game parked in empty scene");
        }

        static void StopAttractMode()
        {
            try
            {
                var menu = Singleton<SystemMenu>.m_instance;
                if (menu != null && menu.m_attractMode)
                {
                    menu.m_attractMode = false;
                    SystemMain.SetAttractMode(false);
                    SystemUnlocks.SetAttractMode(false);
                    Singleton<SystemPlayers>.Get.EndAttractMode();
                    SystemMain.ResetNewGame();
                    Plugin.Log.LogInfo("[Client] local attract mode stopped");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("StopAttractMode: " + e.Message); }
        }

        public static void Exit()
        {
            if (!Active) { return; }
            // Active is cleared first, and the menu load below runs even if reloading the save
            // throws.
            Active = false;
            try
            {
                var user = Singleton<SystemUsers>.Get != null ? Singleton<SystemUsers>.Get.GetPrimaryUser() : null;
                if (user != null && Singleton<SystemSave>.Get != null) { Singleton<SystemSave>.Get.Load(user); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Reloading save failed: " + e.Message); }
            SystemMain.LoadLevel("SceneMenuMain");
        }
    }
}
