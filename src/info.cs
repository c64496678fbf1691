using UnityEngine;

/// <summary>
/// Folders the game reads its files from.
/// </summary>
public static class info
{
    public static string CUSTOM_MODELS_PATH => Application.persistentDataPath + "/CustomModels";

    /// <summary>
    /// Where Steam installs this game's Workshop items.
    /// </summary>
    public static string STEAM_WORKSHOP_PATH => Application.dataPath + "/../../../workshop/content/397950";
}
