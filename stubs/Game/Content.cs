// Stand-in for the host game's content, built in code: shared assets by name (shaders with the
// properties the game's materials use, a font, placeholder textures made in code, clips, audio
// cues), prefabs (characters, monsters, the mouse cursor and direction indicator, two deities),
// the scenes SceneMenuMain and Cave_01, the image effect on the main camera, and GameStandIn (the
// launcher's entry: Start, ChooseMenuItem, DescribeMenus).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

// The main camera's image effect: a tinted scanline pass.
public class PixelEffect : MonoBehaviour
{
    public Shader m_shader;
    public Texture2D m_ramp;
    public float m_intensity = 0.35f;
    public Color m_tint = new Color(1f, 0.95f, 0.85f, 1f);
    public int m_lineSpacing = 2;
    public bool m_vignette = true;
    [NonSerialized] Material m_material;

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (m_material == null && m_shader != null) m_material = new Material(m_shader) { name = "PixelEffect" };
        if (m_material == null) { Graphics.Blit(source, destination); return; }
        m_material.SetColor("_Color", m_tint * m_intensity);
        Graphics.Blit(source, destination, m_material);
    }
}

// The level's own controller: starts the level for the assigned players, plays the ambience
// loop, and opens a player's pause menu on Start.
public class LevelController : MonoBehaviour
{
    public Vector2 m_spawnCentre;
    [NonSerialized] public MenuButtonMenu m_pauseMenu;

    private void Start()
    {
        Singleton<SystemLevel>.Get.StartLevel(m_spawnCentre);
        SystemAudio.PlayCue(GameContent.CueAmbience, transform);
        if (Singleton<SystemTutorial>.Get.m_tutorialActive) GameContent.Text("Prologue", GameContent.LayerWorld, new Vector3(0f, 60f, 0f), "PROLOGUE", 2f, TextAnchor.MiddleCenter, null);
    }

    private void Update()
    {
        if (SystemMenu.GetAttractMode() || SystemMain.GetDeloadInProgress()) return;
        if (m_pauseMenu != null)
        {
            PlayerData owner = SystemPlayers.GetPlayer(m_pauseMenu.m_playerId);
            if (owner != null && Time.frameCount >= m_pauseMenu.m_readyFrame && SystemInput.InputDown(eInput.Start, owner.ControllerId)) MsgResume();
            return;
        }
        foreach (PlayerData p in Singleton<SystemPlayers>.Get.m_players)
            if (p.IsActive && !p.IsBot && SystemInput.InputDown(eInput.Start, p.ControllerId)) { Pause(p); break; }
    }

    void Pause(PlayerData p)
    {
        SystemTime.PauseGame();
        GameObject go = new GameObject("Pause Menu P" + (p.Id + 1));
        go.layer = GameContent.LayerMenu;
        go.transform.position = new Vector3(0f, 0f, -5f);
        m_pauseMenu = go.AddComponent<MenuButtonMenu>();
        m_pauseMenu.m_playerId = p.Id;
        m_pauseMenu.m_owner = gameObject;
        m_pauseMenu.AddButton("RESUME", "MsgResume", new Vector3(0f, 10f, 0f));
        m_pauseMenu.AddButton("SAVE AND QUIT", "MsgSaveAndQuit", new Vector3(0f, -10f, 0f));
        GameContent.Text("Title", GameContent.LayerMenu, new Vector3(0f, 30f, -5f), "PAUSED (P" + (p.Id + 1) + ")", 1.5f, TextAnchor.MiddleCenter, go.transform);
    }

    void ClosePause()
    {
        if (m_pauseMenu != null) Destroy(m_pauseMenu.gameObject);
        m_pauseMenu = null;
        SystemTime.UnPauseGame();
    }

    private void MsgResume() { ClosePause(); }
    private void MsgSaveAndQuit() { ClosePause(); SystemMain.SaveAndQuitLevel(); }

    private void OnDestroy()
    {
        if (Singleton<SystemLevel>.Get != null) Singleton<SystemLevel>.Get.EndLevel();
    }
}

public static class GameContent
{
    public const int LayerWorld = 0, LayerMenu = Constants.LAYER_MENU, LayerWalls = Constants.LAYER_WALLS;
    public static Shader ShSprite, ShRamp, ShClip, ShText, ShFx;
    public static Texture2D TexUi, TexCursor, TexArrow, TexBody, TexMonster, TexWall, TexRamp, TexFont, TexLogo;
    public static Material MatUi, MatCursor, MatArrow, MatBody, MatMonster, MatWall, MatText, MatClip;
    public static Font FontMain;
    public static AudioCue CueMusic, CueAmbience, CueMove, CueSelect, CueHit, CueSpawn;
    public static GameObject PrefabHero, PrefabAdventurer, PrefabCursor, PrefabArrow;
    public static GameObject[] Monsters;
    static readonly Dictionary<string, Texture2D> s_playerTextures = new Dictionary<string, Texture2D>();
    static bool s_built;

    public static void Build()
    {
        if (s_built) return;
        s_built = true;
        ShSprite = Shader.Create("ex2D/Alpha Blended", "_MainTex", "_Color");
        ShRamp = Shader.Create("Crawl/Sprite Ramp", "_MainTex", "_ColorRamp", "_Color", "_Tint", "_FlashCol", "_OffsetY");
        ShClip = Shader.Create("ex2D/Alpha Blended (Clipping)", "_MainTex", "_Color", "_ClipRect");
        ShText = Shader.Create("GUI/Text Shader", "_MainTex", "_Color");
        ShFx = Shader.Create("Hidden/Crawl Scanlines", "_MainTex", "_Color");

        TexUi = Tex("ui_frame", 16, 16, new Color(0.3f, 0.3f, 0.4f), new Color(0.9f, 0.85f, 0.7f));
        TexCursor = Tex("mouse_cursor", 8, 8, Color.white, new Color(0f, 0f, 0f, 1f));
        TexArrow = Tex("mouse_arrow", 16, 8, Color.white, Color.white);
        TexBody = Tex("hero_body", 16, 16, Color.white, new Color(0.1f, 0.1f, 0.1f));
        TexMonster = Tex("monster_body", 16, 16, Color.white, new Color(0.3f, 0.1f, 0.1f));
        TexWall = Tex("cave_wall", 32, 32, new Color(0.35f, 0.3f, 0.25f), new Color(0.2f, 0.17f, 0.15f));
        TexRamp = Tex("color_ramp", 16, 1, Color.gray, Color.gray);
        TexFont = Tex("font_main", 64, 64, Color.white, Color.white);
        TexLogo = Tex("logo", 64, 16, new Color(0.8f, 0.2f, 0.1f), new Color(0.2f, 0.05f, 0f));
        for (int x = 0; x < TexRamp.width; x++) TexRamp.SetPixel(x, 0, Color.Lerp(Color.black, Color.white, x / 15f));
        TexRamp.Apply();

        MatUi = Mat("ui", ShSprite, TexUi);
        MatCursor = Mat("cursor", ShSprite, TexCursor);
        MatArrow = Mat("arrow", ShSprite, TexArrow);
        MatBody = Mat("character", ShRamp, TexBody);
        MatBody.SetTexture("_ColorRamp", TexRamp);
        MatBody.SetColor("_Tint", Color.white);
        MatBody.SetColor("_FlashCol", new Color(1f, 1f, 1f, 0f));
        MatBody.SetFloat("_OffsetY", 0f);
        MatMonster = new Material(MatBody) { name = "monster" };
        MatMonster.mainTexture = TexMonster;
        MatWall = Mat("cave_wall", ShSprite, TexWall);
        MatClip = Mat("ui_clipped", ShClip, TexUi);
        MatText = Mat("font_main", ShText, TexFont);
        FontMain = new Font("CrawlFont") { material = MatText };

        CueMusic = Cue("MusicMenu", SystemAudio.eAudioType.Music, true, 4f, 0f);
        CueAmbience = Cue("AmbienceCave", SystemAudio.eAudioType.Ambience, true, 4f, 110f);
        CueMove = Cue("SfxMenuMove", SystemAudio.eAudioType.Ui, false, 0.1f, 660f);
        CueSelect = Cue("SfxMenuSelect", SystemAudio.eAudioType.Ui, false, 0.2f, 880f);
        CueHit = Cue("SfxHit", SystemAudio.eAudioType.Sfx, false, 0.2f, 220f);
        CueSpawn = Cue("SfxSpawn", SystemAudio.eAudioType.Sfx, false, 0.5f, 330f);

        PrefabHero = Character("Hero", MatBody, TexBody, 12f);
        PrefabAdventurer = Character("Adventurer", MatBody, TexBody, 12f);
        Monsters = new[] { Character("MonsterRat", MatMonster, null, 8f), Character("MonsterBat", MatMonster, null, 8f),
            Character("MonsterSlime", MatMonster, null, 10f), Character("MonsterGolem", MatMonster, null, 16f) };

        PrefabCursor = GameObject.__NewPrefab("MouseCursor");
        PrefabCursor.layer = LayerMenu;
        SetupPlane(Child(PrefabCursor, "Shadow", new Vector3(0.5f, -0.5f, 0.1f)).AddComponent<exSprite>(), MatCursor, 4f, 4f, new Color(0f, 0f, 0f, 0.5f));
        SetupPlane(Child(PrefabCursor, "Pointer", Vector3.zero).AddComponent<exSprite>(), MatCursor, 4f, 4f, Color.white);
        PrefabArrow = GameObject.__NewPrefab("MouseDirectionIndicator");
        SetupPlane(PrefabArrow.AddComponent<exSprite>(), MatArrow, 12f, 6f, Color.white);
    }

    static Texture2D Tex(string name, int w, int h, Color fill, Color edge)
    {
        Texture2D t = new Texture2D(w, h) { name = name, filterMode = FilterMode.Point };
        Color[] px = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                px[y * w + x] = x == 0 || y == 0 || x == w - 1 || y == h - 1 ? edge : fill;
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    static Material Mat(string name, Shader sh, Texture tex)
    {
        Material m = new Material(sh) { name = name };
        m.mainTexture = tex;
        m.SetColor("_Color", Color.white);
        return m;
    }

    // A cue with one clip: a tone (or silence at 0 Hz) of the given length.
    static AudioCue Cue(string name, SystemAudio.eAudioType type, bool loop, float seconds, float hz)
    {
        int rate = 22050, n = (int)(rate * seconds);
        AudioClip clip = AudioClip.Create(name, n, 1, rate, false);
        float[] data = new float[n];
        for (int i = 0; i < n && hz > 0f; i++) data[i] = 0.2f * Mathf.Sin(2f * Mathf.PI * hz * i / rate);
        clip.SetData(data, 0);
        AudioCue cue = GameObject.__NewPrefab("Cue " + name).AddComponent<AudioCue>();
        cue.m_clips = new[] { clip };
        cue.m_type = type;
        cue.m_loop = loop;
        return cue;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        GameObject go = parent.scene.IsValid() ? new GameObject(name) : GameObject.__NewPrefab(name);
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    public static void SetupPlane(exPlane p, Material mat, float w, float h, Color col)
    {
        p.m_material = mat;
        p.m_width = w;
        p.m_height = h;
        p.m_color = col;
        if (p is exSprite s && mat != null) s.m_texture = mat.mainTexture as Texture2D;
        p.m_dirty = true;
        if (p.gameObject.activeInHierarchy) p.Commit();
    }

    // A character prefab: Player, PlayerMovement, Rigidbody, BoxCollider, Health and a body sprite
    // (recoloured by a ColorSwapper when a source texture is given).
    static GameObject Character(string name, Material mat, Texture2D swapSource, float size)
    {
        GameObject go = GameObject.__NewPrefab(name);
        go.AddComponent<Player>();
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        go.AddComponent<BoxCollider>().size = new Vector3(size, size, 4f);
        go.AddComponent<Health>();
        PlayerMovement pm = go.AddComponent<PlayerMovement>();
        pm.m_body = rb;
        GameObject body = Child(go, "Body", new Vector3(0f, size / 2f, 0f));
        SetupPlane(body.AddComponent<exSprite>(), mat, size, size, Color.white);
        if (swapSource != null) body.AddComponent<ColorSwapper>().m_source = swapSource;
        return go;
    }

    // The recolourable copy of a character texture for one player slot (kept across levels).
    public static Texture2D PlayerTexture(int playerId, Texture2D source)
    {
        if (source == null) return null;
        string key = source.name + "_P" + (playerId + 1);
        Texture2D t;
        if (s_playerTextures.TryGetValue(key, out t) && t != null) return t;
        t = new Texture2D(source.width, source.height) { name = key, filterMode = source.filterMode };
        t.SetPixels(source.GetPixels());
        t.Apply();
        return s_playerTextures[key] = t;
    }

    public static TextMesh AddText(GameObject go, string text, float size, TextAnchor anchor)
    {
        MeshRenderer r = go.GetOrAddComponent<MeshRenderer>();
        r.sharedMaterial = MatText;
        TextMesh tm = go.AddComponent<TextMesh>();
        tm.font = FontMain;
        tm.fontSize = 32;
        tm.characterSize = size;
        tm.anchor = anchor;
        tm.text = text;
        return tm;
    }

    public static TextMesh Text(string name, int layer, Vector3 pos, string text, float size, TextAnchor anchor, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.layer = layer;
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        return AddText(go, text, size, anchor);
    }

    static exSprite Sprite(string name, int layer, Vector3 pos, Material mat, float w, float h, Color col, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.layer = layer;
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        exSprite s = go.AddComponent<exSprite>();
        SetupPlane(s, mat, w, h, col);
        return s;
    }

    static Camera MakeCamera(string name, float depth, int mask, CameraClearFlags clear, Color bg, float size)
    {
        GameObject go = new GameObject(name);
        go.transform.position = new Vector3(0f, 0f, -10f);
        Camera c = go.AddComponent<Camera>();
        c.orthographic = true;
        c.orthographicSize = size;
        c.depth = depth;
        c.cullingMask = mask;
        c.clearFlags = clear;
        c.backgroundColor = bg;
        return c;
    }

    // Both scenes: a main camera (world layers, with the image effect) and a menu camera above it.
    static void Cameras(Color bg)
    {
        SystemMain sm = Singleton<SystemMain>.Get;
        sm.m_cameraMain = MakeCamera("Main Camera", 0f, ~(1 << LayerMenu), CameraClearFlags.SolidColor, bg, 90f);
        sm.m_cameraMain.gameObject.tag = "MainCamera";
        sm.m_cameraMain.gameObject.AddComponent<AudioListener>();
        PixelEffect fx = sm.m_cameraMain.gameObject.AddComponent<PixelEffect>();
        fx.m_shader = ShFx;
        fx.m_ramp = TexRamp;
        sm.m_cameraMenu = MakeCamera("Menu Camera", 10f, 1 << LayerMenu, CameraClearFlags.Depth, Color.black, 90f);
    }

    public static void BuildMenuScene()
    {
        Cameras(new Color(0.08f, 0.06f, 0.1f));
        Sprite("Logo", LayerMenu, new Vector3(0f, 50f, 0f), MatUi, 120f, 30f, Color.white, null);
        GameObject menus = new GameObject("Menus");
        menus.layer = LayerMenu;
        MenuMain mm = menus.AddComponent<MenuMain>();

        mm.m_rootMain = Child(menus, "Main", new Vector3(0f, 10f, 0f));
        Sprite("Panel", LayerMenu, new Vector3(0f, -15f, 1f), MatClip, 90f, 60f, new Color(1f, 1f, 1f, 0.6f), mm.m_rootMain.transform).gameObject.AddComponent<exClipping>();
        mm.m_menuMain = Menu(mm.m_rootMain, "Main Menu", menus, -1, "NEW GAME", "MsgNewGame", "OPTIONS", "MsgOptions", "QUIT", "MsgQuit");

        mm.m_rootCharacter = Child(menus, "Character Select", Vector3.zero);
        Text("Title", LayerMenu, new Vector3(0f, 40f, 0f), "CHOOSE YOUR PLAYERS", 1.5f, TextAnchor.MiddleCenter, mm.m_rootCharacter.transform);
        mm.m_slotTexts = new TextMesh[4];
        for (int i = 0; i < 4; i++)
            mm.m_slotTexts[i] = Text("Slot P" + (i + 1), LayerMenu, new Vector3(-60f, 20f - 10f * i, 0f), "P" + (i + 1), 1f, TextAnchor.MiddleLeft, mm.m_rootCharacter.transform);
        mm.m_menuCharacter = Menu(mm.m_rootCharacter, "Character Menu", menus, 0, "START GAME", "MsgStartGame", "BACK", "MsgBack");
        mm.m_menuCharacter.transform.localPosition = new Vector3(0f, -30f, 0f);
        mm.m_rootCharacter.SetActive(false);

        GameObject build = new GameObject("Build Number");
        build.layer = LayerMenu;
        build.transform.position = new Vector3(150f, 85f, 0f);
        build.AddComponent<MenuBuildNumber>();
        AddText(build, "", 0.6f, TextAnchor.UpperRight).color = new Color(0.91f, 0.85f, 0.69f);
        SystemAudio.PlayCue(CueMusic, null);
    }

    static MenuTextMenu Menu(GameObject parent, string name, GameObject owner, int playerId, params string[] items)
    {
        GameObject go = Child(parent, name, Vector3.zero);
        MenuTextMenu m = go.AddComponent<MenuTextMenu>();
        m.m_owner = owner;
        m.m_playerId = playerId;
        for (int i = 0; i + 1 < items.Length; i += 2)
            m.m_itemData.Add(new MenuTextMenuItemData { m_text = items[i], m_message = items[i + 1] });
        return m;
    }

    public static void BuildCave()
    {
        Cameras(new Color(0.05f, 0.04f, 0.03f));
        GameObject walls = new GameObject("Walls");
        walls.layer = LayerWalls;
        foreach (Vector4 w in new[] { new Vector4(0f, -80f, 320f, 10f), new Vector4(0f, 80f, 320f, 10f), new Vector4(-160f, 0f, 10f, 170f), new Vector4(160f, 0f, 10f, 170f) })
        {
            exSprite s = Sprite("Wall", LayerWalls, new Vector3(w.x, w.y, 2f), MatWall, w.z, w.w, Color.white, walls.transform);
            s.gameObject.AddComponent<BoxCollider>().size = new Vector3(w.z, w.w, 10f);
        }
        exSprite spikes = Sprite("Spikes", LayerWorld, new Vector3(60f, 0f, 1f), MatUi, 16f, 16f, new Color(0.8f, 0.8f, 0.9f), null);
        spikes.gameObject.AddComponent<BoxCollider>().size = new Vector3(16f, 16f, 10f);
        spikes.gameObject.AddComponent<Hazard>();
        exSpriteBorder hud = new GameObject("Hud Frame").AddComponent<exSpriteBorder>();
        hud.gameObject.layer = LayerMenu;
        hud.transform.position = new Vector3(0f, 80f, 0f);
        SetupPlane(hud, MatUi, 200f, 14f, Color.white);
        exSpriteFont title = new GameObject("Hud Title").AddComponent<exSpriteFont>();
        title.gameObject.layer = LayerMenu;
        title.transform.position = new Vector3(0f, 80f, -1f);
        title.m_text = "CAVE 01";
        SetupPlane(title, MatText, 0f, 8f, Color.white);
        GameObject level = new GameObject("Level");
        level.AddComponent<LevelController>().m_spawnCentre = Vector2.zero;
    }

    // A prompt: background, title, body text and a menu with the buttons (OnPromptA/OnPromptB).
    public static GameObject BuildPrompt(string title, string body, string a, string b)
    {
        GameObject go = new GameObject("Prompt " + title);
        go.layer = LayerMenu;
        go.transform.position = new Vector3(0f, 0f, -20f);
        MenuPrompt p = go.AddComponent<MenuPrompt>();
        p.m_background = Sprite("Background", LayerMenu, new Vector3(0f, 0f, 1f), MatUi, 160f, 1f, new Color(0.1f, 0.1f, 0.15f, 0.9f), go.transform);
        p.m_background.transform.localScale = new Vector3(1f, 90f, 1f);
        p.m_textTitle = Text("Title", LayerMenu, new Vector3(0f, 35f, -20f), title, 1.5f, TextAnchor.MiddleCenter, go.transform);
        GUIText body2 = Child(go, "Body", Vector3.zero).AddComponent<GUIText>();
        body2.font = FontMain;
        body2.anchor = TextAnchor.MiddleCenter;
        body2.text = body;
        p.m_textText = body2;
        p.m_menu = Menu(go, "Buttons", go, -1, a, "OnPromptA");
        if (!string.IsNullOrEmpty(b)) p.m_menu.m_itemData.Add(new MenuTextMenuItemData { m_text = b, m_message = "OnPromptB" });
        p.m_menu.transform.localPosition = new Vector3(0f, -15f, 0f);
        p.m_menu.Initialise();
        return go;
    }
}

public static class GameStandIn
{
    // The game folder (the launcher's --dir); the save file lives here.
    public static string Dir = Directory.GetCurrentDirectory();

    public static void Start()
    {
        GameObject steam = new GameObject("SteamManager");
        UnityEngine.Object.DontDestroyOnLoad(steam);
        steam.AddComponent<SteamManager>();

        GameObject sys = new GameObject("Systems");
        UnityEngine.Object.DontDestroyOnLoad(sys);
        sys.AddComponent<SystemInput>();
        Constants constants = sys.AddComponent<Constants>();
        sys.AddComponent<SystemTime>();
        sys.AddComponent<SystemMain>();
        sys.AddComponent<SystemUsers>();
        sys.AddComponent<SystemSave>();
        sys.AddComponent<SystemUnlocks>();
        sys.AddComponent<SystemTutorial>();
        sys.AddComponent<SystemPlayers>();
        sys.AddComponent<SystemDeity>();
        sys.AddComponent<SystemLevel>();
        sys.AddComponent<SystemMenu>();
        SystemAudio audio = SystemAudio.Get;

        GameContent.Build();
        SystemInput si = SystemInput.Get;
        si.m_prefabMouseCursor = GameContent.PrefabCursor;
        si.m_prefabMouseDirectionIndicator = GameContent.PrefabArrow;

        GameObject[] m = GameContent.Monsters;
        constants.m_unlockables = new[] { Unlock(m[0]), Unlock(m[1]), Unlock(m[2]), Unlock(m[3]) };
        constants.m_defaultUnlocks = new[] { Unlock(m[0]) };
        constants.m_platformLockedObjectsPC = new[] { Unlock(m[3]) };
        Singleton<SystemUnlocks>.Get.Init(constants);
        SystemDeity sd = Singleton<SystemDeity>.Get;
        sd.m_deities.Add(MakeDeity("The Rat King", false, m[0], m[1]));
        sd.m_deities.Add(MakeDeity("The Trial Keeper", true, m[2], m[3]));

        User user = Singleton<SystemUsers>.Get.SignIn("Player", Path.Combine(Dir, "save.txt"));
        Singleton<SystemSave>.Get.Load(user);

        SceneManager.RegisterScene("SceneMenuMain", GameContent.BuildMenuScene);
        SceneManager.RegisterScene("Cave_01", GameContent.BuildCave);
        SystemMain.LoadLevel("SceneMenuMain");
    }

    static SystemUnlocks.UnlockAdditional Unlock(GameObject prefab)
    {
        return new SystemUnlocks.UnlockAdditional { m_prefab = prefab, m_type = SystemUnlocks.eUnlockType.Monster };
    }

    static Deity MakeDeity(string name, bool trial, params GameObject[] monsters)
    {
        Deity d = GameObject.__NewPrefab("Deity " + name).AddComponent<Deity>();
        d.m_name = name;
        d.m_isTrial = trial;
        d.m_startingMonsters = monsters;
        return d;
    }

    // Chooses the item with this text (any case) in the topmost prompt, else in the open menus.
    public static bool ChooseMenuItem(string text)
    {
        MenuPrompt top = SystemMenu.GetTopPrompt();
        if (top != null) return Choose(top.m_menu.m_items, text, top.m_menu.Choose);
        foreach (MenuButtonMenu bm in UnityEngine.Object.FindObjectsOfType<MenuButtonMenu>())
            if (Choose(bm.m_buttons, text, bm.Choose)) return true;
        foreach (MenuTextMenu tm in UnityEngine.Object.FindObjectsOfType<MenuTextMenu>())
            if (tm.GetComponentInParent<MenuPrompt>() == null && Choose(tm.m_items, text, tm.Choose)) return true;
        return false;
    }

    static bool Choose(List<MenuTextMenuItem> items, string text, Action<MenuTextMenuItem> choose)
    {
        foreach (MenuTextMenuItem it in items)
            if (it != null && it.Selectable && string.Equals(it.GetText(), text.Trim(), StringComparison.OrdinalIgnoreCase)) { choose(it); return true; }
        return false;
    }

    // The open menus and prompts, one line each, plus the players.
    public static List<string> DescribeMenus()
    {
        List<string> lines = new List<string>();
        MenuMain mm = UnityEngine.Object.FindObjectOfType<MenuMain>();
        if (mm != null) lines.Add("main menu state: " + mm.m_states.GetStateName());
        foreach (MenuTextMenu tm in UnityEngine.Object.FindObjectsOfType<MenuTextMenu>())
        {
            if (tm.GetComponentInParent<MenuPrompt>() != null) continue;
            lines.Add("menu " + tm.name + (tm.m_playerId >= 0 ? " (P" + (tm.m_playerId + 1) + ")" : "") + ": " + Items(tm.m_items, tm.m_selected));
        }
        foreach (MenuButtonMenu bm in UnityEngine.Object.FindObjectsOfType<MenuButtonMenu>())
            lines.Add("menu " + bm.name + " (P" + (bm.m_playerId + 1) + "): " + Items(bm.m_buttons, bm.m_selected));
        if (SystemMenu.Get != null)
            foreach (MenuPrompt p in SystemMenu.Get.m_prompts)
                if (p != null)
                    lines.Add("prompt \"" + p.m_textTitle.text + "\": " + p.m_textText.text.Replace("\n", " / ") + " -- " + Items(p.m_menu.m_items, p.m_menu.m_selected));
        StringBuilder sb = new StringBuilder("players:");
        for (int i = 0; i < SystemPlayers.GetMaxPlayers(); i++)
        {
            PlayerData p = SystemPlayers.GetPlayer(i);
            sb.Append("  P" + (i + 1) + " " + (!p.IsActive ? "-" : (p.IsBot ? "bot" : p.ControllerId.ToString()) + (p.IsHero ? " hero" : "") + (p.GameObject != null ? " alive" : "")));
        }
        lines.Add(sb.ToString());
        return lines;
    }

    static string Items(List<MenuTextMenuItem> items, int selected)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < items.Count; i++)
        {
            MenuTextMenuItem it = items[i];
            if (it == null || !it.m_data.m_visible) continue;
            string t = it.GetText() + (it.m_data.m_enabled ? "" : " (disabled)");
            sb.Append(i == selected ? "[" + t + "] " : t + "  ");
        }
        return sb.ToString().TrimEnd();
    }
}
