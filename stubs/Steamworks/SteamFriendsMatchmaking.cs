// Stand-in for Steamworks.NET's SteamUser, SteamFriends, SteamUtils and SteamMatchmaking (Steam platform, not rebuilt): one local user, local lobbies.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUser
    {
        internal static readonly CSteamID LocalId = new CSteamID(76561190000000001UL);
        internal const string LocalName = "Player";

        public static CSteamID GetSteamID() => LocalId;

        public static bool BLoggedOn() => true;
    }

    public static class SteamFriends
    {
        private const int localAvatar = 1;

        public static string GetPersonaName() => SteamUser.LocalName;

        // Steam knows names only of friends and users met; here that is the local user alone.
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => steamIDFriend == SteamUser.LocalId ? SteamUser.LocalName : string.Empty;

        /// <summary>
        /// Users other than the local one always get 0 here, while Steam gives -1 for an avatar
        /// that is still loading and later posts AvatarImageLoaded_t.
        /// </summary>
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) => steamIDFriend == SteamUser.LocalId ? localAvatar : 0;

        // The overlay is Steam's own window; here it is a line in the log.
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            UnityEngine.Debug.Log("Steam overlay: invite dialog for lobby " + steamIDLobby.m_SteamID);
        }

        /// <summary>
        /// The body is empty, so nothing opens, while Steam shows the page in its overlay.
        /// </summary>
        public static void ActivateGameOverlayToWebPage(string pchURL, EActivateGameOverlayToWebPageMode eMode = EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default)
        {
        }
    }

    public static class SteamUtils
    {
        // The local user's avatar is a blank 64x64 placeholder image.
        private const uint avatarSize = 64;

        /// <summary>
        /// The app id is fixed at 480 here, while Steam reports the id of the running app.
        /// </summary>
        public static AppId_t GetAppID() => new AppId_t(480);

        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            bool known = iImage == 1;
            pnWidth = known ? avatarSize : 0;
            pnHeight = known ? avatarSize : 0;
            return known;
        }

        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            int size = (int)(avatarSize * avatarSize * 4);
            if (iImage != 1 || pubDest == null || nDestBufferSize < size || pubDest.Length < size)
            {
                return false;
            }
            Array.Clear(pubDest, 0, size);
            return true;
        }
    }

    public static class SteamMatchmaking
    {
        private class Lobby
        {
            public CSteamID owner;
            public readonly List<CSteamID> members = new List<CSteamID>();
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
        }

        private static readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
        private static readonly List<(ulong lobby, CSteamID sender, byte[] body)> chat = new List<(ulong, CSteamID, byte[])>();
        private static ulong nextLobbyId = 109775241000000001UL;

        static SteamMatchmaking()
        {
            SteamAPI.resets.Add(() =>
            {
                lobbies.Clear();
                chat.Clear();
            });
        }

        /// <summary>
        /// The lobby type and member limit are ignored here, while Steam applies both.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            ulong id = nextLobbyId++;
            Lobby lobby = new Lobby { owner = SteamUser.LocalId };
            lobby.members.Add(SteamUser.LocalId);
            lobbies[id] = lobby;
            // The creator is entered into the new lobby right after it is made.
            SteamAPICall_t call = SteamAPI.PostCall(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return call;
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            Lobby lobby = Get(steamIDLobby);
            EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            if (lobby != null)
            {
                if (!lobby.members.Contains(SteamUser.LocalId))
                {
                    // Joining and leaving post no LobbyChatUpdate_t here, while Steam sends one to
                    // every member when someone enters or leaves.
                    lobby.members.Add(SteamUser.LocalId);
                }
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            }
            return SteamAPI.PostCall(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Lobby lobby = Get(steamIDLobby);
            if (lobby == null || !lobby.members.Remove(SteamUser.LocalId))
            {
                return;
            }
            if (lobby.members.Count == 0)
            {
                lobbies.Remove(steamIDLobby.m_SteamID);
            }
            else if (lobby.owner == SteamUser.LocalId)
            {
                lobby.owner = lobby.members[0];
            }
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Lobby lobby = Get(steamIDLobby);
            if (lobby == null || lobby.owner != SteamUser.LocalId || pchKey == null)
            {
                return false;
            }
            // No LobbyDataUpdate_t is posted here, while Steam sends one to members after lobby
            // data changes.
            lobby.data[pchKey] = pchValue ?? string.Empty;
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Lobby lobby = Get(steamIDLobby);
            string value;
            return lobby != null && pchKey != null && lobby.data.TryGetValue(pchKey, out value) ? value : string.Empty;
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            Lobby lobby = Get(steamIDLobby);
            return lobby == null ? 0 : lobby.members.Count;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            Lobby lobby = Get(steamIDLobby);
            return lobby != null && iMember >= 0 && iMember < lobby.members.Count ? lobby.members[iMember] : CSteamID.Nil;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            Lobby lobby = Get(steamIDLobby);
            return lobby == null ? CSteamID.Nil : lobby.owner;
        }

        // Every member gets the message through LobbyChatMsg_t, the sender too.
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            Lobby lobby = Get(steamIDLobby);
            if (lobby == null || !lobby.members.Contains(SteamUser.LocalId) || pvMsgBody == null)
            {
                return false;
            }
            byte[] body = new byte[Math.Max(0, Math.Min(cubMsgBody, pvMsgBody.Length))];
            Array.Copy(pvMsgBody, body, body.Length);
            chat.Add((steamIDLobby.m_SteamID, SteamUser.LocalId, body));
            SteamAPI.Post(new LobbyChatMsg_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_iChatID = (uint)(chat.Count - 1) });
            return true;
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            if (iChatID < 0 || iChatID >= chat.Count || chat[iChatID].lobby != steamIDLobby.m_SteamID || pvData == null)
            {
                return 0;
            }
            pSteamIDUser = chat[iChatID].sender;
            int count = Math.Max(0, Math.Min(chat[iChatID].body.Length, Math.Min(cubData, pvData.Length)));
            Array.Copy(chat[iChatID].body, pvData, count);
            return count;
        }

        private static Lobby Get(CSteamID _id)
        {
            Lobby lobby;
            return lobbies.TryGetValue(_id.m_SteamID, out lobby) ? lobby : null;
        }
    }
}
