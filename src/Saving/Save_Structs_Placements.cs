/*
 * Serializable save records for placed objects. Door_Save through ConveyorBelt_Save each pass nine
 * shared values to PlaceableObject_Save and store their own extra state, while
 * ConveyorBeltItem_Save is a standalone record for one item on a belt. The constructors differ in
 * parameter order: Door, BearTrap, NewAutocrafter and NewAutominer take position and rotation
 * before the prefab asset path, whereas Campfire, NewFurnace and ConveyorBelt take the path first,
 * so each caller must match its signature.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Game.Saving
{
    #region Door
    /// <summary>
    /// Extended save for Door
    /// </summary>
    [System.Serializable]
    public class Door_Save : PlaceableObject_Save
    {
        public bool openedBackwards;

        /// <summary>
        /// The prefab asset path arrives after the rotation here but is handed to the base
        /// constructor before the position, which is the order the base expects.
        /// </summary>
        public Door_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _openedBackwards) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            openedBackwards = _openedBackwards;
        }
    }
    #endregion

    #region BearTrap
    /// <summary>
    /// Extended save for BearTrap
    /// </summary>
    [System.Serializable]
    public class BearTrap_Save : PlaceableObject_Save
    {
        /// <summary>
        /// A GUID string rather than an object reference, which the serializer can store. A trapped
        /// player is kept only as a flag, with no identity.
        /// </summary>
        public string trappedBotGUID;
        public bool trappedPlayer;
        public bool armed;

        /// <summary>
        /// Adds three values after the nine shared ones. A null or empty trappedBotGUID is stored
        /// exactly as given.
        /// </summary>
        public BearTrap_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, string _trappedBotGUID, bool _trappedPlayer, bool _armed) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            trappedBotGUID = _trappedBotGUID;
            trappedPlayer = _trappedPlayer;
            armed = _armed;
        }
    }
    #endregion

    #region Campfire
    /// <summary>
    /// Extended save for Campfire
    /// </summary>
    [System.Serializable]
    public class Campfire_Save : PlaceableObject_Save
    {
        public bool isLit;
        /// <summary>
        /// Stored exactly as passed, with no range check, alongside isLit.
        /// </summary>
        public float remainingLife;

        public Campfire_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _isLit,float _remainingLife) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            isLit = _isLit;
            remainingLife = _remainingLife;
        }
    }
    #endregion

    #region HyperAutocrafter
    /// <summary>
    /// Extended save for NewAutocrafter
    /// </summary>
    [System.Serializable]
    public class NewAutocrafter_Save : PlaceableObject_Save
    {
        /// <summary>
        /// Item identifier kept as a plain string; the constructor stores it as given, including
        /// null or empty.
        /// </summary>
        public string craftedItem;

        public NewAutocrafter_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, string _craftedItem) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            craftedItem = _craftedItem;
        }
    }
    #endregion

    #region LitAutominer
    /// <summary>
    /// Extended save for Autominer
    /// </summary>
    [System.Serializable]
    public class NewAutominer_Save : PlaceableObject_Save
    {
        public bool isMining;
        /// <summary>
        /// Float progress saved together with the isMining flag; no range is enforced here.
        /// </summary>
        public float mineProgress;

        public NewAutominer_Save(string _entityName, string objectGUID, string _objectType, Vector3 _position, Quaternion _rotation, string _objectPrefabAssetPath, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _isMining, float _mineProgress) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            isMining = _isMining;
            mineProgress = _mineProgress;
        }
    }
    #endregion

    #region NewFurnace
    /// <summary>
    /// Extended save for NewFurnace
    /// </summary>
    [System.Serializable]
    public class NewFurnace_Save : PlaceableObject_Save
    {
        /// <summary>
        /// The empty-string default holds only when an instance is created without this
        /// constructor. Field initializers run first, and the constructor then assigns the
        /// argument, null included.
        /// </summary>
        public string smeltedItemAssetPath = string.Empty;

        public NewFurnace_Save(string _entityName, string objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, string _smeltedItemAssetPath) : base(_entityName, objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            smeltedItemAssetPath = _smeltedItemAssetPath;
        }
    }
    #endregion

    #region ConveyorBelt_Save
    /// <summary>
    /// Basic Save struct for tracking ConveyourBelt Items
    /// </summary>
    [System.Serializable]
    public class ConveyorBeltItem_Save
    {
        /// <summary>
        /// Standalone record, not derived from PlaceableObject_Save, holding one belt item's asset
        /// path, durability, distance to its next point and index.
        /// </summary>
        public string itemAssetPath;

        public float itemDurability;

        public float distToNextPoint;

        /// <summary>
        /// Integer index saved per item; nothing here keeps it unique or within range.
        /// </summary>
        public int itemIndex;

        public ConveyorBeltItem_Save(string _itemAssetPath, float _itemDurability, float _distToNextPoint, int _itemIndex)
        {
            itemAssetPath = _itemAssetPath;

            itemDurability = _itemDurability;

            distToNextPoint = _distToNextPoint;
            
            itemIndex = _itemIndex;
        }
    }

    /// <summary>
    /// Extended save for ConveyorBelt
    /// </summary>
    [System.Serializable]
    public class ConveyorBelt_Save : PlaceableObject_Save
    {
        /// <summary>
        /// Control points for conveyor spline
        /// </summary>
        public List<Vector3> controlPoints;

        /// <summary>
        /// Handle in for conveyor spline
        /// </summary>
        public List<Vector3> handleIns;

        /// <summary>
        /// Handle out for conveyor spline
        /// </summary>
        public List<Vector3> handleOuts;

        /// <summary>
        /// Control point rots for conveyor spline
        /// </summary>
        public List<Vector3> controlPointRots;

        /// <summary>
        /// Interpolation mode for conveyor spline
        /// </summary>
        public int interpolationMode;

        /// <summary>
        /// Is starter of spline input or output?
        /// </summary>
        public bool splineStartIsInput;

        /// <summary>
        /// The four lists are stored by reference, not copied, so a caller that later changes or
        /// clears them also changes this save. interpolationMode is kept as a plain int.
        /// </summary>
        public ConveyorBelt_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, List<Vector3> _controlPoints, List<Vector3> _handleIns, List<Vector3> _handleOuts, List<Vector3> _controlPointRots, int _interpolationMode,bool _splineStartIsInput) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            controlPoints = _controlPoints;
            handleIns = _handleIns;
            handleOuts = _handleOuts;
            controlPointRots = _controlPointRots;
            interpolationMode = _interpolationMode;
            splineStartIsInput = _splineStartIsInput;
        }
    }
    #endregion
}
