using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Builds what the program's scene holds: the emulator's objects, created inactive, their
/// fields wired as the scene sets them, then activated so that Awake runs after the wiring.
/// The menu, the overlays and the mod editor add their objects in the partial methods.
/// </summary>
public partial class Scene
{
    public GameObject snesObject, uiObject, menuObject, cameraObject;
    public MasterExecutor master;
    public CPU65c816 cpu;
    public CPUSPC700 spc;
    public DSPAudio dsp;
    public MainMemoryMap memory;
    public SNESPPU ppu;
    public PPURenderer renderer;
    public MSU1 msu1;
    public RomLoader romLoader;
    public ZSNESUIInterface ui;
    public ZInputSystem input;
    public GameStateUI gameStateUI;
    public VersionNo version;
    public MainMenuManager menu;
    public Camera camera;

    partial void BuildMenu();
    partial void BuildOverlays();
    partial void BuildMod();
    partial void BuildModTiles();

    public static Scene Build()
    {
        Scene scene = new Scene();
        scene.Create();
        return scene;
    }

    static GameObject NewObject(string name, GameObject parent = null)
    {
        GameObject go = new GameObject(name);
        if (parent == null)
        {
            go.SetActive(false);
        }
        else
        {
            go.transform.SetParent(parent.transform);
        }
        return go;
    }

    /// <summary>An object that starts hidden, as the scene's dialogs, panels and templates do.</summary>
    static GameObject NewClosedObject(string name, GameObject parent)
    {
        GameObject go = NewObject(name, parent);
        go.SetActive(false);
        return go;
    }

    static TextMeshProUGUI NewText(string name, GameObject parent)
    {
        return NewObject(name, parent).AddComponent<TextMeshProUGUI>();
    }

    /// <summary>A menu bar button: its image, its text, and a click that reaches its managers.</summary>
    static MainMenuEntry NewEntry(string name, GameObject parent)
    {
        MainMenuEntry entry = NewObject(name, parent).AddComponent<MainMenuEntry>();
        entry.buttonImage = entry.gameObject.AddComponent<Image>();
        entry.text = NewText("Text", entry.gameObject);
        entry.text.text = name;
        entry.button = entry.gameObject.AddComponent<Button>();
        entry.button.onClick.AddListener(entry.OnClicked);
        return entry;
    }

    void Create()
    {
        snesObject = NewObject("SNES");
        uiObject = NewObject("UI");
        menuObject = NewObject("MainMenu");
        cameraObject = NewObject("Main Camera");

        master = snesObject.AddComponent<MasterExecutor>();
        cpu = snesObject.AddComponent<CPU65c816>();
        spc = snesObject.AddComponent<CPUSPC700>();
        dsp = snesObject.AddComponent<DSPAudio>();
        memory = snesObject.AddComponent<MainMemoryMap>();
        ppu = snesObject.AddComponent<SNESPPU>();
        renderer = snesObject.AddComponent<PPURenderer>();
        msu1 = snesObject.AddComponent<MSU1>();
        romLoader = snesObject.AddComponent<RomLoader>();

        ui = uiObject.AddComponent<ZSNESUIInterface>();
        input = uiObject.AddComponent<ZInputSystem>();
        version = uiObject.AddComponent<VersionNo>();
        gameStateUI = uiObject.AddComponent<GameStateUI>();
        gameStateUI.uiInterface = ui;
        gameStateUI.text = NewText("GameStateText", uiObject);
        gameStateUI.textScene = NewText("GameSceneText", uiObject);

        menu = menuObject.AddComponent<MainMenuManager>();
        cameraObject.tag = "MainCamera";
        camera = cameraObject.AddComponent<Camera>();

        master.mainMenuManager = menu;
        master.uiInterface = ui;
        master.CPUCore65c816 = cpu;
        master.CPUCoreSPC700 = spc;
        master.DSPAudioCore = dsp;
        master.CoreMemoryMap = memory;
        master.CorePPU = ppu;
        master.snesRenderer = renderer;
        master.gameStateUI = gameStateUI;
        master.mainCamera = camera;
        master.modLoadData = ScriptableObject.CreateInstance<ModLoadData>();
        JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("ModLoadData").text, master.modLoadData);
        master.msu1 = msu1;
        master.fastForward = NewObject("FastForward", uiObject);
        master.rewind = NewObject("Rewind", uiObject);
        master.textrewff = NewText("RewFFText", uiObject);
        memory.snesPPU = ppu;
        memory.masterExecutor = master;
        ppu.masterExecutor = master;
        romLoader.masterExecutor = master;
        ui.masterExectutor = master;
        ui.snesPPU = ppu;
        ui.romLoader = romLoader;
        ui.mainMenuManager = menu;
        // Blank stand-ins for the map art the scene lists; the names are the ones a new material takes.
        ui.textureMaps = new System.Collections.Generic.List<string>() { "gray-neutral", "TextureMap1", "TextureMap2" }.ConvertAll(n => (Texture)new Texture2D(8, 8) { name = n });
        ui.normalMaps = new System.Collections.Generic.List<string>() { "NoNormal", "NormalMap1", "NormalMap2" }.ConvertAll(n => (Texture)new Texture2D(8, 8) { name = n });
        version.Version = "dev";
        version.SupportedEnhancedGames = new string[0];
        version.dspDetections = new VersionNo.DSPDetection[0];

        BuildMenu();
        BuildOverlays();
        BuildMod();
        BuildModTiles();

        // Awake order: input and the interface first, then the menu, then the console, whose
        // Awake initialises the menu.
        cameraObject.SetActive(true);
        uiObject.SetActive(true);
        menuObject.SetActive(true);
        snesObject.SetActive(true);
    }
}
