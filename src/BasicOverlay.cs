/*
 * Generic dialog with a title, body and up to two buttons. It plays the open sound and registers
 * with the menu manager's overlay list while active, guarding against a missing manager. Escape
 * closes it without the callback. Accept, from input or the button, closes it and runs onAccept.
 * The input path deactivates before calling back, while the button calls back first.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class BasicOverlay : MonoBehaviour
{
    public delegate void OnAcceptDelegate();
    public OnAcceptDelegate onAccept;
    public TextMeshProUGUI title;
    public TextMeshProUGUI body;
    public TextMeshProUGUI button1Text;
    public TextMeshProUGUI button2Text;
    public GameObject button2;

    void OnEnable()
    {
        if (MainMenuManager.Instance != null)
        {
            MainMenuManager.Instance.AudioOpenOverlay();
            MainMenuManager.Instance.overlays.Add(gameObject);
        }
    }

    void OnDisable()
    {
        if (MainMenuManager.Instance != null)
        {
            MainMenuManager.Instance.overlays.Remove(gameObject);
        }
    }

    void Update()
    {
        if (ZInputSystem.Instance.EscapePressed(false))
        {
            gameObject.SetActive(false);
        }
        if (ZInputSystem.Instance.AcceptPressedUI())
        {
            gameObject.SetActive(false);
            if (onAccept != null)
            {
                onAccept();
            }
        }
    }

    public void OnClose()
    {
        gameObject.SetActive(false);
    }

    public void OnAccept()
    {
        if (onAccept != null)
        {
            onAccept();
        }
        gameObject.SetActive(false);
    }
}
