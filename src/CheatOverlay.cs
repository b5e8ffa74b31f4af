using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The cheat manager: one CheatEntry row per cheat of the running game. Closing it saves the
/// cheats, applies them and refreshes the menu's favourite rows.
/// </summary>
public class CheatOverlay : MonoBehaviour
{
    public CheatEntry cheatEntry;

    List<CheatEntry> entries = new List<CheatEntry>();

    EmuUIInterface uiInterface => MainMenuManager.Instance.uiInterface;

    void OnEnable()
    {
        MainMenuManager.Instance.AudioOpenOverlay();
        MainMenuManager.Instance.overlays.Add(gameObject);
        RefreshList();
    }

    void OnDisable()
    {
        MainMenuManager.Instance.overlays.Remove(gameObject);
    }

    void RefreshList()
    {
        foreach (CheatEntry e in entries)
        {
            Destroy(e.gameObject);
        }
        entries.Clear();
        cheatEntry.gameObject.SetActive(false);

        foreach (EmuUIInterface.CheatCode code in uiInterface.cheatCodes)
        {
            CheatEntry newEntry = Instantiate(cheatEntry, cheatEntry.transform.parent);
            newEntry.gameObject.SetActive(true);
            newEntry.Init(code.description, code, this);
            entries.Add(newEntry);
        }
    }

    /// <summary>
    /// The menu shows favourites in its Cheat_Favorite rows, so there can be no more of them than
    /// rows.
    /// </summary>
    public bool CanAddMoreFavorites()
    {
        int rows = System.Array.FindAll(MainMenuManager.Instance.cheatMenu.entries, row => row.entryType == MainMenuMenuEntry.EntryType.Cheat_Favorite).Length;
        return uiInterface.cheatCodes.FindAll(code => code.favorite).Count < rows;
    }

    public void OnClose()
    {
        uiInterface.SaveCheatCodes();
        // Also applies them.
        MainMenuManager.Instance.CheatCodeRefresh();
        gameObject.SetActive(false);
    }

    void Update()
    {
        if (ZInputSystem.Instance.EscapePressed(false))
        {
            OnClose();
        }
    }
}
