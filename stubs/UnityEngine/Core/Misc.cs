// Stand-in for the Unity engine's LayerMask, Resources, Random and the SerializeField attribute.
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
        /// <summary>
        /// Only Unity's built-in layer names are known, so names a project gives other layers come
        /// back empty here.
        /// </summary>
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? s_names[layer] ?? "" : ""; }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>();
            foreach (Object o in new List<Object>(Object.s_live.Values)) if (type.IsInstanceOfType(o)) list.Add(o);
            return Object.__Typed(list, type);
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.__AllLive<T>().ToArray(); }
    }

    public static class Random
    {
        static System.Random s_rng = new System.Random();
        public static int Range(int min, int max) { return max <= min ? min : s_rng.Next(min, max); }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
