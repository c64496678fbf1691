using System;
using System.IO;
using Steamworks;
using UnityEngine;

/// <summary>
/// A custom map as the maps screen lists it: a Workshop item or a map of the level editor.
/// </summary>
public class CustomMapInfo
{
    private string mMapName;
    private CSteamID mAuthorSteamID;
    private string mLikes;
    private string mDescription;
    private DateTime mDateSubbed;
    private DateTime mDateUploaded;
    private DateTime mDateLastUpdated;
    private Sprite mLoadedMapImage;
    private CallResult<RemoteStorageDownloadUGCResult_t> mPreviewDownloaded;

    public string MapName => mMapName;
    public CSteamID AuthorSteamID => mAuthorSteamID;

    /// <summary>
    /// The owner's persona name, asked of Steam at each access, as it may arrive later.
    /// </summary>
    public string AuthorName => SteamFriends.GetFriendPersonaName(mAuthorSteamID);
    public string Likes => mLikes;
    public string Description => mDescription;
    public DateTime DateSubbed => mDateSubbed;
    public DateTime DateUploaded => mDateUploaded;
    public DateTime DateLastUpdated => mDateLastUpdated;

    /// <summary>
    /// The Workshop preview; null until it has downloaded, and for local maps.
    /// </summary>
    public Sprite LoadedMapImage => mLoadedMapImage;

    /// <summary>
    /// Takes the map's details; the dates are Unix times. A preview handle other than 0 starts its
    /// download. The file, the id and the flag are not kept, as nothing reads them.
    /// </summary>
    public CustomMapInfo(string mapName, CSteamID authorSteamID, FileInfo mapFile, UGCHandle_t previewFile, PublishedFileId_t publishedFileId, bool selected, string likes, string description, uint dateSubbed, uint dateUploaded, uint dateLastUpdated)
    {
        mMapName = mapName;
        mAuthorSteamID = authorSteamID;
        mLikes = likes;
        mDescription = description;
        mDateSubbed = DateTimeOffset.FromUnixTimeSeconds(dateSubbed).UtcDateTime;
        mDateUploaded = DateTimeOffset.FromUnixTimeSeconds(dateUploaded).UtcDateTime;
        mDateLastUpdated = DateTimeOffset.FromUnixTimeSeconds(dateLastUpdated).UtcDateTime;
        if (previewFile != (UGCHandle_t)0)
        {
            mPreviewDownloaded = CallResult<RemoteStorageDownloadUGCResult_t>.Create(OnPreviewDownloaded);
            mPreviewDownloaded.Set(SteamRemoteStorage.UGCDownload(previewFile, 0));
        }
    }

    private void OnPreviewDownloaded(RemoteStorageDownloadUGCResult_t result, bool bIOFailure)
    {
        byte[] data = new byte[result.m_nSizeInBytes];
        SteamRemoteStorage.UGCRead(result.m_hFile, data, data.Length, 0, EUGCReadAction.k_EUGCRead_Close);
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(data);
        mLoadedMapImage = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        Debug.Log("Preview loaded for: " + mMapName);
    }
}
