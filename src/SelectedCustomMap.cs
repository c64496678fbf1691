using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The selected map's panel on the custom maps screen.
/// </summary>
public class SelectedCustomMap : MonoBehaviour
{
    [SerializeField]
    Text mMapName;
    [SerializeField]
    Text mDescription;
    [SerializeField]
    Text mAuthor;
    [SerializeField]
    Text mLikes;
    [SerializeField]
    Text mUploaded;
    [SerializeField]
    Text mUpdated;
    [SerializeField]
    Image mMapImage;

    /// <summary>
    /// Shows the map's details, with the screen's default sprite where the map has no image.
    /// </summary>
    public void NewMapSelected(string mapName, string description, string author, string likes, string uploaded, string updated, Sprite image)
    {
        mMapName.text = mapName;
        mDescription.text = description;
        mAuthor.text = author;
        mLikes.text = likes;
        mUploaded.text = uploaded;
        mUpdated.text = updated;
        mMapImage.sprite = image != null ? image : FindObjectOfType<CustomMapsHandler>().DefaultMapSprite;
    }
}
