using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// One colour of the tile editor's colour list; left and right clicks make it the left or right
/// colour, each marked by its own indicator.
/// </summary>
public class TileIcon : MonoBehaviour, IPointerClickHandler
{
    public TileEditor tileEditor;
    public Image icon;
    public GameObject leftButton;
    public GameObject rightButton;
    public int iconNo { get; set; }

    public void ResetStateLeft()
    {
        leftButton.SetActive(false);
        // Stays gray while the other button's indicator still marks this colour.
        icon.color = rightButton.activeSelf ? Color.gray : Color.white;
    }
    public void ResetStateRight()
    {
        rightButton.SetActive(false);
        icon.color = leftButton.activeSelf ? Color.gray : Color.white;
    }

    public void ActivateLeft()
    {
        leftButton.SetActive(true);
        icon.color = Color.gray;
        tileEditor.SetLeftNo(iconNo);
    }

    public void ActivateRight()
    {
        rightButton.SetActive(true);
        icon.color = Color.gray;
        tileEditor.SetRightNo(iconNo);
    }

    /// <summary>
    /// Marks the left selection without notifying the editor, unlike SetRight which also sets the
    /// right number.
    /// </summary>
    public void SetLeft()
    {
        leftButton.SetActive(true);
        icon.color = Color.gray;
    }
    public void SetRight()
    {
        rightButton.SetActive(true);
        icon.color = Color.gray;
        tileEditor.SetRightNo(iconNo);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Clears every icon's marker for that button before marking this one, so each button has a
        // single selected colour.
        if(eventData.button == PointerEventData.InputButton.Right)
        {
            tileEditor.ResetTileIconsRight();
            this.ActivateRight();
        }
        else if(eventData.button == PointerEventData.InputButton.Left)
        {
            tileEditor.ResetTileIconsLeft();
            this.ActivateLeft();
        }
    }
}
