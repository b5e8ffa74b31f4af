using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The application shell: keeps the settings and the per-game data, shows the main menu and its
/// dialogs, and starts or resumes games.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    public static MainMenuManager Instance;

    public EmuUIInterface uiInterface;
    public MainMenuSettings mainMenuSettings;
    public List<GameObject> overlays = new List<GameObject>();

    public WidgetManager widgetManager;
    public GameStateUI gameStateUI;
    public VersionNo version;
    public ModUIManager modUIManager;

    public ModData modData;
    public ModData audioModData;
    public ModProjectData modProject;

    public GameObject menuBase;                 // The whole menu: top bar and its dropdowns
    public List<MainMenuEntry> menuButtons;     // Top bar; each dropdown holds a MainMenuMenu
    public MainMenuEntry quickButton;           // The button of the quick-load list (startAtQuick)
    public MainMenuMenu cheatMenu;              // Holds the Cheat_Favorite rows

    public GameObject loadDialog;
    public LoadGameOverlay genericOpenOverlay;
    public BasicOverlay basicDialog;
    public GameObject slotSelectOverlay;
    public GameObject inputDialog;
    public GameObject optionsDialog;
    public GameObject loadOptionsDialog;
    public GameObject guiOptionsDialog;
    public GameObject gameSpecificDialog;
    public GameObject cheatDialog;
    public GameObject aboutDialog;
    public GameObject enhancementDialog;

    public GameObject snowEffect;
    public AudioSource audioMenu;
    public AudioSource audioOpenOverlay;
    public AudioSource audioButtonClick;

    public Camera gameCamera;
    public Camera previewCamera;

    public UnityEvent resolutionChanged = new UnityEvent();

    public string gameToLoad { get; set; }
    public bool gameLoadLastState { get; set; }
    public string startUpGameLoad { get; set; }

    Dictionary<string, GameSpecificSettings> gameSettings = new Dictionary<string, GameSpecificSettings>();

    int _curButton;
    MainMenuMenu _subMenu;          // The open submenu
    MainMenuMenu _subMenuParent;    // The menu whose highlighted row owns it
    bool _inSubMenu;                // Keys drive the submenu rather than its parent
    int _inputDisabledFrames;
    bool _dialogWasOpen;
    bool _gameSpecificWasOpen;

    [Serializable]
    public class MainMenuSettings
    {
        public Dictionary<(ZInputSystem.GameInput, int), ZInputSystem.InputConfig> inputData = ZInputSystem.GetDefaultSave();
        public List<string> lastLoadedFiles = new List<string>();
        public bool[] loadedFilesLocked = new bool[10];
        public bool startAtQuick;
        public bool swapAcceptCancel;
        public int guiEffect;           // 0: snow on, -1: off
        public bool historyWidgetDisabled;
        public bool rewindWidgetDisabled;
        public bool enhanceWidgetDisabled;
        public bool autoLoadLastSaveState;
        public bool rightStickGameSpeed;
        public bool snesRumble;
        public bool mobileHideHUD;
        public bool use87aspect;
        public bool historyDisabled;
        public bool lastSaveStateDisabled;
        public bool maxBrightness;
        public bool noBilinearFiltering;
        public bool mobileDisableCtrlMove;
        public bool noDirectoryForSaves;
        public bool androidVibration;
        public float gameVolumeInv;
        public float uiVolumeInv;
        public float msu1VolumeInv;
        public float dpadTouchMove = 0.5f;
        public float dpadTouchDistance = 0.5f;
        public float scanlineStrength = 0.5f;
        public string srmPath = "";
        public string bpsPath = "";
        public string chtPath = "";
        public string gameSavePath = "";
        public string loadPath = "";
        public Dictionary<UIVisualCustomizer.ReplaceType, UIColor> uiColors = new Dictionary<UIVisualCustomizer.ReplaceType, UIColor>();
        public GFXModes gfxMode = GFXModes.Normal;
        // Rewind keeps numRewindFrames states taken rewindFPS times a second: ten seconds.
        public int numRewindFrames = 150;
        public float rewindFPS = 15;
        public float rewindSpeed = 2.0f;

        public MainMenuSettings()
        {
            foreach (UIVisualCustomizer.ReplaceType type in Enum.GetValues(typeof(UIVisualCustomizer.ReplaceType)))
            {
                UIColor color = new UIColor();
                color.SetColor(UIVisualCustomizer.DefaultColor(type));
                uiColors.Add(type, color);
            }
        }
    }

    [Serializable]
    public class GameSpecificSettings
    {
        public int aspectOverride;      // 0: global setting, 1: stretched, 2: 8:7
        public bool widescreenOverride;
        public int wideScreenBG;
        public int widescreenOBJ;
        public int widescreenM7;
        public int widescreenCOL;
        public bool inaccurateEmuMode;
        public bool disEnhanceAudio;
        public bool disEnhanceBorder;
        public bool disEnhanceOC;
    }

    [Serializable]
    public class UIColor
    {
        public float r, g, b;

        public void SetColor(Color color)
        {
            r = color.r;
            g = color.g;
            b = color.b;
        }
    }

    public enum GFXModes
    {
        Normal,
        Scanlines
    }

    void Awake()
    {
        Instance = this;
    }

    public void Initialize(EmuUIInterface ui)
    {
        uiInterface = ui;
        uiInterface.mainMenuManager = this;

        LoadSettings();
        uiInterface.SetupSaveFrames(this);

        UpdateVolumes();
        RefreshAllColors();
        UpdateGUIEffects();
        widgetManager.UpdateHUD();

        if (!string.IsNullOrEmpty(startUpGameLoad))
        {
            LoadGame(startUpGameLoad, false);
        }
        else
        {
            _curButton = mainMenuSettings.startAtQuick ? menuButtons.IndexOf(quickButton) : 0;
            OpenMenu();
        }
    }

    static string DataPath(string name)
    {
        return Path.Combine(Application.persistentDataPath, name);
    }

    static T LoadData<T>(string name) where T : class
    {
        string path = DataPath(name);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Unable to read " + path + ": " + e.Message);
            return null;
        }
    }

    static void SaveData(string name, object data)
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        using (FileStream stream = File.Create(DataPath(name)))
        {
            new BinaryFormatter().Serialize(stream, data);
        }
    }

    void LoadSettings()
    {
        mainMenuSettings = LoadData<MainMenuSettings>("settings.dat") ?? new MainMenuSettings();
        uiInterface.saveData = LoadData<EmuUIInterface.SaveData>("savedata.dat")
            ?? new EmuUIInterface.SaveData() { data = new Dictionary<string, EmuUIInterface.GameSpecificData>() };
        gameSettings = LoadData<Dictionary<string, GameSpecificSettings>>("gamesettings.dat")
            ?? new Dictionary<string, GameSpecificSettings>();
    }

    void SaveSettings()
    {
        SaveData("settings.dat", mainMenuSettings);
        SaveData("savedata.dat", uiInterface.saveData);
        SaveData("gamesettings.dat", gameSettings);
    }

    void OnApplicationQuit()
    {
        SaveSettings();
    }

    public void LoadGame(string filename, bool loadLastState)
    {
        // Recent rows past the end of the list have no file.
        if (string.IsNullOrEmpty(filename))
        {
            return;
        }

        // A full path keeps the recent list and the per-game data valid whatever the working folder.
        filename = Path.GetFullPath(filename);

        uiInterface.gameSaveData = GetGameSpecificSave(filename);
        uiInterface.gameSaveData.timesLoaded++;

        gameToLoad = filename;
        gameLoadLastState = loadLastState || mainMenuSettings.autoLoadLastSaveState;

        CloseMenu();
        SaveSettings();
    }

    /// <summary>
    /// Puts the file first among the unlocked slots; locked slots keep their place, and a file
    /// held in a locked slot leaves the list as it is. At most ten files are kept. Only a file that
    /// loaded is added.
    /// </summary>
    public void AddRecentFile(string filename)
    {
        List<string> files = mainMenuSettings.lastLoadedFiles;
        bool[] locked = mainMenuSettings.loadedFilesLocked;
        int idx = files.IndexOf(filename);
        if (idx >= 0 && locked[idx])
        {
            return;
        }

        List<string> free = new List<string>() { filename };
        for (int i = 0; i < files.Count; i++)
        {
            if (!locked[i] && files[i] != filename && files[i] != "")
            {
                free.Add(files[i]);
            }
        }

        List<string> result = new List<string>();
        int next = 0;
        for (int i = 0; i < locked.Length; i++)
        {
            if (i < files.Count && locked[i])
            {
                result.Add(files[i]);
            }
            else if (next < free.Count)
            {
                result.Add(free[next++]);
            }
            else
            {
                result.Add("");
            }
        }

        while (result.Count > 0 && result[result.Count - 1] == "")
        {
            result.RemoveAt(result.Count - 1);
        }
        mainMenuSettings.lastLoadedFiles = result;
    }

    void CloseMenu()
    {
        foreach (GameObject overlay in overlays.ToArray())
        {
            overlay.SetActive(false);
        }
        TurnOffSubMenu();
        menuBase.SetActive(false);
    }

    public void ContinueGame()
    {
        CloseMenu();
        uiInterface.ApplyCheatCodes();
        uiInterface.ContinueGame();
    }

    public void OpenMenu()
    {
        // The dropdown's OnEnable shows the highlighted row's submenu, which ButtonPressed would hide.
        ButtonPressed(menuButtons[_curButton]);
        menuBase.SetActive(true);
        foreach (MainMenuMenu menu in menuBase.GetComponentsInChildren<MainMenuMenu>(true))
        {
            menu.RefreshAllEntries();
        }
        widgetManager.UpdateHUD();
        // The press that opened the menu must not also act in it.
        _inputDisabledFrames = 2;
    }

    public void AudioMenu()
    {
        audioMenu.Play();
    }

    public void AudioOpenOverlay()
    {
        audioOpenOverlay.Play();
    }

    public void AudioButtonClick()
    {
        audioButtonClick.Play();
    }

    /// <summary>
    /// Presses one top-bar button, which shows its dropdown, and gives that dropdown the keys.
    /// </summary>
    public void ButtonPressed(MainMenuEntry entry)
    {
        TurnOffSubMenu();
        foreach (MainMenuEntry button in menuButtons)
        {
            button.SetPressedState(button == entry);
        }
        _curButton = menuButtons.IndexOf(entry);
        CurrentMenu().EnableMenuEntry();
    }

    MainMenuMenu CurrentMenu()
    {
        return menuButtons[_curButton].menuDropdownObject.GetComponent<MainMenuMenu>();
    }

    /// <summary>
    /// Called when a row with a submenu is highlighted: the submenu shows, the keys stay with the
    /// row's menu.
    /// </summary>
    public void TurnOnSubMenu(MainMenuMenuEntry entry)
    {
        if (_subMenu != entry.attachedSubMenu)
        {
            TurnOffSubMenu();
            _subMenu = entry.attachedSubMenu;
            _subMenu.gameObject.SetActive(true);
        }
        _subMenuParent = entry.menuMenu;
        LeaveSubMenu();
    }

    /// <summary>
    /// The keys go back from the submenu to the menu of its row.
    /// </summary>
    void LeaveSubMenu()
    {
        _inSubMenu = false;
        _subMenu.DisableMenuEntry();
        _subMenuParent.EnableMenuEntry();
    }

    public void TurnOffSubMenu()
    {
        if (_subMenu != null)
        {
            _subMenu.gameObject.SetActive(false);
            if (_inSubMenu)
            {
                _subMenuParent.EnableMenuEntry();
            }
        }
        _subMenu = null;
        _inSubMenu = false;
    }

    /// <summary>
    /// A submenu row was pointed at: the submenu takes the keys.
    /// </summary>
    public void SubmenuItemSelected()
    {
        if (_subMenu != null && !_inSubMenu)
        {
            _inSubMenu = true;
            _subMenuParent.DisableMenuEntry();
            _subMenu.EnableMenuEntry();
        }
    }

    public bool IsInputDisabled()
    {
        return overlays.Count > 0 || _inputDisabledFrames > 0;
    }

    void Update()
    {
        // An overlay that closes on a press leaves the list before the menu reads that press, so
        // the menu waits a little after the last overlay has gone.
        if (overlays.Count > 0)
        {
            _inputDisabledFrames = 2;
            _dialogWasOpen = true;
        }
        else
        {
            if (_inputDisabledFrames > 0)
            {
                _inputDisabledFrames--;
            }
            if (_dialogWasOpen)
            {
                _dialogWasOpen = false;
                SaveSettings();
            }
        }

        bool gameSpecificOpen = gameSpecificDialog.activeSelf;
        if (gameSpecificOpen && !_gameSpecificWasOpen)
        {
            gameSpecificDialog.GetComponent<PerGameConfigOverlay>().Init(RomLoader.Instance.romInfo.filename);
        }
        _gameSpecificWasOpen = gameSpecificOpen;

        if (menuBase.activeSelf && !IsInputDisabled())
        {
            MenuKeys();
        }
    }

    /// <summary>
    /// Left/right move between the top-bar buttons, or into and out of a submenu; back leaves a
    /// submenu or returns to a loaded game. Up/down/accept are the menus' own.
    /// </summary>
    void MenuKeys()
    {
        ZInputSystem input = ZInputSystem.Instance;
        if (input.RightPressedUI())
        {
            if (_subMenu != null && !_inSubMenu)
            {
                SubmenuItemSelected();
            }
            else if (!_inSubMenu)
            {
                ButtonPressed(menuButtons[(_curButton + 1) % menuButtons.Count]);
            }
        }
        else if (input.LeftPressedUI())
        {
            if (_inSubMenu)
            {
                LeaveSubMenu();
            }
            else
            {
                ButtonPressed(menuButtons[(_curButton + menuButtons.Count - 1) % menuButtons.Count]);
            }
        }
        else if (input.EscapePressed())
        {
            if (_inSubMenu)
            {
                LeaveSubMenu();
            }
            else if (uiInterface.IsRomLoaded())
            {
                ContinueGame();
            }
        }
    }

    public void ShowBasicDialog(string title, string body)
    {
        basicDialog.title.text = title;
        basicDialog.body.text = body;
        basicDialog.onAccept = null;
        basicDialog.button2.SetActive(false);
        basicDialog.gameObject.SetActive(true);
    }

    public void GenericOpenOverlay(string[] extensions, LoadGameOverlay.LoadOverlayType type, Action<string> onAccept)
    {
        genericOpenOverlay.Open(extensions, type, onAccept);
    }

    /// <summary>
    /// The overrides of a game, created on first use; "" is the running game, and with no game
    /// loaded the result is null.
    /// </summary>
    public GameSpecificSettings GetGameSettings(string filename)
    {
        if (filename == "")
        {
            if (!uiInterface.IsRomLoaded())
            {
                return null;
            }
            filename = RomLoader.Instance.romInfo.filename;
        }

        if (!gameSettings.TryGetValue(filename, out GameSpecificSettings settings))
        {
            settings = new GameSpecificSettings();
            gameSettings.Add(filename, settings);
        }
        return settings;
    }

    public EmuUIInterface.GameSpecificData GetGameSpecificSave(string filename)
    {
        if (!uiInterface.saveData.data.TryGetValue(filename, out EmuUIInterface.GameSpecificData data))
        {
            data = new EmuUIInterface.GameSpecificData();
            uiInterface.saveData.data.Add(filename, data);
        }
        return data;
    }

    public Texture GetMainScreenRenderTexture()
    {
        return gameCamera.targetTexture;
    }

    /// <summary>
    /// Labels the favourite-cheat rows of the menu (the n-th row shows the n-th favourite) and
    /// applies the codes.
    /// </summary>
    public void CheatCodeRefresh()
    {
        if (uiInterface.cheatCodes == null)
        {
            return;
        }

        List<EmuUIInterface.CheatCode> favorites = uiInterface.cheatCodes.FindAll(c => c.favorite);
        foreach (MainMenuMenuEntry entry in cheatMenu.entries)
        {
            if (entry.entryType == MainMenuMenuEntry.EntryType.Cheat_Favorite)
            {
                EmuUIInterface.CheatCode cheat = entry.entryIndex < favorites.Count ? favorites[entry.entryIndex] : null;
                entry.text.text = cheat != null ? cheat.description : "";
                if (entry.text2 != null)
                {
                    entry.text2.text = cheat == null ? "" : (cheat.enabled ? "On" : "Off");
                }
            }
        }
        uiInterface.ApplyCheatCodes();
    }

    public void UpdateVolumes()
    {
        MasterExecutor master = ((ZSNESUIInterface)uiInterface).masterExectutor;
        master.DSPAudioCore.volume = 1.0f - mainMenuSettings.gameVolumeInv;
        master.msu1.volume = 1.0f - mainMenuSettings.msu1VolumeInv;

        float uiVolume = 1.0f - mainMenuSettings.uiVolumeInv;
        audioMenu.volume = uiVolume;
        audioOpenOverlay.volume = uiVolume;
        audioButtonClick.volume = uiVolume;
    }

    public void UpdateGUIEffects()
    {
        snowEffect.SetActive(mainMenuSettings.guiEffect == 0);
    }

    public void RefreshAllColors()
    {
        foreach (UIVisualCustomizer customizer in FindObjectsByType<UIVisualCustomizer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            customizer.RefreshColor();
        }
    }

    public void SwitchToGameCamera()
    {
        gameCamera.enabled = true;
        previewCamera.enabled = false;
    }

    public void SwitchToPreviewCamera()
    {
        gameCamera.enabled = false;
        previewCamera.enabled = true;
    }
}
