/*
 * Initialises the session layer first, then the overlay, splash, online menu and dev commands.
 */
using CrawlOnline.UI;
using CrawlOnline.Dev;

namespace CrawlOnline
{
    internal static class Boot
    {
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
