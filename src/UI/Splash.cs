using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CrawlOnline.UI
{
    // The PeldeRia co-op mods series mark, drawn over the start of the game and a
    // credit line on the main menu afterwards.  The logo animates from a 5x5 sheet
    // of 25 frames, the wordmark is revealed left to right and two lines follow
    // under it; after about 3.2 seconds the game shows through.
    public static class Splash
    {
        /// <summary>
        /// Total length in seconds. The last 0.5 s, from 2.7 on, is the fade-out.
        /// </summary>
        const float Dur = 3.2f;
        static readonly Color32 Bg = new Color32(21, 17, 30, 255);
        /// <summary>
        /// Negative infinity means the splash has not been drawn yet (a key press early in the
        /// run can move the start below zero).
        /// </summary>
        static float s_start = float.NegativeInfinity;
        static Texture2D s_logo, s_title, s_sub, s_url, s_white;
        static AudioSource s_audio;
        static bool s_done;

        public static void Init()
        {
            try
            {
                s_logo = LoadTexture("splash.logo.png", FilterMode.Bilinear);
                s_title = LoadTexture("splash.title.png", FilterMode.Point);
                s_sub = LoadTexture("splash.sub.png", FilterMode.Point);
                s_url = LoadTexture("splash.url.png", FilterMode.Point);
                s_white = Texture2D.whiteTexture;
                var clip = LoadWav("splash.splash.wav");
                if (clip != null)
                {
                    // Pausing the listener or changing its volume does not affect this source, so
                    // the sound always plays at 0.8.
                    s_audio = Runner.Instance.gameObject.AddComponent<AudioSource>();
                    s_audio.clip = clip;
                    s_audio.playOnAwake = false;
                    s_audio.ignoreListenerPause = true;
                    s_audio.ignoreListenerVolume = true;
                    s_audio.volume = 0.8f;
                    s_audio.spatialBlend = 0;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("splash: " + e.Message);
                // On any load failure the splash is skipped and only the credit line is drawn.
                // Draw is still registered below.
                s_done = true;
            }
            Runner.OnGuiDraw += Draw;
        }

        static Stream Resource(string name) { return typeof(Splash).Assembly.GetManifestResourceStream(name); }

        static byte[] ReadAll(string name)
        {
            using (var s = Resource(name))
            {
                if (s == null) throw new Exception("missing resource " + name);
                // Sized from the stream length. Read can return fewer bytes, so it loops; a 0
                // return ends the loop and leaves the rest zeroed.
                var b = new byte[s.Length];
                int o = 0;
                while (o < b.Length) { int n = s.Read(b, o, b.Length - o); if (n <= 0) break; o += n; }
                return b;
            }
        }

        static Texture2D LoadTexture(string name, FilterMode filter)
        {
            // The 2x2 size is a placeholder; LoadImage replaces it with the image's size.
            // HideAndDontSave keeps the texture across scene loads.
            var t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            t.LoadImage(ReadAll(name));
            t.filterMode = filter;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // 16-bit PCM WAV into Unity's sample format.
        static AudioClip LoadWav(string name)
        {
            var w = ReadAll(name);
            // Channel count and rate are read at fixed offsets, which assumes the fmt chunk comes
            // first in the file.
            int ch = BitConverter.ToInt16(w, 22), rate = BitConverter.ToInt32(w, 24);
            // Chunks start after the 12-byte RIFF header.
            int o = 12;
            while (o + 8 <= w.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(w, o, 4);
                int len = BitConverter.ToInt32(w, o + 4);
                if (tag == "data")
                {
                    // The length is clamped to the bytes actually present, then halved for 16-bit
                    // samples. For 88200 bytes of stereo this gives 44100 samples, or 22050 frames
                    // per channel (n / ch).
                    int n = Math.Min(len, w.Length - o - 8) / 2;
                    var s = new float[n];
                    for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(w, o + 8 + i * 2) / 32768f;
                    var c = AudioClip.Create("PeldeRiaSplash", n / ch, ch, rate, false);
                    c.SetData(s, 0);
                    return c;
                }
                o += 8 + len;
            }
            return null;
        }

        static void Draw()
        {
            if (s_done) { DrawCredit(); return; }
            DrawSplash();
        }

        static void DrawSplash()
        {
            // The clock starts with the first draw call, not at Init:
            // first draw = animation/audio clock zero.
            if (float.IsNegativeInfinity(s_start))
            {
                s_start = Time.realtimeSinceStartup;
                if (s_audio != null) s_audio.Play();
            }
            float t = Time.realtimeSinceStartup - s_start;
            // Any key or mouse press gets the intro down to its tail.
            var evt = Event.current.type;
            if (evt == EventType.KeyDown || evt == EventType.MouseDown)
                if (t < 2.7f) { s_start = Time.realtimeSinceStartup - 2.7f; t = 2.7f; }
            // Checked before the Repaint filter so any event can finish the splash.
            if (t >= Dur)
            {
                s_done = true;
                return;
            }

            if (Event.current.type != EventType.Repaint) return;
            float w = Screen.width, h = Screen.height;
            // Fits a 1920x1080 layout and letterboxes vertically. At 1920x1200, k = 1 and oy = 60;
            // at 2560x1440, k = 1.333 and oy = 0.
            float k = Mathf.Min(w / 1920f, h / 1080f);
            float oy = (h - 1080f * k) * 0.5f;
            // Goes from 1 at 2.7 s to 0 at 3.2 s; at t = 2.95 it is 0.5.
            float fade = t > 2.7f ? Mathf.Max(0f, (Dur - t) / 0.5f) : 1f;
            float logoA = Mathf.Min(1f, t / 0.35f) * fade;
            var prevColor = GUI.color;
            int prevDepth = GUI.depth;
            // A lower depth draws above other OnGUI output.
            GUI.depth = -10000;

            GUI.color = new Color(Bg.r / 255f, Bg.g / 255f, Bg.b / 255f, fade);
            GUI.DrawTexture(new Rect(0, 0, w, h), s_white);
            GUI.color = new Color(1f, 1f, 1f, logoA);

            // The logo plays its 25 frames at 0.04 s each and grows to full size
            // over the first half second (ease-out).
            int frame = (int)(t / 0.04f) % 25;
            // Cubic ease-out with the size going from 30% to 100%. At t = 0.25, grow = 1 - 0.5^3 =
            // 0.875.
            float grow = 1f - Mathf.Pow(1f - Mathf.Min(1f, t / 0.5f), 3f);
            float sz = 360 * k * (0.3f + 0.7f * grow);
            // Frames are laid out row by row from the top-left, but UV y starts at the bottom,
            // hence the flip. Frame 7 (column 2, row 1) gives x = 0.4, y = 0.6.
            var uv = new Rect((frame % 5) / 5f, 1f - (frame / 5 + 1) / 5f, 0.2f, 0.2f);
            GUI.DrawTextureWithTexCoords(new Rect(w * 0.5f - sz * 0.5f, oy + 430 * k - sz * 0.5f, sz, sz), s_logo, uv);

            // The wordmark is revealed after a beat, then the two lines under it.
            int printed = (int)Mathf.Max(0f, (t - 0.45f) / 0.06f);
            if (printed > 0)
            {
                float frac = Mathf.Min(1f, printed / 10f);
                float tw = s_title.width * k, th = s_title.height * k;
                // The texture coordinates are cropped to the same fraction as the rect, so the
                // wordmark is cut off rather than squeezed.
                GUI.DrawTextureWithTexCoords(new Rect(w * 0.5f - tw * 0.5f, oy + 640 * k, tw * frac, th), s_title, new Rect(0, 0, frac, 1));
            }
            if (t > 1.2f) DrawCentred(s_sub, oy + 800 * k, k);
            if (t > 1.5f) DrawCentred(s_url, oy + 890 * k, k);

            GUI.color = prevColor;
            GUI.depth = prevDepth;
        }

        static void DrawCentred(Texture2D tex, float top, float s)
        {
            float tw = tex.width * s, th = tex.height * s;
            GUI.DrawTexture(new Rect(Screen.width * 0.5f - tw * 0.5f, top, tw, th), tex);
        }

        static GUIStyle s_credit;

        static void DrawCredit()
        {
            if (Event.current.type != EventType.Repaint) return;
            // The credit is shown only on the main menu, outside a session, and while the overlay
            // is closed.
            if (SceneManager.GetActiveScene().name != "SceneMenuMain" || Online.InSession || Overlay.Visible) return;
            if (s_credit == null)
            {
                // The style is built once, so the font size follows the screen height at that
                // moment (minimum 11).
                s_credit = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontSize = Mathf.Max(11, Screen.height / 60) };
                s_credit.normal.textColor = new Color(0.47f, 0.77f, 1f, 0.85f);
            }
            GUI.Label(new Rect(0, 0, Screen.width - 10, Screen.height - 6), "PeldeRia co-op mods  ·  coop-series.example", s_credit);
        }
    }
}
