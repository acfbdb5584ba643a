// Stand-in for the game's menu helpers (the host is not on this machine): only what the plugin uses.
using UnityEngine;
using UnityEngine.UI;

public class ButtonHighlightParent : MonoBehaviour
{
    Image[] buttons;
    Image current;

    void Start()
    {
        buttons = GetComponentsInChildren<Image>(true);
        ChangeButton(current);
    }

    public void ChangeButton(Image target)
    {
        current = target;
        if (buttons == null) return;
        foreach (var b in buttons)
            if (b != null) b.color = b == target ? Color.white : new Color(1f, 1f, 1f, 0.5f);
    }
}

public class GamepadObjectSelector : MonoBehaviour { }

namespace SettingsMenu.Models
{
    public enum DecimalType { NoDecimal }
}
