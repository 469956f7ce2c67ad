using System.Collections.Generic;
using UnityEngine;

namespace CrawlOnline.Dev
{
    /// <summary>
    /// Injects clean synthetic input into the game's own per-controller slots
    /// before SystemInput merges them, so one controller can be driven
    /// deterministically from the console -- or from a script reading stdout --
    /// instead of depending on OS focus and SendInput timing.
    ///
    /// Used both to exercise guest control headlessly and to let an
    /// unattended instance play along so the remote side is genuinely playing
    /// the game. The injection rides the normal wire, so the host resolves it
    /// like any other controller.
    /// </summary>
    internal static class DevInput
    {
        private sealed class Injection
        {
            /// <summary>
            /// Delay counts Apply calls to wait before starting. Frames counts the calls that hold
            /// the buttons.
            /// </summary>
            public int Slot, Bits, Frames, Delay;
            public bool First = true;
        }

        private static readonly List<Injection> s_queue = new List<Injection>();

        public static void Add(int slot, int bits, int frames, int delay)
        {
            s_queue.Add(new Injection { Slot = slot, Bits = bits,
                Frames = Mathf.Max(1, frames), Delay = delay });
        }

        public static int ParseButtons(string s)
        {
            int bits = 0;
            foreach (string tok in s.Split('+'))
            {
                switch (tok.ToLowerInvariant())
                {
                    // This bit layout must match the axis decoding in Apply: 1 left, 2 right, 4
                    // up, 8 down. Unknown tokens are ignored, so an unknown name yields 0 and the
                    // injection presses nothing.
                    case "left":   bits |= 1;  break;
                    case "right":  bits |= 2;  break;
                    case "up":     bits |= 4;  break;
                    case "down":   bits |= 8;  break;
                    case "action": case "a": bits |= 16; break;
                    case "alt":    case "b": bits |= 32; break;
                    case "start":  bits |= 64; break;
                }
            }
            return bits;
        }

        /// <summary>
        /// The per-frame axes are recomputed from the directional bits here the
        /// way the game's own Unpack does, rather than trusting that
        /// SetBits/Pack leaves them consistent. m_inputDown is the rising edge
        /// and has to be seeded on the first frame or menu selection misses it.
        /// </summary>
        public static void Apply(SystemInput si)
        {
            if (s_queue.Count == 0 || si == null || si.m_controllerInput == null) return;

            // Reverse iteration lets RemoveAt drop entries without skipping the next one.
            for (int i = s_queue.Count - 1; i >= 0; i--)
            {
                Injection inj = s_queue[i];
                // Each entry counts down its own delay, one step per Apply call.
                if (inj.Delay > 0) { inj.Delay--; continue; }
                // An out-of-range slot is discarded only after its delay runs out.
                if (inj.Slot < 0 || inj.Slot >= si.m_controllerInput.Length) { s_queue.RemoveAt(i); continue; }

                SystemInput.ControllerInput ci = si.m_controllerInput[inj.Slot];
                // The mask keeps the seven defined button bits.
                int b = inj.Bits & 127;

                // OR adds to the real input instead of replacing it, and several injections on one
                // slot combine.
                ci.m_input.Value |= b;
                si.m_input.Value |= b;
                if (inj.First)
                {
                    ci.m_inputDown.Value |= b;
                    si.m_inputDown.Value |= b;
                    inj.First = false;
                }
                // x is right minus left and y is up minus down. left+up (5) gives (-1, 1),
                // normalized to about (-0.71, 0.71). Opposite directions cancel, and axes are left
                // untouched when no direction is held.
                float x = ((b >> 1) & 1) - (b & 1);
                float y = ((b >> 2) & 1) - ((b >> 3) & 1);
                if (x != 0f || y != 0f) ci.m_axes = new Vector2(x, y).normalized;

                // With the default 3 frames, "press 1 left+action" holds for three calls, with the
                // down edge on the first only.
                if (--inj.Frames <= 0) s_queue.RemoveAt(i);
            }
        }
    }
}
