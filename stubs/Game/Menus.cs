// Stand-in for the host game's menus: MenuMain (the main menu's states, its MenuTextMenu and the
// character select where an unassigned controller's Action assigns it a player), MenuTextMenu and
// its items (chosen by Action or a mouse click; the item's message is sent to the menu's owner),
// MenuButtonMenu (the in-level pause menu of one player), MenuPrompt and MenuBuildNumber.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// MenuTextMenu and MenuButtonMenu run the same steps in MenuNav every Update: Blocked, then
/// Navigate, Highlight and Choose. Blocked skips the frame the items were built, attract mode, and
/// frames where another object's prompt is on top. Navigate moves the selection with wraparound
/// past unselectable items; for example, selected 0, Up and 3 items give ((0 - 1) % 3 + 3) % 3 = 2.
/// Mouse hover overrides the selection, and the chosen item's message name is sent to the owner.
/// MenuMain switches its roots when the state name changes and moves from MenuIntro after 0.5 s and
/// from Outro after 0.3 s of real time.
/// </summary>
[Serializable]
public class MenuTextMenuItemData
{
    public string m_text;
    public bool m_enabled = true;
    public bool m_visible = true;
    public string m_message;
}

public class MenuTextMenuItem : MonoBehaviour
{
    public MenuTextMenuItemData m_data;
    public TextMesh m_textMesh;
    public float m_charWidth = 5f;

    public string GetText() { return m_data != null ? m_data.m_text : ""; }

    public void SetText(string text)
    {
        if (m_data != null) m_data.m_text = text;
        if (m_textMesh != null) m_textMesh.text = text;
    }

    public bool Selectable { get { return m_data != null && m_data.m_enabled && m_data.m_visible; } }

    // World rect around the (centred) text.
    public Rect GetRect(float height)
    {
        Vector3 p = transform.position, s = transform.lossyScale;
        float w = Mathf.Max(1, GetText().Length) * m_charWidth * s.x, h = height * s.y;
        return new Rect(p.x - w / 2f, p.y - h / 2f, w, h);
    }
}

// Shared input handling of the game's menus: Up/Down moves, Action chooses; the mouse hovers and
// clicks. playerId -1 takes input from every controller.
public static class MenuNav
{
    public static bool Blocked(GameObject owner, int readyFrame)
    {
        if (Time.frameCount < readyFrame || SystemMenu.GetAttractMode()) return true;
        MenuPrompt top = SystemMenu.GetTopPrompt();
        return top != null && top.gameObject != owner;
    }

    static bool Down(int playerId, eInput input)
    {
        if (playerId < 0)
        {
            for (int c = 0; c < 8; c++) if (SystemInput.InputDown(input, (eController)c)) return true;
            return false;
        }
        PlayerData p = SystemPlayers.GetPlayer(playerId);
        return p != null && p.IsActive && !p.IsBot && SystemInput.InputDown(input, p.ControllerId);
    }

    static bool MouseMine(int playerId)
    {
        if (playerId < 0) return true;
        PlayerData owner = SystemPlayers.GetPlayerWithController(eController.Mouse);
        return owner != null && owner.Id == playerId;
    }

    // Returns the chosen item index or -1; selected follows navigation and hovering.
    public static int Navigate(int playerId, List<MenuTextMenuItem> items, float height, ref int selected)
    {
        int n = items.Count;
        if (n == 0) return -1;
        int dir = (Down(playerId, eInput.Down) ? 1 : 0) - (Down(playerId, eInput.Up) ? 1 : 0);
        if (dir != 0)
        {
            for (int k = 1; k <= n; k++)
            {
                int i = ((selected + dir * k) % n + n) % n;
                if (items[i] != null && items[i].Selectable) { selected = i; break; }
            }
            SystemAudio.PlayCue(GameContent.CueMove, null);
        }
        int hover = -1;
        for (int i = 0; i < n; i++)
            if (items[i] != null && items[i].Selectable && SystemInput.GetMouseOver(items[i].GetRect(height), playerId)) { hover = i; selected = i; }
        if (hover >= 0 && MouseMine(playerId) && SystemInput.InputDown(eInput.Action, eController.Mouse)) return hover;
        if (selected >= 0 && selected < n && items[selected] != null && items[selected].Selectable && Down(playerId, eInput.Action)) return selected;
        return -1;
    }

    public static void Highlight(List<MenuTextMenuItem> items, int selected)
    {
        for (int i = 0; i < items.Count; i++)
        {
            MenuTextMenuItem it = items[i];
            if (it == null || it.m_textMesh == null) continue;
            it.m_textMesh.color = !it.m_data.m_enabled ? new Color(0.5f, 0.5f, 0.5f) : i == selected ? new Color(1f, 0.85f, 0.3f) : Color.white;
            if (it.gameObject.activeSelf != it.m_data.m_visible) it.gameObject.SetActive(it.m_data.m_visible);
        }
    }

    public static void Send(GameObject owner, MenuTextMenuItem item)
    {
        SystemAudio.PlayCue(GameContent.CueSelect, null);
        Debug.Log("[Game] menu item chosen: " + item.GetText());
        if (owner != null && !string.IsNullOrEmpty(item.m_data.m_message))
            owner.SendMessage(item.m_data.m_message, SendMessageOptions.DontRequireReceiver);
    }
}

public class MenuTextMenu : MonoBehaviour
{
    public GameObject m_owner;
    public int m_playerId = -1;
    public List<MenuTextMenuItemData> m_itemData = new List<MenuTextMenuItemData>();
    public List<MenuTextMenuItem> m_items = new List<MenuTextMenuItem>();
    public float m_itemSpacing = 10f;
    public float m_characterSize = 1f;
    public int m_selected;
    bool m_initialised;
    int m_readyFrame;

    private void Start()
    {
        if (!m_initialised) Initialise();
    }

    // Builds the items from m_itemData.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialise()
    {
        m_initialised = true;
        foreach (MenuTextMenuItem it in m_items) if (it != null) Destroy(it.gameObject);
        m_items.Clear();
        foreach (MenuTextMenuItemData d in m_itemData) AddItem(d);
        m_selected = 0;
        m_readyFrame = Time.frameCount + 1;
    }

    public MenuTextMenuItem AddItem(MenuTextMenuItemData data) { return InsertItem(m_items.Count, data); }

    public MenuTextMenuItem InsertItem(int index, MenuTextMenuItemData data)
    {
        GameObject go = new GameObject("Item " + data.m_text);
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        MenuTextMenuItem it = go.AddComponent<MenuTextMenuItem>();
        it.m_data = data;
        it.m_textMesh = GameContent.AddText(go, data.m_text, m_characterSize, TextAnchor.MiddleCenter);
        it.m_charWidth = 5f * m_characterSize;
        m_items.Insert(Mathf.Clamp(index, 0, m_items.Count), it);
        Layout();
        return it;
    }

    void Layout()
    {
        float y = 0f;
        foreach (MenuTextMenuItem it in m_items)
        {
            if (it == null || !it.m_data.m_visible) continue;
            it.transform.localPosition = new Vector3(0f, y, 0f);
            y -= m_itemSpacing;
        }
        MenuNav.Highlight(m_items, m_selected);
    }

    public float GetHeightApprox()
    {
        int n = 0;
        foreach (MenuTextMenuItem it in m_items) if (it != null && it.m_data.m_visible) n++;
        return n * m_itemSpacing * transform.lossyScale.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!m_initialised || MenuNav.Blocked(m_owner, m_readyFrame)) return;
        int chosen = MenuNav.Navigate(m_playerId, m_items, m_itemSpacing, ref m_selected);
        MenuNav.Highlight(m_items, m_selected);
        if (chosen >= 0) Choose(m_items[chosen]);
    }

    public void Choose(MenuTextMenuItem item)
    {
        m_selected = m_items.IndexOf(item);
        MenuNav.Send(m_owner, item);
    }
}

// A row of buttons driven by one player (the pause menu in a level).
public class MenuButtonMenu : MonoBehaviour
{
    public GameObject m_owner;
    public int m_playerId;
    public List<MenuTextMenuItem> m_buttons = new List<MenuTextMenuItem>();
    public float m_buttonHeight = 12f;
    public int m_selected;
    public int m_readyFrame;

    public MenuTextMenuItem AddButton(string text, string message, Vector3 localPos)
    {
        GameObject go = new GameObject("Button " + text);
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPos;
        exSpriteBorder frame = go.AddComponent<exSpriteBorder>();
        GameContent.SetupPlane(frame, GameContent.MatUi, 70f, m_buttonHeight, new Color(0.2f, 0.2f, 0.3f));
        GameObject label = new GameObject("Label");
        label.layer = go.layer;
        label.transform.SetParent(go.transform, false);
        label.transform.localPosition = new Vector3(0f, 0f, -1f);
        MenuTextMenuItem it = label.AddComponent<MenuTextMenuItem>();
        it.m_data = new MenuTextMenuItemData { m_text = text, m_message = message };
        it.m_textMesh = GameContent.AddText(label, text, 1f, TextAnchor.MiddleCenter);
        m_buttons.Add(it);
        m_readyFrame = Time.frameCount + 1;
        return it;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (MenuNav.Blocked(m_owner, m_readyFrame)) return;
        int chosen = MenuNav.Navigate(m_playerId, m_buttons, m_buttonHeight, ref m_selected);
        MenuNav.Highlight(m_buttons, m_selected);
        if (chosen >= 0) Choose(m_buttons[chosen]);
    }

    public void Choose(MenuTextMenuItem item) { MenuNav.Send(m_owner, item); }
}

public class MenuPrompt : MonoBehaviour
{
    public MenuTextMenu m_menu;
    public exSprite m_background;
    public TextMesh m_textTitle;
    public GUIText m_textText;
    [NonSerialized] public Action m_actionA;
    [NonSerialized] public Action m_actionB;

    public void Dismiss()
    {
        if (SystemMenu.Get != null) SystemMenu.Get.m_prompts.Remove(this);
        Destroy(gameObject);
    }

    private void OnPromptA() { Dismiss(); if (m_actionA != null) m_actionA(); }
    private void OnPromptB() { Dismiss(); if (m_actionB != null) m_actionB(); }
}

public class MenuBuildNumber : MonoBehaviour
{
    public string m_build = "1.0.4";

    private void Start()
    {
        TextMesh tm = GetComponentInChildren<TextMesh>();
        if (tm != null) tm.text = "v" + m_build;
    }
}

public class MenuStates
{
    string m_state = "";
    float m_enterTime;
    public string GetStateName() { return m_state; }
    public void SetState(string state) { m_state = state; m_enterTime = Time.realtimeSinceStartup; }
    public float GetTimeInState() { return Time.realtimeSinceStartup - m_enterTime; }
}

public class MenuMain : MonoBehaviour
{
    public MenuTextMenu m_menuMain;
    public MenuTextMenu m_menuCharacter;
    public GameObject m_rootMain;
    public GameObject m_rootCharacter;
    public TextMesh[] m_slotTexts;
    public MenuStates m_states = new MenuStates();
    string m_shownState;

    private void Awake() { m_states.SetState("MenuIntro"); }

    private void Update()
    {
        string s = m_states.GetStateName();
        if (s != m_shownState)
        {
            m_shownState = s;
            Debug.Log("[Game] main menu state " + s);
            bool main = s == "MenuIntro" || s == "MenuLoop";
            m_rootMain.SetActive(main);
            m_rootCharacter.SetActive(s == "CharacterSelect");
        }
        if (s == "MenuIntro" && m_states.GetTimeInState() > 0.5f) m_states.SetState("MenuLoop");
        else if (s == "Outro" && m_states.GetTimeInState() > 0.3f) m_states.SetState("CharacterSelect");
    }

    // Character select: after the menus have read this frame's input, an unassigned controller
    // pressing Action joins; a joined player other than P1 pressing Alt leaves.
    private void LateUpdate()
    {
        if (m_states.GetStateName() != "CharacterSelect" || SystemMenu.GetTopPrompt() != null) return;
        SystemPlayers sp = Singleton<SystemPlayers>.Get;
        for (int c = 0; c <= (int)eController.Keyboard; c++)
        {
            eController ctrl = (eController)c;
            PlayerData have = SystemPlayers.GetPlayerWithController(ctrl);
            if (have == null && SystemInput.InputDown(eInput.Action, ctrl))
            {
                int id = sp.AssignPlayer(ctrl);
                if (id >= 0) SystemAudio.PlayCue(GameContent.CueSelect, null);
            }
            else if (have != null && have.Id != 0 && SystemInput.InputDown(eInput.Alt, ctrl)) sp.UnassignPlayer(have.Id);
        }
        for (int i = 0; i < m_slotTexts.Length; i++)
        {
            PlayerData p = SystemPlayers.GetPlayer(i);
            string t = "P" + (i + 1) + "  " + (p == null || !p.IsActive ? "press Action to join" : p.IsBot ? "bot" : p.ControllerId.ToString());
            if (m_slotTexts[i].text != t) m_slotTexts[i].text = t;
        }
    }

    private void MsgNewGame() { m_states.SetState("Outro"); }
    private void MsgOptions() { SystemMenu.Get.ShowPrompt("OPTIONS", "Nothing to change here.", "BACK", null, null, null); }
    private void MsgQuit() { Application.Quit(); }

    private void MsgStartGame()
    {
        SystemPlayers sp = Singleton<SystemPlayers>.Get;
        if (sp.GetActiveCount() == 0) sp.AssignPlayer(eController.Keyboard);
        SystemMain.StartNewGame();
    }

    private void MsgBack()
    {
        Singleton<SystemPlayers>.Get.UnassignAll();
        m_states.SetState("MenuLoop");
    }
}
