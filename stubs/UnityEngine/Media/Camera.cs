// Stand-in for the Unity engine's Camera: the cameras list (enabled, on active objects, by depth),
// their settings, and screen/viewport/world conversions from the camera's transform, size, rect and
// the Screen (orthographic and perspective). Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        float m_aspect = -1f;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in FindObjectsOfType(typeof(Camera))) list.Add((Camera)o);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }


        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public float aspect
        {
            // A set aspect is only kept while it is above zero, so setting zero or less brings
            // back the computed pixel width over height (1 when the height is zero); Unity instead
            // keeps any set aspect until ResetAspect, which this stub lacks.
            get { if (m_aspect > 0f) return m_aspect; Rect p = pixelRect; return p.height > 0f ? p.width / p.height : 1f; }
            set { m_aspect = value; }
        }

        // Half extents of the view at distance z in front of the camera.
        void HalfExtents(float z, out float hw, out float hh)
        {
            hh = orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            hw = hh * aspect;
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hw, hh;
            HalfExtents(position.z, out hw, out hh);
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, position.z);
            Transform t = transform;
            return t.position + t.rotation * local;
        }


        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }


        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }
    }
}
