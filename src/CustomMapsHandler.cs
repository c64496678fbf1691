/*
 * Builds the custom map list screen from two sources: subscribed Steam workshop items whose folder
 * holds a map file, and map files in the local editor folder. SearchForNewMaps collects matching
 * workshop IDs and sends one Steam details query. OnUGCQueryCompleted turns the results into
 * CustomMapInfo entries, appends local maps not already uploaded by the current user, and stores
 * them in mCurrentMapsInGrid. That array is the base for every later re-sort and text filter,
 * which SortAndRefreshMapGrid applies by clearing the grid and creating one cell per map.
 * mSearching blocks overlapping searches until a result or fallback list is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

/// <summary>
/// Handles request from steam and populates ui containing all custommaps.
/// </summary>
public class CustomMapsHandler : MonoBehaviour
{

    public Sprite DefaultMapSprite => mDefaultMapSprite;

    // Stores the current steam query
    private CallResult<SteamUGCQueryCompleted_t> mUGCQueryCompleted;
    /// <summary>
    /// Static, so the direction is shared by all instances and survives disable and enable; false
    /// means the list shows in Descending order, which is the default.
    /// </summary>
    private static bool mAscending = false;
    public static bool Ascending
    {
        get
        {
            return mAscending;
        }
    }
    public static bool Descending => mDescending;

    /// <summary>
    /// Always the opposite of mAscending, so there is no second flag to keep in sync.
    /// </summary>
    private static bool mDescending => !mAscending;
    /// <summary>
    /// Starts as Mapname, the first enum value, until CustomMapSortingChanged sets it.
    /// </summary>
    SortingMethod mCurrentSortingMethod;
    /// <summary>
    /// Set by OnSubmit and read by PlaySelectedMap; null until a cell carrying AssignCustomMapInfo
    /// is submitted.
    /// </summary>
    CustomMapInfo mCurrentlySelectedMap;

    [SerializeField]
    Transform mCustomMapsGrid;
    [SerializeField]
    GameObject mCustomMapCell;
    [SerializeField]
    Sprite mDefaultMapSprite;
    /// <summary>
    /// Indexed by the raw value passed to CustomMapSortingChanged, so it needs one entry per
    /// SortingMethod, in enum order.
    /// </summary>
    [SerializeField]
    Transform[] mArrowPositions;
    /// <summary>
    /// Set when a search starts; cleared on the local-only fallbacks, before the exception for a
    /// bad workshop folder, and in the query callback.
    /// </summary>
    bool mSearching;
    /// <summary>
    /// Empty means no filter; set by OnSearchStringChanged and applied by SortByTextSearch before
    /// sorting.
    /// </summary>
    String mSortByTextString = String.Empty;

    [SerializeField]
    GameObject mNoMapsFoundText;
    /// <summary>
    /// Empty until a search lists maps; OnEnable uses a non-empty array to skip refetching when
    /// returning to this screen.
    /// </summary>
    CustomMapInfo[] mCurrentMapsInGrid = new CustomMapInfo[0];

    void OnEnable()
    {
        // Recreated on each enable so the Steam query result is routed to OnUGCQueryCompleted on
        // this instance.
        mUGCQueryCompleted = CallResult<SteamUGCQueryCompleted_t>.Create(OnUGCQueryCompleted);
        // A search that found no maps leaves the array empty, so the screen searches again on its
        // next enable.
        if (mCurrentMapsInGrid.Length > 0)
        {
            // DONT REFRESH DATA WHEN SWITCHING BACK TO THE MAP SCREEN
            return;
        }
        SearchForNewMaps();
    }

    void OnDisable()
    {
        // Hides the no-maps message so it does not linger into a later visit that does find maps.
        mNoMapsFoundText.SetActive(false);
    }

    /// <summary>
    /// Searches steam workshop and subscribed maps for new data.
    /// </summary>
    public void SearchForNewMaps()
    {
        // Without Steam nothing is searched and the grid keeps whatever it already holds.
        if (!SteamManager.Initialized)
        {
            // NO STEAM BOIS
            return;
        }

        // If you spam this you get a busy error
        if (mSearching)
        {
            return;
        }

        Debug.Log("Searching for maps!");
        mSearching = true;

        // Delete previous map list
        ClearGrid();

        List<PublishedFileId_t> subbedMaps = new List<PublishedFileId_t>();


        // Sized from the subscription count so GetSubscribedItems can fill it in a single call.
        PublishedFileId_t[] public_file_ids = new PublishedFileId_t[SteamUGC.GetNumSubscribedItems()];
        SteamUGC.GetSubscribedItems(public_file_ids, (uint)public_file_ids.Length);


        ulong sizeOnDisk;
        uint timeStamp;
        for (int idx = 0; idx < public_file_ids.Length; idx++)
        {
            PublishedFileId_t currID = public_file_ids[idx];

            // GetItemInstallInfo reports whether the item is already installed; installed items
            // need nothing further here.
            if (SteamUGC.GetItemInstallInfo(currID, out sizeOnDisk, out string pchFolder, 256u, out timeStamp))
            {
                continue;
            }
            else
            {
                // Items that are not installed are requested with high priority; they are listed
                // only once their workshop folder holds a map file.
                SteamUGC.DownloadItem(currID, true);
            }
        }

        // Then check map folder in steamworkshop General folder
        string steamWorkShopFolder = info.STEAM_WORKSHOP_PATH;


        Debug.Log("STEAMWORKS PATH: " + steamWorkShopFolder);
        if (!Directory.Exists(steamWorkShopFolder))
        {
            // Without a workshop folder only local maps are shown, kept for sorting and search.
            mCurrentMapsInGrid = CreateCustomLocalMaps().ToArray();
            PopulateCustomMapGrid(mCurrentMapsInGrid);
            mSearching = false;
            return;
        }

        // Gets all subbed downloaded maps.
        DirectoryInfo workshop = new DirectoryInfo(steamWorkShopFolder);
        DirectoryInfo[] folders = workshop.GetDirectories();

        foreach (DirectoryInfo directory in folders)
        {
            // Folders with no files are skipped without a warning.
            FileInfo[] directoryFiles = directory.GetFiles();
            if (directoryFiles.Length == 0)
            {
                continue;
            }
            FileInfo mapFileInfo = null;
            // If several files end with the map ending, the last one enumerated is used.
            foreach (FileInfo currentFile in directoryFiles)
            {
                // Mapfile is the mappingfile (independent of what the map is called
                if (currentFile.Name.EndsWith(levelEditorManager.fileEnding))
                {
                    mapFileInfo = currentFile;
                }
            }
            // A workshop folder holding files but no map file aborts the whole search; a later
            // search can still run.
            if (mapFileInfo == null)
            {
                mSearching = false;
                throw new Exception("FileInfo is null! No Map file was found!");
            }

            ulong val;
            // This only works if folder name is the map id
            if (!ulong.TryParse(mapFileInfo.Directory.Name, out val))
            {
                // Meaning it wasnt able to add value
                Debug.LogWarning("Object found with incorrect folder name for downloaded map, please delete: " + mapFileInfo.Directory.Name);
                continue;
            }

            // Example: a folder named "12345" becomes ID 12345 and is queried only if that ID is
            // in the subscription list, so folders of unsubscribed items are ignored.
            PublishedFileId_t currentPublishedFileID = new PublishedFileId_t(val);


            for (int i = 0; i < public_file_ids.Length; i++)
            {
                // The Contains check keeps each ID once even if it matches more than one entry.
                if ((public_file_ids[i] == currentPublishedFileID) && !subbedMaps.Contains(currentPublishedFileID))
                {
                    subbedMaps.Add(currentPublishedFileID);
                }
            }
        }

        // With no matching subscribed maps only local maps are shown and no query is sent.
        if (subbedMaps.Count == 0)
        {
            mCurrentMapsInGrid = CreateCustomLocalMaps().ToArray();
            PopulateCustomMapGrid(mCurrentMapsInGrid);
            mSearching = false;
            return;
        }


        // One details request covers all matched IDs; the answer arrives later through
        // mUGCQueryCompleted, and mSearching stays true until then. Example: subscriptions 10 and
        // 20 with folders "10", "30" and "abc" log a warning for "abc", ignore "30" and query only
        // 10.
        UGCQueryHandle_t query = SteamUGC.CreateQueryUGCDetailsRequest(subbedMaps.ToArray(), (uint)subbedMaps.Count);
        SteamAPICall_t handle = SteamUGC.SendQueryUGCRequest(query);

        mUGCQueryCompleted.Set(handle);

        // Print news found
        foreach (PublishedFileId_t subbedMap in subbedMaps)
        {
            Debug.Log("Map in SubbedMap: " + subbedMap);
        }
    }

    /// <summary>
    /// Scans each direct subfolder of the editor's default folder for files whose extension equals
    /// the map ending; files lying directly in that folder are not read. Each map is built with the
    /// current Steam user as author, a zero preview handle and file ID, an empty likes string and
    /// zero timestamps.
    /// </summary>
    public List<CustomMapInfo> CreateCustomLocalMaps()
    {
        List<CustomMapInfo> localCustomMaps = new List<CustomMapInfo>();

        string localMapsFolder = levelEditorManager.DefaultFilepath;

        if (!Directory.Exists(localMapsFolder))
        {
            // A missing folder is created and an empty list returned, as a new folder cannot hold
            // maps yet.
            Directory.CreateDirectory(localMapsFolder);
            return new List<CustomMapInfo>(0);
        }

        DirectoryInfo localMapsDirectory = new DirectoryInfo(localMapsFolder + "/");
        DirectoryInfo[] folders = localMapsDirectory.GetDirectories();
        for (int i = 0; i < folders.Length; i++)
        {
            foreach (var item in folders[i].GetFiles())
            {
                // Extension is compared with exact, case-sensitive equality against the map
                // ending.
                if (item.Extension != levelEditorManager.fileEnding)
                {
                    continue;
                }
                // The file name without its extension, so "my.cool.map" yields "my.cool".
                string name = Path.GetFileNameWithoutExtension(item.Name);

                localCustomMaps.Add(new CustomMapInfo(
                    name,
                    SteamUser.GetSteamID(),
                    item,
                    (UGCHandle_t)0,
                    (PublishedFileId_t)0,
                    false,
                    String.Empty,
                    "Local Map, Use the editor to upload this masterpiece to steam workshop!",
                    0,
                    0u,
                    0u));
            }
        }
        return localCustomMaps;
    }


    /// <summary>
    /// Adds cells in the given order without sorting, filtering or clearing; in this class it is
    /// only reached after SearchForNewMaps has already cleared the grid.
    /// </summary>
    public void PopulateCustomMapGrid(CustomMapInfo[] CustomMaps)
    {
        if (CustomMaps.Length == 0)
        {
            // An empty array shows the no-maps text instead of cells; OnDisable hides it again.
            mNoMapsFoundText.SetActive(true);
            return;
        }
        foreach (var customMap in CustomMaps)
        {
            GameObject go = Instantiate(mCustomMapCell);
            go.GetComponent<AssignCustomMapInfo>().Init(customMap);

            // Passing false keeps the prefab's local transform values so the grid can lay the cell
            // out.
            go.transform.SetParent(mCustomMapsGrid, false);
        }
    }

    /// <summary>
    /// Sorts Custommap array depending on sort type, and populates grid with that array.
    /// </summary>
    /// <param name="CustomMaps"></param>
    public void SortAndRefreshMapGrid(CustomMapInfo[] CustomMaps)
    {
        // Filtering and sorting start from the full array passed in, so clearing the search text
        // brings every stored map back.
        ClearGrid();

        // Sort map array.
        CustomMapInfo[] sortedMaps = SortCustomMaps(CustomMaps);

        // Check sorting direction.
        if (mDescending)
        {
            // The sorts put the lowest first (names A to Z, earliest date first) except Likes,
            // which puts the most first; Descending shows that order as is and ascending walks it
            // backwards. Example: likes 5, 2, 9 sort to 9, 5, 2, shown that way by default and as
            // 2, 5, 9 after toggling.
            foreach (var customMap in sortedMaps)
            {
                GameObject go = Instantiate(mCustomMapCell);
                go.GetComponent<AssignCustomMapInfo>().Init(customMap);

                go.transform.SetParent(mCustomMapsGrid, false);
            }
        }
        else
        {
            // Populat with reverse index lopp
            for (int i = sortedMaps.Length - 1; i >= 0; i--)
            {
                CustomMapInfo customMap = sortedMaps[i];
                GameObject go = Instantiate(mCustomMapCell);
                go.GetComponent<AssignCustomMapInfo>().Init(customMap);

                go.transform.SetParent(mCustomMapsGrid, false);
            }
        }
    }

    /// <summary>
    /// Depending on selected sortingmethod, sort arr of custommaps.
    /// </summary>
    /// <param name="customMaps"></param>
    /// <returns></returns>
    CustomMapInfo[] SortCustomMaps(CustomMapInfo[] customMaps)
    {
        // Filtering runs first, so the sorts see only matching maps; with no filter the same array
        // comes back and Array.Sort reorders the caller's array in place.
        customMaps = SortByTextSearch(customMaps);
        switch (mCurrentSortingMethod)
        {
            case SortingMethod.Mapname:
                // String.Compare here is culture-sensitive, and a null name sorts before any
                // other.
                Array.Sort(customMaps, (x, y) => String.Compare(
                x.MapName,
                y.MapName));
                return customMaps;
            case SortingMethod.Likes:
                CustomMapInfo tmp;
                // Repeated passes swap neighbours whose left entry has fewer likes, ending with
                // the most liked first; a Likes value that fails to parse, such as an empty
                // string, counts as 0.
                for (int i = 0; i < customMaps.Length; i++)
                {
                    for (int j = 0; j < customMaps.Length - 1; j++)
                    {
                        int likesCurrent;
                        int likesNext;
                        Int32.TryParse(customMaps[j].Likes, out likesCurrent);
                        Int32.TryParse(customMaps[j + 1].Likes, out likesNext);
                        if (likesCurrent < likesNext)
                        {
                            tmp = customMaps[j + 1];
                            customMaps[j + 1] = customMaps[j];
                            customMaps[j] = tmp;
                        }
                    }
                }
                return customMaps;
            case SortingMethod.Author:
                Array.Sort(customMaps, (x, y) => String.Compare(
                x.AuthorName,
                y.AuthorName));
                return customMaps;
            case SortingMethod.New:
                // Orders by DateSubbed, earliest first; the passes below swap neighbours whose
                // left date is later, so the result stays earliest first.
                Array.Sort(customMaps, (x, y) => DateTime.Compare(
                x.DateSubbed,
                y.DateSubbed));
                for (int i = 0; i < customMaps.Length; i++)
                {
                    for (int j = 0; j < customMaps.Length - 1; j++)
                    {
                        if (DateTime.Compare(customMaps[j].DateSubbed, customMaps[j + 1].DateSubbed) > 0)
                        {
                            tmp = customMaps[j + 1];
                            customMaps[j + 1] = customMaps[j];
                            customMaps[j] = tmp;
                        }
                    }
                }
                return customMaps;
            default:
                // Reached only for a value outside the four enum members, such as an out-of-range
                // int cast in CustomMapSortingChanged.
                throw new Exception("Invalid Sortmethod: " + mCurrentSortingMethod.ToString());
        }

    }

    /// <summary>
    /// Only show maps that contain the search filter.
    /// </summary>
    /// <param name="customMaps"></param>
    /// <returns></returns>
    private CustomMapInfo[] SortByTextSearch(CustomMapInfo[] customMaps)
    {
        // Case-insensitive substring match on MapName only; e.g. filter "ab" keeps "Abc" and "cab"
        // and drops "xyz".
        if (String.IsNullOrEmpty(mSortByTextString))
        {
            return customMaps;
        }

        // Copies into a list so non-matching maps can be removed without touching the caller's
        // array.
        List<CustomMapInfo> customMapList = new List<CustomMapInfo>();
        foreach (var map in customMaps)
        {
            customMapList.Add(map);
        }

        Debug.Log("Maps Length: " + customMapList.Count);

        for (int i = 0; i < customMapList.Count; i++)
        {
            CustomMapInfo currMap = customMapList[i];
            string currentName = currMap.MapName;
            string currentFilter = mSortByTextString;

            bool mapContains = currentName.ToLower().Contains(currentFilter.ToLower());
            Debug.Log("Mapname: " + currentName + " Filter: " + currentFilter + " Contains: " + mapContains);
            if (!mapContains)
            {
                customMapList.Remove(currMap);
                // Stepping back keeps the index on the element that slid into the removed slot.
                i--;
            }

        }
        return customMapList.ToArray();
    }

    /// <summary>
    /// Deletes map grids.
    /// </summary>
    void ClearGrid()
    {
        // Destroy is deferred to the end of the frame, so childCount and the child indices stay
        // stable while this loop runs.
        for (int i = 0; i < mCustomMapsGrid.childCount; i++)
        {
            Destroy(mCustomMapsGrid.GetChild(i).gameObject);
        }
    }

    private enum SortingMethod
    {
        Mapname,
        Likes,
        Author,
        New
    }

    /// <summary>
    /// Changes the sorting method.
    /// </summary>
    /// <param name="newValue"></param>
    public void CustomMapSortingChanged(int newValue)
    {
        // Choosing the active method again flips the direction, while choosing another resets it
        // to the default descending order. newValue must be a valid index into mArrowPositions and
        // a SortingMethod value.
        Debug.Log("new Sorting: " + newValue);
        SortingMethod newSortingMethod = (SortingMethod)newValue;
        if (newSortingMethod == mCurrentSortingMethod)
        {
            mAscending = !mAscending;
        }
        else
        {
            mAscending = false;
        }
        AscendingCustomMapArrow.SetNewPosition(mArrowPositions[newValue].position);

        mCurrentSortingMethod = newSortingMethod;
        // Re-sorts the stored maps and reapplies any search text.
        SortAndRefreshMapGrid(mCurrentMapsInGrid);
    }

    /// <summary>
    /// Callback from steam is coroutine is complete
    /// </summary>
    /// <param name="pCallback"></param>
    /// <param name="bIOFailure"></param>
    private void OnUGCQueryCompleted(SteamUGCQueryCompleted_t pCallback, bool bIOFailure)
    {
        // Runs when the query sent by SearchForNewMaps completes, through the CallResult created
        // in OnEnable.
        if (bIOFailure)
        {
            // An IO failure throws; a later search can still run.
            mSearching = false;
            throw new Exception("BIOFAIL: OnUGCQueryCompleted " + name);
        }
        if (pCallback.m_eResult == EResult.k_EResultOK)
        {
            List<CustomMapInfo> customMaps = new List<CustomMapInfo>();

            SteamUGCDetails_t response;
            uint numUp;
            // Each result index gives the item's details and its subscription count, which is
            // stored as the likes string.
            for (uint i = 0; i < pCallback.m_unNumResultsReturned; ++i)
            {
                SteamUGC.GetQueryUGCResult(pCallback.m_handle, i, out response);

                SteamUGC.GetQueryUGCStatistic(pCallback.m_handle, i, EItemStatistic.k_EItemStatistic_NumSubscriptions, out numUp);

                Debug.Log(response.m_rgchDescription);

                string title = response.m_rgchTitle;
                CSteamID author = new CSteamID(response.m_ulSteamIDOwner);
                // Asks Steam for the owner's persona name only (second argument true), so the
                // author name can be read once it arrives.
                SteamFriends.RequestUserInformation(author, true);
                string likes = numUp.ToString();
                string description = response.m_rgchDescription;

                // Assumes the map file in the item's folder is named after the workshop title;
                // e.g. title "Canyon" with ID 42 gives the workshop path, then "42", then "Canyon"
                // plus the map ending.
                string path = info.STEAM_WORKSHOP_PATH + "/" + response.m_nPublishedFileId.ToString() + "/" + title + levelEditorManager.fileEnding;
                uint dateAdd = response.m_rtimeAddedToUserList;
                uint dateCreated = response.m_rtimeCreated;
                uint dateUpdated = response.m_rtimeUpdated;
                CustomMapInfo customMap = new CustomMapInfo(
                    title,
                    author,
                    new FileInfo(path),
                    response.m_hPreviewFile,
                    response.m_nPublishedFileId,
                    false,
                    likes,
                    description,
                    dateAdd,
                    dateCreated,
                    dateUpdated
                    );
                customMaps.Add(customMap);
            }
            // Releases the query handle once all results have been read.
            SteamUGC.ReleaseQueryUGCRequest(pCallback.m_handle);

            // Add local maps.
            List<CustomMapInfo> localMaps = CreateCustomLocalMaps();

            // A local map is appended only when no workshop entry by the current user has the same
            // name.
            foreach (CustomMapInfo currLocalMap in localMaps)
            {
                if (!MapAlreadyInList(customMaps, currLocalMap))
                {
                    customMaps.Add(currLocalMap);
                }
            }


            // Stored before sorting so later re-sorts and filters start from the full set.
            mCurrentMapsInGrid = customMaps.ToArray();
            SortAndRefreshMapGrid(mCurrentMapsInGrid);
            mSearching = false;
        }
        else
        {
            mSearching = false;
            Debug.LogError("Callresult: " + pCallback.m_eResult);
            // The handle is released on this path too.
            SteamUGC.ReleaseQueryUGCRequest(pCallback.m_handle);
            // Fallback to local maps only, kept for sorting and search.
            mCurrentMapsInGrid = CreateCustomLocalMaps().ToArray();
            PopulateCustomMapGrid(mCurrentMapsInGrid);
        }
    }

    /// <summary>
    /// Returns true when some entry is authored by the current Steam user and its MapName equals
    /// the local map's name exactly, case included. Example: a local "Canyon" is dropped if the
    /// user's workshop list has "Canyon", but kept beside "canyon" or another author's "Canyon".
    /// </summary>
    private bool MapAlreadyInList(List<CustomMapInfo> list, CustomMapInfo currLocalMap)
    {
        foreach (var map in list)
        {

            if (map.AuthorSteamID == SteamUser.GetSteamID())
            {
                Debug.Log("MapAlreadyInList Method:  Found current user made map: " + map.MapName);
                if (map.MapName == currLocalMap.MapName)
                {
                    Debug.Log("Found Existing Map: " + map.MapName + " Already In workshop list!");
                    return true;
                }
            }
        }
        return false;
    }


    // --------- + Ui methods + ------------- //

    /// <summary>
    /// Opens browser to the steamworkshop
    /// </summary>
    public void OpenSteamWorkshop()
    {
        string url = "http://steamcommunity.com/workshop/browse?appid=397950";

        // Opens the workshop browse page for this app inside the Steam overlay.
        SteamFriends.ActivateGameOverlayToWebPage(url);
    }

    /// <summary>
    /// Plays currently selected map
    /// </summary>
    public void PlaySelectedMap()
    {
        if (mCurrentlySelectedMap == null)
        {
            DisplayManager.Instance().DisplayMessage("No Map Is Selected!");
            return;
        }
        Manager.Instance().Play(mCurrentlySelectedMap);
    }

    /// <summary>
    /// Called when search string is changed.
    /// </summary>
    /// <param name="val"></param>
    public void OnSearchStringChanged(String val)
    {
        // Each change re-filters from the stored array, so both narrowing and widening the text
        // work.
        mSortByTextString = val;
        SortAndRefreshMapGrid(mCurrentMapsInGrid);
    }

    /// <summary>
    /// Gets called when a new button was selected
    /// </summary>
    /// <param name="baseData"></param>
    public void OnSubmit(UnityEngine.EventSystems.BaseEventData baseData)
    {
        // An object without AssignCustomMapInfo is ignored and the previous selection stays.
        AssignCustomMapInfo inf = baseData.selectedObject.GetComponent<AssignCustomMapInfo>();
        if (inf != null)
        {
            mCurrentlySelectedMap = inf.MapInfo;
            // Looks up the detail panel by type on each submit; the dates are passed in ToString's
            // default format.
            FindObjectOfType<SelectedCustomMap>().NewMapSelected(
                mCurrentlySelectedMap.MapName,
                mCurrentlySelectedMap.Description,
                mCurrentlySelectedMap.AuthorName,
                mCurrentlySelectedMap.Likes,
                mCurrentlySelectedMap.DateUploaded.ToString(),
                mCurrentlySelectedMap.DateLastUpdated.ToString(),
                mCurrentlySelectedMap.LoadedMapImage
                );
        }
    }
}
