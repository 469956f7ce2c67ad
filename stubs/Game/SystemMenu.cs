// Stand-in for the host game's menu system: prompts (MenuPrompt with a title, a body text and a
// menu of buttons) and attract mode (bots play the level after the main menu sits idle).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SystemMenu : Singleton<SystemMenu>
{
    public bool m_attractMode;
    public float m_attractDelay = 60f;
    public float m_lastInputTime;
    public List<MenuPrompt> m_prompts = new List<MenuPrompt>();

    public static Camera GetCamera() { return SystemMain.GetCameraMenu(); }
    public static bool GetAttractMode() { return m_instance != null && m_instance.m_attractMode; }

    public static MenuPrompt GetTopPrompt()
    {
        if (m_instance == null) return null;
        m_instance.m_prompts.RemoveAll(p => p == null);
        return m_instance.m_prompts.Count > 0 ? m_instance.m_prompts[m_instance.m_prompts.Count - 1] : null;
    }

    // Opens a prompt with one or two buttons; a button dismisses it and then runs its action.
    public GameObject ShowPrompt(string title, string body, string a, Action aAction, string b, Action bAction)
    {
        GameObject go = GameContent.BuildPrompt(title, body, a, b);
        MenuPrompt p = go.GetComponent<MenuPrompt>();
        p.m_actionA = aAction;
        p.m_actionB = bAction;
        m_prompts.Add(p);
        Debug.Log("[Game] prompt: " + title);
        return go;
    }

    private void Update()
    {
        SystemInput si = SystemInput.Get;
        if (si != null) m_lastInputTime = Mathf.Max(si.m_input.Value != 0 ? Time.realtimeSinceStartup : m_lastInputTime, si.m_mouseMovedAt);
        if (m_attractMode)
        {
            if (si != null && si.m_inputDown.Value != 0) EndAttractMode();
            return;
        }
        MenuMain mm = FindObjectOfType<MenuMain>();
        if (mm != null && mm.m_states.GetStateName() == "MenuLoop" && GetTopPrompt() == null
            && Time.realtimeSinceStartup - m_lastInputTime > m_attractDelay)
        {
            m_lastInputTime = Time.realtimeSinceStartup;
            StartAttractMode();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAttractMode()
    {
        Debug.Log("[Game] attract mode");
        m_attractMode = true;
        SystemMain.SetAttractMode(true);
        SystemUnlocks.SetAttractMode(true);
        Singleton<SystemPlayers>.Get.StartAttractMode();
        SystemMain.LoadLevel("Cave_01");
    }

    public void EndAttractMode()
    {
        Debug.Log("[Game] attract mode ended");
        m_attractMode = false;
        SystemMain.SetAttractMode(false);
        SystemUnlocks.SetAttractMode(false);
        Singleton<SystemPlayers>.Get.EndAttractMode();
        SystemMain.ResetNewGame();
        SystemMain.LoadLevel("SceneMenuMain");
    }
}
