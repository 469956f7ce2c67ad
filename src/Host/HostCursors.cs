/*
 * Keeps one pointer object and one direction arrow per client slot in step with the host's client
 * list each time Update runs. Update walks HostSession.Clients by index, tears down entries for
 * empty slots, creates entries lazily, then drives the arrow through UpdateArrow and positions and
 * tints the cursor. All objects live in the static s_entries map keyed by slot and are registered
 * in SceneCapture.OwnerOverrides by instance ID. Destroy and Clear remove those registrations
 * before destroying the objects, so the map never holds IDs of dead objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CrawlOnline.Host {
// Each connected client's screen cursor and mouse direction arrow, spawned on the host.
// Ownership is by client slot: each object is registered in `SceneCapture.OwnerOverrides`
// under that slot so it is attributed to the client it belongs to.
public static class HostCursors {
	/// <summary>
	/// Seconds after the client's last mouse activity before its cursor hides, unless the client is
	/// steering.
	/// </summary>
	const float IdleHide = 1.5f;
	/// <summary>
	/// Added to the client index to form the owner slot, so client 2's cursor is attributed to slot
	/// 34 and its arrow to slot 50. The two ranges stay apart only while the index is below 16.
	/// </summary>
	public const int CursorBaseSlot = 32;
	public const int ArrowBaseSlot = 48;
	/// <summary>
	/// Keyed by client index, the same index as HostSession.Clients; DebugPlace writes to the same
	/// map.
	/// </summary>
	static readonly Dictionary<int, Entry> s_entries = new Dictionary<int, Entry>();
	sealed class Entry {
		public GameObject Cursor;
		public exSprite[] CursorSprites;
		public exSprite Arrow;
		// Tint currently applied, so the roster is only rebroadcast when it actually changes.
		public Color Color = new Color(-1, -1, -1, -1);
	}

	public static void Update(HostSession host) {
		float now = Time.realtimeSinceStartup;
		SystemInput si = Singleton<SystemInput>.m_instance;
		GameObject cursorPrefab = si != null ? si.m_prefabMouseCursor : null;
		GameObject arrowPrefab = si != null ? si.m_prefabMouseDirectionIndicator : null;
		Camera cam = null;
		// A throwing camera lookup leaves cam null, which hides every cursor this frame while
		// arrows still update.
		try { cam = SystemMain.GetCameraMenu(); } catch { }

		for (int i = 0; i < host.Clients.Length; i++) {
			HostSession.Client c = host.Clients[i];
			Entry e;
			s_entries.TryGetValue(i, out e);
			if (c == null) { if (e != null) { Destroy(e); s_entries.Remove(i); } continue; }
			if (e == null) s_entries[i] = e = new Entry();

			// The first pad in mouse mode with a valid mouse drives this client's arrow.
			NetGamepad mouseOwner = null;
			foreach (NetGamepad p in c.Pads)
				if (p != null && p.MouseMode && p.MouseValid) { mouseOwner = p; break; }
			Vector2 dir = Vector2.zero;
			float dist = 0f;
			Vector3 origin = Vector3.zero;
			// Without a mouse pad, or when GameDirection returns false, steering is false and dir,
			// dist and origin stay zero.
			bool steering = mouseOwner != null && RemoteMouse.GameDirection(mouseOwner, out dir, out dist, out origin);

			// The arrow is updated before the visibility test so it keeps working while the cursor
			// is hidden.
			UpdateArrow(e, arrowPrefab, si, steering, dir, dist, origin, i);

			// && binds tighter than ||, so recent activity or steering decides visibility once
			// config, camera and prefab are all present. Example: with MouseAt 2 s ago and no
			// steering, 2 >= 1.5 hides the cursor.
			bool show = Plugin.CfgShowCursors.Value && cam != null && cursorPrefab != null && (c.MouseActive && now - c.MouseAt < IdleHide || steering);
			if (!show) {
				if (e.Cursor != null && e.Cursor.activeSelf) e.Cursor.SetActive(false);
				continue;
			}

			if (e.Cursor == null) {
				e.Cursor = Object.Instantiate(cursorPrefab);
				e.Cursor.name = "Online Cursor " + c.Name;
				Object.DontDestroyOnLoad(e.Cursor);
				SceneCapture.OwnerOverrides[e.Cursor.GetInstanceID()] = CursorBaseSlot + i;
				e.CursorSprites = e.Cursor.GetComponentsInChildren<exSprite>(true);
				// A fresh object has untinted sprites, so the sentinel is restored to force the
				// tint below.
				e.Color = new Color(-1, -1, -1, -1);
			}
			if (!e.Cursor.activeSelf) e.Cursor.SetActive(true);

			// MousePos is normalised 0..1; (0.5, 0.25) on a 1920x1080 screen gives the screen
			// point (960, 270).
			Vector3 screen = new Vector3(c.MousePos.x * Screen.width, c.MousePos.y * Screen.height, 0);
			Vector3 world = cam.ScreenToWorldPoint(screen);
			world.z = cam.transform.position.z + cam.nearClipPlane + 1;
			e.Cursor.transform.position = world;

			// Tint the pointer in the client's colour, keeping each sprite's own alpha. Only
			// applied (and the roster marked dirty) when the tint changed.
			Color tint = PointerColor(HostSession.ClientColor(c));
			if (tint != e.Color) {
				e.Color = tint;
				// A change here also changes what the roster reports, so it is marked for
				// rebroadcast.
				host.MarkRosterDirty();
				foreach (exSprite cs in e.CursorSprites)
					if (cs != null) cs.color = new Color(tint.r, tint.g, tint.b, cs.color.a);
			}
		}
	}

	// Drives this client's own direction arrow, built from the game's direction-indicator prefab.
	// It is hidden unless the client is steering at least the fade radius's minimum away, points
	// along the client's direction, takes the client's tint and fades in with distance.
	static void UpdateArrow(Entry e, GameObject prefab, SystemInput si, bool steering, Vector2 dir, float dist, Vector3 origin, int slot) {
		// Hidden when not steering, when the prefab or SystemInput is missing, or when dist is
		// below the fade radius minimum.
		if (!(steering && prefab != null && si != null && dist >= si.m_mouseArrowFadeRadius.m_min)) {
			if (e.Arrow != null && e.Arrow.gameObject.activeSelf) e.Arrow.gameObject.SetActive(false);
			return;
		}
		if (e.Arrow == null) {
			GameObject go = Object.Instantiate(prefab);
			Object.DontDestroyOnLoad(go);
			e.Arrow = go.GetComponent<exSprite>();
			// A prefab without an exSprite on its root is discarded, and the creation is retried
			// on the next Update.
			if (e.Arrow == null) { Object.Destroy(go); return; }
			SceneCapture.OwnerOverrides[go.GetInstanceID()] = ArrowBaseSlot + slot;
		}
		Transform t = e.Arrow.transform;
		if (!e.Arrow.gameObject.activeSelf) e.Arrow.gameObject.SetActive(true);
		t.position = new Vector3(origin.x, origin.y, 0);
		// A zero direction has no angle, so the previous rotation is kept.
		t.rotation = dir.sqrMagnitude > 0 ? ExtentionMethods.GetDirectionRotation(dir) : t.rotation;
		// Until the cursor has been tinted once, the arrow keeps its own colour and only its alpha
		// changes.
		Color c0 = e.Color.r >= 0 ? e.Color : e.Arrow.color;
		e.Arrow.color = new Color(c0.r, c0.g, c0.b, Utils.Interpolate(0, 1f, si.m_mouseArrowFadeRadius.m_min, si.m_mouseArrowFadeRadius.Max, dist));
	}

	// Places one pointer sprite for `slot` and logs what was created, for debugging.
	public static void DebugPlace(int slot, Vector2 pos, Color color) {
		SystemInput si = Singleton<SystemInput>.m_instance;
		GameObject prefab = si != null ? si.m_prefabMouseCursor : null;
		Camera cam = SystemMain.GetCameraMenu();
		Plugin.Log.LogInfo("[Cursor] prefab=" + (prefab != null ? prefab.name : "null") + " cam=" + (cam != null ? cam.name : "null"));
		if (prefab == null || cam == null) return;
		Entry e;
		// No OwnerOverrides entry is made here. If a connected client holds this slot, Update
		// reuses the object, and removes it once that slot is empty.
		if (!s_entries.TryGetValue(slot, out e)) s_entries[slot] = e = new Entry();
		if (e.Cursor == null) {
			e.Cursor = Object.Instantiate(prefab);
			Object.DontDestroyOnLoad(e.Cursor);
			e.CursorSprites = e.Cursor.GetComponentsInChildren<exSprite>(true);
		}
		e.Cursor.SetActive(true);
		Vector3 world = cam.ScreenToWorldPoint(new Vector3(pos.x * Screen.width, pos.y * Screen.height, 0));
		world.z = cam.transform.position.z + cam.nearClipPlane + 1;
		e.Cursor.transform.position = world;
		foreach (exSprite cs in e.CursorSprites)
			if (cs != null) cs.color = new Color(color.r, color.g, color.b, cs.color.a);
		Renderer r = e.Cursor.GetComponentInChildren<Renderer>();
		Plugin.Log.LogInfo("[Cursor] placed at " + world + " layer=" + e.Cursor.layer + " sprites=" + e.CursorSprites.Length
			+ " renderer=" + (r != null ? r.enabled + "/" + r.isVisible : "none"));
	}

	static void Destroy(Entry e) {
		// The override is removed before destruction because the instance ID is only available
		// while the object reference is still valid.
		if (e.Cursor != null) { SceneCapture.OwnerOverrides.Remove(e.Cursor.GetInstanceID()); Object.Destroy(e.Cursor); }
		if (e.Arrow != null) { SceneCapture.OwnerOverrides.Remove(e.Arrow.gameObject.GetInstanceID()); Object.Destroy(e.Arrow.gameObject); }
	}

	// The configured colour blended a little towards white at full alpha, so dark colours
	// stay visible as a pointer.
	public static Color PointerColor(Color c) {
		// Pure red (1, 0, 0) becomes (1, 0.4, 0.4) with alpha 1.
		Color tinted = Color.Lerp(c, Color.white, 0.4f);
		tinted.a = 1;
		return tinted;
	}

	public static void Clear() {
		foreach (Entry e in s_entries.Values) Destroy(e);
		s_entries.Clear();
	}
}
}
