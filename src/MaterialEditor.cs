/*
 * Edits the materials of the scene that ModUIManager reports as the edit scene, with curMat as the
 * one material shown in the detail panel. OnEnable first checks that curMat is still in that
 * scene's list. UpdateMaterialList then rebuilds the scroll rows, and UpdateMaterial copies
 * curMat's fields into the toggles, input fields and texture previews. UI callbacks write single
 * fields back into curMat and call SetDirty, which only shows the project's save button. Copy and
 * paste keep separate MaterialData objects filled by CopyFrom. The tile pickers collect tile CRCs
 * from a rectangle of preview tiles and store each new CRC's pixels in the project.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;

public class MaterialEditor : MonoBehaviour
{
    public MainMenuManager mainMenuManager;
    public UIZPositionOverlay zPositionOverlay;

    public ScrollViewEntry scrollEntry;

    public Toggle color, bg1, bg2, bg3, bg4, obj, mode7, mustIncludeAll, highPriority;
    public TMP_InputField materialName, priority, normalMapScale, textureMapScale, lightVal, textureVal, zSize, zOfs, Z3DOfs1, Z3DOfs2, Z3DOfs3;
    public TilePickerWidget includeTiles, excludeTiles;

    /// <summary>
    /// The material being edited, held by reference, so field writes go straight into the scene's
    /// list entry; null hides materialConfig.
    /// </summary>
    private ModData.MaterialData curMat;
    /// <summary>
    /// Single-material clipboard; it stays null until CopyMaterial runs, so PasteMaterial does
    /// nothing before that.
    /// </summary>
    private ModData.MaterialData copyMat;
    /// <summary>
    /// Whole-list clipboard filled by CopyMaterialList and appended by PasteMaterialList.
    /// </summary>
    private List<ModData.MaterialData> copyMatList;

    public GameObject materialConfig;

    public RawImage normalTexture, colorDispTexture;
    public TexturePickerOverlay pickerOverlay;
    private List<ScrollViewEntry> scrollEntries = new List<ScrollViewEntry>();

    public TextMeshProUGUI sceneName, pasteButtonText, pasteListButtonText;

    //Tile Picker
    public PreviewPickerMonitor pickerMonitor;
    /// <summary>
    /// Rectangle corners in preview space, stored in either order by SetTileBounds.
    /// </summary>
    private Vector3 tileBoundOrigin, tileBoundTarget;
    /// <summary>
    /// Cleared on every OnEnable, so CopyTileSet does not reuse a rectangle from an earlier visit.
    /// </summary>
    private bool tileBoundSet;
    private bool updateNextFrame;

    void OnEnable()
    {
        tileBoundSet = false;

        var editScene = mainMenuManager.modUIManager.GetEditScene();
        var curScene = mainMenuManager.modUIManager.GetCurScene();

        // Hidden by default and shown again only when the edit scene is a global material scene.
        highPriority.transform.parent.gameObject.SetActive(false);

        if (editScene != null)
        {
            sceneName.text = "Scene: " + editScene.sceneName;
            // Red marks a scene that is neither global nor the scene currently running.
            sceneName.color = editScene.globalMaterialScene || editScene == curScene ? Color.white : Color.red;
            highPriority.transform.parent.gameObject.SetActive(editScene.globalMaterialScene);
        }

        if (mainMenuManager.modData != null)
        {
            var scene = mainMenuManager.modUIManager.GetEditScene();

            //Check That Current Material Still Exists
            bool foundMatch = false;

            if (scene.materials == null)
                scene.materials = new List<ModData.MaterialData>();

            // A reference comparison; curMat may have been deleted or may belong to a scene that
            // is no longer being edited, and then it is cleared so the panel hides.
            foreach (ModData.MaterialData curData in scene.materials)
            {
                if (curMat == curData)
                    foundMatch = true;
            }

            if (!foundMatch)
                curMat = null;

            UpdateMaterialList();
            UpdateMaterial();
        }
    }

    void OnDisable()
    {
        ResetPickers();
    }

    public void ResetPickers()
    {
        includeTiles.Reset();
        excludeTiles.Reset();
    }

    public void InitPickers()
    {
        // Without a material the pickers stay in the state ResetPickers left them in.
        if (curMat != null)
        {
            if (curMat.includeTiles == null)
                curMat.includeTiles = new HashSet<uint>();
            if (curMat.excludeTiles == null)
                curMat.excludeTiles = new HashSet<uint>();

            // The widgets receive the material's own HashSet instances, not copies, plus a
            // parameterless dirty callback.
            includeTiles.Initialize(this, curMat.includeTiles, SetDirtyFunc);
            excludeTiles.Initialize(this, curMat.excludeTiles, SetDirtyFunc);
        }
    }

    public void SetTileBounds(Vector3 origin, Vector3 target)
    {
        tileBoundOrigin = origin;
        tileBoundTarget = target;
        tileBoundSet = true;
    }

    public void CopyTileSet(HashSet<uint> crcValues)
    {
        // Nothing is added until SetTileBounds has been called since the last OnEnable.
        if (tileBoundSet)
        {
            // For example, origin (5,3,0) and target (2,4,0) give bounds (2,3,0) and range
            // (3,1,0), so tilesX=4 and tilesY=2: eight cells from (2,3) to (5,4). RoundToInt
            // absorbs float error in the corners.
            Vector3 bounds = Vector3.Min(tileBoundOrigin, tileBoundTarget);
            Vector3 range = Vector3.Max(tileBoundOrigin, tileBoundTarget) - bounds;

            int tilesX = Mathf.RoundToInt(range.x + 1);
            int tilesY = Mathf.RoundToInt(range.y + 1);

            List<PreviewCameraTile> camTiles = pickerMonitor.previewWidget.previewCam.tiles;

            for (int x = 0; x < tilesX; x++)
                for (int y = 0; y < tilesY; y++)
                    AddTexture(bounds + new Vector3(x, y, 0), camTiles, crcValues);
        }
    }

    private void AddTexture(Vector3 pos, List<PreviewCameraTile> camTiles, HashSet<uint> crcValues)
    {
        ModProjectData mod = MainMenuManager.Instance.modProject;

        foreach (PreviewCameraTile tile in camTiles)
        {
            Vector3 tilePos = tile.transform.position;

            // A tile matches when its x and y lie within half a unit of the cell, whatever its z.
            // Every matching tile in the list is handled, so overlapping tiles each add their CRC.
            if (Mathf.Abs(tilePos.x - pos.x) < 0.5f && Mathf.Abs(tilePos.y - pos.y) < 0.5f)
            {
                if (!crcValues.Contains(tile.tileData.crcValue))
                    crcValues.Add(tile.tileData.crcValue);

                // The project dictionary is created on first use.
                if (mod.tileEditSourceData == null)
                    mod.tileEditSourceData = new Dictionary<uint, TileEditData>();

                // The first tile seen with a CRC supplies its pixels; later tiles with the same
                // CRC do not overwrite them.
                if (!mod.tileEditSourceData.ContainsKey(tile.tileData.crcValue))
                {
                    TileEditData newData = new TileEditData();
                    // One PixelData for each of the 8×8 = 64 pixels, built from the matching
                    // entries of tiles and tilesInt.
                    newData.pixelData = new PixelData[8 * 8];

                    for (int i = 0; i < (8 * 8); i++)
                    {
                        newData.pixelData[i] = new PixelData();
                        newData.pixelData[i].SetColor(tile.tileData.tiles[i], tile.tileData.tilesInt[i]);
                    }

                    mod.tileEditSourceData.Add(tile.tileData.crcValue, newData);
                }
            }
        }
    }

    private void UpdateMaterial()
    {
        // The reset comes before InitPickers so the widgets drop the previous material's sets
        // before they are bound to curMat's.
        ResetPickers();

        InitPickers();

        materialConfig.gameObject.SetActive(curMat != null);

        if (curMat != null)
        {
            // Highlights every row whose label equals the current name.
            foreach (ScrollViewEntry entry in scrollEntries)
                entry.SetLoaded(entry.text.text == curMat.materialName);

            color.isOn = curMat.filtCol;
            bg1.isOn = curMat.filtBG1;
            bg2.isOn = curMat.filtBG2;
            bg3.isOn = curMat.filtBG3;
            bg4.isOn = curMat.filtBG4;
            obj.isOn = curMat.filtOBJ;
            mode7.isOn = curMat.filtM7;
            mustIncludeAll.isOn = curMat.mustIncludeAll;
            Z3DOfs1.text = curMat.zOfs3D1.ToString();
            Z3DOfs2.text = curMat.zOfs3D2.ToString();
            Z3DOfs3.text = curMat.zOfs3D3.ToString();

            highPriority.isOn = curMat.highPriority;

            materialName.text = curMat.materialName;
            normalMapScale.text = curMat.normalMapScale.ToString();
            textureMapScale.text = curMat.textureMapScale.ToString();
            lightVal.text = curMat.lightingVal.ToString();
            textureVal.text = curMat.textureIntensity.ToString();
            zSize.text = curMat.z3DSize.ToString();
            zOfs.text = curMat.z3DOfs.ToString();

            // If no texture has the stored name, the RawImage keeps whatever it showed before.
            foreach (Texture tex in mainMenuManager.uiInterface.normalMaps)
            {
                if (tex.name == curMat.normalMapName)
                    normalTexture.texture = tex;
            }

            foreach (Texture tex in mainMenuManager.uiInterface.textureMaps)
            {
                if (tex.name == curMat.textureMapName)
                    colorDispTexture.texture = tex;
            }
        }
    }

    /// <summary>
    /// Each toggle handler copies one toggle into its field with no null check on curMat.
    /// </summary>
    public void UpdateColToggle()
    {
        curMat.filtCol = color.isOn;
        SetDirty();
    }

    public void UpdateBG1Toggle()
    {
        curMat.filtBG1 = bg1.isOn;
        SetDirty();
    }

    public void UpdateBG2Toggle()
    {
        curMat.filtBG2 = bg2.isOn;
        SetDirty();
    }

    public void UpdateBG3Toggle()
    {
        curMat.filtBG3 = bg3.isOn;
        SetDirty();
    }

    public void UpdateBG4Toggle()
    {
        curMat.filtBG4 = bg4.isOn;
        SetDirty();
    }

    public void UpdateObjToggle()
    {
        curMat.filtOBJ = obj.isOn;
        SetDirty();
    }

    public void UpdateM7Toggle()
    {
        curMat.filtM7 = mode7.isOn;
        SetDirty();
    }

    public void UpdateIncludeALlToggle()
    {
        curMat.mustIncludeAll = mustIncludeAll.isOn;
        SetDirty();
    }

    public void UpdateHiPriorityToggle()
    {
        curMat.highPriority = highPriority.isOn;
        SetDirty();
    }

    /// <summary>
    /// A rename to a name another material already uses is rejected, and the field is put back to
    /// the old name. The list is rebuilt because the row labels come from the names.
    /// </summary>
    public void UpdateMatNameText()
    {
        string str = materialName.text;
        if (curMat.materialName != str)
        {
            // curMat itself cannot match here, since its name already differs from str.
            foreach(ModData.MaterialData data in mainMenuManager.modUIManager.GetEditScene().materials)
            {
                if (data.materialName == str)
                {
                    materialName.text = curMat.materialName;
                    return;
                }
            }

            curMat.materialName = str;
            UpdateMaterialList();
            foreach (ScrollViewEntry entry in scrollEntries)
                entry.SetLoaded(entry.text.text == curMat.materialName);
            SetDirty();
        }
    }

    /// <summary>
    /// Text that does not parse is ignored: the material keeps its value and the field keeps the
    /// bad text. The two map scales parse as int, and the other numeric fields parse as float.
    /// </summary>
    public void UpdateNMScaleText()
    {
        int i;
        if (int.TryParse(normalMapScale.text, out i))
        {
            curMat.normalMapScale = i;
            SetDirty();
        }
    }

    public void UpdateLightValText()
    {
        float f;
        if (float.TryParse(lightVal.text, out f))
        {
            curMat.lightingVal = f;
            SetDirty();
        }
    }

    public void UpdateTMScaleText()
    {
        int i;
        if (int.TryParse(textureMapScale.text, out i))
        {
            curMat.textureMapScale = i;
            SetDirty();
        }
    }

    public void UpdateTextureValText()
    {
        float f;
        if (float.TryParse(textureVal.text, out f))
        {
            curMat.textureIntensity = f;
            SetDirty();
        }
    }

    public void UpdatezSizeText()
    {
        float f;
        if (float.TryParse(zSize.text, out f))
        {
            curMat.z3DSize = f;
            SetDirty();
        }
    }

    public void UpdatezOfsText()
    {
        float f;
        if (float.TryParse(zOfs.text, out f))
        {
            curMat.z3DOfs = f;
            SetDirty();
        }
    }

    public void Update3DzOfs1Text()
    {
        float f;
        if (float.TryParse(Z3DOfs1.text, out f))
        {
            curMat.zOfs3D1 = f;
            SetDirty();
        }
    }

    public void Update3DzOfs2Text()
    {
        float f;
        if (float.TryParse(Z3DOfs2.text, out f))
        {
            curMat.zOfs3D2 = f;
            SetDirty();
        }
    }

    public void Update3DzOfs3Text()
    {
        float f;
        if (float.TryParse(Z3DOfs3.text, out f))
        {
            curMat.zOfs3D3 = f;
            SetDirty();
        }
    }

    /// <summary>
    /// Destroys every row and clones the template scrollEntry once per material, in list order. The
    /// template is not in scrollEntries, so it survives.
    /// </summary>
    private void UpdateMaterialList()
    {
        var scene = mainMenuManager.modUIManager.GetEditScene();
        if (scene.materials == null)
            scene.materials = new List<ModData.MaterialData>();

        List<ModData.MaterialData> mat = scene.materials;

        foreach (ScrollViewEntry entry in scrollEntries)
            Destroy(entry.gameObject);

        scrollEntries = new List<ScrollViewEntry>();

        foreach (ModData.MaterialData data in mat)
        {
            ScrollViewEntry entry = Instantiate(scrollEntry, scrollEntry.transform.parent);
            entry.gameObject.SetActive(true);
            entry.text.text = data.materialName;
            scrollEntries.Add(entry);
        }
    }

    public void AddMaterial()
    {
        var scene = mainMenuManager.modUIManager.GetEditScene();
        if (scene.materials == null)
            scene.materials = new List<ModData.MaterialData>();

        List<ModData.MaterialData> mat = scene.materials;

        // Defaults for a new material: the neutral maps, scale 8, and lighting and texture
        // intensity of 1.
        curMat = new ModData.MaterialData();
        curMat.normalMapName = "NoNormal";
        curMat.textureMapName = "gray-neutral";
        curMat.normalMapScale = 8;
        curMat.lightingVal = 1f;
        curMat.textureMapScale = 8;
        curMat.textureIntensity = 1f;

        // Finds the smallest free "MaterialN". With Material1 and Material2 taken, i=1 and i=2
        // fail and i=3 is free; the loop exits with i=4, so i-1 gives Material3. Gaps are filled
        // first, so if only Material2 exists the result is Material1.
        int i = 1;

        bool nameTaken = false;
        do
        {
            nameTaken = false;
            foreach (ModData.MaterialData data in mat)
            {
                if (data.materialName == "Material" + i.ToString())
                    nameTaken = true;
            }
            i++;
        }
        while (nameTaken);

        curMat.materialName = "Material" + (i-1).ToString();

        scene.materials.Add(curMat);

        UpdateMaterialList();
        UpdateMaterial();
        SetDirty(true);
    }

    /// <summary>
    /// The duplicate keeps the settings CopyFrom copies, gets a fresh MaterialN name by the same
    /// search as AddMaterial, and becomes the current material.
    /// </summary>
    public void DupMaterial()
    {
        if (curMat == null)
            return;

        ModData.MaterialData origData = curMat;

        var scene = mainMenuManager.modUIManager.GetEditScene();
        if (scene.materials == null)
            scene.materials = new List<ModData.MaterialData>();

        List<ModData.MaterialData> mat = scene.materials;

        curMat = new ModData.MaterialData();
        curMat.CopyFrom(origData);

        int i = 1;

        bool nameTaken = false;
        do
        {
            nameTaken = false;
            foreach (ModData.MaterialData data in mat)
            {
                if (data.materialName == "Material" + i.ToString())
                    nameTaken = true;
            }
            i++;
        }
        while (nameTaken);

        curMat.materialName = "Material" + (i - 1).ToString();

        scene.materials.Add(curMat);

        UpdateMaterialList();
        UpdateMaterial();
        SetDirty(true);
    }

    /// <summary>
    /// Selects the first material with that name; an unknown name leaves the selection unchanged.
    /// </summary>
    public void UseMaterial(string materialName)
    {
        var scene = mainMenuManager.modUIManager.GetEditScene();
        foreach (var mat in scene.materials)
        {
            if (mat.materialName == materialName)
            {
                curMat = mat;
                UpdateMaterial();
                return;
            }
        }
    }

    public void DeleteMaterial()
    {
        if (curMat != null)
        {
            // With curMat null afterwards, UpdateMaterial hides the detail panel.
            mainMenuManager.modUIManager.GetEditScene().materials.Remove(curMat);
            curMat = null;
            SetDirty(true);

            UpdateMaterialList();
            UpdateMaterial();
        }
    }

    public void CopyMaterial()
    {
        // The paste label turns white once something has been copied.
        pasteButtonText.color = Color.white;
        copyMat = new ModData.MaterialData();
        // The copy is a separate object, so a later PasteMaterial writes these values even if
        // curMat has changed since.
        copyMat.CopyFrom(curMat);
    }

    public void PasteMaterial()
    {
        if (copyMat != null)
        {
            // Pastes into the existing curMat object, so its place in the scene list and every
            // reference to it stay the same.
            curMat.CopyFrom(copyMat);
            UpdateMaterial();
            SetDirty(true);
        }
    }

    public void CopyMaterialList()
    {
        pasteListButtonText.color = Color.white;

        List<ModData.MaterialData> mat = mainMenuManager.modUIManager.GetEditScene().materials;

        copyMatList = new List<ModData.MaterialData>();

        foreach (ModData.MaterialData data in mat)
        {
            var newData = new ModData.MaterialData();
            newData.CopyFrom(data);
            // The name is set explicitly after CopyFrom so the paste can keep it where it is free.
            newData.materialName = data.materialName;
            copyMatList.Add(newData);
        }
    }

    public void PasteMaterialList()
    {
        if (copyMatList != null)
        {
            var scene = mainMenuManager.modUIManager.GetEditScene();
            if (scene.materials == null)
                scene.materials = new List<ModData.MaterialData>();

            List<ModData.MaterialData> mat = scene.materials;

            // Each copy is added before the next name lookup, so pasted entries never share a name
            // with each other or with existing ones. Pasting into the same scene renames every
            // entry to a free MaterialN.
            foreach (ModData.MaterialData origData in copyMatList)
            {
                var newData = new ModData.MaterialData();
                newData.CopyFrom(origData);

                // FindUnusedMatName reads the same edit-scene list that mat refers to.
                newData.materialName = FindUnusedMatName(origData.materialName);

                mat.Add(newData);
            }

            UpdateMaterialList();
            UpdateMaterial();
            SetDirty(true);
        }
    }

    private string FindUnusedMatName(string curMatName)
    {
        List<ModData.MaterialData> mat = mainMenuManager.modUIManager.GetEditScene().materials;

        bool nameTaken = false;
        foreach (ModData.MaterialData data in mat)
        {
            if (data.materialName == curMatName)
                nameTaken = true;
        }

        // The given name is kept when no material uses it; otherwise the first free MaterialN is
        // returned, as in AddMaterial.
        if (!nameTaken)
            return curMatName;

        int i = 1;

        nameTaken = false;
        do
        {
            nameTaken = false;
            foreach (ModData.MaterialData data in mat)
            {
                if (data.materialName == "Material" + i.ToString())
                    nameTaken = true;
            }
            i++;
        }
        while (nameTaken);

        return "Material" + (i - 1).ToString();
    }

    public void SetDirty(bool matChanged = false)
    {
        // Only shows the save button of ModUIManager.
        mainMenuManager.modUIManager.SetDirty();
    }

    /// <summary>
    /// A parameterless wrapper, so it fits the callback the tile pickers take.
    /// </summary>
    public void SetDirtyFunc()
    {
        SetDirty();
    }

    public void ClickNormalMap()
    {
        pickerOverlay.gameObject.SetActive(true);
        // The overlay opens with the current map name passed in, and Picked is the callback that
        // receives the choice.
        pickerOverlay.Initialize(mainMenuManager.uiInterface.normalMaps,
            new TexturePickerOverlay.PickedTexture(Picked), curMat.normalMapName);
    }

    public void ClickTextureMap()
    {
        pickerOverlay.gameObject.SetActive(true);
        pickerOverlay.Initialize(mainMenuManager.uiInterface.textureMaps,
            new TexturePickerOverlay.PickedTexture(PickedTexture), curMat.textureMapName);
    }

    /// <summary>
    /// Only the texture's name is stored; UpdateMaterial finds the texture again by that name for
    /// the preview.
    /// </summary>
    public void Picked(Texture texture)
    {
        Debug.Log("UPDATE NORMAL MAP: " + texture.name);
        pickerOverlay.gameObject.SetActive(false);
        curMat.normalMapName = texture.name;
        UpdateMaterial();
        mainMenuManager.modUIManager.SetDirty();
    }

    /// <summary>
    /// Same flow as Picked, but for the texture map.
    /// </summary>
    public void PickedTexture(Texture texture)
    {
        Debug.Log("UPDATE TEXTURE MAP: " + texture.name);
        pickerOverlay.gameObject.SetActive(false);
        curMat.textureMapName = texture.name;
        UpdateMaterial();
        mainMenuManager.modUIManager.SetDirty();
    }
}
