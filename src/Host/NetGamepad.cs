using System.Collections.Generic;
using System.Collections.ObjectModel;
using InControl;
using UnityEngine;

namespace CrawlOnline.Host
{
    // An InputDevice whose state is fed from the network instead of from
    // hardware. It is placed into the device list (see DeviceView) so the
    // game sees it as an ordinary controller.
    public sealed class NetGamepad : InputDevice
    {
        public readonly int ClientSlot;
        public readonly int RemoteSlot;

        // Per-slot state flags, refreshed alongside the bitmask.
        public bool FromKeyboard;
        public bool MouseMode;
        // Remote mouse position; only used while MouseMode and MouseValid hold.
        public Vector2 MousePos;
        public bool MouseValid;

        private int m_buttons;
        private float m_x;
        private float m_y;
        // True once SetState has been fed at least one snapshot.
        private bool m_hasState;

        // Latched rumble request; VibDirty marks that it still has to be sent.
        public float VibLeft;
        public float VibRight;
        public bool VibDirty;

        // Per-button 8-bit press counter from the host plus a commit cursor.
        // Update() advances m_applied[i] by one press at a time, so every
        // press reaches the game as its own rising edge even if several
        // arrived in one snapshot.
        private readonly byte[] m_counters = new byte[8];
        private readonly byte[] m_applied = new byte[8];
        private readonly bool[] m_lastOut = new bool[8];
        private readonly bool[] m_out = new bool[8];

        // The index the game sees when iterating InputManager.Devices.
        // -1 until DeviceView places it into a device slot.
        public int DeviceIndex = -1;

        /// <summary>
        /// Bit layout of the button mask and counters: 0-3 are left/right/up/down, 4 is A, 5 is B,
        /// 6 is Start, and 7 is B or Start. X and Y are registered but always report released.
        /// </summary>
        public NetGamepad(string name, int clientSlot, int remoteSlot, int sortOrder)
            : base(name, true)
        {
            ClientSlot = clientSlot;
            RemoteSlot = remoteSlot;
            base.Meta = name;
            base.SortOrder = sortOrder;
            base.DeviceClass = InputDeviceClass.Controller;
            base.DeviceStyle = InputDeviceStyle.Xbox360;
            base.AddControl(InputControlType.LeftStickLeft,  "Left Stick Left");
            base.AddControl(InputControlType.LeftStickRight, "Left Stick Right");
            base.AddControl(InputControlType.LeftStickUp,    "Left Stick Up");
            base.AddControl(InputControlType.LeftStickDown,  "Left Stick Down");
            base.AddControl(InputControlType.Action1, "A");
            base.AddControl(InputControlType.Action2, "B");
            base.AddControl(InputControlType.Action3, "X");
            base.AddControl(InputControlType.Action4, "Y");
            base.AddControl(InputControlType.Start,   "Start");
            base.OnAttached();
        }

        /// <summary>
        /// counters must hold at least 8 entries, because it is indexed and copied for 8 buttons.
        /// </summary>
        public void SetState(int buttons, float x, float y, byte[] counters)
        {
            if (!m_hasState)
            {
                m_hasState = true;
                // First snapshot: baseline the applied counters to what the
                // host already has so only future presses advance us.
                // Subtract 1 per held bit so a currently held button still
                // yields one rising edge.
                for (int i = 0; i < 8; i++)
                {
                    // Example: host counter 5 with the button held gives applied 4, leaving one
                    // pending press. With the button released, applied is 5 and nothing is
                    // pending. A held button whose counter is 0 gets no extra edge.
                    m_applied[i] = (byte)(counters[i]
                        - (((buttons >> i) & 1) != 0 && counters[i] > 0 ? 1 : 0));
                }
            }

            m_buttons = buttons;
            m_x = x;
            m_y = y;
            System.Array.Copy(counters, m_counters, 8);
        }

        // Zero buttons and stick. The applied counters are snapped forward to
        // the host's current totals, not merely cleared, so no backlog of
        // presses is replayed afterwards.
        public void ClearState()
        {
            m_buttons = 0;
            m_x = m_y = 0f;
            for (int i = 0; i < 8; i++)
            {
                m_applied[i] = m_counters[i];
            }
        }

        /// <summary>
        /// Decodes buttons into rising edges, chooses the stick from the mouse or direction bits,
        /// rescales it into the dead-zone range, and feeds the InControl controls.
        /// </summary>
        public override void Update(ulong updateTick, float deltaTime)
        {
            for (int i = 0; i < 8; i++)
            {
                bool level = (m_buttons >> i & 1) != 0;
                // The byte cast makes the difference wrap modulo 256. Example: counter 2 with
                // applied 250 gives 8 pending. Counter 3 with applied 10 gives 249, which is read
                // as a reset.
                int pending = (byte)(m_counters[i] - m_applied[i]);
                bool pressed;
                // Pending values from 1 to 127 are queued presses. Zero or a resync falls back to
                // the live button level.
                if (pending > 0 && pending < 128)
                {
                    // Deliver one queued press per rising edge: on for a tick,
                    // then off for a tick before the next one.
                    if (!m_lastOut[i])
                    {
                        pressed = true;
                        m_applied[i]++;
                    }
                    else
                    {
                        pressed = false;
                    }
                }
                else
                {
                    // A wrapped difference means the counters were reset; resync.
                    if (pending >= 128)
                    {
                        m_applied[i] = m_counters[i];
                    }
                    pressed = level;
                }
                m_lastOut[i] = pressed;
                m_out[i] = pressed;
            }

            float x = m_x, y = m_y;
            bool fromMouse = false;
            Vector2 mouseDir;
            float mouseLen;
            Vector3 mouseTarget;
            if (MouseMode && MouseValid && RemoteMouse.GameDirection(this, out mouseDir, out mouseLen, out mouseTarget))
            {
                x = mouseDir.x;
                y = mouseDir.y;
                fromMouse = true;
            }
            if (!fromMouse)
            {
                // Bits 0-3 are left/right/up/down. A pressed direction forces a
                // full deflection; a released one caps the axis below half.
                if (m_out[0] && !(x < -0.5f)) { x = -1f; }
                if (m_out[1] && !(x > 0.5f)) { x = 1f; }
                if (m_out[2] && !(y > 0.5f)) { y = 1f; }
                if (m_out[3] && !(y < -0.5f)) { y = -1f; }
                if (!m_out[0] && x < -0.5f) { x = -0.45f; }
                if (!m_out[1] && x > 0.5f) { x = 0.45f; }
                if (!m_out[2] && y > 0.5f) { y = 0.45f; }
                if (!m_out[3] && y < -0.5f) { y = -0.45f; }
            }

            // Clamp to the unit circle, then map the magnitude into the game's
            // dead zone range so the game reads the intended deflection.
            float mag = Mathf.Sqrt(x * x + y * y);
            if (mag > 1f)
            {
                x /= mag;
                y /= mag;
                mag = 1f;
            }
            // A near-zero stick is left unscaled so a centred stick stays at 0 instead of being
            // lifted to the lower dead-zone edge. This also avoids dividing by zero.
            if (mag > 0.0001f)
            {
                float lower = 0.2f;
                float upper = 0.9f;
                SystemInput input = Singleton<SystemInput>.m_instance;
                if (input != null)
                {
                    lower = input.m_deadZoneLower;
                    upper = input.m_deadZoneUpper;
                }
                // Example with the fallback values 0.2 and 0.9: magnitude 0.5 becomes 0.55, and
                // full deflection becomes 0.9.
                float scaled = lower + mag * (upper - lower);
                x = x / mag * scaled;
                y = y / mag * scaled;
            }

            // The signed axes are split into four non-negative half-axis controls.
            base.UpdateWithValue(InputControlType.LeftStickLeft,  Mathf.Max(0f, -x), updateTick, deltaTime);
            base.UpdateWithValue(InputControlType.LeftStickRight, Mathf.Max(0f,  x), updateTick, deltaTime);
            base.UpdateWithValue(InputControlType.LeftStickUp,    Mathf.Max(0f,  y), updateTick, deltaTime);
            base.UpdateWithValue(InputControlType.LeftStickDown,  Mathf.Max(0f, -y), updateTick, deltaTime);
            // Bit 7 acts as B, and as Start while in gameplay.
            bool padItem = m_out[7];
            base.UpdateWithState(InputControlType.Action1, m_out[4], updateTick, deltaTime);
            base.UpdateWithState(InputControlType.Action2, m_out[5] || padItem, updateTick, deltaTime);
            base.UpdateWithState(InputControlType.Action3, false, updateTick, deltaTime);
            base.UpdateWithState(InputControlType.Action4, false, updateTick, deltaTime);
            // && binds tighter than ||, so this is m_out[6] || (padItem && InGameplay()).
            base.UpdateWithState(InputControlType.Start, m_out[6] || padItem && InGameplay(), updateTick, deltaTime);
        }

        private static bool InGameplay()
        {
            SystemLevel level = Singleton<SystemLevel>.m_instance;
            return level != null && level.m_state == SystemLevel.eGameState.Playing;
        }

        public override void Vibrate(float leftMotor, float rightMotor)
        {
            // A change of 0.01 or less on both motors is ignored and leaves VibDirty as it was.
            if (Mathf.Abs(leftMotor - VibLeft) > 0.01f
                || Mathf.Abs(rightMotor - VibRight) > 0.01f)
            {
                VibLeft = leftMotor;
                VibRight = rightMotor;
                VibDirty = true;
            }
        }
    }

    // Replaces InputManager.Devices with a read-only view over our own slot
    // list. Physical devices keep their slots; a departed one is replaced by
    // a placeholder, and virtual pads are placed into free slots.
    public static class DeviceView
    {
        private static readonly List<InputDevice> s_slots
            = new List<InputDevice>();
        private static readonly List<NetGamepad> s_virtual
            = new List<NetGamepad>();
        private static ReadOnlyCollection<InputDevice> s_view;

        public static IList<NetGamepad> Virtual => s_virtual;

        /// <summary>
        /// A shared placeholder fills vacated slots so that the devices after it keep their
        /// indices.
        /// </summary>
        private static readonly InputDevice s_placeholder = new InputDevice("Disconnected");

        public static bool Active { get; private set; }

        public static void Activate()
        {
            if (Active) return;
            s_slots.Clear();
            s_slots.AddRange(InputManager.devices);
            // The view wraps s_slots directly, so later slot edits show through without
            // reassigning InputManager.Devices.
            s_view = new ReadOnlyCollection<InputDevice>(s_slots);
            InputManager.Devices = s_view;
            Active = true;
            Plugin.Log.LogInfo("[Input] device view active, " + s_slots.Count
                + " physical devices");
        }

        public static void Deactivate()
        {
            if (!Active) return;
            foreach (NetGamepad g in s_virtual)
            {
                g.OnDetached();
            }
            s_virtual.Clear();
            s_slots.Clear();
            // Restores a fresh view over the live device list. Virtual pads are detached first.
            InputManager.Devices = new ReadOnlyCollection<InputDevice>(InputManager.devices);
            Active = false;
        }

        // Main thread only. Reconciles the slot list with the physical devices.
        public static void Sync()
        {
            if (!Active) return;
            var live = InputManager.devices;
            // First pass: physical devices no longer present become placeholders. Virtual pads and
            // placeholders are skipped.
            for (int i = 0; i < s_slots.Count; ++i)
            {
                var d = s_slots[i];
                if (ReferenceEquals(d, s_placeholder)) continue;
                if (d is NetGamepad) continue;
                if (!live.Contains(d))
                {
                    s_slots[i] = s_placeholder;
                    Plugin.Log.LogInfo("[Input] physical device left slot " + i);
                }
            }
            // Second pass: newly seen physical devices take the first free slot.
            for (int i = 0; i < live.Count; ++i)
            {
                var d = live[i];
                if (s_slots.Contains(d)) continue;
                int idx = PlaceInFreeSlot(d);
                Plugin.Log.LogInfo("[Input] physical device '" + d.Name + "' -> slot " + idx);
            }
            // If InputManager.Devices has been reassigned since activation, put this view back.
            if (!ReferenceEquals(InputManager.Devices, s_view))
            {
                InputManager.Devices = s_view;
            }
            // Refresh each pad's index, which is -1 if the pad is no longer in the slot list.
            for (int i = 0; i < s_virtual.Count; ++i)
            {
                s_virtual[i].DeviceIndex = s_slots.IndexOf(s_virtual[i]);
            }
        }

        /// <summary>
        /// Reuses the lowest placeholder slot, otherwise appends.
        /// </summary>
        private static int PlaceInFreeSlot(InputDevice d)
        {
            int idx = s_slots.IndexOf(s_placeholder);
            if (idx >= 0) s_slots[idx] = d; else { s_slots.Add(d); idx = s_slots.Count - 1; }
            return idx;
        }

        public static int AddVirtual(NetGamepad g)
        {
            s_virtual.Add(g);
            int idx = PlaceInFreeSlot(g);
            g.DeviceIndex = idx;
            return idx;
        }

        public static void RemoveVirtual(NetGamepad g)
        {
            s_virtual.Remove(g);
            int idx = s_slots.IndexOf(g);
            if (idx >= 0)
            {
                s_slots[idx] = s_placeholder;
                // Only trailing placeholders are trimmed. Interior ones stay so that later slots
                // keep their indices.
                while (s_slots.Count > 0 && ReferenceEquals(s_slots[s_slots.Count - 1], s_placeholder))
                {
                    s_slots.RemoveAt(s_slots.Count - 1);
                }
            }
            g.OnDetached();
        }

        public static void UpdateVirtual(ulong tick, float dt)
        {
            for (int i = 0; i < s_virtual.Count; ++i)
            {
                s_virtual[i].Update(tick, dt);
            }
        }

        public static void CommitVirtual(ulong tick, float dt)
        {
            for (int i = 0; i < s_virtual.Count; ++i)
            {
                s_virtual[i].Commit(tick, dt);
            }
        }

        /// <summary>
        /// Returns the first pad with that index, or null. An index of -1 matches a pad that has
        /// not been placed.
        /// </summary>
        public static NetGamepad FindByDeviceIndex(int idx)
        {
            for (int i = 0; i < s_virtual.Count; ++i)
            {
                if (s_virtual[i].DeviceIndex == idx)
                {
                    return s_virtual[i];
                }
            }
            return null;
        }
    }
}
