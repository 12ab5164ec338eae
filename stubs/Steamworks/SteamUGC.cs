// Stand-in for Steamworks.NET's SteamUGC (Steam Workshop, not rebuilt): items are folders under persistentDataPath/SteamWorkshopStandIn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Steamworks
{
    public static class SteamUGC
    {
        private class ItemUpdate
        {
            public ulong item;
            public readonly Dictionary<string, string> details = new Dictionary<string, string>();
        }

        private static readonly Dictionary<ulong, ItemUpdate> updates = new Dictionary<ulong, ItemUpdate>();
        private static ulong lastHandle;
        private static ulong lastIssuedItem = 1000000;

        static SteamUGC()
        {
            SteamAPI.resets.Add(() => updates.Clear());
        }

        private static string Root => Path.Combine(Application.persistentDataPath, "SteamWorkshopStandIn");

        private static string ItemFolder(ulong _item) => Path.Combine(Root, _item.ToString());

        // Subscribed items are the stored ones.
        private static List<ulong> StoredItems()
        {
            List<ulong> items = new List<ulong>();
            if (Directory.Exists(Root))
            {
                foreach (string dir in Directory.GetDirectories(Root))
                {
                    ulong id;
                    if (ulong.TryParse(Path.GetFileName(dir), out id))
                    {
                        items.Add(id);
                    }
                }
            }
            items.Sort();
            return items;
        }

        private static ulong NextItem()
        {
            List<ulong> stored = StoredItems();
            lastIssuedItem = Math.Max(lastIssuedItem, stored.Count > 0 ? stored[stored.Count - 1] : 0) + 1;
            return lastIssuedItem;
        }

        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            // The app id and file type are ignored here, and the legal-agreement flag is always
            // false, while Steam can set it.
            return SteamAPI.PostCall(new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new PublishedFileId_t(NextItem()) });
        }

        // Host-facing (stand-in only): the user subscribes to someone's item outside the game (overlay or store page). Its
        // content is stored as a new item and, as Steam does, RemoteStoragePublishedFileSubscribed_t is posted.
        public static PublishedFileId_t SubscribeOutsideGame(string _contentFolder)
        {
            PublishedFileId_t id = new PublishedFileId_t(NextItem());
            CopyFolder(_contentFolder, ItemFolder(id.m_PublishedFileId));
            SteamAPI.Post(new RemoteStoragePublishedFileSubscribed_t { m_nPublishedFileId = id });
            return id;
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            updates[++lastHandle] = new ItemUpdate { item = nPublishedFileID.m_PublishedFileId };
            return new UGCUpdateHandle_t(lastHandle);
        }

        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) => SetDetail(handle, "title", pchTitle);

        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) => SetDetail(handle, "description", pchDescription);

        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) => SetDetail(handle, "visibility", eVisibility.ToString());

        public static bool SetItemTags(UGCUpdateHandle_t handle, IList<string> pTags) => SetDetail(handle, "tags", pTags == null ? string.Empty : string.Join(",", pTags));

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => SetDetail(handle, "preview", pszPreviewFile);

        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) => SetDetail(handle, "content", pszContentFolder);

        // Copies the content folder and preview into the item folder; title, description, visibility and tags go to <id>.txt beside it.
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            ItemUpdate update;
            if (!updates.TryGetValue(handle.m_UGCUpdateHandle, out update))
            {
                return SteamAPI.PostCall(new SubmitItemUpdateResult_t { m_eResult = EResult.k_EResultFileNotFound });
            }
            updates.Remove(handle.m_UGCUpdateHandle);
            PublishedFileId_t id = new PublishedFileId_t(update.item);
            string folder = ItemFolder(update.item);
            string content, preview;
            update.details.Remove("content", out content);
            update.details.Remove("preview", out preview);
            if ((content != null && !Directory.Exists(content)) || (preview != null && !File.Exists(preview)))
            {
                return SteamAPI.PostCall(new SubmitItemUpdateResult_t { m_eResult = EResult.k_EResultFileNotFound, m_nPublishedFileId = id });
            }
            if (content != null && Path.GetFullPath(content).TrimEnd(Path.DirectorySeparatorChar) != Path.GetFullPath(folder))
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                CopyFolder(content, folder);
            }
            Directory.CreateDirectory(folder);
            string target = preview == null ? null : Path.Combine(folder, Path.GetFileName(preview));
            if (preview != null && Path.GetFullPath(preview) != Path.GetFullPath(target))
            {
                File.Copy(preview, target, true);
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in update.details)
            {
                lines.Add(pair.Key + "=" + pair.Value.Replace("\r", " ").Replace("\n", " "));
            }
            File.WriteAllLines(Path.Combine(Root, update.item + ".txt"), lines);
            return SteamAPI.PostCall(new SubmitItemUpdateResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = id });
        }

        public static uint GetNumSubscribedItems() => (uint)StoredItems().Count;

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            List<ulong> items = StoredItems();
            uint count = (uint)Math.Min(Math.Min(items.Count, cMaxEntries), pvecPublishedFileID == null ? 0 : pvecPublishedFileID.Length);
            for (int i = 0; i < count; i++)
            {
                pvecPublishedFileID[i] = new PublishedFileId_t(items[i]);
            }
            return count;
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID) => Directory.Exists(ItemFolder(nPublishedFileID.m_PublishedFileId)) ? (uint)(EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled) : 0u;

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            string folder = ItemFolder(nPublishedFileID.m_PublishedFileId);
            punSizeOnDisk = 0;
            pchFolder = string.Empty;
            punTimeStamp = 0;
            if (!Directory.Exists(folder))
            {
                return false;
            }
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                punSizeOnDisk += (ulong)new FileInfo(file).Length;
            }
            pchFolder = folder.Length < cchFolderSize ? folder : folder.Substring(0, (int)Math.Max(0, cchFolderSize - 1));
            punTimeStamp = (uint)new DateTimeOffset(Directory.GetLastWriteTimeUtc(folder)).ToUnixTimeSeconds();
            return true;
        }

        // Stored items are already installed; a download only reports completion.
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            if (!Directory.Exists(ItemFolder(nPublishedFileID.m_PublishedFileId)))
            {
                return false;
            }
            SteamAPI.Post(new DownloadItemResult_t { m_unAppID = SteamUtils.GetAppID(), m_nPublishedFileId = nPublishedFileID });
            return true;
        }

        // Unsubscribing removes the stored item.
        public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            string folder = ItemFolder(nPublishedFileID.m_PublishedFileId);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            string details = Path.Combine(Root, nPublishedFileID.m_PublishedFileId + ".txt");
            if (File.Exists(details))
            {
                File.Delete(details);
            }
            // The returned handle is 0 and no result is ever posted, so a CallResult set on it
            // never fires. PostCall numbers calls from 1, so no call ever has handle 0, while
            // Steam returns a live handle and delivers a result.
            return new SteamAPICall_t();
        }

        private static bool SetDetail(UGCUpdateHandle_t _handle, string _key, string _value)
        {
            ItemUpdate update;
            if (!updates.TryGetValue(_handle.m_UGCUpdateHandle, out update) || _value == null)
            {
                return false;
            }
            update.details[_key] = _value;
            return true;
        }

        private static void CopyFolder(string _source, string _target)
        {
            Directory.CreateDirectory(_target);
            foreach (string file in Directory.GetFiles(_source))
            {
                File.Copy(file, Path.Combine(_target, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(_source))
            {
                CopyFolder(dir, Path.Combine(_target, Path.GetFileName(dir)));
            }
        }
    }
}
