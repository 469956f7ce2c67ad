// Stand-in for the host game's systems: SystemMain (level loading, new game, save-and-quit, the
// deload flag, attract mode flag, cameras), SystemMenu (prompts, attract mode), SystemTime (pause),
// SystemUsers/SystemSave (a primary user whose save is <GameStandIn.Dir>/save.txt), SystemUnlocks,
// SystemTutorial, SystemDeity/Deity and SystemLevel (level state, hero, monsters).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SystemMain : Singleton<SystemMain>
{
    public static readonly string[] GameLevels = { "Cave_01" };
    public Camera m_cameraMain;
    public Camera m_cameraMenu;
    public bool m_deloadInProgress;
    public bool m_attractMode;
    public bool m_newGame;
    public string m_currentLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadLevel(string levelName)
    {
        Debug.Log("[Game] loading level " + levelName);
        SystemAudio.StopAllSounds(0f);
        if (SystemTime.Paused) SystemTime.ResetPause();
        if (m_instance != null) m_instance.m_currentLevel = levelName;
        SceneManager.LoadScene(levelName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadLevel(int levelIndex)
    {
        if (m_instance != null) m_instance.m_currentLevel = null;
        SystemAudio.StopAllSounds(0f);
        SceneManager.LoadScene(levelIndex);
    }

    public static bool GetIsGameLevel()
    {
        return Array.IndexOf(GameLevels, SceneManager.GetActiveScene().name) >= 0;
    }

    public static bool GetDeloadInProgress() { return m_instance != null && m_instance.m_deloadInProgress; }
    public static Camera GetCameraMain() { return m_instance != null ? m_instance.m_cameraMain : null; }
    public static Camera GetCameraMenu() { return m_instance != null ? m_instance.m_cameraMenu : null; }
    public static void SetAttractMode(bool on) { if (m_instance != null) m_instance.m_attractMode = on; }
    public static void ResetNewGame() { if (m_instance != null) m_instance.m_newGame = false; }

    // Starts a game with the assigned players: the prologue first for a new save.
    public static void StartNewGame()
    {
        if (m_instance == null) return;
        m_instance.m_newGame = true;
        bool tutorial = SystemTutorial.GetShouldStartTutorial();
        Singleton<SystemTutorial>.Get.m_tutorialActive = tutorial;
        Debug.Log("[Game] new game" + (tutorial ? ": prologue" : ""));
        LoadLevel("Cave_01");
    }

    public static void SaveAndQuitLevel()
    {
        if (m_instance == null || m_instance.m_deloadInProgress) return;
        m_instance.StartCoroutine(m_instance.SaveAndQuit());
    }

    IEnumerator SaveAndQuit()
    {
        m_deloadInProgress = true;
        Debug.Log("[Game] save and quit");
        SystemTutorial tut = Singleton<SystemTutorial>.Get;
        User user = Singleton<SystemUsers>.Get.GetPrimaryUser();
        if (tut.m_tutorialActive && user != null) user.m_save.m_tutorialComplete = true;
        tut.m_tutorialActive = false;
        Singleton<SystemSave>.Get.SaveAllUsers();
        yield return null;
        yield return null;
        foreach (PlayerData p in Singleton<SystemPlayers>.Get.m_players)
        {
            p.GameObject = null;
            p.IsHero = false;
            if (p.IsBot && !p.IsTemporary) { p.Clear(); }
        }
        ResetNewGame();
        LoadLevel("SceneMenuMain");
        m_deloadInProgress = false;
    }
}

public class SystemTime : Singleton<SystemTime>
{
    static int s_pauseCount;
    public static bool Paused { get { return s_pauseCount > 0; } }

    public static void PauseGame() { s_pauseCount++; Time.timeScale = 0f; }
    public static void UnPauseGame()
    {
        if (s_pauseCount > 0) s_pauseCount--;
        if (s_pauseCount == 0) Time.timeScale = 1f;
    }
    public static void ResetPause() { s_pauseCount = 0; Time.timeScale = 1f; }
}

public class User
{
    public int m_id;
    public string m_name;
    public string m_savePath;
    public UserSaveData m_save = new UserSaveData();
}

[Serializable]
public class UserSaveData
{
    public List<string> m_unlocks = new List<string>();
    public bool m_tutorialComplete;
    public bool m_loaded;
}

public class SystemUsers : Singleton<SystemUsers>
{
    public List<User> m_users = new List<User>();

    public User GetPrimaryUser() { return m_users.Count > 0 ? m_users[0] : null; }

    public User SignIn(string name, string savePath)
    {
        User u = new User { m_id = m_users.Count, m_name = name, m_savePath = savePath };
        m_users.Add(u);
        return u;
    }
}

// Save file lines: "unlock <name>" and "tutorial_complete".
public class SystemSave : Singleton<SystemSave>
{
    public void Load(User user)
    {
        UserSaveData d = new UserSaveData();
        if (File.Exists(user.m_savePath))
        {
            foreach (string raw in File.ReadAllLines(user.m_savePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("unlock ")) d.m_unlocks.Add(line.Substring(7).Trim());
                else if (line == "tutorial_complete") d.m_tutorialComplete = true;
            }
            d.m_loaded = true;
            Debug.Log("[Game] save loaded: " + user.m_savePath);
        }
        else
        {
            foreach (SystemUnlocks.UnlockAdditional u in Constants.Get.m_defaultUnlocks)
                d.m_unlocks.Add(SystemUnlocks.GetUnlockName(u.m_prefab, u.m_type));
            Debug.Log("[Game] new save for " + user.m_name);
        }
        user.m_save = d;
        SystemUnlocks su = Singleton<SystemUnlocks>.Get;
        if (su != null) su.m_usersData[user.m_id] = d;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Coroutine SaveAllUsers()
    {
        return StartCoroutine(SaveRoutine());
    }

    IEnumerator SaveRoutine()
    {
        foreach (User u in Singleton<SystemUsers>.Get.m_users)
        {
            List<string> lines = new List<string>();
            foreach (string s in u.m_save.m_unlocks) lines.Add("unlock " + s);
            if (u.m_save.m_tutorialComplete) lines.Add("tutorial_complete");
            File.WriteAllLines(u.m_savePath, lines);
            Debug.Log("[Game] saved " + u.m_savePath);
        }
        yield return null;
    }
}

public class SystemUnlocks : Singleton<SystemUnlocks>
{
    public enum eUnlockType { Monster, Deity }

    [Serializable]
    public class UnlockAdditional
    {
        public GameObject m_prefab;
        public eUnlockType m_type;
    }

    public List<string> m_unlockableObjects = new List<string>();
    public Dictionary<int, UserSaveData> m_usersData = new Dictionary<int, UserSaveData>();
    public List<string> m_forcedLocks = new List<string>();
    static bool s_attractMode;

    public void Init(Constants c)
    {
        m_unlockableObjects.Clear();
        foreach (UnlockAdditional u in c.m_unlockables) m_unlockableObjects.Add(GetUnlockName(u.m_prefab, u.m_type));
        foreach (UnlockAdditional u in c.m_platformLockedObjectsPC) m_forcedLocks.Add(GetUnlockName(u.m_prefab, u.m_type));
    }

    public static string GetUnlockName(GameObject prefab, eUnlockType type)
    {
        return type + ":" + (prefab != null ? prefab.name : "none");
    }

    public static void SetAttractMode(bool on) { s_attractMode = on; }

    // Locked unless some signed-in user has it (attract mode shows everything); forced locks win.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetLocked(string unlockName)
    {
        SystemUnlocks su = m_instance;
        if (su == null) return false;
        if (su.m_forcedLocks.Contains(unlockName)) return true;
        if (s_attractMode) return false;
        foreach (KeyValuePair<int, UserSaveData> kv in su.m_usersData)
            if (kv.Value.m_unlocks.Contains(unlockName)) return false;
        return true;
    }

    public static bool GetLocked(GameObject prefab, eUnlockType type) { return GetLocked(GetUnlockName(prefab, type)); }
}

public class SystemTutorial : Singleton<SystemTutorial>
{
    public bool m_tutorialActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetShouldStartTutorial()
    {
        User u = Singleton<SystemUsers>.Get != null ? Singleton<SystemUsers>.Get.GetPrimaryUser() : null;
        return u != null && !u.m_save.m_tutorialComplete;
    }
}

public class Deity : MonoBehaviour
{
    public string m_name;
    public bool m_isTrial;
    public GameObject[] m_startingMonsters;
}

public class SystemDeity : Singleton<SystemDeity>
{
    public List<Deity> m_deities = new List<Deity>();
    public int m_current;

    public static List<Deity> GetDeities() { return m_instance != null ? m_instance.m_deities : new List<Deity>(); }

    public static Deity GetCurrentDeity()
    {
        List<Deity> all = GetDeities();
        return all.Count > 0 ? all[Mathf.Clamp(m_instance.m_current, 0, all.Count - 1)] : null;
    }

    // The current deity's monsters that are not locked.
    public static List<GameObject> GetAvailableMonsters()
    {
        List<GameObject> list = new List<GameObject>();
        Deity d = GetCurrentDeity();
        if (d == null || d.m_startingMonsters == null) return list;
        foreach (GameObject m in d.m_startingMonsters)
            if (m != null && !SystemUnlocks.GetLocked(m, SystemUnlocks.eUnlockType.Monster)) list.Add(m);
        return list;
    }
}

public class SystemLevel : Singleton<SystemLevel>
{
    public enum eGameState { None, Intro, Playing, Paused, Outro }

    public eGameState m_state = eGameState.None;
    public bool m_pausedByFocus;
    public Vector2 m_spawnCentre;

    public static PlayerData GetHeroPlayerData()
    {
        for (int i = 0; i < SystemPlayers.GetMaxPlayers(); i++)
        {
            PlayerData p = SystemPlayers.GetPlayer(i);
            if (p.IsActive && p.IsHero) return p;
        }
        return null;
    }

    // Called by the level when it loads: the lowest active player is the hero; everyone gets a
    // character.
    public void StartLevel(Vector2 centre)
    {
        m_spawnCentre = centre;
        bool heroSet = false;
        foreach (PlayerData p in Singleton<SystemPlayers>.Get.m_players)
        {
            p.IsHero = false;
            p.GameObject = null;
            if (!p.IsActive) continue;
            if (!heroSet) { p.IsHero = heroSet = true; }
            SpawnPlayer(p);
        }
        m_state = eGameState.Playing;
    }

    public void EndLevel() { m_state = eGameState.None; }

    public GameObject SpawnPlayer(PlayerData p)
    {
        GameObject prefab = p.IsHero ? GameContent.PrefabHero : GameContent.PrefabAdventurer;
        Vector2 at = m_spawnCentre + new Vector2(-30f + 20f * p.Id, 0f);
        GameObject go = SpawnCharacter(p, prefab, at);
        Debug.Log("[Game] spawned " + go.name + " for P" + (p.Id + 1));
        return go;
    }

    GameObject SpawnCharacter(PlayerData p, GameObject prefab, Vector2 at)
    {
        GameObject go = Instantiate(prefab);
        go.name = prefab.name + " P" + (p.Id + 1);
        go.transform.position = new Vector3(at.x, at.y, 0f);
        Rigidbody rb = go.GetComponent<Rigidbody>();
        if (rb != null) rb.position = go.transform.position;
        go.GetComponent<Player>().m_playerId = p.Id;
        go.SetActive(true);
        foreach (ColorSwapper cs in go.GetComponentsInChildren<ColorSwapper>(true))
        {
            cs.m_texture = GameContent.PlayerTexture(p.Id, cs.m_source);
            foreach (exSprite s in cs.GetComponents<exSprite>()) s.SetTexture(cs.m_texture);
            cs.SetColour(p.Setup.m_colour);
        }
        p.GameObject = go;
        p.IsAlive = true;
        return go;
    }

    // A ghost (dead player) comes back as a monster.
    public bool SpawnMonster(PlayerData ghost, GameObject prefab, Vector2 position, bool playSound)
    {
        if (ghost == null || prefab == null || m_state != eGameState.Playing || ghost.IsAlive) return false;
        SpawnCharacter(ghost, prefab, position);
        if (playSound) SystemAudio.PlayCue(GameContent.CueSpawn, ghost.GameObject.transform);
        return true;
    }

    // Ghosts press Action to come back as the current deity's first available monster.
    private void Update()
    {
        if (m_state != eGameState.Playing || SystemTime.Paused) return;
        PlayerData hero = GetHeroPlayerData();
        foreach (PlayerData p in Singleton<SystemPlayers>.Get.m_players)
        {
            if (!p.IsActive || p.IsAlive || p.IsBot || !SystemInput.InputDown(eInput.Action, p.ControllerId)) continue;
            List<GameObject> monsters = SystemDeity.GetAvailableMonsters();
            if (monsters.Count == 0 || hero == null || hero.GameObject == null) continue;
            SpawnMonster(p, monsters[0], (Vector2)hero.GameObject.transform.position + new Vector2(40f, 0f), true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus && m_state == eGameState.Playing && !SystemTime.Paused)
        {
            m_pausedByFocus = true;
            SystemTime.PauseGame();
        }
        else if (hasFocus && m_pausedByFocus)
        {
            m_pausedByFocus = false;
            SystemTime.UnPauseGame();
        }
    }
}
