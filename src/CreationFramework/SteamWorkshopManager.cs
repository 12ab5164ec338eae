using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;
using Game.Utilities;
using Game.Saving;

namespace Game.CreationFramework
{
    public class SteamWorkshopManager : PersistentSingleton<SteamWorkshopManager>
    {
        private CallResult<CreateItemResult_t> CreateItemResult;
        private CallResult<SubmitItemUpdateResult_t> SubmitItemResult;
        private Callback<DownloadItemResult_t> ItemDownloadedCallback;
        private Callback<RemoteStoragePublishedFileSubscribed_t> NewSubscriptionCallback;
        protected CreationData creationData;

        protected string creationName = string.Empty;
        protected string creationDesc = string.Empty;
        // Track every Blueprint and Creation that we're subscribed to
        public List<string> steamBlueprintFilePaths = new List<string>();   // A list keeping track of all the Steam Blueprints we're subscribed to
        public List<string> steamCreationFilePaths = new List<string>();    // A list keeping track of all the Steam Creations we're subscribed to

        // Track everything we're subscribed to
        protected Dictionary<string, PublishedFileId_t> filePathToItemID = new Dictionary<string, PublishedFileId_t>();     // Used to keep track of the file paths of installed workshop items
        private UGCUpdateHandle_t updateHandle;

        public Action itemCreated_Fail;                 // Called when creation of an item fails
        public Action itemSubmitted_Fail;               // Called when submission of an item fails
        public Action itemSubmitted_Success;            // Called when submission of an item succeeds

        public Action userHasToAcceptToS;               // Called when the user has to accept the legal agreement

        public string uploadFailReason = string.Empty;

        protected virtual void Start()
        {
            CreateItemResult = CallResult<CreateItemResult_t>.Create(ItemCreated);
            SubmitItemResult = CallResult<SubmitItemUpdateResult_t>.Create(ItemSubmitted);
            ItemDownloadedCallback = Callback<DownloadItemResult_t>.Create(_result => ItemDownloaded(_result, false));
            NewSubscriptionCallback = Callback<RemoteStoragePublishedFileSubscribed_t>.Create(_subscription => NewSubscription(_subscription, false));
        }

        protected bool fetchedBPs;
        protected virtual void Update()
        {
            // The fetch runs once, on the first frame Steam reports as initialized. The flag is
            // set before the call so a failure inside never retries every frame.
            if (!fetchedBPs && SteamManager.Initialized)
            {
                fetchedBPs = true;
                Singleton<SteamWorkshopManager>.Instance.FetchSubscribedItems();
            }
        }

        public void FetchSubscribedItems()
        {
            if (!SteamManager.Initialized)
            {
                return;
            }

            // The array is sized from the current count and that same length is passed back, so
            // Steam never writes past it. If subscriptions change between the two calls, the extra
            // items are simply not listed.
            PublishedFileId_t[] subscribedItems = new PublishedFileId_t[SteamUGC.GetNumSubscribedItems()];
            SteamUGC.GetSubscribedItems(subscribedItems, (uint)subscribedItems.Length);

            for (int i = 0; i < subscribedItems.Length; i++)
            {
                EItemState itemState = (EItemState)SteamUGC.GetItemState(subscribedItems[i]);

                // Cases match the whole flag set exactly, so an installed item that also carries
                // another flag (for example needs-update) falls to the default branch and is
                // downloaded again.
                switch (itemState)
                {
                    // If the item is subscribed and installed, install it
                    case EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateInstalled:
                        InstallItem(subscribedItems[i]);
                        continue;
                    // If the item is subscribed and already being downloaded, leave it
                    case EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateDownloading:
                        continue;
                    case EItemState.k_EItemStateSubscribed | EItemState.k_EItemStateDownloadPending:
                        continue;

                    // Anything not installed or queued is requested. The false means the download
                    // is not given high priority, and a false return means the request could not
                    // be started.
                    default:
                        Debug.Log("Downloading workshop item");
                        if (SteamUGC.DownloadItem(subscribedItems[i], false) == false)
                        {
                            Debug.LogWarning("Workshop item download fail!");
                        }
                        continue;
                }
            }
        }

        /// <summary>
        /// Callback to detect when a new item is subscribed to
        /// </summary>
        protected void NewSubscription(RemoteStoragePublishedFileSubscribed_t pCallback, bool bIOFailure)
        {
            Debug.Log("New subscription detected. Downloading workshop item");
            SteamUGC.DownloadItem(pCallback.m_nPublishedFileId, false);
        }

        /// <summary>
        /// Installs a downloaded workshop item into the game
        /// </summary>
        protected void InstallItem(PublishedFileId_t item)
        {
            ulong thisSizeOnDisk;
            string filePath = string.Empty;
            uint timestampSteamUpdate;
            
            // The 1024 limits the returned folder path. If the item is not installed, the path
            // does not resolve to an existing folder and the check below requests the download
            // again.
            SteamUGC.GetItemInstallInfo(item, out thisSizeOnDisk, out filePath, 1024, out timestampSteamUpdate);

            // Check if the file path exists/was able to be found
            if (!Directory.Exists(filePath))
            {
                Debug.LogWarning("Blueprint folder path doesn't exist! Trying to download again.");
                SteamUGC.DownloadItem(item, false);
                return;
            }

            // If the item is a Creation...
            if (File.Exists(Path.Combine(filePath, "creationinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension))
                && steamCreationFilePaths.Contains(filePath) == false)
            {
                steamCreationFilePaths.Add(filePath);

                // Update the Creation menu if it exists
                if (Singleton<CreationMenu>.InstanceExists)
                {
                    Singleton<CreationMenu>.Instance.LoadSteamCreations();
                    Singleton<CreationMenu>.Instance.UpdateSteamCreationsUI();
                }
            }

            // Every installed folder is mapped, Creation or not, so unsubscribing can look up the
            // item ID by path. The guard stops Add from throwing on a repeat install.
            if (!filePathToItemID.ContainsKey(filePath))
            {
                filePathToItemID.Add(filePath, item);
            }
        }

        /// <summary>
        /// Callback to detect when an item is finished downloading
        /// </summary>
        private void ItemDownloaded(DownloadItemResult_t m_eResult, bool bIOFailure)
        {
            // Download results can arrive for other apps, so only this app's items are installed.
            if (m_eResult.m_unAppID != SteamUtils.GetAppID())
            {
                // Ignore, this is for a different game
                Debug.Log("Wrong appID");
                return;
            }

            Debug.Log("Item downloaded");

            // Install the item now that it has been downloaded
            InstallItem(m_eResult.m_nPublishedFileId);
        }

        /// <summary>
        /// Upload is a chain of two async calls: CreateItem, then ItemCreated fills and submits the
        /// update. The data is stored in fields because the callback has no other way to reach it.
        /// </summary>
        public void UploadToWorkshop(CreationData _creationData, string _creationName, string _creationDesc)
        {
            // Check if Steam has been initialized first
            if (SteamManager.Initialized == false)
            {
                uploadFailReason = "Could not connect to Steam";
                if (itemCreated_Fail != null) itemCreated_Fail();
                return;
            }

            creationData = _creationData;
            creationName = _creationName;
            creationDesc = _creationDesc;

            Debug.Log("Uploading to workshop...");
            Debug.Log(SteamUtils.GetAppID()); 
            // The unique number assigned to the game on Steam
            // Signals our overall game as the place to upload the workshop item
            SteamAPICall_t handle = SteamUGC.CreateItem(SteamUtils.GetAppID(), EWorkshopFileType.k_EWorkshopFileTypeCommunity);
            // The handle is attached to the CallResult created in Start, so Start must have run
            // before any upload.
            CreateItemResult.Set(handle);
        }

        // Called by callback when creation of an item completes
        private void ItemCreated(CreateItemResult_t m_eResult, bool bIOFailure)
        {
            Debug.Log("Item created");

            // Workshop file couldn't be created
            if (bIOFailure || m_eResult.m_eResult != EResult.k_EResultOK)
            {
                // The Steam result name becomes the shown failure reason.
                uploadFailReason = bIOFailure ? "IOFailure" : m_eResult.m_eResult.ToString();
                if (itemCreated_Fail != null) itemCreated_Fail();
                return;
            }

            // If the user has to accept the legal agreement...
            if (m_eResult.m_bUserNeedsToAcceptWorkshopLegalAgreement)
            {
                if (userHasToAcceptToS != null) userHasToAcceptToS();
                return;
            }
            

            PublishedFileId_t newItemID = m_eResult.m_nPublishedFileId; // Store the newly created item's ID
            updateHandle = SteamUGC.StartItemUpdate(SteamUtils.GetAppID(), newItemID);

            // Set the title
            SteamUGC.SetItemTitle(updateHandle, creationName);

            // Set the description
            SteamUGC.SetItemDescription(updateHandle, creationDesc);

            // Set the file visibility
            if (Application.isEditor || Debug.isDebugBuild)
            {
                SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityUnlisted);
            }
            else
            {
                SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic);
            }

            // Set the thumbnail for the workshop item
            SteamUGC.SetItemPreview(updateHandle, Path.Combine(creationData.creationFilePath, "thumbnail.png"));

            // Assign the blueprint folder to the newly created workshop item
            SteamUGC.SetItemContent(updateHandle, creationData.creationFilePath);

            // Set the tags
            List<string> tags = new List<string>();
            tags.Add("Creation");
            SteamUGC.SetItemTags(updateHandle, tags);

            // Submit the item
            SteamAPICall_t handle = SteamUGC.SubmitItemUpdate(updateHandle, null);
            SubmitItemResult.Set(handle);
        }

        /// <summary>
        /// Called by callback when submission of an item completes
        /// </summary>
        private void ItemSubmitted(SubmitItemUpdateResult_t m_eResult, bool bIOFailure)
        {
            Debug.Log("Item submitted: " + m_eResult.m_eResult);

            // Workshop file submission failed
            if (bIOFailure || m_eResult.m_eResult != EResult.k_EResultOK)
            {
                uploadFailReason = bIOFailure ? "IOFailure" : m_eResult.m_eResult.ToString();
                if (itemSubmitted_Fail != null) itemSubmitted_Fail();
            }
            else
            {
                if (itemSubmitted_Success != null) itemSubmitted_Success();
            }

            // Open the workshop item page
            SteamFriends.ActivateGameOverlayToWebPage("https://steamcommunity.com/sharedfiles/filedetails/?id=" 
                + m_eResult.m_nPublishedFileId.m_PublishedFileId, EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
        }
        /// <summary>
        /// Nothing in this class registers this handler.
        /// </summary>
        private void OnItemUpdateResult(SubmitItemUpdateResult_t pCallback, bool bIOFailure)
        {
            if (pCallback.m_eResult == EResult.k_EResultOK)
            {
                Debug.Log("The item is now uploaded with a thumbnail");
            }
            else
            {
                Debug.Log("The item is now uploaded without a thumbnail");
            }
        }

        /// <summary>
        /// Unsubscribes from a Blueprint in the Steam Workshop
        /// </summary>
        public void UnsubscribeFromBlueprint(string blueprintFilePath)
        {
            Debug.Log("Unsubscribing from item");
            // The indexer throws KeyNotFoundException if the path was never installed through
            // InstallItem. The lists are only cleaned after Steam is asked to unsubscribe.
            SteamUGC.UnsubscribeItem(filePathToItemID[blueprintFilePath]);
            steamBlueprintFilePaths.Remove(blueprintFilePath);
            filePathToItemID.Remove(blueprintFilePath);
        }

        /// <summary>
        /// Unsubscribes from a Creation in the Steam Workshop
        /// </summary>
        public void UnsubscribeFromCreation(string creationFilePath)
        {
            Debug.Log("Unsubscribing from item");
            // Same rule as for Blueprints: the path must already be in filePathToItemID or this
            // throws before any cleanup.
            SteamUGC.UnsubscribeItem(filePathToItemID[creationFilePath]);
            steamCreationFilePaths.Remove(creationFilePath);
            filePathToItemID.Remove(creationFilePath);

        }
    }
}
