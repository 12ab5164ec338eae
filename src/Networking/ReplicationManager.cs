/*
 * Holds a joining client on the loading screen until the master client reports that each world
 * category has been replicated. The master marks itself fully replicated at once. Other clients
 * run ReplicationProcess, which starts object, power-line, weld and link replication in dependency
 * order and waits on flags set by Set...Replicated RPCs the master sends through the Send...
 * methods. Each wait also ends once timeSinceGameStart passes maxReplicationTime, so a missing
 * signal delays load-in without blocking it. When all waits end, fullyReplicated is set and the
 * loading screen hidden.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

using Game.EntityFramework;
using Game.Networking;
using Game.Player;
using Game.Utilities;
using Game.Welding;
using Game.Power;
using Game.Programming;
using Game.UI;

namespace Game.Networking
{
	public class ReplicationManager : Singleton<ReplicationManager>
	{
		#region Private Fields

		[Header("Settings")]
		[SerializeField]
		protected float maxReplicationTime = 120.0f; // in seconds before cancel replication and load in regardless

		[Header("Replication rates")]
		public int storageUnitsPerFrame = 5;
		public int naturalResourcesPerFrame = 5;
		public int objectsPerFrame = 5;
		public int weldsPerFrame = 10;
		public int linksPerFrame = 10;
		public int powerLinesPerFrame = 5;

		/// <summary>
		/// Each flag is cleared in Awake and set only by its Set...Replicated RPC.
		/// </summary>
		public bool storageUnitsReplicated;
		public bool naturalResourcesReplicated;
		public bool robotsReplicated;
		public bool objectsReplicated;
		public bool powerLinesReplicated;
		public bool weldsReplicated;
		public bool linksReplicated;

		public bool fullyReplicated;

		#endregion
		#region References

		[Header("References")]

		[SerializeField]
		protected PhotonView pView;

		#endregion

		/// <summary>
		/// Grows only while fullyReplicated is false, and it is never reset, so the timeout covers
		/// the whole process rather than each step.
		/// </summary>
		private float timeSinceGameStart;

		#region MonoBehaviour Callbacks

		protected override void Awake()
		{
			base.Awake();

			storageUnitsReplicated = false;
			naturalResourcesReplicated = false;
			robotsReplicated = false;
			objectsReplicated = false;
			weldsReplicated = false;
			linksReplicated = false;
			powerLinesReplicated = false;

			if (PhotonNetwork.IsMasterClient)
			{
				fullyReplicated = true;
				return;
			}

			StartCoroutine(ReplicationProcess());
		}
		protected virtual void Update()
		{
			if (!fullyReplicated)
				timeSinceGameStart += Time.deltaTime;
		}

		#endregion

		#region Public Methods

		protected IEnumerator ReplicationProcess()
		{
			yield return new WaitUntil(() => robotsReplicated || timeSinceGameStart > maxReplicationTime); // necessary as robots can change what objects reside in what storage units
			// Timeout example: with maxReplicationTime 120, a client that never gets
			// robotsReplicated moves on after 120 summed seconds, and every later wait then passes
			// immediately.
			ObjectManager.Instance.StartObjectDataReplication();
			yield return new WaitUntil(() => objectsReplicated || timeSinceGameStart > maxReplicationTime); // necessary as it can affect what items reside in storage units
			PowerManager.Instance.StartPowerLineReplication();
			WeldingSystem.Instance.StartWeldsReplication();
			LinkManager.Instance.StartLinkReplication();
			yield return new WaitUntil(() => linksReplicated || timeSinceGameStart > maxReplicationTime); // links depend on welds being set up first, this should be slightly faster
			yield return new WaitUntil(() => weldsReplicated || timeSinceGameStart > maxReplicationTime);
			yield return new WaitUntil(() => powerLinesReplicated || timeSinceGameStart > maxReplicationTime);
			yield return new WaitUntil(() => naturalResourcesReplicated || timeSinceGameStart > maxReplicationTime);
			yield return new WaitUntil(() => storageUnitsReplicated || timeSinceGameStart > maxReplicationTime);

			// replication process complete, allow update actions and hide loading screen
			fullyReplicated = true;
			LoadingScreen.Instance.Hide();

			// Time.timeSinceLevelLoad counts from scene load, not from this coroutine's start.
			Debug.Log("Replication complete! It took " + Time.timeSinceLevelLoad + " seconds.");
		}

		/// <summary>
		/// The Send... methods run on the master and target one room player by actor number.
		/// </summary>
		public void SendStorageUnitsReplicated(int plr)
		{
			pView.RPC("SetStorageUnitsReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetStorageUnitsReplicated()
		{
			Debug.Log("Storage units replicated");
			storageUnitsReplicated = true;
		}

		public void SendNaturalResourcesReplicated(int plr)
		{
			pView.RPC("SetNaturalResourcesReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetNaturalResourcesReplicated()
		{
			Debug.Log("Natural resources replicated");
			naturalResourcesReplicated = true;
		}

		public void SendObjectsReplicated(int plr)
		{
			pView.RPC("SetObjectsReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetObjectsReplicated()
		{
			Debug.Log("Objects replicated");
			objectsReplicated = true;
		}

		public void SendPowerLinesReplicated(int plr)
		{
			pView.RPC("SetPowerLinesReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetPowerLinesReplicated()
		{
			Debug.Log("Power lines replicated");
			powerLinesReplicated = true;
		}

		/// <summary>
		/// Wire anchors and signals only log; they set no flag and ReplicationProcess does not wait
		/// for them.
		/// </summary>
		public void SendWireAnchorsReplicated(int plr)
		{
			pView.RPC("SetWireAnchorsReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetWireAnchorsReplicated()
		{
			Debug.Log("Wire anchors replicated");
		}

		public void SendWeldsReplicated(int plr)
		{
			pView.RPC("SetWeldsReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetWeldsReplicated()
		{
			Debug.Log("Welds replicated");
			weldsReplicated = true;
		}

		public void SendLinksReplicated(int plr)
		{
			pView.RPC("SetLinksReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetLinksReplicated()
		{
			Debug.Log("Links replicated");
			linksReplicated = true;
		}

		public void SendSignalsReplicated(int plr)
		{
			pView.RPC("SetSignalsReplicated", PhotonNetwork.CurrentRoom.GetPlayer(plr));
		}
		[PunRPC]
		protected void SetSignalsReplicated()
		{
			Debug.Log("Signals replicated");
		}

        #endregion
    }
}
