// Stand-in for Steamworks.NET's ids, enums and callback structs (Steam platform, not rebuilt): plain values.
namespace Steamworks
{
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public override bool Equals(object other) => other is CSteamID id && id.m_SteamID == m_SteamID;

        public override int GetHashCode() => m_SteamID.GetHashCode();

        public override string ToString() => m_SteamID.ToString();

        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;

        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
    }

    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override bool Equals(object other) => other is AppId_t id && id.m_AppId == m_AppId;

        public override int GetHashCode() => m_AppId.GetHashCode();

        public override string ToString() => m_AppId.ToString();

        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;

        public static bool operator !=(AppId_t x, AppId_t y) => x.m_AppId != y.m_AppId;
    }

    /// <summary>
    /// Unlike Steamworks.NET's PublishedFileId_t, this struct has no == or Equals override, so
    /// comparing ids means comparing m_PublishedFileId.
    /// </summary>
    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public override string ToString() => m_PublishedFileId.ToString();
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }
    }

    public struct UGCUpdateHandle_t
    {
        public ulong m_UGCUpdateHandle;

        public UGCUpdateHandle_t(ulong value)
        {
            m_UGCUpdateHandle = value;
        }
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFileNotFound = 9
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0
    }

    public enum EChatEntryType
    {
        k_EChatEntryTypeChatMsg = 1
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2
    }

    public enum EActivateGameOverlayToWebPageMode
    {
        k_EActivateGameOverlayToWebPageMode_Default = 0
    }

    public enum EWorkshopFileType
    {
        k_EWorkshopFileTypeCommunity = 0
    }

    public enum ERemoteStoragePublishedFileVisibility
    {
        k_ERemoteStoragePublishedFileVisibilityPublic = 0,
        k_ERemoteStoragePublishedFileVisibilityUnlisted = 3
    }

    [System.Flags]
    public enum EItemState
    {
        k_EItemStateSubscribed = 1,
        k_EItemStateInstalled = 4,
        k_EItemStateDownloading = 16,
        k_EItemStateDownloadPending = 32
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_iChatID;
    }

    /// <summary>
    /// Steam's LobbyChatUpdate_t and LobbyDataUpdate_t also carry the lobby id, the member and
    /// further state, which these structs lack.
    /// </summary>
    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDUserChanged;
    }

    public struct LobbyDataUpdate_t
    {
    }

    public struct LobbyMatchList_t
    {
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct DownloadItemResult_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct RemoteStoragePublishedFileSubscribed_t
    {
        public PublishedFileId_t m_nPublishedFileId;
    }
}
