using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A cell of the custom maps grid: keeps its map and shows its name.
/// </summary>
public class AssignCustomMapInfo : MonoBehaviour
{
    [SerializeField]
    Text mMapNameText;

    private CustomMapInfo mMapInfo;

    public CustomMapInfo MapInfo => mMapInfo;

    /// <summary>
    /// Keeps the map and shows its name.
    /// </summary>
    public void Init(CustomMapInfo map)
    {
        mMapInfo = map;
        mMapNameText.text = map.MapName;
    }
}
