/*
 * Takes over local input each frame after SystemInput updates. AfterSystemInputUpdate copies the
 * bits and axes of up to eight controllers into Slots and counts edges per bit. It then clears
 * controller and global input so the game sees nothing. Controller 4 also carries Escape and the
 * mouse buttons and decides MouseMode. Changed latches true when any slot's buttons, edges or axes
 * change, or when MouseMode flips; only Reset clears it. Suppress zeroes buttons, axes and presses
 * but still clears the game's input.
 */
using UnityEngine;

namespace CrawlOnline.Client
{
    // Reads the grabbed mouse and pad, then clears SystemInput so the local game sees none of it
    public static class LocalInput
    {
        public sealed class Slot
        {
            /// <summary>
            /// Set once the slot shows a press or a held button; only Reset clears it.
            /// </summary>
            public bool Engaged;
            public int Buttons;
            public float X;
            public float Y;
            public int PrevButtons;
            /// <summary>
            /// One edge counter per button bit, stored as bytes that wrap from 255 to 0.
            /// </summary>
            public readonly byte[] Counters = new byte[8];
        }

        public static bool Capturing;
        public static Vector2 MousePx;
        /// <summary>
        /// Starts far in the past, so the 1.5 second recent-movement window is closed at startup.
        /// </summary>
        public static float MouseMovedAt = -100f;
        static bool s_mouseInit;
        public static bool Suppress;
        public static bool MouseMode;
        static float s_mouseTravel;
        public static bool Changed;
        public static readonly Slot[] Slots = new Slot[8];

        static LocalInput()
        {
            for (int i = 0; i < Slots.Length; i++) { Slots[i] = new Slot(); }
        }

        public static void Reset()
        {
            for (int i = 0; i < Slots.Length; i++) { Slots[i] = new Slot(); }
            Changed = false;
        }

        // A real mouse (a click, or ~24px of travel) takes over the cursor back from any controller
        public static void AfterSystemInputUpdate(SystemInput si)
        {
            if (!Capturing || si == null) { return; }
            bool was = MouseMode;
            var rp = si.m_mousePositionRaw;
            // The first sample seeds MousePx, so the jump from zero is not counted as travel.
            if (!s_mouseInit) { s_mouseInit = true; MousePx = rp; }
            // A squared threshold of 0.25 means any move over 0.5px.
            if ((rp - MousePx).sqrMagnitude > 0.25f && !Suppress)
            {
                MouseMovedAt = Time.realtimeSinceStartup;
                s_mouseTravel += (rp - MousePx).magnitude;
                // Travel accumulates across frames until a controller bit resets it. For example,
                // three 10px moves give 30 > 24, which switches to mouse mode.
                if (s_mouseTravel > 24f) { MouseMode = true; }
            }
            MousePx = rp;
            var arr = si.m_controllerInput;
            if (arr == null) { return; }
            int n = Mathf.Min(arr.Length, 8);
            for (int j = 0; j < n; j++)
            {
                var c = arr[j];
                if (c == null) { continue; }
                // Keeps bits 0 to 6; bit 7 (128) is free for Escape on controller 4.
                int raw = c.m_input.Value & 0x7F;
                Vector2 ax = c.m_axes;
                int mousePressed = 0;
                if (j == 4)
                {
                    if (Input.GetKey(KeyCode.Escape)) { raw |= 128; }
                    // Any of the low four bits hands the cursor back to the controller and
                    // restarts travel counting.
                    if ((raw & 15) != 0) { MouseMode = false; s_mouseTravel = 0f; }
                    if (!Suppress)
                    {
                        if (Input.GetMouseButton(0)) { raw |= 16; }
                        if (Input.GetMouseButton(1)) { raw |= 32; }
                        if (Input.GetMouseButton(2)) { raw |= 64; }
                        if (Input.GetMouseButtonDown(0)) { mousePressed |= 16; }
                        if (Input.GetMouseButtonDown(1)) { mousePressed |= 32; }
                        if (Input.GetMouseButtonDown(2)) { mousePressed |= 64; }
                        if (mousePressed != 0) { MouseMode = true; MouseMovedAt = Time.realtimeSinceStartup; }
                    }
                }
                // This comes after the Escape and mouse bits, so Suppress clears those too.
                if (Suppress) { raw = 0; ax = Vector2.zero; }
                var s = Slots[j];
                // Here & binds tighter than |, so this is (down & 0x70) | mousePressed.
                int pressed = Suppress ? 0 : c.m_inputDown.Value & 0x70 | mousePressed;
                // Counts newly held bits, plus presses whose bit is no longer held (pressed and
                // released in one frame). Prev 0 and raw 16 give 16. Prev 16 and raw 16 with no
                // press give 0. A press of 32 with raw 0 gives 32.
                int edges = raw & ~s.PrevButtons | pressed & ~raw;
                if (pressed != 0) { s.Engaged = true; }
                if (edges != 0)
                {
                    for (int b = 0; b < 8; b++)
                    {
                        if ((edges >> b & 1) != 0) { s.Counters[b]++; }
                    }
                    Changed = true;
                }
                if (raw != s.PrevButtons) { Changed = true; }
                s.PrevButtons = raw;
                s.Buttons = raw;
                // Only an axis change over 0.25 flags Changed, but X and Y are stored every frame.
                if (Mathf.Abs(ax.x - s.X) > 0.25f || Mathf.Abs(ax.y - s.Y) > 0.25f) { Changed = true; }
                s.X = ax.x;
                s.Y = ax.y;
                if (raw != 0) { s.Engaged = true; }
                // Clearing after reading is what hides this controller's input from the local
                // game.
                c.m_input.Clear();
                c.m_inputDown.Clear();
                c.m_inputUp.Clear();
                c.m_axes = Vector2.zero;
            }
            // A ninth controller is cleared but not recorded.
            if (arr.Length > 8)
            {
                var c = arr[8];
                if (c != null)
                {
                    c.m_input.Clear();
                    c.m_inputDown.Clear();
                    c.m_inputUp.Clear();
                    c.m_axes = Vector2.zero;
                }
            }
            si.m_input.Clear();
            si.m_inputDown.Clear();
            si.m_inputUp.Clear();
            if (MouseMode != was) { Changed = true; }
        }
    }
}
