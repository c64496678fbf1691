using UnityEngine;

/// <summary>
/// The level editor: where it keeps the player's maps, one subfolder each.
/// </summary>
public class levelEditorManager : MonoBehaviour
{
    public const string fileEnding = ".map";

    public static string DefaultFilepath => Application.persistentDataPath + "/Maps";
}
