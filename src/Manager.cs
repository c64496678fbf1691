using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's manager: loads the custom models at start and plays the chosen map.
/// </summary>
public class Manager : Singleton<Manager>
{
    private const string LEVEL_SCENE = "Level";

    private CustomMapInfo mCurrentMap;

    /// <summary>
    /// The map being played.
    /// </summary>
    public CustomMapInfo CurrentMap => mCurrentMap;

    void Start()
    {
        CustomMeshImporter.Instance().InitLoading();
    }

    /// <summary>
    /// Keeps the map and loads the level's scene.
    /// </summary>
    public void Play(CustomMapInfo map)
    {
        mCurrentMap = map;
        Debug.Log("Playing map: " + map.MapName);
        SceneManager.LoadScene(LEVEL_SCENE);
    }
}
