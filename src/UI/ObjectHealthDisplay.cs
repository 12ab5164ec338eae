using Game.EntityFramework;
using Game.Player;
using Game.Settings;
using Game.Utilities;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    /// <summary>
    /// The UI elemnt for the health of PlaceableObjects near the player
    /// </summary>
    public class ObjectHealthDisplay : Singleton<ObjectHealthDisplay>
    {
        /// <summary>
        /// Objects further than this from the camera get no marker. Markers start fading in the
        /// last 10 units.
        /// </summary>
        [SerializeField]
        protected float healthDisplayRange = 30; // How far away from the player the object must be to have their health displayed
        [SerializeField]
        protected float recentyDamagedObjDisplayTime = 5; // How long an object should continue displaying its health after it's been recently damaged
        [SerializeField]
        protected GameObject healthNodePrefab;
        [SerializeField]
        public Gradient healthNodeColorGradient;
        [SerializeField]
        protected Canvas canvas;
        public bool alwaysShow = false;

        protected List<RectTransform> healthNodes = new List<RectTransform>(); // master list of all health objects
        protected Dictionary<RectTransform, PlaceableObject> healthNodeToObj = new Dictionary<RectTransform, PlaceableObject>(); // map of RectTransforms to the related placeableobject
        protected Dictionary<PlaceableObject, RectTransform> objToHealthNode = new Dictionary<PlaceableObject, RectTransform>(); // map of PlaceableObject to the related RectTransform
        protected List<PlaceableObject> recentlyDamagedObjects = new List<PlaceableObject>(); // master list of all objects that were recently damaged
        /// <summary>
        /// Seconds left on each recently damaged object's display. Its key set is kept equal to
        /// recentlyDamagedObjects.
        /// </summary>
        protected Dictionary<PlaceableObject, float> recentlyDamagedObjectTimer = new Dictionary<PlaceableObject, float>(); // mapping of PlaceableObject to how long they've been marked as recently damaged

        protected virtual void LateUpdate()
        {
            // The scale is set every frame, so resolution changes apply without a subscription.
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;
            UpdateTimers();
            UpdateDisplay();
        }

        protected virtual void UpdateTimers()
        {
            // Update the times on objects that are recently damaged
            for (int i = 0; i < recentlyDamagedObjects.Count; i++)
            {
                // Uses scaled time, so timers freeze while the game is paused offline.
                recentlyDamagedObjectTimer[recentlyDamagedObjects[i]] -= Time.deltaTime;
                if (recentlyDamagedObjectTimer[recentlyDamagedObjects[i]] <= 0)
                {
                    recentlyDamagedObjectTimer.Remove(recentlyDamagedObjects[i]);
                    // i-- makes up for the shift after RemoveAt, so the next entry is not skipped.
                    recentlyDamagedObjects.RemoveAt(i--);
                }
            }
        }

        protected virtual void UpdateDisplay()
        {
            List<PlaceableObject> nearbyObjects = GetAllNearbyObjects(healthDisplayRange);

            // Add nodes for new objects
            for (int i = 0; i < nearbyObjects.Count; i++)
            {
                // determine whether a node for this object should be on/off screen
                if (nearbyObjects[i].currentHealth >= nearbyObjects[i].pMaxHealth * 0.975f && !recentlyDamagedObjects.Contains(nearbyObjects[i])) // at full health, and not recently damaged
                {
                    if (objToHealthNode.ContainsKey(nearbyObjects[i]))
                        RemoveNode(objToHealthNode[nearbyObjects[i]]);
                }
                else
                {
                    Vector3 objScreenPos = PlayerCamera.Instance.pPlayerCam.WorldToViewportPoint(nearbyObjects[i].transform.position);
                    // Accepts points a little outside the viewport (-0.1 to 1.1) so markers do not
                    // pop at the screen edge. z > 0 drops points behind the camera.
                    if (objScreenPos.x > -0.1f && objScreenPos.x < 1.1f && objScreenPos.y > -0.1f && objScreenPos.y < 1.1f && objScreenPos.z > 0.0f) // subtle culling
                    {
                        if (alwaysShow || recentlyDamagedObjects.Contains(nearbyObjects[i]))
                        {
                            if (objToHealthNode.ContainsKey(nearbyObjects[i]))
                            {
                                UpdateNode(objToHealthNode[nearbyObjects[i]]);
                            }
                            else
                            {
                                CreateNodeForObject(nearbyObjects[i]);
                            }
                        }
                    }
                    else
                    {
                        if (objToHealthNode.ContainsKey(nearbyObjects[i]))
                        {
                            RemoveNode(objToHealthNode[nearbyObjects[i]]);
                        }
                    }
                }
            }

            // remove old nodes
            if (!alwaysShow)
            {
                // Outside alwaysShow, any marker whose object is no longer recently damaged is
                // removed, whatever its health.
                for (int i = 0; i < healthNodes.Count; i++)
                {
                    if (!recentlyDamagedObjects.Contains(healthNodeToObj[healthNodes[i]]))
                    {
                        RemoveNode(healthNodes[i]);
                        i--;
                    }
                }
            }

            for (int i = 0; i < healthNodes.Count; i++) // This shouldn't be needed, but for some reason we're getting a nullrefexception in here
            {
                // This removes markers for destroyed objects or objects that left the range,
                // keeping the three node collections in step.
                if (healthNodeToObj[healthNodes[i]] == null)
                {
                    RemoveNode(healthNodes[i]);
                    i--;
                }
                else if (!nearbyObjects.Contains(healthNodeToObj[healthNodes[i]]))
                {
                    RemoveNode(healthNodes[i]);
                    i--;
                }
            }
        }

        // Create a node (icon)
        protected RectTransform CreateNodeForObject(PlaceableObject obj)
        {
            RectTransform node = GameObject.Instantiate(healthNodePrefab, transform).GetComponent<RectTransform>();
            healthNodes.Add(node);
            healthNodeToObj.Add(node, obj);
            objToHealthNode.Add(obj, node);

            UpdateNode(node);

            return node;
        }
        // Delete a node (icon)
        protected void RemoveNode(RectTransform node)
        {
            // All three collections are updated together. The reverse map is read before the
            // node's own entry is removed.
            healthNodes.Remove(node);
            objToHealthNode.Remove(healthNodeToObj[node]);
            healthNodeToObj.Remove(node);

            GameObject.Destroy(node.gameObject);
        }

        // update a nodes (icon) position and view
        protected void UpdateNode(RectTransform node)
        {
            if (!healthNodeToObj.ContainsKey(node))
            {
                Debug.LogWarning("Corresponding object not found!");
                return;
            }
            // get the transparency of the node based on distance from camera
            float nodeTransparency = 1;
            if (Vector3.Distance(healthNodeToObj[node].transform.position, PlayerCamera.Instance.transform.position) > healthDisplayRange - 10)
            { // nodes near the edge of the display range fade out with distance
                // Transparency falls by 1 per unit past range-10. Example: range 30 at distance
                // 20.5 gives 0.5. Below 0 the marker is fully transparent.
                nodeTransparency = 1 - (Vector3.Distance(healthNodeToObj[node].transform.position, PlayerCamera.Instance.transform.position) - (healthDisplayRange - 10));
            }
            if (!alwaysShow || healthNodeToObj[node].currentHealth == healthNodeToObj[node].pMaxHealth) // if we're in alwaysShow mode, and forced with 100% health, then don't render down to 0 instantly
            {
                // if the node is supposed to stop being rendered ( node was recently damaged )
                if (recentlyDamagedObjects.Contains(healthNodeToObj[node]) && recentlyDamagedObjectTimer[healthNodeToObj[node]] <= 1) // this is in range(0 - 1)
                {
                    nodeTransparency *= recentlyDamagedObjectTimer[healthNodeToObj[node]];
                }
            }
            // Update the nodes (icon)
            node.Find("Slider").GetComponent<Slider>().value = healthNodeToObj[node].currentHealth / healthNodeToObj[node].pMaxHealth;
            node.GetComponent<Image>().color = healthNodeColorGradient.Evaluate(healthNodeToObj[node].currentHealth / healthNodeToObj[node].pMaxHealth);
            node.GetComponent<Image>().color = new Color(node.GetComponent<Image>().color.r, node.GetComponent<Image>().color.g, node.GetComponent<Image>().color.b, nodeTransparency);

            // The fill uses the same gradient colour and alpha as the background, so the two fade
            // together.
            node.Find("Slider/Fill Area/Fill").GetComponent<Image>().color = healthNodeColorGradient.Evaluate(healthNodeToObj[node].currentHealth / healthNodeToObj[node].pMaxHealth);
            node.Find("Slider/Fill Area/Fill").GetComponent<Image>().color = new Color(node.Find("Slider/Fill Area/Fill").GetComponent<Image>().color.r, node.Find("Slider/Fill Area/Fill").GetComponent<Image>().color.g, node.Find("Slider/Fill Area/Fill").GetComponent<Image>().color.b, nodeTransparency);


            // update the rect position based off the world position of the PlaceableObject
            node.position = PlayerCamera.Instance.pPlayerCam.WorldToScreenPoint(healthNodeToObj[node].transform.position);

            // update the nodes scale based on its distance
            float nodeScale = 1 - (Vector3.Distance(healthNodeToObj[node].transform.position, PlayerCamera.Instance.transform.position) / healthDisplayRange);
            node.localScale = new Vector3(nodeScale, nodeScale, 1);
        }

        // Get all the PlaceableObjects within the given range
        protected List<PlaceableObject> GetAllNearbyObjects(float range)
        {
            List<PlaceableObject> nearbyObj = new List<PlaceableObject>();
            if (!PlayerCamera.InstanceExists)
                return nearbyObj;
            for (int i = 0; i < ObjectManager.Instance.objects.Count; i++)
            {
                if(ObjectManager.Instance.objects[i] == null)
                    continue;
                // Distance is measured from the camera, the same origin used for the fade and
                // scale.
                if (Vector3.Distance(ObjectManager.Instance.objects[i].transform.position, PlayerCamera.Instance.transform.position) <= range)
                    nearbyObj.Add(ObjectManager.Instance.objects[i]);
            }
            return nearbyObj;
        }

        public void SetObjectHealthChanged(PlaceableObject obj)
        {
            // Damage again restarts the full display time instead of adding a duplicate entry.
            if (recentlyDamagedObjects.Contains(obj))
            {
                recentlyDamagedObjectTimer[obj] = recentyDamagedObjDisplayTime;
            }
            else
            {
                recentlyDamagedObjects.Add(obj);
                recentlyDamagedObjectTimer.Add(obj, recentyDamagedObjDisplayTime);
            }
        }
    }
}
