using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Top-level mod editor screen that switches between project and editing panels and hands the
/// edited scene to the sub-editors.
/// </summary>
public class ModUIManager : MonoBehaviour
{
    public enum State
    {
        NotLoaded,
        Loaded,
        SceneConfig,
        EditTiles,
        EditAudio,
        EditMaterials,
        EditSceneDetect,

    };

    public MainMenuManager mainMenuManager;

    public SceneDetectEditor sceneDetectEditor;

    public GameObject UnloadedGame;
    public GameObject PreviewWindow;            //Loads Game and Shows Controls and Regenerate Button
    public GameObject ProjectWindow;
    public GameObject SceneConfig;

    public GameObject EditTilesBase;
    public GameObject EditMaterialsBase;
    public GameObject EditAudioBase;
    public GameObject SceneDetect;

    public RawImage gamePreview;

    public GameObject saveProject;

    public Transform projectScrollViewContent;
    public ScrollViewEntry projectScrollViewEntry;

    public TMP_InputField projectName;

    /// <summary>
    /// The list order sets each button's meaning, so reordering it in the inspector changes which
    /// panel a button opens.
    /// </summary>
    public List<MainMenuEntry> mainButtons;    //0 - Editing Scenes, 1 - Editing Tiles, 2 - Editing Audio
    public List<MainMenuEntry> previewButtons; //0 - Run Preview Again

    public Toggle saveToggle;                   //Toggle to save back to the project file

    State _state = State.NotLoaded;
    ModData.SceneData _editScene;
    string _loadedProject;
    List<ScrollViewEntry> _projectEntries = new List<ScrollViewEntry>();

    string GetProjectsPath()
    {
        string path = Application.persistentDataPath + FileHelper.PathGetSeparator() + "projects";
        Directory.CreateDirectory(path);
        return path;
    }

    void OnEnable()
    {
        LoadNewGame();
    }

    public void SetDirty()
    {
        saveProject.SetActive(true);
    }

    /// <summary>
    /// Starting a game clears the project (EmuUIInterface.ClearProjectData), so the panels go back
    /// to the project list; an open project keeps its edit scene and unsaved state.
    /// </summary>
    public void LoadNewGame()
    {
        if (mainMenuManager.modProject == null)
        {
            _editScene = null;
            _loadedProject = null;
            saveProject.SetActive(false);
            sceneDetectEditor.NewGameLoaded();
        }
        RefreshProjectList();
        SetState(mainMenuManager.modProject == null ? State.NotLoaded : State.Loaded);
    }

    /// <summary>
    /// Opens the project saved under that name, or starts a new one when there is none.
    /// </summary>
    public void LoadProject(string projName)
    {
        string fileName = GetProjectsPath() + FileHelper.PathGetSeparator() + projName;
        ModProjectData project;
        if (FileHelper.FileExists(fileName))
        {
            using (MemoryStream ms = new MemoryStream(FileHelper.ReadBytesFromFile(fileName)))
            {
                project = (ModProjectData)new BinaryFormatter().Deserialize(ms);
            }
        }
        else
        {
            project = new ModProjectData();
            project.modData = new ModData();
            project.modData.StartNew();
        }

        _loadedProject = projName;
        projectName.text = projName;
        mainMenuManager.modProject = project;
        mainMenuManager.modData = project.modData;
        mainMenuManager.uiInterface.SetModData(project.modData);
        _editScene = project.modData.sceneData[0];
        // Save stays shown while a project is open: not every edit marks the project dirty.
        saveProject.SetActive(true);
        RefreshProjectList();
        SetState(State.Loaded);
    }

    /// <summary>
    /// Writes the project back to the file it was opened from, or with saveToggle off under the
    /// name in projectName.
    /// </summary>
    void SaveProject()
    {
        string name = saveToggle.isOn ? _loadedProject : projectName.text;
        using (MemoryStream ms = new MemoryStream())
        {
            new BinaryFormatter().Serialize(ms, mainMenuManager.modProject);
            FileHelper.WriteBytesToFile(GetProjectsPath() + FileHelper.PathGetSeparator() + name, ms.ToArray());
        }
        _loadedProject = name;
        RefreshProjectList();
    }

    void RefreshProjectList()
    {
        foreach (ScrollViewEntry entry in _projectEntries)
        {
            Destroy(entry.gameObject);
        }
        _projectEntries.Clear();
        projectScrollViewEntry.gameObject.SetActive(false);

        foreach (string file in Directory.GetFiles(GetProjectsPath()))
        {
            ScrollViewEntry entry = Instantiate(projectScrollViewEntry, projectScrollViewContent);
            entry.text.text = FileHelper.PathGetFilename(file);
            entry.gameObject.SetActive(true);
            entry.SetLoaded(entry.text.text == _loadedProject);
            _projectEntries.Add(entry);
        }
    }

    void SetState(State state)
    {
        _state = state;
        bool gameLoaded = mainMenuManager.uiInterface.IsRomLoaded();
        UnloadedGame.SetActive(!gameLoaded);
        ProjectWindow.SetActive(gameLoaded);
        PreviewWindow.SetActive(gameLoaded && state != State.NotLoaded);
        SceneConfig.SetActive(state == State.SceneConfig);
        EditTilesBase.SetActive(state == State.EditTiles);
        EditAudioBase.SetActive(state == State.EditAudio);
        EditMaterialsBase.SetActive(state == State.EditMaterials);
        SceneDetect.SetActive(state == State.EditSceneDetect);
        for (int i = 0; i < mainButtons.Count; i++)
        {
            mainButtons[i].SetPressedState(state == State.SceneConfig + i);
        }
    }

    public void ButtonPressed(MainMenuEntry entry)
    {
        if (entry.gameObject == saveProject)
        {
            SaveProject();
            return;
        }

        int mainNo = mainButtons.IndexOf(entry);
        if (mainNo >= 0 && mainMenuManager.modProject != null)
        {
            // The main buttons follow the editing states in order, from SceneConfig on.
            SetState(_state == State.SceneConfig + mainNo ? State.Loaded : State.SceneConfig + mainNo);
        }

        if (previewButtons.Contains(entry))
        {
            foreach (MainMenuEntry button in previewButtons)
            {
                button.SetPressedState(button == entry);
            }
        }
    }

    public void SetEditScene(ModData.SceneData scene)
    {
        _editScene = scene;
    }

    public ModData.SceneData GetCurScene()
    {
        return mainMenuManager.uiInterface.GetCurSceneData();
    }

    public ModData.SceneData GetEditScene()
    {
        return _editScene;
    }

    /// <summary>
    /// The palette sets behind the edited scene, kept in the project by scene name.
    /// </summary>
    public SceneSourceData GetEditSceneSource()
    {
        if (_editScene == null)
        {
            return null;
        }
        List<SceneSourceData> sources = mainMenuManager.modProject.sceneSources;
        SceneSourceData source = sources.Find(s => s.sceneName == _editScene.sceneName);
        if (source == null)
        {
            source = new SceneSourceData();
            source.sceneName = _editScene.sceneName;
            sources.Add(source);
        }
        return source;
    }

    public void DeleteSceneSource(string sceneName)
    {
        mainMenuManager.modProject.sceneSources.RemoveAll(s => s.sceneName == sceneName);
    }
}
