using UnityEngine;

/// <summary>
/// A loaded custom model and its name, kept lower-cased.
/// </summary>
public class CustomObjectHolder
{
    private GameObject mObject;
    private string mObjectName;

    public GameObject P_Object
    {
        get => mObject;
        set => mObject = value;
    }
    public string P_ObjectName => mObjectName;

    public CustomObjectHolder(GameObject obj, string name)
    {
        mObject = obj;
        mObjectName = name.ToLower();
    }
}
