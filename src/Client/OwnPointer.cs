/*
 * Draws the local player's own cursor and steering arrow in the mirrored scene. Update reads
 * LocalInput's mouse state and maps the pixel position through SceneMirror into host coordinates
 * and a normalized position. The cursor is shown in mouse mode or within 1.5 seconds of the last
 * movement. The arrow needs mouse mode, a predicted mouse character that isn't paused, and the
 * game camera. Each piece is instantiated lazily, parented to the mirror root and reused. Hide
 * only deactivates them; Destroy removes them and restores MyColor.
 */
using CrawlOnline.Net;
using UnityEngine;

namespace CrawlOnline.Client
{
    // Both pieces are copies of live game prefabs: the plane cursor through the scene's camera, the world indicator at the avatar
    public static class OwnPointer
    {
        public static Color MyColor = new Color(0.35f, 0.95f, 0.95f);
        static GameObject s_cursor;
        static exSprite[] s_sprites;
        /// <summary>
        /// An impossible colour, so the first comparison with MyColor always triggers a tint.
        /// </summary>
        static Color s_applied = new Color(-1f, -1f, -1f, -1f);
        static exSprite s_arrow;

        public static void Update(ClientSession cs)
        {
            var m = cs.Mirror;
            var si = Singleton<SystemInput>.m_instance;
            if (m == null || si == null) { Hide(); return; }
            float now = Time.realtimeSinceStartup;
            bool show = !LocalInput.Suppress && (LocalInput.MouseMode || now - LocalInput.MouseMovedAt < 1.5f);
            Vector2 host;
            Vector2 norm;
            m.PointerToHost(LocalInput.MousePx, out host, out norm);
            UpdateCursor(m, si, show, host);
            UpdateArrow(cs, m, si, show && LocalInput.MouseMode, host, norm);
        }

        static void UpdateCursor(SceneMirror mirror, SystemInput si, bool show, Vector2 px)
        {
            Camera cam = null;
            if (!show || si.m_prefabMouseCursor == null || !mirror.TryGetCamera(mirror.MenuCameraId, out cam))
            {
                if (s_cursor != null && s_cursor.activeSelf) { s_cursor.SetActive(false); }
                return;
            }
            if (s_cursor == null)
            {
                s_cursor = Object.Instantiate(si.m_prefabMouseCursor);
                s_cursor.name = "Own Cursor";
                s_cursor.transform.SetParent(mirror.Root.transform, true);
                s_sprites = s_cursor.GetComponentsInChildren<exSprite>(true);
                // Resetting here makes a freshly created cursor get tinted.
                s_applied = new Color(-1f, -1f, -1f, -1f);
            }
            if (!s_cursor.activeSelf) { s_cursor.SetActive(true); }
            var pos = cam.ScreenToWorldPoint(new Vector3(px.x, px.y, 0f));
            // Sets z one unit beyond the camera's near clip distance along z.
            pos.z = cam.transform.position.z + cam.nearClipPlane + 1f;
            s_cursor.transform.position = pos;
            // Sprites are retinted only when MyColor changes, and each keeps its own alpha.
            if (s_applied != MyColor)
            {
                s_applied = MyColor;
                foreach (var sp in s_sprites)
                {
                    if (sp == null) { continue; }
                    sp.color = new Color(MyColor.r, MyColor.g, MyColor.b, sp.color.a);
                    sp.Commit();
                }
            }
        }

        // The arrow keeps its free world direction, but its fade scales with the distance to the pointer;
        // at the hard screen sides it stays fully shown
        static void UpdateArrow(ClientSession cs, SceneMirror mirror, SystemInput si, bool steer, Vector2 px, Vector2 norm)
        {
            var prefab = si.m_prefabMouseDirectionIndicator;
            Vector2 feetHost = Vector2.zero;
            Vector2 originHost = Vector2.zero;
            Vector2 dir = Vector2.zero;
            PredictionAnchor anchor = null;
            Camera cam = null;
            float dist = 0f;
            // Short-circuit order matters: anchor is read only after TryGetMouseCharacter
            // succeeds, and cam is set only when every earlier test passes.
            bool show = steer && prefab != null
                && cs.Prediction.TryGetMouseCharacter(out feetHost, out anchor) && !anchor.Paused
                && mirror.TryGetCamera(mirror.GameCameraId, out cam);
            if (show)
            {
                // The arrow starts AimOffsetY above the character's feet.
                originHost = feetHost + new Vector2(0f, anchor.AimOffsetY);
                var mhost = (Vector2)cam.ScreenToWorldPoint(new Vector3(px.x, px.y, 0f));
                dir = mhost - originHost;
                dist = dir.magnitude;
                // A near-zero distance leaves dir zero instead of dividing by almost nothing.
                dir = dist > 1e-5f ? dir / dist : Vector2.zero;
                // With MouseEdge 0.05, a norm.x of 0.03 or 0.97 forces dist to 100.
                if (norm.x <= anchor.MouseEdge || norm.x >= 1f - anchor.MouseEdge) { dist = 100f; }
                // A pointer closer than the fade radius minimum hides the arrow.
                show = dist >= si.m_mouseArrowFadeRadius.m_min;
            }
            if (!show)
            {
                if (s_arrow != null && s_arrow.gameObject.activeSelf) { s_arrow.gameObject.SetActive(false); }
                return;
            }
            if (s_arrow == null)
            {
                var go = Object.Instantiate(prefab);
                go.name = "Own Steering Arrow";
                go.transform.SetParent(mirror.Root.transform, true);
                s_arrow = go.GetComponent<exSprite>();
                // A prefab without exSprite is destroyed; s_arrow stays null, so creation is tried
                // again on the next call.
                if (s_arrow == null) { Object.Destroy(go); return; }
            }
            var t = s_arrow.transform;
            if (!s_arrow.gameObject.activeSelf) { s_arrow.gameObject.SetActive(true); }
            t.position = new Vector3(originHost.x, originHost.y, 0f);
            // A zero direction keeps the previous rotation.
            if (dir.sqrMagnitude > 0f) { t.rotation = dir.GetDirectionRotation(); }
            var a = new Color(MyColor.r, MyColor.g, MyColor.b,
                Utils.Interpolate(0f, 1f, si.m_mouseArrowFadeRadius.m_min, si.m_mouseArrowFadeRadius.Max, dist));
            // Commit runs only when the colour actually changed.
            if (s_arrow.color != a) { s_arrow.color = a; s_arrow.Commit(); }
        }

        public static void Hide()
        {
            if (s_cursor != null && s_cursor.activeSelf) { s_cursor.SetActive(false); }
            if (s_arrow != null && s_arrow.gameObject.activeSelf) { s_arrow.gameObject.SetActive(false); }
        }

        public static void Destroy()
        {
            if (s_cursor != null) { Object.Destroy(s_cursor); }
            if (s_arrow != null) { Object.Destroy(s_arrow.gameObject); }
            s_cursor = null;
            s_arrow = null;
            s_sprites = null;
            // MyColor returns to its default cyan, so the next session starts untinted by any
            // earlier change.
            MyColor = new Color(0.35f, 0.95f, 0.95f);
        }
    }
}
