using System;
using System.IO;
using System.Text;
using Game.EntityFramework;
using Game.Networking;
using Game.NaturalResources;
using Game.Power;
using Game.Programming;
using Game.StorageUnitFramework;
using Game.UI;
using Game.Welding;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class MultiplayerTests : GameRun
    {
        private static readonly CSteamID Me = SteamUser.GetSteamID();

        // Runs the actions with the game's log kept, and returns the log.
        private static string Log(Action run)
        {
            TextWriter was = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(was);
            }
            return log.ToString();
        }

        private static string LobbyMessage(ulong lobby, int index)
        {
            byte[] bytes = new byte[128];
            int size = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(lobby), index, out CSteamID _, bytes, bytes.Length, out EChatEntryType _);
            return Encoding.ASCII.GetString(bytes, 0, size);
        }

        // A lobby message posted by the lobby's owner (the one local user is owner and member).
        private static void Send(ulong lobby, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobby), bytes, bytes.Length);
        }

        private static ulong InviteFromMenu()
        {
            Input("click inviteButton", "wait 5");
            return Lobby.Instance.pCurrent_lobbyID;
        }

        private static Button RemoveButton(int slot)
        {
            return ((System.Collections.Generic.List<RectTransform>)Host.Wiring.Get(Lobby.Instance, "playerSlots"))[slot].Find("Content/RemoveButton").GetComponent<Button>();
        }

        // The host, alone in the room, invites again from the pause menu: the dialog opens for the lobby made when the world
        // loaded, which names his room.
        [Fact]
        public void HostInvitesFromMenuAndTakesLobbyIntoItsNewGameRoom()
        {
            LoadMenu();
            ulong lobby = 0;
            string log = Log(() => lobby = InviteFromMenu());
            Assert.NotEqual(0UL, lobby);
            Assert.Equal(Me.ToString(), SteamMatchmaking.GetLobbyData(new CSteamID(lobby), "owner"));
            Assert.Contains("Steam overlay: invite dialog for lobby " + lobby, log);
            Assert.True(PhotonNetwork.IsConnectedAndReady);

            Input("click NewGameButton", "wait 60", "type saveNameInputField Hosted", "click createGameButton");
            WaitFor(() => Game.Player.PlayerControl.InstanceExists && Game.Saving.SaveManager.Instance.gameLoaded);
            Frames(90);
            Assert.True(PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode);
            Assert.Equal("showloadscreen", LobbyMessage(lobby, 0));
            Assert.Equal("joinroom:" + PhotonNetwork.CloudRegion + ":" + PhotonNetwork.CurrentRoom.Name, LobbyMessage(lobby, 1));
            Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(lobby)));

            Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
            log = Log(() => Input("key Escape", "click inviteButton"));
            ulong invited = ulong.Parse(System.Text.RegularExpressions.Regex.Match(log, "invite dialog for lobby (\\d+)").Groups[1].Value);
            Assert.Equal(PhotonNetwork.CurrentRoom.Name, SteamMatchmaking.GetLobbyData(new CSteamID(invited), "autojoin_room_name"));
        }

        [Fact]
        public void OwnersJoinRoomMessageSendsMemberToThatRegionAndRoom()
        {
            LoadMenu();
            ulong lobby = InviteFromMenu();
            Send(lobby, "joinroom:eu:HostRoom");
            Frames(10);
            Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(lobby)));
            Assert.Equal("eu", PhotonNetwork.CloudRegion);
            // One player alone: no host serves that room, so the join fails and says why.
            Assert.Contains("Game does not exist", InfoPopup.Instance.GetComponentInChildren<UnityEngine.UI.Text>().text);
        }

        [Fact]
        public void KickFromOwnerRemovesOnlyTheNamedMember()
        {
            LoadMenu();
            ulong lobby = InviteFromMenu();
            Send(lobby, "kickplayer:" + (Me.m_SteamID + 1));
            Frames(5);
            Assert.Equal(lobby, Lobby.Instance.pCurrent_lobbyID);

            // The one local player's own slot hides its remove button (a host can't kick itself), so its listener is
            // raised here: it names that slot's member, who leaves.
            Input("click PlayerSlot0/Content/RemoveButton");
            Assert.Equal(lobby, Lobby.Instance.pCurrent_lobbyID);
            RemoveButton(0).onClick.Invoke();
            Frames(5);
            Assert.Equal(0UL, Lobby.Instance.pCurrent_lobbyID);
            Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(lobby)));
            Assert.False(PhotonNetwork.IsConnected);
        }

        [Fact]
        public void LeaveButtonLeavesTheLobbyAndGoesOffline()
        {
            LoadMenu();
            ulong lobby = InviteFromMenu();
            Assert.True(PhotonNetwork.IsConnected);
            Input("click leaveButton", "wait 5");
            Assert.Equal(0UL, Lobby.Instance.pCurrent_lobbyID);
            Assert.Equal(0, SteamMatchmaking.GetNumLobbyMembers(new CSteamID(lobby)));
            Assert.False(PhotonNetwork.IsConnected);
            Assert.False(GameObject.Find("Lobby").transform.Find("leaveButton").gameObject.activeSelf);
        }

        // What a late joiner's managers ask of the host (as ReplicationManager's process and their own Awake/Start do),
        // answered by the host a few items a frame until each part reports back to that player.
        [Fact]
        public void HostAnswersALateJoinersRequestsUntilTheWorldIsReplicated()
        {
            StartNewGame();
            ReplicationManager replication = ReplicationManager.Instance;
            Assert.True(replication.fullyReplicated);
            for (int i = 0; i < 12; i++)
            {
                StorageUnitManager.Instance.CreateStorageUnit("Components/SteelIngot/SteelIngot", 0f, new Vector3(i, 1f, 5f), Quaternion.identity);
            }
            Frames(1);
            int joiner = PhotonNetwork.LocalPlayer.ActorNumber;
            StorageUnitManager.Instance.GetComponent<PhotonView>().RPC("ReplicateStorageUnitsToPlayer", RpcTarget.MasterClient, joiner);
            NaturalResourceManager.Instance.GetComponent<PhotonView>().RPC("PushNaturalResourceDataToPlayer", RpcTarget.MasterClient, joiner);
            ObjectManager.Instance.StartObjectDataReplication();
            PowerManager.Instance.StartPowerLineReplication();
            WeldingSystem.Instance.StartWeldsReplication();
            LinkManager.Instance.StartLinkReplication();

            // Five storage units a frame: twelve take three frames.
            Frames(1);
            Assert.False(replication.storageUnitsReplicated);
            WaitFor(() => replication.storageUnitsReplicated && replication.naturalResourcesReplicated && replication.objectsReplicated
                && replication.powerLinesReplicated && replication.weldsReplicated && replication.linksReplicated, 10);
        }
    }
}
