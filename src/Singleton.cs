using UnityEngine;

/// <summary>
/// Base of a component that the scene holds once; Instance() returns it.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    private static T mInstance;

    /// <summary>
    /// Returns the scene's instance.
    /// </summary>
    public static T Instance()
    {
        return mInstance;
    }

    protected virtual void Awake()
    {
        mInstance = (T)this;
    }
}
