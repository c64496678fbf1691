using Steamworks;
using UnityEngine;

/// <summary>
/// Starts Steam and hands it the frames, so that its call results arrive.
/// </summary>
public class SteamManager : MonoBehaviour
{
    private static bool mInitialized;

    public static bool Initialized => mInitialized;

    void Awake()
    {
        mInitialized = SteamAPI.Init();
        Debug.Log("Steam initialized: " + mInitialized);
    }

    void Update()
    {
        if (mInitialized)
        {
            SteamAPI.RunCallbacks();
        }
    }
}
