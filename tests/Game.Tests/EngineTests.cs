/*
 * Loads a world scene directly, or starts a new game, and checks what the game set up itself: the
 * room it joins, difficulty values applied through the GameManager's RPC, and a spawned player
 * whose references lead to its own objects, not the prefab's.
 */
using Game.Player;
using Game.Saving;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    // The stand-ins as the game joins them: its own room, RPC and save calls, and the prefab it spawns.
    public class EngineTests : GameRun
    {
        [Fact]
        public void WorldSceneOpensItsRoomAndDifficultyRpcApplies()
        {
            SceneManager.LoadScene("Desert");
            // Scene loading completes on a later frame.
            Frames(5);
            Assert.True(PhotonNetwork.InRoom);
            Assert.Equal("DEVTEST", PhotonNetwork.CurrentRoom.Name);

            GameDifficultySave save = new GameDifficultySave(1.2f, 0.5f, 0.5f, 1.5f, 3, 2f, 4, 2f, 0.1f, 0.5f, 1f, 2f, 0.5f, 1f, 1f, false, true);
            string json = JsonUtility.ToJson(save);
            // A field that JsonUtility drops or changes on the round trip fails here, before the
            // RPC is blamed.
            Assert.Equal(json, JsonUtility.ToJson(JsonUtility.FromJson<GameDifficultySave>(json)));
            GameManager.Instance.GetComponent<PhotonView>().RPC("LoadDifficultySettings_Networked", RpcTarget.All, json);
            Assert.Equal(1.5f, GameManager.Instance.itemCraftCost_Multiplier);
            Assert.Equal(4, GameManager.Instance.maxWanderingRobotAmount);
            Assert.True(GameManager.Instance.researchRequired);
        }

        [Fact]
        public void SpawnedPlayerPrefabRefersToItsOwnCopy()
        {
            StartNewGame();
            PlayerControl player = PlayerControl.Instance;
            PlayerControl template = Resources.Load<GameObject>("Player/Player").GetComponent<PlayerControl>();
            Assert.NotSame(template, player);
            Assert.Same(PlayerCamera.Instance, player.pPlayerCamera);
            Assert.True(player.pWristContainer.IsChildOf(player.transform));
            // The prefab's own wrist container differs, so the spawned reference was remapped to
            // the copy.
            Assert.NotSame(template.pWristContainer, player.pWristContainer);
        }
    }
}
