using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows messages to the player.
/// </summary>
public class DisplayManager : Singleton<DisplayManager>
{
    [SerializeField]
    Text mMessageText;

    /// <summary>
    /// Shows the text on the message Text.
    /// </summary>
    public void DisplayMessage(string message)
    {
        mMessageText.text = message;
    }
}
