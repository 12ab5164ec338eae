/*
 * Represents a wire between two PowerNodes. The line links itself into both nodes, asks the
 * network to refresh, and is drawn with a pool of segment objects that PowerManager positions.
 * After the game has loaded, each frame redraws it when either connection point moves, and it
 * snaps, dropping copper wire, when the nodes get too far apart. Teardown goes through an RPC, so
 * each client unlinks the nodes, removes the line from PowerManager's list, deregisters its GUID
 * and destroys the object. Saving records each end as its PlaceableObject's GUID plus the node's
 * index in that object's pPowerNodes.
 */
using Game.EntityFramework;
using Game.UI;
using Game.Utilities;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;
using Game.Saving;
using Game.GUIDSystem;
using Game.Player;
using Game.Audio;
using Game.StorageUnitFramework;
using Photon.Pun.UtilityScripts;
using Photon.Realtime;
using System.IO;
using ExitGames.Client.Photon;
using System;

namespace Game.Power
{
    public class PowerLine : MonoBehaviour, GUIDRegisterable
    {
        protected PowerNode node1;
        protected PowerNode node2;

        /// <summary>
        /// Connection points at the last draw. Update compares against them to decide when to
        /// redraw.
        /// </summary>
        private Vector3 node1PrevPos = Vector3.zero;
        private Vector3 node2PrevPos = Vector3.zero;

        /// <summary>
        /// Filled in SetNodes with segments that start inactive. PositionPowerLine receives the
        /// whole list.
        /// </summary>
        protected List<Transform> segments = new List<Transform>();

        public Guid GUID { get; protected set; }
        protected string originalSaveString = string.Empty;
        /// <summary>
        /// saveString is filled by GenerateSaveFile and compared with originalSaveString in Save.
        /// </summary>
        protected string saveString = string.Empty;

        // Getters
        public PowerNode pNode1 { get { return node1; } }
        public PowerNode pNode2 { get { return node2; } }

        protected virtual void Start()
        {
            // If SetNodes hasn't run yet, DrawPowerLine only warns and returns.
            DrawPowerLine();

            // Set GUID if it hasn't been set yet
            if (GUID == Guid.Empty)
            {
                GUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
                Singleton<GUIDManager>.Instance.RegisterObject(this);
            }

            // Add to power manager
            Singleton<PowerManager>.Instance.powerLines.Add(this);
        }

        public void SetNodes(PowerNode n1, PowerNode n2)
        {
            // Rejects a node joined to itself and any missing node before any state changes. Two
            // nulls are caught by this first check.
            if (n1 == n2)
            {
                Debug.LogWarning("PowerLine SetNodes: passed nodes aren't valid.");
                return;
            }
            if (n1 == null || n2 == null)
            {
                Debug.LogWarning("PowerLine SetNodes: passed nodes aren't valid.");
                return;
            }

            node1 = n1;
            node2 = n2;

            // Add this power line to the list of power lines in the nodes
            n1.AddPowerLine(this);
            n2.AddPowerLine(this);

            // Trigger power network refresh in the placeable object parent
            node1.pPowerObj.RefreshPowerNetwork();

            // Instantiate segments
            for (int i = 0; i < PowerManager.maxSegmentCount; i++)
            {
                Transform newSeg = Instantiate(Singleton<PowerManager>.Instance.pPowerLineSegmentPrefab, transform).transform;

                segments.Add(newSeg);
                segments[segments.Count - 1].gameObject.SetActive(false);
            }

            DrawPowerLine();
        }

        public void SetGUID(string newGuid)
        {
            // Deregistering, changing the GUID, then registering again keeps the manager's entry
            // in step with the new GUID.
            Singleton<GUIDManager>.Instance.DeregisterObject(this);
            GUID = new Guid(newGuid);
            Singleton<GUIDManager>.Instance.RegisterObject(this);
        }

        protected virtual void Update()
        {
            // Nothing runs until the save has loaded, so a line whose nodes are not yet set is not
            // destroyed as broken during loading.
            if (!Singleton<SaveManager>.Instance.gameLoaded) return;

            if (node1 == null || node2 == null)
            {
                Debug.LogWarning("PowerLine: node1 or node2 missing. Destroying.");
                // A line that lost an end removes itself on every client and leaves copper wire
                // behind.
                DestroyPowerLine(true);
                return;
            }

            // If node positions changed, re-render power line
            if (Vector3.Distance(node1PrevPos, node1.GetConnectionPoint()) > 0.05f || Vector3.Distance(node2PrevPos, node2.GetConnectionPoint()) > 0.05f)
            {
                Debug.Log("Drawing power line");
                DrawPowerLine();
            }

            // Snap off
            if (Vector3.Distance(node1.transform.position, node2.transform.position) > PowerManager.maxLineLength)
                Snap();
        }

        protected void DrawPowerLine()
        {
            // Return if this isn't an active power line
            if (node1 == null || node2 == null)
            {
                Debug.LogWarning("PowerLine DrawPowerLine: nodes are null.");
                return;
            }
            if (!Singleton<PowerManager>.InstanceExists) return;

            // Places the object at the midpoint of the two connection points; for example, (0,0,0)
            // and (4,2,0) give (2,1,0).
            transform.position = (node1.GetConnectionPoint() + node2.GetConnectionPoint()) / 2f;

            // Stored at draw time, so Update sees no movement until a point actually moves again.
            node1PrevPos = node1.GetConnectionPoint();
            node2PrevPos = node2.GetConnectionPoint();

            Singleton<PowerManager>.Instance.PositionPowerLine(node1.GetConnectionPoint(), node2.GetConnectionPoint(), segments);
        }

        protected void Snap()
        {
            //Play snap sound
            Singleton<AudioManager>.Instance.PlayEffectSound(node1.transform.position, "wood_snap_large_01", 0.06f, UnityEngine.Random.Range(1.1f, 1.4f), 3f, 100f, RpcTarget.All);
            Singleton<AudioManager>.Instance.PlayEffectSound(node2.transform.position, "wood_snap_large_01", 0.06f, UnityEngine.Random.Range(1.1f, 1.4f), 3f, 100f, RpcTarget.All);
            DestroyPowerLine(true);
        }

        /// <summary>
        /// The copper wire is created only on the calling client, while the teardown itself is sent
        /// to all clients, including this one.
        /// </summary>
        public void DestroyPowerLine(bool dropCopperWire = false)
        {
            if (dropCopperWire)
            {
                // Drop wire
                Singleton<StorageUnitManager>.Instance.CreateStorageUnit("Components/CopperWire/CopperWire", 100f, transform.position, Quaternion.identity);
            }

            // Without a PlayerControl instance no RPC is sent, and the line stays in place.
            if (Singleton<PlayerControl>.InstanceExists)
                Singleton<PlayerControl>.Instance.pNetUtils.pView.RPC(nameof(DestroyPowerLine_Networked), RpcTarget.All, GUID.ToString());
        }
        public void DestroyPowerLine_Networked()
        {
            // Remove this power line from the list of power lines in the nodes
            if (node1 != null)
                node1.RemovePowerLine(this);
            if (node2 != null)
                node2.RemovePowerLine(this);

            // Trigger power network refresh in the placeable object parent
            if (node1 != null)
                node1.pPowerObj.RefreshPowerNetwork();
            if (node2 != null)
                node2.pPowerObj.RefreshPowerNetwork();

            // Remove from power manager list
            Singleton<PowerManager>.Instance.powerLines.Remove(this);

            // Unregister from GUID manager
            GUIDManager guidManager = Singleton<GUIDManager>.Instance;
            guidManager.DeregisterObject(this);

            // Destroying the GameObject also destroys the segment objects created as its children.
            Destroy(gameObject);
        }

        public virtual bool IsSaveNecessary()
        {
            // Every line is always included in saves.
            return true;
        }
        public virtual void GenerateSaveFile()
        {
            saveString = JsonUtility.ToJson(GetSaveClass(), true);
        }
        public PowerLine_Save GetSaveClass()
        {
            // Each of the three failures below returns null, so the caller gets no save data.
            if (node1 == null || node2 == null)
            {
                Debug.LogWarning("PowerLine save failed: node1 or node2 null");
                return null;
            }

            // Each end is identified through its nearest PlaceableObject ancestor's GUID, not
            // through the node itself.
            PlaceableObject placeableParent1 = node1.GetComponentInParent<PlaceableObject>();
            PlaceableObject placeableParent2 = node2.GetComponentInParent<PlaceableObject>();
            
            if(placeableParent1 == null || placeableParent2 == null)
            {
                Debug.LogWarning("PowerLine save failed: node1 or node2 PlaceableObject ancestor not found");
                return null;
            }

            string node1GUID = placeableParent1.GUID.ToString();
            string node2GUID = placeableParent2.GUID.ToString();

            // The node's position in its owner's pPowerNodes array; for example, the second node
            // of an object gives 1.
            int node1Ind = Array.IndexOf(placeableParent1.pPowerNodes, node1);
            int node2Ind = Array.IndexOf(placeableParent2.pPowerNodes, node2);

            if (node1Ind == -1 || node2Ind == -1)
            {
                Debug.LogWarning("PowerLine save failed: node1 or node2 index == -1");
                return null;
            }

            return new PowerLine_Save(node1GUID, node1Ind, node2GUID, node2Ind, GUID.ToString());
        }
        public virtual void Save(string parentPath)
        {
            // The file name uses only the first six characters of the GUID. The folder comes from
            // SaveManager.powerLineSavePath, and parentPath is not used.
            string savePath = Path.Combine(Singleton<SaveManager>.Instance.powerLineSavePath, "Powerline_" + GUID.ToString().Substring(0, 6) +
                Singleton<SaveManager>.Instance.pSaveFileExtension);

            // The path is registered on every call, before the unchanged check.
            Singleton<SaveManager>.Instance.validPaths.Add(savePath);

            // Both strings start empty, so a line whose save data was never generated writes
            // nothing here.
            if (saveString == originalSaveString) return; // No need to save, skip reserializing and rewriting

            // Save it 
            originalSaveString = saveString;

            Singleton<SaveManager>.Instance.WriteFile(savePath, saveString);
        }

        // CALLED RIGHT AFTER CREATION ONLY
        public virtual void Save_Creation(string parentPath)
        {
            // Writes straight away into parentPath, with no change check, and leaves
            // originalSaveString untouched.
            string savePath = Path.Combine(parentPath, "PowerLine" + GUID.ToString().Substring(0, 6) + Singleton<SaveManager>.Instance.pSaveFileExtension);

            //save
            Singleton<SaveManager>.Instance.WriteFile(savePath, JsonUtility.ToJson(GetSaveClass()));
        }

        public virtual void Load(PowerLine_Save save, string _saveString)
        {
            // The saved GUID is used only if IsGUIDValid accepts it; otherwise a fresh one is
            // made. Either way GUID is no longer empty, so Start skips its own generation.
            if (!Singleton<GUIDManager>.Instance.IsGUIDValid(save.powerlineGuid))
                GUID = Singleton<GUIDManager>.Instance.GenerateUniqueGUID();
            else
                GUID = new Guid(save.powerlineGuid);

            Singleton<GUIDManager>.Instance.RegisterObject(this);

            originalSaveString = _saveString;
        }

        /// <summary>
        /// Returns the opposite end of the line. A node that is not on this line logs a warning and
        /// gives null.
        /// </summary>
        public PowerNode GetOtherNode(PowerNode node)
        {
            if (node == node1)
                return node2;
            if (node == node2)
                return node1;

            Debug.LogWarning("NODE NOT FOUND");

            return null;
        }
    }
}
