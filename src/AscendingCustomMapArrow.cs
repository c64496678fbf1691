using UnityEngine;

/// <summary>
/// The arrow over the sorted column of the custom maps screen.
/// </summary>
public class AscendingCustomMapArrow : MonoBehaviour
{
    private static AscendingCustomMapArrow mInstance;

    void Awake()
    {
        mInstance = this;
    }

    /// <summary>
    /// Moves the arrow to the sorted column, pointing up when ascending and down when descending.
    /// </summary>
    public static void SetNewPosition(Vector3 position)
    {
        mInstance.transform.position = position;
        mInstance.transform.localScale = new Vector3(1, CustomMapsHandler.Ascending ? 1 : -1, 1);
    }
}
