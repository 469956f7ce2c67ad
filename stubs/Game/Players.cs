// Stand-in for the host game's players: SystemPlayers (four PlayerData slots and their controller
// assignment), PlayerData/PlayerSetup, and the character behaviours Player, PlayerMovement (moves
// its Rigidbody from its controller's stick), Health (damage rumbles the player's InControl
// device), ColorSwapper (recolours the character's texture in the player's colour) and Hazard.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

/// <summary>
/// SystemPlayers owns four PlayerData slots, and a controller belongs to at most one active human
/// slot, so assigning it first unassigns any other holder; the mouse counts as the keyboard.
/// FindUnassignedPlayer prefers an inactive slot, then a bot's. PlayerMovement moves its velocity
/// toward stick times speed at the acceleration, reverse or deceleration rate; with speed 40,
/// acceleration 300 and a 0.1 s frame, it moves by 30. It then decays the impulse by friction and
/// clamps the position to m_bounds, and each *Final value replaces its base value only when
/// positive. Health clears the slot's GameObject on death and stops rumble after m_vibrateTime or
/// on destroy.
/// </summary>
[Serializable]
public class PlayerSetup
{
    public string m_name;
    public Color m_colour;
}

public class PlayerData
{
    public int Id;
    public eController ControllerId = eController.None;
    public bool IsActive;
    public bool IsBot;
    public bool IsTemporary;
    public bool IsHero;
    public bool IsAlive;
    public GameObject GameObject;
    public PlayerSetup Setup;
    public int ColourIndex;

    public bool IsActiveNonTemporary { get { return IsActive && !IsTemporary; } }

    public void Clear()
    {
        ControllerId = eController.None;
        IsActive = IsBot = IsTemporary = IsHero = IsAlive = false;
    }
}

public class SystemPlayers : Singleton<SystemPlayers>
{
    public PlayerData[] m_players;

    protected override void Awake()
    {
        base.Awake();
        m_players = new PlayerData[4];
        for (int i = 0; i < m_players.Length; i++)
            m_players[i] = new PlayerData { Id = i, ColourIndex = i, Setup = new PlayerSetup { m_name = "P" + (i + 1), m_colour = Colour(i) } };
    }

    public static Color Colour(int index)
    {
        Color[] cols = Constants.Get != null ? Constants.Get.m_playerColours : null;
        return cols != null && cols.Length > 0 ? cols[index % cols.Length] : Color.white;
    }

    public static PlayerData GetPlayer(int id)
    {
        SystemPlayers sp = m_instance;
        return sp != null && id >= 0 && id < sp.m_players.Length ? sp.m_players[id] : null;
    }

    public static int GetMaxPlayers() { return m_instance != null ? m_instance.m_players.Length : 0; }

    // The mouse belongs to whoever plays on the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static PlayerData GetPlayerWithController(eController controller)
    {
        if (m_instance == null || controller == eController.None) return null;
        if (controller == eController.Mouse) controller = eController.Keyboard;
        foreach (PlayerData p in m_instance.m_players)
            if (p.IsActive && !p.IsBot && p.ControllerId == controller) return p;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int FindUnassignedPlayer()
    {
        for (int i = 0; i < m_players.Length; i++) if (!m_players[i].IsActive) return i;
        for (int i = 0; i < m_players.Length; i++) if (m_players[i].IsBot) return i;
        return -1;
    }

    // A controller joining: the first free slot, or -1 when full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AssignPlayer(eController controllerId)
    {
        PlayerData have = GetPlayerWithController(controllerId);
        if (have != null) return have.Id;
        int id = FindUnassignedPlayer();
        if (id >= 0) AssignPlayer(id, controllerId);
        return id;
    }

    public void AssignPlayer(int playerId, eController controllerId)
    {
        PlayerData p = GetPlayer(playerId);
        if (p == null) return;
        PlayerData other = GetPlayerWithController(controllerId);
        if (other != null && other != p) UnassignPlayer(other.Id);
        p.ControllerId = controllerId;
        p.IsActive = true;
        p.IsBot = false;
        p.IsTemporary = false;
        Debug.Log("[Game] P" + (playerId + 1) + " assigned to " + controllerId);
        if (SystemMain.GetIsGameLevel() && p.GameObject == null && Singleton<SystemLevel>.Get != null)
            Singleton<SystemLevel>.Get.SpawnPlayer(p);
    }

    public void AssignBot(int playerId)
    {
        PlayerData p = GetPlayer(playerId);
        if (p == null) return;
        p.ControllerId = eController.None;
        p.IsActive = p.IsBot = true;
        p.IsTemporary = false;
    }

    public void UnassignPlayer(int playerId)
    {
        PlayerData p = GetPlayer(playerId);
        if (p == null) return;
        if (p.GameObject != null) Destroy(p.GameObject);
        p.GameObject = null;
        p.Clear();
        Debug.Log("[Game] P" + (playerId + 1) + " unassigned");
    }

    public void UnassignAll()
    {
        for (int i = 0; i < m_players.Length; i++) UnassignPlayer(i);
    }

    // A player leaving during play: a bot takes over the character.
    public void DropOut(int playerId)
    {
        PlayerData p = GetPlayer(playerId);
        if (p == null || !p.IsActive) return;
        p.IsBot = true;
        p.ControllerId = eController.None;
    }

    // Attract mode fills empty slots with temporary bots; they leave with it.
    public void StartAttractMode()
    {
        foreach (PlayerData p in m_players)
            if (!p.IsActive) { AssignBot(p.Id); p.IsTemporary = true; }
    }

    public void EndAttractMode()
    {
        foreach (PlayerData p in m_players)
            if (p.IsActive && p.IsTemporary) UnassignPlayer(p.Id);
    }

    public int GetActiveCount()
    {
        int n = 0;
        foreach (PlayerData p in m_players) if (p.IsActive) n++;
        return n;
    }
}

public class Player : MonoBehaviour
{
    public int m_playerId = -1;
    public Vector3[] m_attackSpawnNodes = { new Vector3(0f, 6f, 0f) };

    public PlayerData Data { get { return SystemPlayers.GetPlayer(m_playerId); } }

    public Vector3 GetAttackSpawnNode(int index)
    {
        if (m_attackSpawnNodes == null || m_attackSpawnNodes.Length == 0) return Vector3.zero;
        return m_attackSpawnNodes[index < 0 || index >= m_attackSpawnNodes.Length ? 0 : index];
    }

    // Alt cycles the player's colour; the character's texture is recoloured.
    private void Update()
    {
        PlayerData d = Data;
        if (d == null || d.IsBot || SystemTime.Paused || !SystemInput.InputDown(eInput.Alt, d.ControllerId)) return;
        d.ColourIndex++;
        d.Setup.m_colour = SystemPlayers.Colour(d.ColourIndex);
        foreach (ColorSwapper cs in GetComponentsInChildren<ColorSwapper>(true)) cs.SetColour(d.Setup.m_colour);
    }
}

public class PlayerMovement : MonoBehaviour
{
    public Rigidbody m_body;
    public Vector2 m_velocity;
    public Vector2 m_impulse;
    public Vector2 m_faceDirection = Vector2.right;
    public float m_speedMax = 40f, m_speedMaxFinal;
    public float m_acceleration = 300f, m_accelerationFinal;
    public float m_accelerationReverse = 500f;
    public float m_deceleration = 250f, m_decelerationFinal;
    public float m_friction = 250f, m_frictionFinal;
    public float m_inputMultiplier = -1f;
    public float m_animTagVelocity;
    public bool m_animMoveFree = true;
    public bool m_inputOverrideEnabled;
    public Vector2 m_inputOverride;
    public List<string> m_dontMoveList = new List<string>();
    public Rect m_bounds = new Rect(-150f, -70f, 300f, 140f);

    private void Awake()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        Player pl = GetComponent<Player>();
        PlayerData d = pl != null ? pl.Data : null;
        float h = Time.deltaTime;
        if (d == null || h <= 0f) return;
        Vector2 input = m_inputOverrideEnabled ? m_inputOverride : SystemInput.GetAxes(d.ControllerId);
        if (!m_dontMoveList.Empty() || SystemTime.Paused || d.IsBot) input = Vector2.zero;
        if (input.sqrMagnitude > 1f) input = input.normalized;
        if (input.sqrMagnitude > 0.0025f)
        {
            Vector2 want = input.normalized;
            m_faceDirection = SystemInput.GetAngleSmoothingEnabled(d.ControllerId)
                ? Vector2.Lerp(m_faceDirection, want, Mathf.Clamp01(h * 20f)).normalized : want;
        }
        float speed = m_speedMaxFinal > 0f ? m_speedMaxFinal : m_speedMax;
        float accel = m_accelerationFinal > 0f ? m_accelerationFinal : m_acceleration;
        float decel = m_decelerationFinal > 0f ? m_decelerationFinal : m_deceleration;
        Vector2 target = input * speed;
        float rate = input.sqrMagnitude > 0f ? (Vector2.Dot(target, m_velocity) < 0f ? m_accelerationReverse : accel) : decel;
        m_velocity = Vector2.MoveTowards(m_velocity, target, rate * h);
        m_impulse = Vector2.MoveTowards(m_impulse, Vector2.zero, m_friction * h);
        // The cave walls hold everyone inside the level's bounds.
        Vector3 pos = m_body != null ? m_body.position : transform.position;
        Vector2 next = (Vector2)pos + (m_velocity + m_impulse) * h;
        next = new Vector2(Mathf.Clamp(next.x, m_bounds.xMin, m_bounds.xMax), Mathf.Clamp(next.y, m_bounds.yMin, m_bounds.yMax));
        if (m_body != null)
        {
            m_body.velocity = m_velocity + m_impulse;
            m_body.position = new Vector3(next.x, next.y, pos.z);
        }
        transform.position = new Vector3(next.x, next.y, pos.z);
    }
}

public class Health : MonoBehaviour
{
    public float m_maxHealth = 5f;
    public float m_health = 5f;
    public float m_vibrateTime = 0.25f;
    float m_vibrateUntil;
    InputDevice m_vibrating;

    // Returns whether this damage killed the character.
    public bool Damage(float amount, GameObject source)
    {
        if (m_health <= 0f) return false;
        m_health = Mathf.Max(0f, m_health - amount);
        Player pl = GetComponent<Player>();
        PlayerData d = pl != null ? pl.Data : null;
        Vibrate(d, amount >= m_health ? 1f : 0.5f);
        Debug.Log("[Game] " + name + " took " + amount + " damage" + (source != null ? " from " + source.name : "") + ", health " + m_health);
        if (m_health > 0f) return false;
        if (d != null) { d.IsAlive = false; d.GameObject = null; }
        Destroy(gameObject);
        return true;
    }

    public bool DamageNoSource(float amount) { return Damage(amount, null); }

    void Vibrate(PlayerData d, float strength)
    {
        if (d == null || !SystemInput.IsController(d.ControllerId)) return;
        IList<InputDevice> devs = InputManager.Devices;
        int i = (int)d.ControllerId;
        if (devs == null || i >= devs.Count || devs[i] == null) return;
        m_vibrating = devs[i];
        m_vibrating.Vibrate(strength, strength);
        m_vibrateUntil = Time.realtimeSinceStartup + m_vibrateTime;
    }

    private void Update()
    {
        if (m_vibrating != null && Time.realtimeSinceStartup >= m_vibrateUntil) { m_vibrating.Vibrate(0f, 0f); m_vibrating = null; }
    }

    private void OnDestroy()
    {
        if (m_vibrating != null) m_vibrating.Vibrate(0f, 0f);
    }
}

// Copies m_source into m_texture with the key colour (pure white) replaced by m_colour.
public class ColorSwapper : MonoBehaviour
{
    public Texture2D m_source;
    public Texture2D m_texture;
    public Color m_colour = Color.white;

    public void SetColour(Color c)
    {
        m_colour = c;
        Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Apply()
    {
        if (m_source == null || m_texture == null) return;
        Color[] px = m_source.GetPixels();
        for (int i = 0; i < px.Length; i++)
            if (px[i].a > 0f && px[i].r >= 0.99f && px[i].g >= 0.99f && px[i].b >= 0.99f)
                px[i] = new Color(m_colour.r, m_colour.g, m_colour.b, px[i].a);
        m_texture.SetPixels(px);
        m_texture.Apply();
    }
}

// Spikes: damage to every character whose collider overlaps, once per m_interval.
public class Hazard : MonoBehaviour
{
    public float m_damage = 1f;
    public float m_interval = 0.5f;
    float m_next;

    private void Update()
    {
        if (SystemTime.Paused || Time.time < m_next) return;
        Collider mine = GetComponent<Collider>();
        if (mine == null) return;
        bool hit = false;
        foreach (Health h in FindObjectsOfType<Health>())
        {
            Collider c = h.GetComponent<Collider>();
            if (c != null && c.bounds.Intersects(mine.bounds)) { h.Damage(m_damage, gameObject); hit = true; }
        }
        if (hit) { m_next = Time.time + m_interval; SystemAudio.PlayCue(GameContent.CueHit, transform); }
    }
}
