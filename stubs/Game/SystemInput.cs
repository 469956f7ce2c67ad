// Stand-in for the host game's input system: each frame it ticks InControl's device update and
// commit, fills one ControllerInput per controller (0-3 InControl devices, 4 the keyboard, 8 the
// mouse-driven menu pad), merges them into m_input/m_inputDown/m_inputUp, reads the mouse and
// shows the game's mouse cursor and direction indicator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

public class SystemInput : Singleton<SystemInput>
{
    [Serializable]
    public class InputMask
    {
        public int Value;
        public void Clear() { Value = 0; }
        public bool Get(eInput i) { return (Value >> (int)i & 1) != 0; }
    }

    [Serializable]
    public class ControllerInput
    {
        public InputMask m_input = new InputMask();
        public InputMask m_inputDown = new InputMask();
        public InputMask m_inputUp = new InputMask();
        public Vector2 m_axes;
        public int m_prev;
    }

    public const int ControllerCount = 9;
    public ControllerInput[] m_controllerInput;
    public InputMask m_input = new InputMask();
    public InputMask m_inputDown = new InputMask();
    public InputMask m_inputUp = new InputMask();

    public float m_deadZoneLower = 0.2f;
    public float m_deadZoneUpper = 0.9f;
    public Vector2 m_mousePositionRaw;
    public Vector2 m_mousePositionPrev;
    Vector2 m_mouseHardware = new Vector2(float.NaN, float.NaN);
    public float m_mouseMovedAt = -100f;
    public bool m_mouseMode;
    public float m_mouseCursorHideTime = 2f;
    public GameObject m_prefabMouseCursor;
    public GameObject m_prefabMouseDirectionIndicator;
    public GameObject m_mouseCursor;
    public exSprite m_mouseDirectionIndicator;
    public FloatRange m_mouseDeadZone = new FloatRange(4f, 40f);
    public FloatRange m_mouseArrowFadeRadius = new FloatRange(6f, 30f);
    public float m_mouseMinRunSpeed = 0.3f;
    public float m_mouseEdgeScreenWidthMult = 0.02f;

    static readonly KeyCode[][] s_keys = {
        new[] { KeyCode.LeftArrow, KeyCode.A }, new[] { KeyCode.RightArrow, KeyCode.D },
        new[] { KeyCode.UpArrow, KeyCode.W }, new[] { KeyCode.DownArrow, KeyCode.S },
        new[] { KeyCode.Return, KeyCode.Space, KeyCode.Z }, new[] { KeyCode.Backspace, KeyCode.X },
        new[] { KeyCode.Escape, KeyCode.P } };

    protected override void Awake()
    {
        base.Awake();
        m_controllerInput = new ControllerInput[ControllerCount];
        for (int i = 0; i < ControllerCount; i++) m_controllerInput[i] = new ControllerInput();
    }

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        InputManager.currentTick++;
        InputManager.UpdateDevices(dt);
        InputManager.CommitDevices(dt);
        UpdateInternal();
        UpdateMouseInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInternal()
    {
        IList<InputDevice> devices = InputManager.Devices;
        for (int c = 0; c < ControllerCount; c++)
        {
            int bits = 0;
            Vector2 axes = Vector2.zero;
            if (c < 4)
            {
                InputDevice d = devices != null && c < devices.Count ? devices[c] : null;
                if (d != null)
                {
                    axes = new Vector2(Val(d, InputControlType.LeftStickRight) - Val(d, InputControlType.LeftStickLeft),
                        Val(d, InputControlType.LeftStickUp) - Val(d, InputControlType.LeftStickDown));
                    if (axes.sqrMagnitude < 0.01f)
                        axes = new Vector2(Val(d, InputControlType.DPadRight) - Val(d, InputControlType.DPadLeft),
                            Val(d, InputControlType.DPadUp) - Val(d, InputControlType.DPadDown));
                    bits = AxisBits(axes)
                        | (Pressed(d, InputControlType.Action1) ? 16 : 0)
                        | (Pressed(d, InputControlType.Action2) ? 32 : 0)
                        | (Pressed(d, InputControlType.Start) ? 64 : 0);
                }
            }
            else if (c == 4)
            {
                for (int b = 0; b < s_keys.Length; b++)
                    foreach (KeyCode k in s_keys[b]) if (Input.GetKey(k)) bits |= 1 << b;
                axes = new Vector2(((bits >> 1) & 1) - (bits & 1), ((bits >> 2) & 1) - ((bits >> 3) & 1));
                if (axes.sqrMagnitude > 1f) axes = axes.normalized;
            }
            else if (c == 8)
            {
                bits = (Input.GetMouseButton(0) ? 16 : 0) | (Input.GetMouseButton(1) ? 32 : 0);
            }
            ControllerInput ci = m_controllerInput[c];
            ci.m_input.Value = bits;
            ci.m_inputDown.Value = bits & ~ci.m_prev;
            ci.m_inputUp.Value = ci.m_prev & ~bits;
            ci.m_prev = bits;
            ci.m_axes = axes;
        }
        m_input.Clear(); m_inputDown.Clear(); m_inputUp.Clear();
        for (int c = 0; c < ControllerCount; c++)
        {
            m_input.Value |= m_controllerInput[c].m_input.Value;
            m_inputDown.Value |= m_controllerInput[c].m_inputDown.Value;
            m_inputUp.Value |= m_controllerInput[c].m_inputUp.Value;
        }
        // The raw position follows the hardware mouse when it moves (and keeps a value set in between).
        Vector2 mp = Input.mousePosition;
        if (mp != m_mouseHardware) { m_mouseHardware = mp; m_mousePositionRaw = mp; }
    }

    static float Val(InputDevice d, InputControlType t) { InputControl c = d.GetControl(t); return c != null ? c.Value : 0f; }
    static bool Pressed(InputDevice d, InputControlType t) { InputControl c = d.GetControl(t); return c != null && c.IsPressed; }
    static int AxisBits(Vector2 a)
    {
        return (a.x < -0.5f ? 1 : 0) | (a.x > 0.5f ? 2 : 0) | (a.y > 0.5f ? 4 : 0) | (a.y < -0.5f ? 8 : 0);
    }

    // The game's cursor follows the mouse for a while after it moves; in a level the direction
    // indicator points from the keyboard player's character to the mouse.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseInput()
    {
        if ((m_mousePositionRaw - m_mousePositionPrev).sqrMagnitude > 1f || Input.GetMouseButtonDown(0))
        {
            m_mouseMovedAt = Time.realtimeSinceStartup;
            m_mouseMode = true;
        }
        if ((m_controllerInput[4].m_input.Value & 15) != 0) m_mouseMode = false;
        m_mousePositionPrev = m_mousePositionRaw;
        Camera menu = SystemMain.GetCameraMenu();
        bool show = menu != null && m_prefabMouseCursor != null && Time.realtimeSinceStartup - m_mouseMovedAt < m_mouseCursorHideTime;
        if (show && m_mouseCursor == null)
        {
            m_mouseCursor = UnityEngine.Object.Instantiate(m_prefabMouseCursor);
            m_mouseCursor.name = "Mouse Cursor";
            UnityEngine.Object.DontDestroyOnLoad(m_mouseCursor);
        }
        if (m_mouseCursor != null)
        {
            if (m_mouseCursor.activeSelf != show) m_mouseCursor.SetActive(show);
            if (show)
            {
                Vector3 w = menu.ScreenToWorldPoint(new Vector3(m_mousePositionRaw.x, m_mousePositionRaw.y, 0f));
                w.z = menu.transform.position.z + menu.nearClipPlane + 1f;
                m_mouseCursor.transform.position = w;
            }
        }
        PlayerData kb = SystemPlayers.GetPlayerWithController(eController.Keyboard);
        Camera main = SystemMain.GetCameraMain();
        bool arrow = m_mouseMode && SystemMain.GetIsGameLevel() && main != null && kb != null && kb.GameObject != null
            && m_prefabMouseDirectionIndicator != null && !SystemTime.Paused;
        if (arrow && m_mouseDirectionIndicator == null)
        {
            GameObject go = UnityEngine.Object.Instantiate(m_prefabMouseDirectionIndicator);
            go.name = "Mouse Direction Indicator";
            UnityEngine.Object.DontDestroyOnLoad(go);
            m_mouseDirectionIndicator = go.GetComponent<exSprite>();
        }
        if (m_mouseDirectionIndicator == null) return;
        if (arrow)
        {
            Vector3 origin = kb.GameObject.transform.position;
            Vector2 dir = (Vector2)main.ScreenToWorldPoint(new Vector3(m_mousePositionRaw.x, m_mousePositionRaw.y, 0f)) - (Vector2)origin;
            float dist = Utils.NormalizeMag(ref dir);
            arrow = dist >= m_mouseArrowFadeRadius.m_min;
            if (arrow)
            {
                Transform t = m_mouseDirectionIndicator.transform;
                t.position = new Vector3(origin.x, origin.y, 0f);
                t.rotation = dir.GetDirectionRotation();
                Color c = m_mouseDirectionIndicator.color;
                m_mouseDirectionIndicator.color = new Color(c.r, c.g, c.b, Utils.Interpolate(0f, 1f, m_mouseArrowFadeRadius.m_min, m_mouseArrowFadeRadius.Max, dist));
            }
        }
        if (m_mouseDirectionIndicator.gameObject.activeSelf != arrow) m_mouseDirectionIndicator.gameObject.SetActive(arrow);
    }

    public static bool IsController(eController controllerId)
    {
        return controllerId >= eController.Controller1 && controllerId <= eController.Controller4;
    }

    static ControllerInput For(eController c)
    {
        SystemInput si = m_instance;
        int i = (int)c;
        return si != null && i >= 0 && i < si.m_controllerInput.Length ? si.m_controllerInput[i] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(eInput input, eController controllerId)
    {
        ControllerInput ci = For(controllerId);
        return ci != null && ci.m_inputDown.Get(input);
    }

    public static bool InputHeld(eInput input, eController controllerId)
    {
        ControllerInput ci = For(controllerId);
        return ci != null && ci.m_input.Get(input);
    }

    public static bool InputDown(eInput input) { return m_instance != null && m_instance.m_inputDown.Get(input); }

    public static Vector2 GetAxes(eController controllerId)
    {
        ControllerInput ci = For(controllerId);
        return ci != null ? ci.m_axes : Vector2.zero;
    }

    public static bool GetAngleSmoothingEnabled(eController controllerId) { return m_instance != null && m_instance.GetAngleSmoothingEnabledImpl(controllerId); }

    // Analogue sticks turn smoothly; digital keys snap.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetAngleSmoothingEnabledImpl(eController controllerId)
    {
        return IsController(controllerId);
    }

    // The mouse position in menu-camera world space.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMousePos()
    {
        Camera cam = SystemMain.GetCameraMenu();
        if (cam == null || m_instance == null) return new Vector2(-99999f, -99999f);
        Vector2 px = m_instance.m_mousePositionRaw;
        return cam.ScreenToWorldPoint(new Vector3(px.x, px.y, 0f));
    }

    // Whether the mouse (owned by the keyboard player, or by anyone in a shared menu) is over rect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseOver(Rect rect, int playerId)
    {
        if (m_instance == null || !m_instance.m_mouseMode) return false;
        if (playerId >= 0)
        {
            PlayerData owner = SystemPlayers.GetPlayerWithController(eController.Mouse);
            if (owner == null || owner.Id != playerId) return false;
        }
        return rect.Contains(GetMousePos());
    }
}
