/*
 * Builds the online part of the game's menus on top of the existing menu and prompt components.
 * TryAttach inserts an ONLINE entry into the main menu, and selecting it reaches OnOnlineSelected
 * through OnlineMenuReceiver, which opens chained prompts for the server list, hosting and the
 * host's lobby. ShowPrompt maps the first two buttons onto the native prompt and routes any
 * further buttons through OnlinePromptReceiver. Update runs through Runner.OnUpdate after Init and
 * drives the polling: the delayed jump to character select, the end of a lobby search, the refresh
 * of the live lobby prompt and the top-right player panel. All state is static and shared by these
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using CrawlOnline.Net;
using Steamworks;

using Object = UnityEngine.Object;

namespace CrawlOnline.UI {

    /// <summary>
    /// Online UI: an ONLINE entry in the main menu, prompts for the server list and hosting,
    /// and a lobby panel at the screen's top right edge (styled like the build number).
    /// </summary>
    public static class OnlineMenu {

        /// <summary>
        /// Message sent by the ONLINE entry; it must equal the name of OnlineMenuReceiver's handler
        /// method, or selecting the entry does nothing.
        /// </summary>
        private const string MsgOnline = "MsgCrawlOnline";

        /// <summary>
        /// Main menu the entry was inserted into; cleared by Update once the entry reference
        /// becomes null, which also hides the panel.
        /// </summary>
        private static MenuTextMenu s_mainMenu;
        private static MenuTextMenuItem s_item;
        /// <summary>
        /// Last text written to the entry, so Update calls SetText only when the host state changes
        /// the wording.
        /// </summary>
        private static string s_itemText;

        private static GameObject s_prompt;
        /// <summary>
        /// Prompt object returned by the most recent ShowPrompt call, possibly null; ShowServerList
        /// reads it to remember the searching prompt.
        /// </summary>
        private static GameObject s_lastPrompt;
        private static GUIText s_promptText;
        /// <summary>
        /// Body last written into the live lobby prompt, compared against a fresh LobbyText to skip
        /// redundant SetText calls.
        /// </summary>
        private static string s_promptBody;

        private static TextMesh s_panel;
        private static string s_panelText;
        /// <summary>
        /// Time before which Update skips its throttled checks; advanced by 0.25 s each pass.
        /// </summary>
        private static float s_nextRefresh;
        /// <summary>
        /// Zero means no pending continue; otherwise the realtime at which TickCharacterSelect
        /// starts trying.
        /// </summary>
        private static float s_selectAt; // after hosting: continue to the original character select screen

        // ---- Server list paging (4 rows per page) ----

        private const int PageSize = 4;
        private static GameObject s_searchPrompt; // the "Searching" prompt we opened ourselves
        /// <summary>
        /// LobbyBrowser.Generation read right after starting a search; Update treats a different
        /// value, with Searching false, as the search having finished.
        /// </summary>
        private static int s_searchGen;
        /// <summary>
        /// Zero-based page of the server list, clamped into range whenever the results are drawn.
        /// </summary>
        private static int s_page;

        public static void Init() {
            // Each call adds another subscription, so this is expected to run once.
            Runner.OnUpdate += Update;
        }

        /// <summary>Adds the ONLINE entry to the main menu.</summary>
        public static void TryAttach(MenuTextMenu menu) {
            GameObject owner = menu.m_owner;
            // Menus without an owner object cannot be the main menu and are skipped.
            if (owner == null) return;
            MenuMain mm = owner.GetComponent<MenuMain>();
            if (mm == null || mm.m_menuMain != menu) return; // only the main menu, not sub-menus
            // The receiver is added only once per owner, since it must exist to handle MsgOnline.
            if (owner.GetComponent<OnlineMenuReceiver>() == null)
                owner.AddComponent<OnlineMenuReceiver>();
            s_mainMenu = menu;
            s_itemText = ItemText();
            // Index 1 places ONLINE right after the first existing entry; the returned item is
            // kept so its text can change later.
            s_item = menu.InsertItem(1, new MenuTextMenuItemData {
                m_text = s_itemText, m_enabled = true, m_visible = true, m_message = MsgOnline,
            });
            Plugin.Log.LogInfo("[UI] ONLINE entry added to the main menu");
        }

        /// <summary>What the ONLINE entry says: ONLINE LOBBY while hosting.</summary>
        private static string ItemText() {
            return Online.IsHost ? "ONLINE LOBBY" : "ONLINE";
        }

        // ---------------- ONLINE menu ----------------

        public static void OnOnlineSelected() {
            // A host already owns a lobby, so the entry reopens that lobby instead of the join and
            // host choices.
            if (Online.IsHost) ShowLobby();
            else ShowPlayOnline();
        }

        private static void ShowPlayOnline() {
            bool steam = SteamLobby.SteamReady;
            string text = steam
                ? "Find a game or host your own.\nHost is P1, others join as P2-P4."
                : "Steam is not available. Use the F1 menu for a direct (IP) connection.";
            // Without Steam only Back is added, so the prompt shows a single button.
            var buttons = new List<KeyValuePair<string, Action>>();
            if (steam) {
                buttons.Add(new KeyValuePair<string, Action>("Server list", () => ShowServerList(true)));
                buttons.Add(new KeyValuePair<string, Action>("Host lobby", ShowHostType));
                buttons.Add(new KeyValuePair<string, Action>("Join a friend", () => {
                    // Opens the Steam overlay on the friends page; any exception from the overlay
                    // call is swallowed.
                    try { SteamFriends.ActivateGameOverlay("friends"); } catch { }
                }));
            }
            buttons.Add(new KeyValuePair<string, Action>("Back", null));
            ShowPrompt("Play online", text, buttons, false);
        }

        private static void ShowHostType() {
            Action<ELobbyType> host = (t) => {
                // On failure the last error is shown and nothing else happens; ShowError ignores
                // an empty message, so an empty LastError closes the flow silently.
                if (!Online.StartHostSteam(t)) { ShowError(Online.LastError); return; }
                // Friends-only and invite-only lobbies open the friend invite flow immediately,
                // since strangers cannot find them in the list.
                if (t != ELobbyType.k_ELobbyTypePublic) Online.InviteFriends();
                ContinueToCharacterSelect();
            };
            var buttons = new List<KeyValuePair<string, Action>> {
                new KeyValuePair<string, Action>("Public", () => host(ELobbyType.k_ELobbyTypePublic)),
                new KeyValuePair<string, Action>("Friends only", () => host(ELobbyType.k_ELobbyTypeFriendsOnly)),
                new KeyValuePair<string, Action>("Invite only", () => host(ELobbyType.k_ELobbyTypePrivate)),
                new KeyValuePair<string, Action>("Back", ShowPlayOnline),
            };
            ShowPrompt("Host lobby", "Who can join \"" + Short(Online.LobbyName(), 24) + "\"?", buttons, false);
        }

        /// <summary>Continues to the original character select screen after 0.3 s if the
        /// player is still on the main menu; an open prompt delays this by at most 3 s.</summary>
        public static void ContinueToCharacterSelect() {
            // Only schedules the move; TickCharacterSelect performs it from Update, so the calling
            // prompt can close first.
            s_selectAt = Time.realtimeSinceStartup + 0.3f;
        }

        private static void TickCharacterSelect() {
            // Runs every frame but returns at once unless a continue is pending and its time has
            // come.
            if (s_selectAt <= 0 || Time.realtimeSinceStartup < s_selectAt) return;
            // If hosting stopped in the meantime the pending continue is dropped.
            if (!Online.IsHost) { s_selectAt = 0; return; }
            MenuPrompt p = Object.FindObjectOfType(typeof(MenuPrompt)) as MenuPrompt;
            // Waits while any prompt is active, but only until 3 s past the scheduled time; for
            // example, scheduled at 10.0 s, a prompt left open keeps it waiting until 13.0 s.
            if (p != null && p.gameObject.activeInHierarchy && Time.realtimeSinceStartup - s_selectAt < 3f) return;
            // Cleared before the menu checks, so a menu in another state cancels the continue
            // rather than retrying it.
            s_selectAt = 0;
            MenuMain mm = Object.FindObjectOfType(typeof(MenuMain)) as MenuMain;
            if (mm == null || mm.m_states == null) return;
            string state = mm.m_states.GetStateName();
            // Only the main menu's idle or intro states are left; any other state means the player
            // has already moved on.
            if (state != "MenuLoop" && state != "MenuIntro") return;
            Plugin.Log.LogInfo("[UI] lobby created: continuing to character select");
            mm.m_states.SetState("Outro");
        }

        private static void ShowServerList(bool refresh) {
            // Generation zero means no search has ever run, so even a non-refresh request starts
            // one.
            if (refresh || LobbyBrowser.Generation == 0) {
                s_page = 0; // a fresh search, the player asked for it
                LobbyBrowser.Refresh();
                // An error raised on starting the search replaces the searching prompt entirely.
                if (LobbyBrowser.Error != null) { ShowError(LobbyBrowser.Error); return; }
                s_searchGen = LobbyBrowser.Generation;
                ShowPrompt("Server list", "Searching for games...", new List<KeyValuePair<string, Action>> {
                    new KeyValuePair<string, Action>("Back", ShowPlayOnline),
                }, false);
                // Remembered so Update can dismiss exactly this prompt when results arrive.
                s_searchPrompt = s_lastPrompt;
                return;
            }
            ShowServerListResults();
        }

        private static string Short(string s, int n) {
            if (string.IsNullOrEmpty(s)) return "?";
            // Names longer than n are cut to n - 1 characters plus a dot, keeping the result at n;
            // a 16-character name with n = 13 becomes 12 characters and a dot. Null or empty gives
            // "?".
            return s.Length > n ? s.Substring(0, n - 1) + "." : s;
        }

        private static void ShowServerListResults() {
            List<LobbyEntry> list = LobbyBrowser.Results;
            // Ceiling division with at least one page: 9 results give (9 + 3) / 4 = 3 pages, 0
            // results still give 1.
            int pages = Mathf.Max(1, (list.Count + PageSize - 1) / PageSize);
            // Keeps the page valid when a refresh returns fewer results than before.
            s_page = Mathf.Clamp(s_page, 0, pages - 1);
            StringBuilder sb = new StringBuilder();
            var buttons = new List<KeyValuePair<string, Action>>();
            if (list.Count == 0) {
                // An empty list shows the browser's error if there is one, otherwise the no-games
                // text.
                sb.Append(LobbyBrowser.Error ?? "No games found.");
            } else {
                sb.Append(list.Count + (list.Count == 1 ? " game" : " games")
                    + (pages > 1 ? "  -  page " + (s_page + 1) + "/" + pages : ""));
                if (list.Exists(x => x.Friend)) sb.Append("\n* = friend");
                // Shows at most PageSize entries; with 9 results, page index 2 covers only index
                // 8.
                for (int i = s_page * PageSize; i < Mathf.Min(list.Count, (s_page + 1) * PageSize); i++) {
                    LobbyEntry e = list[i];
                    // An incompatible version wins over full; otherwise the tag shows occupancy
                    // such as " 2/4".
                    string tag = !e.Compatible ? " OLD" : e.Full ? " FULL" : " " + e.Players + "/" + e.Max;
                    // The lambda captures e, declared fresh in each iteration, so every button
                    // joins its own entry rather than the loop's last one.
                    buttons.Add(new KeyValuePair<string, Action>((e.Friend ? "*" : "") + Short(e.Name, 13) + tag,
                        () => JoinEntry(e)));
                }
            }
            if (pages > 1)
                buttons.Add(new KeyValuePair<string, Action>("Next page", () => {
                    // Wraps around: on page 3 of 3, (2 + 1) % 3 returns to the first page.
                    s_page = (s_page + 1) % pages;
                    ShowServerListResults();
                }));
            buttons.Add(new KeyValuePair<string, Action>("Refresh", () => ShowServerList(true)));
            buttons.Add(new KeyValuePair<string, Action>("Back", ShowPlayOnline));
            ShowPrompt("Server list", sb.ToString(), buttons, false);
        }

        private static void JoinEntry(LobbyEntry e) {
            // Incompatible and full lobbies are refused here with an explanation instead of
            // attempting the join.
            if (!e.Compatible) {
                ShowError("This game runs Crawl Online " + e.Version + ", you have " + Plugin.Version + ". Everybody needs the same version.");
                return;
            }
            if (e.Full) { ShowError("This lobby is full."); return; }
            Online.JoinSteamLobby(e.Id);
        }

        private static void ShowLobby() {
            // The panel at the right edge is the player list, the prompt keeps its buttons.
            var buttons = new List<KeyValuePair<string, Action>> {
                new KeyValuePair<string, Action>("Invite friends", () => Online.InviteFriends()),
                new KeyValuePair<string, Action>("Visibility: " + (Online.Lobby != null
                    ? SteamLobby.TypeName(Online.Lobby.Type) : "-"), CycleVisibility),
                new KeyValuePair<string, Action>("Close lobby", ConfirmCloseLobby),
                new KeyValuePair<string, Action>("Back", null),
            };
            // true marks this prompt as live, so Update keeps rewriting its body with the current
            // player list.
            ShowPrompt("Online lobby", LobbyText(false), buttons, true);
        }

        private static void CycleVisibility() {
            SteamLobby lobby = Online.Lobby;
            if (lobby != null) {
                // Cycles public, friends only, invite only and back to public; any other type also
                // goes to public.
                ELobbyType next = lobby.Type == ELobbyType.k_ELobbyTypePublic ? ELobbyType.k_ELobbyTypeFriendsOnly
                    : lobby.Type == ELobbyType.k_ELobbyTypeFriendsOnly ? ELobbyType.k_ELobbyTypePrivate
                    : ELobbyType.k_ELobbyTypePublic;
                lobby.SetType(next);
                // The chosen type is also saved to the config so later hosting can reuse it.
                Plugin.CfgLobbyType.Value = Online.LobbyTypeKey(next);
            }
            // Reopened so the visibility button shows the new type.
            ShowLobby();
        }

        private static void ConfirmCloseLobby() {
            ShowPrompt("Close the lobby?", "Everybody will be disconnected.", new List<KeyValuePair<string, Action>> {
                new KeyValuePair<string, Action>("Close lobby", () => Online.Stop("the host closed the lobby")),
                new KeyValuePair<string, Action>("Cancel", ShowLobby),
            }, false);
        }

        public static void ShowError(string message) {
            // Empty or null messages are ignored so callers can pass an error value unchecked.
            if (string.IsNullOrEmpty(message)) return;
            ShowPrompt("Online", message, new List<KeyValuePair<string, Action>> { new KeyValuePair<string, Action>("OK", null) }, false);
        }

        private static void ShowPrompt(string title, string body, List<KeyValuePair<string, Action>> buttons, bool liveLobby) {
            SystemMenu m = Singleton<SystemMenu>.Get;
            // Nothing is shown without the system menu or with an empty button list.
            if (m == null || buttons.Count == 0) return;
            KeyValuePair<string, Action> a = buttons[0];
            // With one button, b is the default pair, so a null label and null action are passed
            // for the second slot.
            KeyValuePair<string, Action> b = buttons.Count > 1 ? buttons[1] : new KeyValuePair<string, Action>();
            GameObject go = m.ShowPrompt(title, body, a.Key, a.Value, buttons.Count > 1 ? b.Key : null, b.Value);
            // Set even when the prompt fails to open, so callers reading it may get null.
            s_lastPrompt = go;
            if (go == null) return;
            MenuPrompt prompt = go.GetComponent<MenuPrompt>();
            // The prompt itself has two buttons. Extra buttons are added as menu items whose
            // messages go to a receiver: 3rd button OnOnlineButton0, 4th OnOnlineButton1.
            if (prompt != null && buttons.Count > 2) {
                // Extra buttons send their messages to the menu's owner when it has one, else to
                // the prompt object, so the receiver goes there.
                GameObject owner = prompt.m_menu.m_owner != null ? prompt.m_menu.m_owner : go;
                OnlinePromptReceiver receiver = owner.AddComponent<OnlinePromptReceiver>();
                receiver.Prompt = prompt;
                float h0 = prompt.m_menu.GetHeightApprox();
                for (int i = 2; i < buttons.Count; i++) {
                    // Action i - 2 is stored at the same index the message number names, which is
                    // how OnlinePromptReceiver finds it.
                    receiver.Actions.Add(buttons[i].Value);
                    prompt.m_menu.AddItem(new MenuTextMenuItemData {
                        m_text = buttons[i].Key, m_enabled = true, m_visible = true,
                        m_message = "OnOnlineButton" + (i - 2),
                    });
                }
                // Grow the background by half the height the extra items added.
                float grow = 0.5f * (prompt.m_menu.GetHeightApprox() - h0);
                Transform bg = prompt.m_background.transform;
                // Only the vertical scale grows; x keeps its value and z is set to 1.
                bg.localScale = new Vector3(bg.localScale.x, bg.localScale.y + grow, 1f);
            }
            if (prompt != null)
                FitOnScreen(prompt);
            if (liveLobby && prompt != null) {
                s_prompt = go;
                s_promptText = prompt.m_textText;
                s_promptBody = body;
            } else {
                // Any non-lobby prompt ends the live lobby refresh, even if the lobby prompt is
                // still open underneath.
                s_prompt = null;
            }
        }

        /// <summary>Moves the prompt up so its lowest button stays on the visible screen,
        /// without pushing the title above the top edge.</summary>
        private static void FitOnScreen(MenuPrompt prompt) {
            try {
                Camera cam = SystemMenu.GetCamera();
                List<MenuTextMenuItem> items = prompt.m_menu.m_items;
                if (cam == null || items == null || items.Count == 0) return;
                // Pad is half the item spacing in world units, so an item counts down to half a
                // gap below its position.
                float pad = 0.5f * prompt.m_menu.m_itemSpacing * prompt.m_menu.transform.lossyScale.y;
                float lowest = float.MaxValue;
                foreach (MenuTextMenuItem it in items)
                    if (it != null) lowest = Mathf.Min(lowest, it.transform.position.y - pad);
                // The allowed band runs from 3% to 99% of the viewport height, converted to world
                // y.
                float low = cam.ViewportToWorldPoint(new Vector3(0f, 0.03f, 0f)).y, high = cam.ViewportToWorldPoint(new Vector3(0f, 0.99f, 0f)).y;
                // Prompts whose lowest item already sits above the bottom margin are left where
                // they are.
                if (lowest >= low) return;
                float titleY = prompt.m_textTitle.transform.position.y + pad * 2f;
                // The shift is the bottom deficit capped by the room above the title; with low -4,
                // lowest -5, high 4 and titleY 3.5, it is min(1, 0.5) = 0.5, leaving the lowest
                // button partly off screen.
                float shift = Mathf.Min(low - lowest, Mathf.Max(0f, high - titleY));
                prompt.transform.position += new Vector3(0, shift, 0);
            } catch (Exception e) { Plugin.Log.LogWarning("[UI] prompt fit failed: " + e.Message); }
        }

        private static string LobbyText(bool rich) {
            StringBuilder sb = new StringBuilder();
            Host.HostSession session = Online.Host;
            // At most four slots are listed, fewer if the game allows fewer players.
            int count = Mathf.Min(4, SystemPlayers.GetMaxPlayers());
            for (int i = 0; i < count; i++) {
                string name = null;
                string ping = "";
                // Slot 0 is always the host; without a session it is labelled "you".
                if (i == 0) { name = session != null ? session.HostName : "you"; ping = rich ? "" : "  (host)"; }
                else if (session != null)
                    foreach (Host.HostSession.Client c in session.Clients)
                        if (c != null && c.PlayerSlot == i) { name = c.Name; ping = "  " + Mathf.RoundToInt(c.Rtt * 1000f) + "ms"; }
                // Unmatched slots read "waiting..." and get no ping, for example "P3  waiting...".
                string line = "P" + (i + 1) + "  " + (name ?? "waiting...") + (name != null ? ping : "");
                if (rich) {
                    PlayerData pd = SystemPlayers.GetPlayer(i);
                    Color col = pd != null && pd.Setup != null ? pd.Setup.m_colour : Color.white;
                    // Empty slots keep the player colour but at 0.45 alpha, so they appear faded.
                    if (name == null) col = new Color(col.r, col.g, col.b, 0.45f);
                    line = "<color=#" + ColorToHex(col) + ">" + line + "</color>";
                }
                sb.Append(line);
                if (i < count - 1) sb.Append('\n');
            }
            return sb.ToString();
        }

        private static string ColorToHex(Color c) {
            Color32 c32 = c;
            // Produces RRGGBBAA in lowercase as rich text colour tags expect; opaque white gives
            // "ffffffff".
            return c32.r.ToString("x2") + c32.g.ToString("x2") + c32.b.ToString("x2") + c32.a.ToString("x2");
        }

        // ---------------- Update ----------------

        private static void Update() {
            // Runs every frame, outside the throttle, so the 0.3 s delay stays accurate.
            TickCharacterSelect();
            // Geometry and text checks a few times per second.
            if (Time.realtimeSinceStartup < s_nextRefresh) return;
            s_nextRefresh = Time.realtimeSinceStartup + 0.25f;
            if (s_item != null) {
                string item = ItemText();
                // Swaps between ONLINE and ONLINE LOBBY when hosting starts or stops.
                if (item != s_itemText) { s_itemText = item; s_item.SetText(item); }
            } else {
                // The main menu entry is gone: forget the menu.
                s_mainMenu = null;
            }
            if (s_searchPrompt != null) {
                if (!LobbyBrowser.Searching && LobbyBrowser.Generation != s_searchGen) {
                    // The search finished: replace the searching prompt with the list.
                    MenuPrompt p = s_searchPrompt.GetComponent<MenuPrompt>();
                    s_searchPrompt = null;
                    // The searching prompt is dismissed before the results prompt opens, so the
                    // two never stack.
                    if (p != null) p.Dismiss();
                    ShowServerListResults();
                }
            }
            // Refreshes only while a live lobby prompt is recorded and its text component is
            // known.
            if (s_prompt != null && s_promptText != null) {
                string body = LobbyText(false);
                if (body != s_promptBody) { s_promptBody = body; s_promptText.SetText(body); }
            }
            UpdatePanel();
        }

        /// <summary>The lobby panel: while the host is in the main menu, at the top right
        /// of the screen, sized and colored like the original build number.</summary>
        private static void UpdatePanel() {
            // The panel shows only for a host while the main menu is active in the hierarchy;
            // otherwise it is hidden, not destroyed.
            bool show = Online.IsHost && s_item != null && s_mainMenu != null
                && s_mainMenu.gameObject.activeInHierarchy;
            if (!show) {
                if (s_panel != null) s_panel.gameObject.SetActive(false);
                return;
            }
            // Created lazily once, and only if the build number exists to copy from.
            if (s_panel == null) {
                // The panel is a copy of the build number's TextMesh with all its
                // behaviours stripped.
                MenuBuildNumber build = Object.FindObjectOfType(typeof(MenuBuildNumber)) as MenuBuildNumber;
                TextMesh src = build != null ? build.GetComponentInChildren<TextMesh>() : null;
                if (src == null) return;
                GameObject copy = Object.Instantiate(src.gameObject);
                // Removing every behaviour on the copy, inactive ones included, leaves a plain
                // TextMesh that only this code writes to.
                foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    Object.DestroyImmediate(mb);
                copy.name = "Online Lobby Panel";
                // Parented to the main menu's root, so it lives and dies with that hierarchy.
                copy.transform.parent = s_mainMenu.transform.root;
                s_panel = copy.GetComponentInChildren<TextMesh>();
                s_panel.richText = true;
                s_panel.anchor = TextAnchor.UpperRight;
                s_panel.alignment = TextAlignment.Right;
                // Cleared so the first pass always writes the text.
                s_panelText = null;
            }
            if (!s_panel.gameObject.activeSelf) s_panel.gameObject.SetActive(true);
            // Re-placed on every refresh once the menu camera exists.
            Camera cam = SystemMain.GetCameraMenu();
            if (cam != null) {
                float z = s_panel.transform.position.z;
                // With the upper right anchor, the text hangs down and left from a point 2% in
                // from the right and 3% below the top; z is kept so depth sorting is unchanged.
                Vector3 p = cam.ViewportToWorldPoint(new Vector3(0.98f, 0.97f, 0f));
                s_panel.transform.position = new Vector3(p.x, p.y, z);
            }
            string text = "<color=#e8d8b0ff>ONLINE LOBBY</color>\n" + LobbyText(true);
            // The text is assigned only when it changed, avoiding a mesh rebuild every quarter
            // second.
            if (text != s_panelText) { s_panelText = text; s_panel.text = text; }
        }
    }

    /// <summary>Receiver of the "MsgCrawlOnline" message sent by the main menu's ONLINE entry.</summary>
    public class OnlineMenuReceiver : MonoBehaviour {
        /// <summary>
        /// Method name must equal MsgOnline, since the menu entry's message carries that string.
        /// </summary>
        private void MsgCrawlOnline() { OnlineMenu.OnOnlineSelected(); }
    }

    /// <summary>Receiver for the extra buttons of a prompt (3rd: OnOnlineButton0,
    /// 4th: OnOnlineButton1).</summary>
    public class OnlinePromptReceiver : MonoBehaviour {

        /// <summary>
        /// Actions indexed by button message number; entries may be null for buttons that only
        /// close the prompt.
        /// </summary>
        public readonly List<Action> Actions = new List<Action>();
        public MenuPrompt Prompt;

        private void Invoke(int i) {
            // An index beyond the list gives no action, but the prompt is still dismissed.
            Action a = i < Actions.Count ? Actions[i] : null;
            // The prompt closes before the action runs, so an action that opens another prompt
            // does so with this one already gone.
            if (Prompt != null) Prompt.Dismiss();
            if (a != null) a();
        }

        /// <summary>
        /// Ten handlers cover up to ten extra buttons; the server list uses at most five.
        /// </summary>
        private void OnOnlineButton0() { Invoke(0); }
        private void OnOnlineButton1() { Invoke(1); }
        private void OnOnlineButton2() { Invoke(2); }
        private void OnOnlineButton3() { Invoke(3); }
        private void OnOnlineButton4() { Invoke(4); }
        private void OnOnlineButton5() { Invoke(5); }
        private void OnOnlineButton6() { Invoke(6); }
        private void OnOnlineButton7() { Invoke(7); }
        private void OnOnlineButton8() { Invoke(8); }
        private void OnOnlineButton9() { Invoke(9); }
    }
}
