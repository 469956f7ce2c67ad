// Stand-in for the host game's base classes and helpers: Singleton/SingletonAuto, Constants,
// Utils, ExtentionMethods, the controller and input enums, and SteamManager (inits Steam at start
// and runs its callbacks first in every frame).
using System;
using System.Collections.Generic;
using UnityEngine;

public enum eController { None = -1, Controller1 = 0, Controller2 = 1, Controller3 = 2, Controller4 = 3, Keyboard = 4, Keyboard2 = 5, Keyboard3 = 6, Keyboard4 = 7, Mouse = 8 }

// Bit index in the input masks: Left 1, Right 2, Up 4, Down 8, Action 16, Alt 32, Start 64.
public enum eInput { Left = 0, Right = 1, Up = 2, Down = 3, Action = 4, Alt = 5, Start = 6 }

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T m_instance;
    public static T Get { get { return m_instance; } }

    protected virtual void Awake()
    {
        m_instance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}

// A singleton that makes itself (on its own DontDestroyOnLoad object) when first asked for.
public class SingletonAuto<T> : Singleton<T> where T : MonoBehaviour
{
    public static new T Get
    {
        get
        {
            if (m_instance == null)
            {
                GameObject go = new GameObject(typeof(T).Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                m_instance = go.AddComponent<T>();
            }
            return m_instance;
        }
    }
}

[Serializable]
public class FloatRange
{
    public float m_min, m_max;
    public FloatRange(float min, float max) { m_min = min; m_max = max; }
    public float Max { get { return m_max; } }
}

public class Constants : Singleton<Constants>
{
    public const int LAYER_WALLS = 8;
    public const int LAYER_MENU = 5;
    public const int COL_MASK_WALLS = 1 << LAYER_WALLS;

    public SystemUnlocks.UnlockAdditional[] m_unlockables;
    public SystemUnlocks.UnlockAdditional[] m_defaultUnlocks;
    public SystemUnlocks.UnlockAdditional[] m_platformLockedObjectsPC;
    public Color[] m_playerColours = { new Color(0.9f, 0.25f, 0.2f), new Color(0.25f, 0.55f, 0.95f), new Color(0.3f, 0.85f, 0.3f), new Color(0.95f, 0.8f, 0.2f), new Color(0.8f, 0.4f, 0.9f) };
}

public static class Utils
{
    // value mapped from [inMin, inMax] onto [outA, outB], clamped.
    public static float Interpolate(float outA, float outB, float inMin, float inMax, float value)
    {
        if (inMax <= inMin) return value < inMin ? outA : outB;
        return Mathf.Lerp(outA, outB, Mathf.Clamp01((value - inMin) / (inMax - inMin)));
    }

    public static float NormalizeMag(ref Vector2 v)
    {
        float m = v.magnitude;
        v = m > 1e-5f ? v / m : Vector2.zero;
        return m;
    }

    // A screen-width fraction authored for 1920x1080 corrected for the camera's aspect.
    public static float NormalizeScreenRatioTo1080X(Camera cam, float ratio)
    {
        float aspect = cam != null && cam.aspect > 0f ? cam.aspect : (float)Screen.width / Mathf.Max(1, Screen.height);
        return ratio * (16f / 9f) / aspect;
    }
}

public static class ExtentionMethods
{
    public static Quaternion GetDirectionRotation(this Vector2 dir)
    {
        return Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
    }

    public static bool Empty<T>(this List<T> list) { return list == null || list.Count == 0; }

    public static void SetText(this GUIText text, string value) { if (text != null) text.text = value; }

    public static T GetOrAddComponent<T>(this GameObject go) where T : Component
    {
        T c = go.GetComponent<T>();
        return c != null ? c : go.AddComponent<T>();
    }
}

public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; private set; }

    private void Awake()
    {
        try { Initialized = Steamworks.SteamAPI.Init(); }
        catch (Exception e) { Debug.LogWarning("[Steam] init failed: " + e.Message); Initialized = false; }
        Debug.Log(Initialized ? "[Steam] initialised" : "[Steam] not running");
    }

    private void Update()
    {
        if (Initialized) Steamworks.SteamAPI.RunCallbacks();
    }

    private void OnApplicationQuit()
    {
        if (Initialized) Steamworks.SteamAPI.Shutdown();
        Initialized = false;
    }
}
