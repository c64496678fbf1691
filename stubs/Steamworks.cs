// Stand-in for Steam and its C# binding (Steamworks): answers from a world described under
// $STUBS_HOME: steam.json (the app, the signed-in user, the personas and the user's subscribed
// Workshop items) and workshop/<Id>/, each item's published content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace Steamworks
{
    public readonly record struct CSteamID(ulong m_SteamID);

    public readonly record struct SteamAPICall_t(ulong m_SteamAPICall);

    public readonly record struct UGCQueryHandle_t(ulong m_UGCQueryHandle);

    public readonly record struct PublishedFileId_t(ulong m_PublishedFileId)
    {
        public static explicit operator PublishedFileId_t(ulong value) => new PublishedFileId_t(value);
        public override string ToString() => m_PublishedFileId.ToString();
    }

    public readonly record struct UGCHandle_t(ulong m_UGCHandle)
    {
        public static explicit operator UGCHandle_t(ulong value) => new UGCHandle_t(value);
    }

    public enum EResult
    {
        k_EResultOK = 1
    }

    public enum EItemStatistic
    {
        k_EItemStatistic_NumSubscriptions = 0
    }

    public enum EUGCReadAction
    {
        k_EUGCRead_Close = 2
    }

    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
        public uint m_unNumResultsReturned;
    }

    public struct SteamUGCDetails_t
    {
        public PublishedFileId_t m_nPublishedFileId;
        public string m_rgchTitle;
        public string m_rgchDescription;
        public ulong m_ulSteamIDOwner;
        public uint m_rtimeCreated;
        public uint m_rtimeUpdated;
        public uint m_rtimeAddedToUserList;
        public UGCHandle_t m_hPreviewFile;
    }

    public struct RemoteStorageDownloadUGCResult_t
    {
        public EResult m_eResult;
        public UGCHandle_t m_hFile;
        public int m_nSizeInBytes;
    }

    internal class World
    {
        public uint AppId;
        public ulong User;
        public Dictionary<string, string> Personas = new Dictionary<string, string>();
        public List<Item> Items = new List<Item>();
    }

    internal class Item
    {
        public ulong Id;
        public string Title;
        public string Description;
        public ulong Owner;
        public uint Subscriptions;
        public uint Created;
        public uint Updated;
        public uint Added;
        public string Preview;
    }

    /// <summary>
    /// Keeps a handler until the call it is set on has finished.
    /// </summary>
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate mFunc;

        public static CallResult<T> Create(APIDispatchDelegate func)
        {
            return new CallResult<T> { mFunc = func };
        }

        public void Set(SteamAPICall_t hAPICall)
        {
            // The failure flag is always false here, whereas Steam reports an I/O failure through
            // it.
            SteamAPI.mWaiting.Add((hAPICall, result => mFunc((T)result, false)));
        }
    }

    public static class SteamAPI
    {
        internal static World mWorld;
        internal static readonly List<(SteamAPICall_t call, Action<object> handler)> mWaiting = new List<(SteamAPICall_t, Action<object>)>();
        private static readonly Dictionary<SteamAPICall_t, object> mFinished = new Dictionary<SteamAPICall_t, object>();
        private static ulong mLastCall;

        /// <summary>
        /// Reads $STUBS_HOME/steam.json; fails where there is none, as when Steam is not running.
        /// </summary>
        public static bool Init()
        {
            string file = Path.Combine(Application.Home, "steam.json");
            mWorld = File.Exists(file) ? JsonSerializer.Deserialize<World>(File.ReadAllText(file), new JsonSerializerOptions { IncludeFields = true }) : null;
            mWaiting.Clear();
            mFinished.Clear();
            return mWorld != null;
        }

        /// <summary>
        /// Hands the finished calls' results to their handlers.
        /// </summary>
        public static void RunCallbacks()
        {
            foreach (var waiting in mWaiting.ToList())
            {
                if (mFinished.Remove(waiting.call, out object result))
                {
                    mWaiting.Remove(waiting);
                    waiting.handler(result);
                }
            }
        }

        internal static SteamAPICall_t Finish(object result)
        {
            SteamAPICall_t call = new SteamAPICall_t(++mLastCall);
            mFinished[call] = result;
            return call;
        }

        internal static Item Find(ulong id)
        {
            return mWorld.Items.First(item => item.Id == id);
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            return new CSteamID(SteamAPI.mWorld.User);
        }
    }

    public static class SteamFriends
    {
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly)
        {
            // Always false, which in Steam means the persona is already known, so no
            // `PersonaStateChange_t` callback ever follows.
            return false;
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return SteamAPI.mWorld.Personas.TryGetValue(steamIDFriend.m_SteamID.ToString(), out string name) ? name : "[unknown]";
        }

        /// <summary>
        /// Prints the address that the overlay would open.
        /// </summary>
        public static void ActivateGameOverlayToWebPage(string pchURL)
        {
            Console.WriteLine("Steam overlay opens " + pchURL);
        }
    }

    public static class SteamUGC
    {
        private static readonly Dictionary<UGCQueryHandle_t, PublishedFileId_t[]> mQueries = new Dictionary<UGCQueryHandle_t, PublishedFileId_t[]>();

        public static uint GetNumSubscribedItems()
        {
            return (uint)SteamAPI.mWorld.Items.Count;
        }

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            uint count = Math.Min(cMaxEntries, GetNumSubscribedItems());
            for (int i = 0; i < count; i++)
            {
                pvecPublishedFileID[i] = new PublishedFileId_t(SteamAPI.mWorld.Items[i].Id);
            }
            return count;
        }

        /// <summary>
        /// `cchFolderSize` is ignored, whereas Steam cuts the folder path to that length.
        /// </summary>
        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            pchFolder = InstallFolder(nPublishedFileID);
            DirectoryInfo folder = new DirectoryInfo(pchFolder);
            punSizeOnDisk = folder.Exists ? (ulong)folder.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
            punTimeStamp = folder.Exists ? (uint)new DateTimeOffset(folder.LastWriteTimeUtc).ToUnixTimeSeconds() : 0;
            return folder.Exists;
        }

        /// <summary>
        /// Copies the item's published content into the Workshop folder; false where it has none.
        /// </summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            // Copies synchronously and posts no `DownloadItemResult_t`; Steam only starts the
            // download and reports it later. `bHighPriority` is ignored.
            string source = Path.Combine(Application.Home, "workshop", nPublishedFileID.ToString());
            if (!Directory.Exists(source))
            {
                return false;
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(InstallFolder(nPublishedFileID), Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            return true;
        }

        public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs)
        {
            UGCQueryHandle_t handle = new UGCQueryHandle_t((ulong)mQueries.Count + 1);
            mQueries[handle] = pvecPublishedFileID.Take((int)unNumPublishedFileIDs).ToArray();
            return handle;
        }

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            // Every query succeeds with `k_EResultOK` and returns all its ids, unlike Steam, which
            // can fail or return fewer.
            return SteamAPI.Finish(new SteamUGCQueryCompleted_t { m_handle = handle, m_eResult = EResult.k_EResultOK, m_unNumResultsReturned = (uint)mQueries[handle].Length });
        }

        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            Item item = SteamAPI.Find(mQueries[handle][index].m_PublishedFileId);
            pDetails = new SteamUGCDetails_t
            {
                m_nPublishedFileId = new PublishedFileId_t(item.Id),
                m_rgchTitle = item.Title,
                m_rgchDescription = item.Description,
                m_ulSteamIDOwner = item.Owner,
                m_rtimeCreated = item.Created,
                m_rtimeUpdated = item.Updated,
                m_rtimeAddedToUserList = item.Added,
                m_hPreviewFile = new UGCHandle_t(item.Preview == null ? 0 : item.Id)
            };
            return true;
        }

        public static bool GetQueryUGCStatistic(UGCQueryHandle_t handle, uint index, EItemStatistic eStatType, out uint pStatValue)
        {
            // `eStatType` is ignored: any statistic gives the subscription count.
            pStatValue = SteamAPI.Find(mQueries[handle][index].m_PublishedFileId).Subscriptions;
            return true;
        }

        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle)
        {
            return mQueries.Remove(handle);
        }

        private static string InstallFolder(PublishedFileId_t id)
        {
            return Path.Combine(Application.Home, "steamapps/workshop/content", SteamAPI.mWorld.AppId.ToString(), id.ToString());
        }
    }

    public static class SteamRemoteStorage
    {
        /// <summary>
        /// Fetches an item's preview picture, whose handle is the item's id.
        /// </summary>
        public static SteamAPICall_t UGCDownload(UGCHandle_t hContent, uint unPriority)
        {
            // `unPriority` is ignored, and the result is ready on the next `RunCallbacks` instead
            // of after a real transfer.
            int size = (int)new FileInfo(PreviewPath(hContent)).Length;
            return SteamAPI.Finish(new RemoteStorageDownloadUGCResult_t { m_eResult = EResult.k_EResultOK, m_hFile = hContent, m_nSizeInBytes = size });
        }

        public static int UGCRead(UGCHandle_t hContent, byte[] pvData, int cubDataToRead, uint cOffset, EUGCReadAction eAction)
        {
            using FileStream file = File.OpenRead(PreviewPath(hContent));
            // `eAction` is ignored; the file is opened anew for each read rather than kept until
            // `k_EUGCRead_Close`.
            file.Position = cOffset;
            return file.Read(pvData, 0, cubDataToRead);
        }

        private static string PreviewPath(UGCHandle_t handle)
        {
            return Path.Combine(Application.Home, SteamAPI.Find(handle.m_UGCHandle).Preview);
        }
    }
}
