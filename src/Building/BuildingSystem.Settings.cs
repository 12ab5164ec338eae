/*
 * Part of BuildingSystem: its tunable placement, rotation, snapping and collision settings, the
 * lookup tables they use, and two checks on the object being placed. IsFoundationGrounded tests
 * for ground beneath the template object. AreCreationReqsMet compares the current creation's
 * material needs with the player's inventory.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.CreationFramework;
using Game.EntityFramework;
using Game.Saving;
using Game.Settings;
using Game;

namespace Game.Building
{
    public partial class BuildingSystem : Game.Utilities.Singleton<BuildingSystem>
    {
        /// <summary>
        /// Delegate for notifications that carry the built object's name.
        /// </summary>
        public delegate void ObjectBuilt(string objectName);
        /// <summary>
        /// Range attributes only clamp values set in the Inspector; values assigned from code are
        /// not limited.
        /// </summary>
        [SerializeField][Range(0,50)] protected float surfaceAlignment_BuildRange = 5;
        [SerializeField][Range(0,50)] protected float foundation_BuildRange = 10;
        [SerializeField][Range(0,20)] protected float surfaceAlignmentSmoothing = 8;
        public float splineHeight = 1.375f;
        public float minConveyorSupportLength = 0.8f;
        public float maxConveyorSupportLength = 10;
       
        [SerializeField][Range(0,10)] protected float rotationMultiplier = 2;
        [SerializeField] protected float curveTime = 2;
        [SerializeField] protected float scrollRotationAmount = 45;
        [SerializeField] protected float rotationSmooth = 1;
        Quaternion lastRotation = Quaternion.identity;

        [SerializeField] protected float worldAlignmentSlopeMin = 45;

        [Header("Settings - Welding")]
        public bool autoWeld = true;
        
        [Header("Settings - Snap points")]
        [SerializeField] protected bool snappingEnabled = true;
        [SerializeField] protected bool showSnapPoints = true;
        [SerializeField] [Range(0, 500)] protected float snapPointDisplayRange = 50;
        protected List<Transform> snapPointIndicators = new List<Transform>();
        /// <summary>
        /// Paired dictionaries allow lookup between a snap point and its indicator in either
        /// direction.
        /// </summary>
        protected Dictionary<SnapPoint, Transform> snapPointClassToIndicator = new Dictionary<SnapPoint, Transform>();
        protected Dictionary<Transform, SnapPoint> snapPointIndicatorToClass = new Dictionary<Transform, SnapPoint>();

        private List<SnapPoint> objectSnapPoints = new List<SnapPoint>();
        private List<SnapPoint> activeObjectSnapPoints = new List<SnapPoint>();
        private List<SnapPointType> snapPointTypes = new List<SnapPointType>();

        [Header("Settings - Collision Detection")]
        [SerializeField][Range(0,1)] protected float collisionDetectionTolerance = 0.2f;

        protected Dictionary<int, GameObject> IDToFillerObject = new Dictionary<int, GameObject>();
        public List<GameObject> inputIndicators = new List<GameObject>();
        public List<GameObject> outputIndicators = new List<GameObject>();

        // Ghost Progress System
        protected List<PlaceableObject> ghostObjects = new List<PlaceableObject>();
        /// <summary>
        /// Maps each ghost object to its save data.
        /// </summary>
        protected Dictionary<PlaceableObject, PlaceableObject_Save> ghostObjectSaveFiles = new Dictionary<PlaceableObject, PlaceableObject_Save>();

        // Temp
        List<GameObject> tempSupports = new List<GameObject>();

        public bool IsFoundationGrounded()
        {
            if (templateObject == null)
                return false;

            // Hits any collider within 4 units straight below the template's pivot. With no layer
            // mask, the default raycast layers apply, so colliders on the Ignore Raycast layer do
            // not count.
            if (Physics.Raycast(templateObject.transform.position, Vector3.down, 4))
            {
                return true;
            }

            return false;
        }
        
        
        public bool AreCreationReqsMet()
        {
            if (creationData == null)
            {
                return false;
            }

            // A cost multiplier of 0 makes creations free, so the inventory is not checked.
            if (GameManager.Instance.itemCraftCost_Multiplier == 0)
            {
                return true;
            }
            else
            {
                // Each unique constituent must be held in at least its listed amount. The first
                // shortfall returns false, for example needing 4 of an item while holding 3. An
                // empty constituent list passes.
                for (int i = 0; i < creationData.sortedUniqueConstituentObjects.Count; i++)
                {
                    Debug.Log(creationData.sortedUniqueConstituentObjects[i]);
                    if (Game.InventoryFramework.Inventory.Instance.GetAmountOfObject(creationData.sortedUniqueConstituentObjects[i]) < creationData.constituentObjectsAmount[creationData.sortedUniqueConstituentObjects[i]])

                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
