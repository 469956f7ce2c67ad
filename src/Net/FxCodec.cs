using System;
using System.Collections.Generic;
using System.Reflection;
using CrawlOnline.Util;
using UnityEngine;

namespace CrawlOnline.Net
{
    /// <summary>
    /// Reflection codec for a camera's image-effect components. Each value goes on the wire behind
    /// a type-code byte, so a guest that lacks the component type, or whose field has another
    /// type, can still step over the value.
    /// </summary>
    public static class FxCodec
    {
        // Type codes. 0 = not sent (the value is the lone code byte). String, Shader, Texture and
        // float[] write their own null, so a null field still arrives as null.
        public const byte TBool = 1, TInt = 2, TFloat = 3, TEnum = 4, TString = 5, TVec2 = 6, TVec3 = 7, TVec4 = 8,
            TColor = 9, TRect = 10, TShader = 11, TTexture = 12, TFloatArray = 13;

        private static readonly Dictionary<Type, bool> s_isEffect = new Dictionary<Type, bool>();
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>A MonoBehaviour with an OnRenderImage message, in its own class or a base.</summary>
        public static bool IsImageEffect(Type t)
        {
            bool r;
            if (s_isEffect.TryGetValue(t, out r)) return r;
            r = false;
            if (typeof(MonoBehaviour).IsAssignableFrom(t))
                // Private methods of a base class are only found by asking that class itself.
                for (Type ty = t; ty != null && ty != typeof(MonoBehaviour) && !r; ty = ty.BaseType)
                    r = ty.GetMethod("OnRenderImage", Declared) != null;
            s_isEffect[t] = r;
            return r;
        }

        /// <summary>
        /// The instance fields Unity would serialise: public or [SerializeField], not
        /// [NonSerialized] and not readonly, from the type and its bases below MonoBehaviour.
        /// </summary>
        public static FieldInfo[] GetFields(Type t)
        {
            FieldInfo[] arr;
            if (s_fields.TryGetValue(t, out arr)) return arr;
            var list = new List<FieldInfo>();
            for (Type ty = t; ty != null && ty != typeof(MonoBehaviour); ty = ty.BaseType)
                foreach (FieldInfo fi in ty.GetFields(Declared))
                {
                    if (fi.IsInitOnly || fi.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) list.Add(fi);
                }
            arr = list.ToArray();
            s_fields[t] = arr;
            return arr;
        }

        public static byte TypeCode(Type t)
        {
            if (t == typeof(bool)) return TBool;
            if (t == typeof(int)) return TInt;
            if (t == typeof(float)) return TFloat;
            if (t.IsEnum) return TEnum;
            if (t == typeof(string)) return TString;
            if (t == typeof(Vector2)) return TVec2;
            if (t == typeof(Vector3)) return TVec3;
            if (t == typeof(Vector4)) return TVec4;
            if (t == typeof(Color)) return TColor;
            if (t == typeof(Rect)) return TRect;
            if (typeof(Shader).IsAssignableFrom(t)) return TShader;
            if (typeof(Texture).IsAssignableFrom(t)) return TTexture;
            if (t == typeof(float[])) return TFloatArray;
            return 0;
        }

        /// <summary>
        /// Writes the code byte and the value. Shaders and textures go as def ids from the given
        /// lookups, 0 for none.
        /// </summary>
        public static void WriteValue(ByteWriter w, byte code, object value, Func<Shader, int> shaderId, Func<Texture, int> textureId)
        {
            w.U8(code);
            switch (code)
            {
                case TBool: w.Bool((bool)value); break;
                case TInt: w.VarI((int)value); break;
                case TFloat: w.F32((float)value); break;
                case TEnum: w.VarI(Convert.ToInt32(value)); break;
                case TString: w.Str((string)value); break;
                case TVec2: w.Vec2((Vector2)value); break;
                case TVec3: w.Vec3((Vector3)value); break;
                case TVec4: w.Vec4((Vector4)value); break;
                case TColor: w.Col((Color)value); break;
                case TRect: w.Rect((Rect)value); break;
                case TShader: w.VarU((uint)shaderId((Shader)value)); break;
                case TTexture: w.VarU((uint)textureId((Texture)value)); break;
                case TFloatArray:
                    {
                        // Length + 1, so 0 stands for null as in ByteWriter.Str.
                        var a = (float[])value;
                        if (a == null) { w.VarU(0); break; }
                        w.VarU((uint)a.Length + 1);
                        for (int i = 0; i < a.Length; i++) w.F32(a[i]);
                        break;
                    }
            }
        }

        /// <summary>
        /// Reads one value written by WriteValue. With a null fieldType the value is only stepped
        /// over and null returned; shader and texture ids are then not resolved either. Enums
        /// come back as fieldType when that is an enum, else as int.
        /// </summary>
        public static object ReadValue(ByteReader r, Type fieldType, Func<int, Shader> shaderById, Func<int, Texture> textureById)
        {
            int code = r.U8();
            object v;
            switch (code)
            {
                case 0: return null;
                case TBool: v = r.Bool(); break;
                case TInt: v = r.VarI(); break;
                case TFloat: v = r.F32(); break;
                case TEnum:
                    {
                        int e = r.VarI();
                        v = fieldType != null && fieldType.IsEnum ? Enum.ToObject(fieldType, e) : (object)e;
                        break;
                    }
                case TString: v = r.Str(); break;
                case TVec2: v = r.Vec2(); break;
                case TVec3: v = r.Vec3(); break;
                case TVec4: v = r.Vec4(); break;
                case TColor: v = r.Col(); break;
                case TRect: v = r.Rect(); break;
                case TShader:
                    {
                        int id = (int)r.VarU();
                        v = fieldType != null && id != 0 ? shaderById(id) : null;
                        break;
                    }
                case TTexture:
                    {
                        int id = (int)r.VarU();
                        v = fieldType != null && id != 0 ? textureById(id) : null;
                        break;
                    }
                case TFloatArray:
                    {
                        uint tag = r.VarU();
                        if (tag == 0) { v = null; break; }
                        var a = new float[tag - 1];
                        for (int i = 0; i < a.Length; i++) a[i] = r.F32();
                        v = a;
                        break;
                    }
                default: throw new FormatException("unknown effect value type " + code);
            }
            return fieldType != null ? v : null;
        }
    }
}
