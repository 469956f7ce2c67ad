using BepInEx;
using Steamworks;
using UnityEngine;
using HarmonyLib;
using InControl;
using CrawlOnline.Host;
using CrawlOnline.UI;
using CrawlOnline.Net;
using CrawlOnline.Client;
using CrawlOnline.Dev;

namespace CrawlOnline
{
    /// <summary>
    /// Entry point for the Runner integration. The session layer is set up before the overlay,
    /// splash, menu and dev commands.
    /// </summary>
    internal static class Boot
    {
        // ---------- Runner integration ----------

        public static void Init()
        {
            Online.Init();
            Overlay.Init();
            Splash.Init();
            OnlineMenu.Init();
            DevCommands.Init();
        }

    }
}
