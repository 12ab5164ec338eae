/*
 * Moves items along a Curvy spline as a conveyor shared over Photon, and persists the belt's shape
 * and its items to disk. The master client does the authoritative work: it accepts thrown storage
 * units onto the belt, hands items to the next machine and converts items back to storage units
 * when the belt is destroyed. It tells every client to insert and remove items through RPCs so
 * their item lists stay in step. Each item stores only its gap to the item ahead, or to the end
 * for the front item, so moving one item also carries every item behind it. A belt whose input is
 * linked to another belt's output sets that belt's end limit, which stops its front item short so
 * items back up across belts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Photon.Pun;
using Photon.Realtime;
using FluffyUnderware.Curvy;
using FluffyUnderware.Curvy.Generator;
using FluffyUnderware.Curvy.Generator.Modules;
using Game.EntityFramework;
using Game.Manufacturing;
using Game.StorageUnitFramework;
using Game.Saving;
using Game.Utilities;
using Game.Networking;
using Game.Building;


namespace Game.ObjectScripts
{
    public partial class NewConveyorBelt : PlaceableObject
    {
        /// <summary>
        /// Spline shape as given to SetSplineData, kept so it can be resent to joining players and
        /// written into the save file.
        /// </summary>
        private List<Vector3> controlPoints = new List<Vector3>();
        private List<Vector3> handleIns = new List<Vector3>();
        private List<Vector3> handleOuts = new List<Vector3>();
        private List<Vector3> controlPointRots = new List<Vector3>();
        private CurvyInterpolation interpolationMode;
        private CurvyGenerator curvyGenerator;
        private CurvySpline spline;
        /// <summary>
        /// When false the spline runs from output to input, so distances measured from the input
        /// end are mirrored with spline.Length - dist before touching the spline.
        /// </summary>
        private bool splineStartIsInput = true;
        [Header("References")]
        [SerializeField] protected MachineInput inputTransferPoint;
        [SerializeField] protected MachineOutput outputTransferPoint;
        [SerializeField] protected GameObject conveyorItemPrefab;
        [SerializeField] protected Transform itemsContainer;
        [SerializeField] protected GameObject supportPrefab;

        [Header("Settings")]
        [SerializeField] protected float itemSpeed = 1f;
        [SerializeField] protected float itemSpacing = 0.4f;
        [SerializeField] protected float beltAnimMultiplier = 2.5f;
        [SerializeField] protected int beltFPS = 12;

        /// <summary>
        /// Ordered front to back: index 0 is nearest the output end, and each item's
        /// distanceToNextPoint is its gap to the item at the index before it.
        /// </summary>
        protected List<ConveyorItem> conveyorItems = new List<ConveyorItem>();
        /// <summary>
        /// Storage units already handled this frame, so a unit touching several segment colliders
        /// is taken once; LateUpdate empties it.
        /// </summary>
        private List<StorageUnit> processedSUs = new List<StorageUnit>();
        /// <summary>
        /// Gap the front item must keep from the end; set each frame by the downstream belt when
        /// its input end is crowded.
        /// </summary>
        private float endLimit = 0;
        private BuildVolumeMesh bvm;


        //---------------------------------------------------------------------------------------
        public MachineInput pInputTransferPoint { get { return inputTransferPoint; } }
        public float pItemSpeed { get { return itemSpeed; } }
        //---------------------------------------------------------------------------------------
        public MachineOutput pOutputTransferPoint { get { return outputTransferPoint; } }
        //---------------------------------------------------------------------------------------

        protected override void Start()
        {
            base.Start();

            // Clients ask the master for the spline and current items, which arrive through
            // SetSplineData and ParseItemSave.
            if (!PhotonNetwork.IsMasterClient)
            {
                pView.RPC("SendConveyorDataToPlayer", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }

            // Belt animation runs on a fixed timer of beltFPS ticks per second, separate from the
            // frame rate.
            InvokeRepeating("AnimateBelt", 0f, 1f / beltFPS);
        }

        [PunRPC]
        protected void SendConveyorDataToPlayer(int plrIndex)
        {
            // Sent to the requesting player only; the spline goes first so items parsed afterwards
            // have a length to be measured against.
            pView.RPC("SetSplineData", PhotonNetwork.CurrentRoom.GetPlayer(plrIndex), controlPoints.ToArray(), handleIns.ToArray(), handleOuts.ToArray(), controlPointRots.ToArray(), (int)interpolationMode, splineStartIsInput);
            for (int i = 0; i < conveyorItems.Count; i++)
            {
                // The index is sent with each item so ParseItemSave can put it in the same slot
                // even if messages are handled out of order.
                string saveString = JsonUtility.ToJson(new ConveyorBeltItem_Save(conveyorItems[i].storedItemAssetPath, conveyorItems[i].storedItemDurability, conveyorItems[i].distanceToNextPoint, i));
                pView.RPC("ParseItemSave", PhotonNetwork.CurrentRoom.GetPlayer(plrIndex), saveString);
            }
        }

        protected override void Update()
        {
            base.Update();
            if(spline == null)
            {
                return;
            }

            //End Limit Stuff
            if (machIns[0].linkedOutput)
            {
                if (machIns[0].linkedOutput.GetComponentInParent<NewConveyorBelt>())
                {
                    // Releases the upstream belt every frame; the block further down sets the
                    // limit again if this belt's input end is still crowded.
                    machIns[0].linkedOutput.GetComponentInParent<NewConveyorBelt>().SetEndLimit(0f);
                }
            }

            //Item Movement
            if (conveyorItems.Count > 0)
            {
                //First item movement
                if (conveyorItems[0].distanceToNextPoint > 0f + endLimit)
                {
                    // Shrinking the front gap moves the whole queue, because every other item's
                    // place is worked out from the gaps ahead of it.
                    conveyorItems[0].SetDistanceToNextPoint(conveyorItems[0].distanceToNextPoint -= itemSpeed * Time.deltaTime);
                }
                //Item at index 1 - n movement
                else if (conveyorItems.Count > 1)
                {
                    for (int i = 1; i < conveyorItems.Count; i++)
                    {
                        // With the front held, the first item (from the front) that is more than
                        // itemSpacing behind its neighbour closes up, carrying the items behind
                        // it; the break lets one gap close per frame.
                        if (conveyorItems[i].distanceToNextPoint > itemSpacing)
                        {
                            conveyorItems[i].SetDistanceToNextPoint(conveyorItems[i].distanceToNextPoint -= itemSpeed * Time.deltaTime);
                            break;
                        }
                    }
                }

                for(int i = 0; i < conveyorItems.Count; i++)
                {
                    conveyorItems[i].UpdatePosition();
                }

                //Send information to previous conveyors if the most recent item is in the way
                //Fully stop ones that mightve been moving due to a conveyor behind it stopping
                if(GetItemDistanceFromStart(conveyorItems[conveyorItems.Count - 1]) < itemSpacing)
                {
                    if (machIns[0].linkedOutput)
                    {
                        if (machIns[0].linkedOutput.GetComponentInParent<NewConveyorBelt>())
                        {
                            // Example: itemSpacing 0.4 and the last item 0.1 from the start give
                            // the upstream belt an end limit of 0.3, so its front item waits 0.3
                            // short of its end.
                            machIns[0].linkedOutput.GetComponentInParent<NewConveyorBelt>().SetEndLimit(itemSpacing - GetItemDistanceFromStart(conveyorItems[conveyorItems.Count - 1]));
                        }
                    }
                }

                //Send to next machine
                if (conveyorItems[0].distanceToNextPoint == 0f && PhotonNetwork.IsMasterClient)
                {
                    // Hand-off is decided on the master only; it removes the item on all clients
                    // by RPC and passes it to the output at the item's current pose.
                    ConveyorItem itemToSend = conveyorItems[0];
                    //If next mach is able to accept
                    if (machOuts[0].CanAcceptItems(itemToSend.storedItemAssetPath))
                    {
                        pView.RPC("RemoveFirstItem", RpcTarget.All);
                        machOuts[0].AddItem(itemToSend.storedItemAssetPath, itemToSend.storedItemDurability, itemToSend.pStorageUnit.transform.position, itemToSend.pStorageUnit.transform.rotation);
                    }
                }
            }
        }

        protected virtual void LateUpdate()
        {
            processedSUs.Clear();
        }

        public virtual void Collision(Collision col)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // Items already riding this belt live under itemsContainer and are ignored.
            if (col.gameObject.transform.IsChildOf(itemsContainer))
            {
                return;
            }

            StorageUnit stor = col.collider.GetComponentInParent<StorageUnit>();
            if (stor == null || processedSUs.Contains(stor))
            {
                return;
            }

            if (stor.destroyed)
            {
                return;
            }

            // Registered before any of the checks below, so a unit rejected for position or
            // crowding is not retried again this frame.
            processedSUs.Add(stor);

            // The first contact point is projected onto the spline to get the drop distance along
            // it.
            float tf = spline.GetNearestPointTF(col.contacts[0].point);
            float dist = spline.TFToDistance(tf);

            //Prevent premature insertion near the start and end of the conveyor
            if (spline.Length - dist < 0.4f || dist < 0.4f)
            {
                // Drops within 0.4 of either end are refused.
                return;
            }

            if (!splineStartIsInput)
            {
                dist = spline.Length - dist;
            }

            // The RPC goes to every client, and the loose storage unit is destroyed only when the
            // item was accepted.
            if (IsConveyorEmptyAtDistance(dist))
            {
                pView.RPC("InsertItemAtDistance", RpcTarget.All, stor.storedObjectAssetPath, stor.storedObjectDurability, dist);
                stor.Destroy();
            }

        }

        [PunRPC]
        protected virtual void InsertItemAtDistance(string assetPath, float durability, float dist)
        {
            if(spline == null)
            {
                return;
            }

            //Trying to insert the item at point dist
            //Need to get points that neighbor the position at distance
            //assetPath and durability should come from a story unit that was thrown at it
            float distToFreshItem = 0f;
            // Defaults to appending at the back if no existing item is nearer the start than dist.
            int index = conveyorItems.Count;
            if (conveyorItems.Count > 0)
            {
                for (int i = 0; i < conveyorItems.Count; i++)
                {
                    float itemDist = GetItemDistanceFromStart(conveyorItems[i]);
                    // Walks from the front; the first item closer to the start is the one the new
                    // item goes in front of. Example: length 10, items at 8 and 3, insert at 5:
                    // index 1, distToFreshItem 3.
                    if (dist > itemDist)
                    {
                        distToFreshItem = itemDist;
                        index = i;
                        break;
                    }
                }
            }

            ConveyorItem item = Instantiate(conveyorItemPrefab, itemsContainer).GetComponent<ConveyorItem>();
            item.SetParentConveyor(this);
            item.SetStoredItem(assetPath, durability);
            conveyorItems.Insert(index, item);
            // The new item must already be in the list, since its gap is measured to the item at
            // the index before it. In the example its gap is 8 - 5 = 3.
            item.SetDistanceToNextPoint(CalculateItemDistanceToNextPoint(item, dist));

            //Update the one behind it too
            if (conveyorItems.Count > index + 1)
            {
                // The item behind keeps its place but now measures to the new item: 5 - 3 = 2 in
                // the example, so the gaps 2, 3 and 2 still put it at 10 - 7 = 3.
                conveyorItems[index + 1].SetDistanceToNextPoint(CalculateItemDistanceToNextPoint(conveyorItems[index + 1], distToFreshItem));
                conveyorItems[index + 1].UpdatePosition();
            }

            item.UpdatePosition();
        }

        /// <summary>
        /// Return True if conveyor at a distance from start is empty
        /// </summary>
        protected bool IsConveyorEmptyAtDistance(float dist)
        {
            for (int i = 0; i < conveyorItems.Count; i++)
            {
                float itemDist = GetItemDistanceFromStart(conveyorItems[i]);
                // Occupied if dist lies strictly within itemSpacing of any item on either side.
                if (dist > itemDist - itemSpacing && dist < itemDist + itemSpacing)
                {
                    return false;
                }
            }

            return true;
        }

        [PunRPC]
        protected void SetSplineData(object _controlPoints, object _handleIns, object _handleOuts, object _controlPointRots, int interpolationMode, bool _splineStartIsInput)
        {
            // Photon delivers the vectors as objects; they are cast to Vector3 arrays and passed
            // to the list-taking overload.
            SetSplineData(new List<Vector3>((Vector3[]) _controlPoints), new List<Vector3>((Vector3[]) _handleIns), new List<Vector3>((Vector3[]) _handleOuts), new List<Vector3>((Vector3[]) _controlPointRots), (CurvyInterpolation) interpolationMode, _splineStartIsInput);
        }

        [PunRPC]
        public override void DestroyObject(bool replicate = true)
        {
            // Releases the upstream belt's end limit so it is not left held by a belt that is
            // going away.
            if (machIns[0].linkedOutput)
            {
                if (machIns[0].linkedOutput.GetComponentInParent<NewConveyorBelt>())
                {
                    machIns[0].linkedOutput.GetComponentInParent<NewConveyorBelt>().SetEndLimit(0f);
                }
            }
            if (PhotonNetwork.IsMasterClient)
            {
                for (int i = 0; i < conveyorItems.Count; i++)
                {
                    // On the master each item becomes a loose storage unit where it sat, so
                    // destroying the belt drops its cargo.
                    Singleton<StorageUnitManager>.Instance.CreateStorageUnit(conveyorItems[i].storedItemAssetPath, conveyorItems[i].storedItemDurability, conveyorItems[i].pStorageUnit.transform.position, conveyorItems[i].pStorageUnit.transform.rotation);
                }
            }
            base.DestroyObject(replicate);
        }

        protected IEnumerator SetupStuff()
        {
            if(spline == null)
            {
                yield break;
            }
            // Waits a frame end, and on clients also for replication, before building supports and
            // colliders that depend on the spline.
            yield return new WaitForEndOfFrame();
            if (!PhotonNetwork.IsMasterClient)
            {
                yield return new WaitUntil(()=>Singleton<ReplicationManager>.Instance.fullyReplicated);
            }
            //Create Holder Supports
            List<Vector3> supportPositions = Singleton<BuildingSystem>.Instance.GetConveyorSupportPositions(spline);
            for (int i = 0; i < supportPositions.Count; i++)
            {
                GameObject newSupport = Instantiate(supportPrefab, transform);
                newSupport.transform.position = Vector3.zero;
                newSupport.transform.up = Vector3.up;

                float scaleZ = 0f;
                RaycastHit hit;
                // Each support is dropped straight down onto the ground layer, up to
                // maxConveyorSupportLength; with no hit the bottom piece keeps its prefab scale.
                if (Physics.Raycast(supportPositions[i], Vector3.down, out hit, Singleton<BuildingSystem>.Instance.maxConveyorSupportLength, Singleton<BuildingSystem>.Instance.pGroundRaycastLayerMask)) {
                    // Length to the ground minus 0.7, floored at the minimum support length minus
                    // 0.7, plus 0.2. Example: ground 3 below, minimum 1: clamp(2.3, 0.3) + 0.2 =
                    // 2.5.
                    scaleZ = Mathf.Clamp(Vector3.Distance(hit.point, supportPositions[i]) - 0.7f, Singleton<BuildingSystem>.Instance.minConveyorSupportLength - 0.7f, float.MaxValue) + 0.2f;
                    newSupport.transform.Find("conveyorsupport/Bottom").localScale = new Vector3(1f, 1f, scaleZ);
                    // Texture tiling follows the scale so the bottom piece's texture is repeated
                    // rather than stretched.
                    newSupport.transform.Find("conveyorsupport/Bottom").GetComponent<MeshRenderer>().material.mainTextureScale = new Vector2(1f, scaleZ);
                }
                newSupport.transform.position = supportPositions[i];
            }
            
            //Create Colliders
            GenerateColliders();
        }

        protected void PositionTransferPoints()
        {
            Transform startTransferPoint = null;
            Transform endTransferPoint = null;
            //Input has to be start point
            if (splineStartIsInput)
            {
                // The input transfer point always sits at the belt's logical start, whichever end
                // of the spline that is.
                startTransferPoint = inputTransferPoint.transform;
                endTransferPoint = outputTransferPoint.transform;
            }
            else
            {
                startTransferPoint = outputTransferPoint.transform;
                endTransferPoint = inputTransferPoint.transform;
            }

            // Uses the first and last control points, so the transfer points sit exactly on the
            // spline's ends.
            startTransferPoint.transform.position = spline.ControlPointsList[0].transform.position;
            endTransferPoint.transform.position = spline.ControlPointsList[spline.ControlPointCount - 1].transform.position;

            //Setting up Rotation
            Vector3 startTangent = -spline.GetTangentFast(0f);
            // The start point looks against the spline tangent, out of the belt, and the end point
            // looks along it, so both face away from the belt.
            Vector3 startUp = spline.GetOrientationUpFast(0f);
            Vector3 endTangent = spline.GetTangentFast(1f);
            Vector3 endUp = spline.GetOrientationUpFast(1f);

            startTransferPoint.transform.rotation = Quaternion.LookRotation(startTangent, startUp);
            // An extra -90 degree turn about each point's own up axis is applied after the look
            // rotation.
            startTransferPoint.transform.Rotate(Vector3.up, -90f, Space.Self);
            endTransferPoint.transform.rotation = Quaternion.LookRotation(endTangent, endUp);
            endTransferPoint.transform.Rotate(Vector3.up, -90f, Space.Self);
        }

        [PunRPC]
        public void InsertItem(string assetPath, float durability, bool replicate = true)
        {
            if(spline == null)
            {
                return;
            }
            ConveyorItem item = Instantiate(conveyorItemPrefab, itemsContainer).GetComponent<ConveyorItem>();
            item.SetParentConveyor(this);
            item.SetStoredItem(assetPath, durability);
            // Appended at the back at distance 0, the input end; its gap is measured from the
            // current last item.
            conveyorItems.Add(item);
            item.SetDistanceToNextPoint(CalculateItemDistanceToNextPoint(item, 0));
            item.UpdatePosition();

            if (replicate)
            {
                // Replicated with replicate false so receiving clients do not send it on again.
                pView.RPC("InsertItem", RpcTarget.Others, assetPath, durability, false);
            }
        }

        public float GetConveyorLength()
        {
            if(spline == null)
            {
                return 0f;
            }
            return spline.Length;
        }

        public Vector3 GetConveyorItemPosition(ConveyorItem item)
        {
            // Distance is measured from the input end and mirrored when the spline starts at the
            // output, then the item is lowered 0.2270796 against the spline's up direction.
            float dist = GetItemDistanceFromStart(item);
            if (!splineStartIsInput)
            {
                dist = spline.Length - dist;
            }
            Vector3 desiredPos = spline.InterpolateByDistance(dist) + -spline.GetOrientationUpFast(spline.DistanceToTF(dist)).normalized * 0.2270796f;
            return desiredPos;
        }

        public Vector3 GetConveyorItemForward(ConveyorItem item)
        {
            // Forward and up take the distance from the input end straight to the spline, without
            // the mirroring used for position.
            return spline.GetTangentByDistanceFast(GetItemDistanceFromStart(item), Space.Self);
        }

        public Vector3 GetConveyorItemUp(ConveyorItem item)
        {
            return spline.GetOrientationUpFast(spline.DistanceToTF(GetItemDistanceFromStart(item)));
        }

        public float GetItemDistanceFromStart(ConveyorItem item)
        {
            // Adds this item's gap and every gap ahead of it, then subtracts from the length.
            // Example: length 10, gaps 2, 3, 2: the third item is 10 - 7 = 3 from the start.
            float currDist = item.distanceToNextPoint;
            for (int i = conveyorItems.IndexOf(item) - 1; i >= 0; i--)
            {
                currDist += conveyorItems[i].distanceToNextPoint;
            }
            // An item not in the list gives IndexOf -1, so only its own gap is used. Each call
            // walks the list, so loops that call this per item cost the square of the item count.
            return GetConveyorLength() - currDist;
        }

        protected float CalculateItemDistanceToNextPoint(ConveyorItem item, float distanceFromStart)
        {
            // Works from the item's current index, so it must be called after the item is placed
            // in the list.
            if (conveyorItems.IndexOf(item) == 0)
            {
                return GetConveyorLength() - distanceFromStart;
            }
            return GetItemDistanceFromStart(conveyorItems[conveyorItems.IndexOf(item) - 1]) - distanceFromStart;
        }

        [PunRPC]
        protected void RemoveFirstItem()
        {
            if (conveyorItems.Count == 0)
            {
                return;
            }
            ConveyorItem item = conveyorItems[0];

            conveyorItems.Remove(item);
            if (conveyorItems.Count > 0)
            {
                // Measured after the removal, so the new front's distance is length minus its own
                // gap and the gap comes back unchanged; as removal follows a front gap of zero,
                // its place on the belt stays the same.
                conveyorItems[0].SetDistanceToNextPoint(CalculateItemDistanceToNextPoint(conveyorItems[0], GetItemDistanceFromStart(conveyorItems[0])));
            }
            Destroy(item.gameObject);
        }

        public bool IsInputClear()
        {
            if (conveyorItems.Count == 0)
            {
                return true;
            }

            // Clear when the last item is at least itemSpacing from the start, the same room
            // InsertItem needs at distance 0.
            if (GetItemDistanceFromStart(conveyorItems[conveyorItems.Count - 1]) >= itemSpacing)
            {
                return true;
            }
            return false;
        }

        public void SetEndLimit(float limit)
        {
            // Read each Update as the front item's stopping gap; set by the belt fed from this
            // one.
            endLimit = limit;
        }

        [PunRPC]
        protected void ItemPickedUp(int itemIndex)
        {
            // Out-of-range indexes are dropped, including -1 from the public overload for an item
            // not in the list.
            if (itemIndex < 0 || itemIndex >= conveyorItems.Count)
            {
                return;
            }
            ConveyorItem item = conveyorItems[itemIndex];
            float startDist = 0f;
            if (conveyorItems.Count > itemIndex + 1)
            {
                // The follower's position is read before the removal, since the gaps it depends on
                // change once the item is gone.
                startDist = GetItemDistanceFromStart(conveyorItems[itemIndex + 1]);
            }
            conveyorItems.RemoveAt(itemIndex);
            if (conveyorItems.Count > itemIndex)
            {
                // The follower now measures to whatever was ahead of the removed item, or to the
                // end if it became the front, and stays where it was.
                conveyorItems[itemIndex].SetDistanceToNextPoint(CalculateItemDistanceToNextPoint(conveyorItems[itemIndex], startDist));
            }

            Destroy(item.gameObject);
        }

        public void ItemPickedUp(ConveyorItem item)
        {
            // Items are identified by index, so every client must have the same list order for the
            // right item to be removed.
            pView.RPC("ItemPickedUp", RpcTarget.All, conveyorItems.IndexOf(item));
        }

        protected void GenerateColliders()
        {
            float segLength = 0.2f;
            // Segment count rounds down and the remainder is spread over the segments. Example:
            // length 1.05 gives 5 segments of 0.21. A spline shorter than 0.2 gives none.
            int amountOfSegments = (int)(spline.Length / segLength);
            segLength += (spline.Length % segLength) / amountOfSegments;
            
            Transform colliderHolder = new GameObject("Colliders").transform;
            colliderHolder.SetParent(transform);
            colliderHolder.transform.localPosition = Vector3.zero;
            // Kinematic rigidbody on the holder makes the child boxes one compound body, and the
            // handler gets a back-reference to this belt.
            Rigidbody rig = colliderHolder.gameObject.AddComponent<Rigidbody>();
            rig.isKinematic = true;
            rig.useGravity = false;
            rig.mass = 0.1f;
            NewConveyorCollisionHandler handler = colliderHolder.gameObject.AddComponent<NewConveyorCollisionHandler>();
            handler.cb = this;

            for(int i = 0; i < amountOfSegments; i++)
            {
                Transform newCollider = new GameObject("Collider" + i).transform;
                newCollider.SetParent(colliderHolder);
                BoxCollider boxCol = newCollider.gameObject.AddComponent<BoxCollider>();
                // Placed at the segment start, lowered 0.275 against the spline's up and pushed
                // half a segment forward so the box centres on its segment.
                newCollider.position = spline.InterpolateByDistanceFast(i * segLength) - spline.GetOrientationUpFast(spline.DistanceToTF(i * segLength), Space.Self) * 0.275f + spline.GetTangentByDistanceFast(i * segLength) * (segLength / 2);
                newCollider.rotation = Quaternion.LookRotation(spline.GetTangentByDistanceFast(i * segLength), spline.GetOrientationUpFast(spline.DistanceToTF(i * segLength), Space.Self));
                // Inner boxes are 1.5 times the segment length so neighbours overlap; the first
                // and last are exact so they stop at the belt's ends.
                if (!(i == 0 || i == amountOfSegments - 1))
                {
                    newCollider.localScale = new Vector3(0.525f, 0.1f, segLength * 1.5f);
                }
                else
                {
                    newCollider.localScale = new Vector3(0.525f, 0.1f, segLength * 1f);
                }
            }
        }

        [PunRPC]
        protected void ParseItemSave(string saveString)
        {
            ConveyorBeltItem_Save itemSave = JsonUtility.FromJson<ConveyorBeltItem_Save>(saveString);
            if (itemSave == null)
            {
                return;
            }
            if (Singleton<GameManager>.Instance.IsItemBlacklisted(itemSave.itemAssetPath))
            {
                Debug.LogWarning("Item (" + itemSave.itemAssetPath + ") is blacklisted. Removing.");
                return;
            }
            // Indexes above GetMaxItemIndex are refused so a bad save cannot grow the list without
            // limit.
            if (itemSave.itemIndex < 0 || itemSave.itemIndex > GetMaxItemIndex())
            {
                Debug.LogWarning("Item index (" + itemSave.itemIndex + ") is out of range. Removing.");
                return;
            }

            if (itemSave != null)
            {
                Debug.Log("Parsing item save");
                ConveyorItem item = Instantiate(conveyorItemPrefab, itemsContainer).GetComponent<ConveyorItem>();
                item.SetParentConveyor(this);
                item.SetStoredItem(itemSave.itemAssetPath, itemSave.itemDurability);
                // Pads with null slots so items can arrive in any order; CleanItemList later drops
                // the gaps and updates positions.
                while(itemSave.itemIndex >= conveyorItems.Count)
                {
                    conveyorItems.Add(null);
                }
                conveyorItems[itemSave.itemIndex] = item;
                // The saved gap is used as is; the item is not moved here.
                item.SetDistanceToNextPoint(itemSave.distToNextPoint);
            }
        }

        private int GetMaxItemIndex()
        {
            // How many items fit at itemSpacing, plus one, but never below the current count.
            // Example: length 2, spacing 0.4 gives 5 + 1 = 6. A spacing of zero or less leaves
            // only the count.
            int fromLength = itemSpacing > 0f ? Mathf.CeilToInt(GetConveyorLength() / itemSpacing) + 1 : 0;
            return Mathf.Max(fromLength, conveyorItems.Count);
        }

        [PunRPC]
        protected void CleanItemList()
        {
            for(int i = 0; i < conveyorItems.Count; i++)
            {
                if(conveyorItems[i] != null)
                {
                    conveyorItems[i].UpdatePosition();
                    continue;
                }
                // Stepping back one keeps the loop on the item that slid into the removed slot.
                conveyorItems.RemoveAt(i);
                i--;
            }
        }

        public override void GenerateSaveFiles()
        {
            // Velocities stay zero when there is no rigidbody; health is written as a percentage
            // of maxHealth.
            Vector3 velocity = Vector3.zero;
            Vector3 angVelocity = Vector3.zero;
            if(rb != null)
            {
                velocity = rb.velocity;
                angVelocity = rb.angularVelocity;
            }
            ConveyorBelt_Save save = new ConveyorBelt_Save(entityName, GUID.ToString(), objectType, prefabAssetPath, transform.position, transform.rotation, velocity,angVelocity, currentHealth / maxHealth * 100f, controlPoints, handleIns, handleOuts, controlPointRots, (int)interpolationMode, splineStartIsInput);
            saveString = JsonUtility.ToJson(save, true);
        }

        public override void Save(string parentPath)
        {
            // Folder name is built from the entity name and the first six characters of the GUID,
            // with an Items folder beneath it.
            string completePath = Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes(entityName + " " + GUID.ToString().Substring(0, 6));
            base.Save(parentPath);

            string itemsPath = System.IO.Path.Combine(System.IO.Path.Combine(parentPath, completePath), "Items");
            System.IO.Directory.CreateDirectory(itemsPath);
            Singleton<SaveManager>.Instance.validPaths.Add(itemsPath);

            
            for (int i = 0; i < conveyorItems.Count; i++)
            {
                string saveString = JsonUtility.ToJson(new ConveyorBeltItem_Save(conveyorItems[i].storedItemAssetPath, conveyorItems[i].storedItemDurability, conveyorItems[i].distanceToNextPoint, i));
                string fileName = "Item_" + i;
                string filePath = System.IO.Path.Combine(itemsPath, fileName);
                try
                {
                    // An IO error on one item is logged and the others are still written; the path
                    // is recorded in validPaths either way.
                    System.IO.File.WriteAllText(filePath + Singleton<SaveManager>.Instance.pSaveFileExtension, saveString);
                }
                catch (System.IO.IOException)
                {
                    Debug.LogWarning("Error saving text file: System.IO.IOException");
                }
                Singleton<SaveManager>.Instance.validPaths.Add(filePath + Singleton<SaveManager>.Instance.pSaveFileExtension);
            }
            
        }

        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);
            ConveyorBelt_Save save = null;
            try
            {
                save = JsonUtility.FromJson<ConveyorBelt_Save>(loadedString);
            }
            catch (System.ArgumentException)
            {
                Debug.LogWarning("FunctionalObject Load: Save file invalid. Object won't be loaded");
                return;
            }

            // The spline is set before any item is parsed, since item limits and placement depend
            // on its length.
            SetSplineData(save.controlPoints, save.handleIns, save.handleOuts, save.controlPointRots, (CurvyInterpolation)save.interpolationMode, save.splineStartIsInput);
            // Items are restored only when the object is loaded as itself, not as a new creation
            // or ghost, and the folder exists; the file count sets how many indexes are tried.
            if (!loadedAsCreation && System.IO.Directory.Exists(System.IO.Path.Combine(pathToObjectFolder, "Items")) && !isGhost)
            {
                string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(pathToObjectFolder, "Items"));
                for (int i = 0; i < files.Length; i++)
                {
                    // By index, as Save names them: an item's place is worked out from those before it, and the folder
                    // lists its files in no set order.
                    string path = System.IO.Path.Combine(System.IO.Path.Combine(pathToObjectFolder, "Items"), "Item_" + i + Singleton<SaveManager>.Instance.pSaveFileExtension);
                    if (System.IO.File.Exists(path))
                    {
                        string loadedItemString = System.IO.File.ReadAllText(path);
                        ParseItemSave(loadedItemString);
                    }
                }
            }
        }
    }
}
