// Stand-in for the Unity engine's LayerMask, Resources, Random and the script attributes
// (SerializeField, HideInInspector, RequireComponent, ...).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
        }
        int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? s_names[layer] ?? "" : ""; }
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
        // The game stand-in names its layers (the project's Tags and Layers settings).
        public static void __SetLayerName(int layer, string name) { s_names[layer] = name; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (Object o in new List<Object>(Object.s_live.Values)) if (type.IsInstanceOfType(o)) list.Add(o);
            return Object.__Typed(list, type);
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.__AllLive<T>().ToArray(); }

        // The game stand-in files its assets under a Resources path.
        public static void __Add(string path, Object asset) { s_assets[path] = asset; }
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static Object Load(string path, Type systemTypeInstance)
        {
            Object o;
            return s_assets.TryGetValue(path, out o) && o != null && systemTypeInstance.IsInstanceOfType(o) ? o : null;
        }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
    }

    public static class Random
    {
        static System.Random s_rng = new System.Random();
        public static void InitState(int seed) { s_rng = new System.Random(seed); }
        public static float value { get { return (float)s_rng.NextDouble(); } }
        public static float Range(float min, float max) { return min + (float)s_rng.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }
        public static Vector2 insideUnitCircle
        {
            get { double a = s_rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(s_rng.NextDouble()); return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r)); }
        }
        public static Vector3 onUnitSphere
        {
            get { double z = s_rng.NextDouble() * 2 - 1, a = s_rng.NextDouble() * Math.PI * 2, r = Math.Sqrt(1 - z * z); return new Vector3((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)), (float)z); }
        }
        public static Vector3 insideUnitSphere { get { return onUnitSphere * (float)Math.Pow(s_rng.NextDouble(), 1.0 / 3.0); } }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
}
