using UnityEngine;

namespace CrawlOnline.Host
{
    // Host-side, mouse-mode only: resolve a controller's reported mouse position
    // to (a) a menu world position and (b) a game-mouse direction + distance,
    // without disturbing the game's single Input.mousePosition global.
    public static class RemoteMouse
    {
        // The game's mouse-driven menu controller: index 8 of SystemInput.m_controllerInput
        // (0-3 are pads, 4-7 keyboards).
        public const eController VirtualPad = (eController)8;

        // Set while building/polling one remote client; mouse patches read this.
        public static NetGamepad Context;

        // The mouse device driving the given local player, or null (not the
        // host's own player / no mouse device / not a valid position this pass).
        public static NetGamepad ForPlayer(int playerId)
        {
            if (!DeviceView.Active || playerId < 0) return null;
            PlayerData p = SystemPlayers.GetPlayer(playerId);
            if (p == null || !p.IsActive) return null;
            int dev = (int)p.ControllerId;
            // Only device indices 0..3 are looked up.
            if (dev < 0 || dev > 3) return null;
            NetGamepad g = DeviceView.FindByDeviceIndex(dev);
            if (g == null || !g.MouseMode || !g.MouseValid) return null;
            return g;
        }

        // 0..1 -> screen pixels.
        public static Vector2 ScreenPx(NetGamepad g)
        {
            // MousePos is 0..1 per axis; (0.5, 0.25) at 1920x1080 gives (960, 270).
            return new Vector2(g.MousePos.x * Screen.width, g.MousePos.y * Screen.height);
        }

        // Menu point this controller's pointer is over, for hover/raycast.
        public static Vector2 MenuWorldPos(NetGamepad g)
        {
            Camera cam = SystemMain.GetCameraMenu();
            // Without a menu camera, return a far-off point so the pointer hovers nothing.
            if (cam == null) return new Vector2(-99999f, -99999f);
            Vector2 px = ScreenPx(g);
            return cam.ScreenToWorldPoint(new Vector3(px.x, px.y, 0f));
        }

        // Exact analog of SystemInput.Raw GetAimDirectionModifier for a
        // controller's mouse, computed from the received position with zero
        // host-global involvement (matches the host-local mouse-mode path).
        public static bool GameDirection(NetGamepad g, out Vector2 dir, out float dist, out Vector3 origin)
        {
            // Outputs are zeroed first so every early false return leaves zero direction, distance
            // and origin.
            dir = Vector2.zero;
            dist = 0f;
            origin = Vector3.zero;

            // While paused there is no aim.
            if (g.DeviceIndex < 0 || g.DeviceIndex > 3 || SystemTime.Paused) return false;

            PlayerData p = SystemPlayers.GetPlayerWithController((eController)g.DeviceIndex);
            if (p == null || p.GameObject == null) return false;

            Camera main = SystemMain.GetCameraMain();
            Camera menu = SystemMain.GetCameraMenu();
            SystemInput si = Singleton<SystemInput>.m_instance;
            if (main == null || si == null) return false;

            Player player = p.GameObject.GetComponent<Player>();
            if (player == null) return false;

            // Mouse-match the spawn pivot (y-only weapon offset), like SystemInput.
            Vector2 attackOffset = new Vector2(0f, player.GetAttackSpawnNode(-1).y);
            origin = p.GameObject.transform.position + (Vector3)attackOffset;

            Vector2 px = ScreenPx(g);
            dir = (Vector2)main.ScreenToWorldPoint(new Vector3(px.x, px.y, 0f)) - (Vector2)origin;
            dist = Utils.NormalizeMag(ref dir);

            // Mouse edge deadzone -> force max aim at the screen edge.
            if (menu != null)
            {
                float edgePx = Screen.width * Utils.NormalizeScreenRatioTo1080X(menu, si.m_mouseEdgeScreenWidthMult);
                // A pointer within edgePx of either side counts as a distance of 100, whatever its
                // real distance to the player.
                if (px.x <= edgePx || px.x >= Screen.width - edgePx) dist = 100f;
            }

            // Inside the deadzone, or inside the arrow fade radius when an indicator prefab
            // exists, the result is still true but with no aim.
            if (dist < si.m_mouseDeadZone.m_min ||
                (si.m_prefabMouseDirectionIndicator != null && dist < si.m_mouseArrowFadeRadius.m_min))
            {
                dir = Vector2.zero;
            }
            else
            {
                // Aim strength runs from m_mouseMinRunSpeed to 1 across the deadzone range.
                dir = dir * Utils.Interpolate(si.m_mouseMinRunSpeed, 1f, si.m_mouseDeadZone.m_min, si.m_mouseDeadZone.Max, dist);
            }
            return true;
        }
        // Which local player a server input claims. -1 = unknown
        // (multiple remote players) -> don't consume.
        public static int ContextPlayer = -1;
    }
}
