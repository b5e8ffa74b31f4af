using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Disables the object on Awake when it runs on a flagged platform (pc is Windows).
/// </summary>
public class DisableOnPlatform : MonoBehaviour
{
    public bool android, ios, pc, mac, linux;

    void Awake()
    {
        RuntimePlatform platform = Application.platform;
        if ((pc && (platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor))
            || (mac && (platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor))
            || (linux && (platform == RuntimePlatform.LinuxPlayer || platform == RuntimePlatform.LinuxEditor))
            || (android && platform == RuntimePlatform.Android)
            || (ios && platform == RuntimePlatform.IPhonePlayer))
            gameObject.SetActive(false);
    }
}
