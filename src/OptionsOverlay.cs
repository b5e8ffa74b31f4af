/*
 * Builds and runs a Unity options panel for choosing the screen resolution. On enable it registers
 * with the main menu's overlay list and rebuilds a scroll list: full-screen sizes from the
 * display's supported modes, then fixed windowed sizes. Choosing an entry applies it through
 * Screen.SetResolution, and disabling the panel removes it from the overlay list. Each frame,
 * escape or accept closes the panel, and a label shows the current screen size.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OptionsOverlay : MonoBehaviour
{
    private void OnEnable()
    {
        MainMenuManager.Instance.AudioOpenOverlay();
        MainMenuManager.Instance.overlays.Add(this.gameObject);
        this.RefreshResolutionList();
    }

    private void RefreshResolutionList()
    {
        // Destroys the rows built on the previous enable so that reopening the panel does not
        // duplicate them.
        foreach (ScrollViewControlEntry scrollViewControlEntry in this.entries)
        {
            Object.Destroy(scrollViewControlEntry.gameObject);
        }
        this.resControl.Reset();
        // Hides the template row; AddRes clones it under the same parent for each real entry.
        this.resControlEntry.gameObject.SetActive(false);
        this.entries = new List<ScrollViewControlEntry>();
        this.resControl.entries = new List<ScrollViewControlEntry>();
        int entryNo = 0;
        List<System.ValueTuple<int, int>> listedSizes = new List<System.ValueTuple<int, int>>();
        Resolution[] resolutions = Screen.resolutions;
        // Walks Screen.resolutions from its last element, so rows appear in the reverse of that
        // array's order.
        for (int i = resolutions.Length - 1; i >= 0; i--)
        {
            Resolution resolution = resolutions[i];
            // Keeps only width/height ratios of at least about 1.3233, so 1024x768 (1.333) is
            // listed and 1280x1024 (1.25) is not. It also skips sizes already listed, since the
            // same size can repeat at different refresh rates.
            if ((float)resolution.width / (float)resolution.height >= 1.3233334f && !listedSizes.Contains(new System.ValueTuple<int, int>(resolution.width, resolution.height)))
            {
                this.AddRes(entryNo, resolution.width.ToString() + "x" + resolution.height.ToString(), resolution.width, resolution.height, 0);
                listedSizes.Add(new System.ValueTuple<int, int>(resolution.width, resolution.height));
                entryNo++;
            }
        }
        for (int j = 0; j < this.windowedRes.Length; j++)
        {
            Vector2Int size = this.windowedRes[j];
            this.AddRes(entryNo, "Windowed " + size.x.ToString() + "x" + size.y.ToString(), size.x, size.y, 1);
            entryNo++;
        }
        this.resControl.UpdateSelectedEntry();
    }

    /// <summary>
    /// Stores width in value1, height in value2 and the mode in value3 (0 for full screen, 1 for
    /// windowed). Rows are added in entryNo order, so each row's number matches its index in
    /// entries.
    /// </summary>
    private void AddRes(int entryNo, string st, int width, int height, int type)
    {
        ScrollViewControlEntry scrollViewControlEntry = Object.Instantiate<ScrollViewControlEntry>(this.resControlEntry, this.resControlEntry.transform.parent);
        scrollViewControlEntry.Init(entryNo);
        scrollViewControlEntry.gameObject.SetActive(true);
        scrollViewControlEntry.text.text = st;
        scrollViewControlEntry.value1 = width;
        scrollViewControlEntry.value2 = height;
        scrollViewControlEntry.value3 = type;
        this.entries.Add(scrollViewControlEntry);
        this.resControl.entries.Add(scrollViewControlEntry);
    }

    public void OnResolutionClicked()
    {
        Debug.Log(this.resControl._curEntry);
        int curEntry = this.resControl._curEntry;
        // Uses the control's current index directly as an index into entries, which depends on the
        // numbering done in AddRes.
        ScrollViewControlEntry scrollViewControlEntry = this.entries[curEntry];
        // Windowed sizes also switch on the use87aspect setting and its toggle, then return before
        // the full-screen call.
        if (scrollViewControlEntry.value3 == 1)
        {
            Debug.Log("Set Windowed: " + scrollViewControlEntry.value1.ToString() + " x " + scrollViewControlEntry.value2.ToString() + " (Int Scaled)");
            Screen.SetResolution(scrollViewControlEntry.value1, scrollViewControlEntry.value2, FullScreenMode.Windowed);
            MainMenuManager.Instance.mainMenuSettings.use87aspect = true;
            this.aspectRatioToggle.isOn = true;
            return;
        }
        Debug.Log("Set Full Screen: " + scrollViewControlEntry.value1.ToString() + " x " + scrollViewControlEntry.value2.ToString());
        Screen.SetResolution(scrollViewControlEntry.value1, scrollViewControlEntry.value2, true);
    }

    private void OnDisable()
    {
        MainMenuManager.Instance.overlays.Remove(this.gameObject);
    }

    private void Update()
    {
        // Deactivating the panel here runs OnDisable, which removes it from the overlay list.
        if (ZInputSystem.Instance.EscapePressed(false))
        {
            this.gameObject.SetActive(false);
        }
        if (ZInputSystem.Instance.AcceptPressedUI())
        {
            this.gameObject.SetActive(false);
        }
        int width = Screen.width;
        int height = Screen.height;
        this.curRes.text = "Current Resolution: " + width.ToString() + " x " + height.ToString();
    }

    public void OnClose()
    {
        this.gameObject.SetActive(false);
    }

    private Vector2Int[] mobileRes = new Vector2Int[] { new Vector2Int(1920, 1080), new Vector2Int(1194, 896), new Vector2Int(960, 720), new Vector2Int(796, 448) };

    /// <summary>
    /// Fixed windowed sizes, listed after all full-screen entries.
    /// </summary>
    private Vector2Int[] windowedRes = new Vector2Int[]
    {
        new Vector2Int(1592, 896),
        new Vector2Int(1024, 896),
        new Vector2Int(796, 448),
        new Vector2Int(512, 448)
    };

    public ScrollViewControls resControl;

    public ScrollViewControlEntry resControlEntry;

    private List<ScrollViewControlEntry> entries = new List<ScrollViewControlEntry>();

    public TextMeshProUGUI curRes;

    public Toggle aspectRatioToggle;
}
