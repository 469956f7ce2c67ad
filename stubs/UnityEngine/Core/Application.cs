// Stand-in for the Unity engine's Application, Screen, Cursor, QualitySettings and RenderSettings:
// plain settings the launcher and the game set and read; CaptureScreenshot writes a PNG of the
// screen size in the first camera's background colour (there is no renderer).
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        internal static bool s_focused = true;

        public static bool runInBackground { get; set; }
        // -1 = the platform's default; the launcher paces unset to 60 frames a second.
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() { Engine.QuitRequested = true; }

        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int k = Math.Max(1, superSize), w = Math.Max(1, Screen.width * k), h = Math.Max(1, Screen.height * k);
            Camera[] cams = Camera.allCameras;
            Color32 c = cams.Length > 0 ? (Color32)cams[0].backgroundColor : new Color32(0, 0, 0, 255);
            var png = PngBuilder.Create(w, h, false);
            var px = new Pixel(c.r, c.g, c.b);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) png.SetPixel(px, x, y);
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var fs = File.Create(filename)) png.Save(fs);
        }
    }

    public static class Screen
    {
        static int s_width = 1280, s_height = 720;
        public static int width { get { return s_width; } }
        public static int height { get { return s_height; } }
        public static bool fullScreen { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_width = Math.Max(1, width); s_height = Math.Max(1, height); fullScreen = fullscreen;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }
}
