/*
 * Plain serializable records for saving: one for an item lying in the world with its physics state
 * and despawn flag, and one for a factory-placed scout point.
 */
using System;
using UnityEngine;

namespace Game.Saving
{
    /// <summary>
    /// An item lying in the world (StorageUnitFramework.StorageUnit).
    /// </summary>
    [Serializable]
    public class StorageUnit_Save
    {
        /// <summary>
        /// StorageUnit fills this with GUID.ToString() and reads it back through SetGUID, which
        /// ignores empty or invalid strings.
        /// </summary>
        public string GUID;
        public string storedObjectAssetPath;
        public float storedObjectDurability;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        /// <summary>
        /// Only the flag is kept; the despawn timer itself is not stored.
        /// </summary>
        public bool canDespawn;

        public StorageUnit_Save(string _GUID, string _storedObjectAssetPath, float _storedObjectDurability, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, bool _canDespawn)
        {
            GUID = _GUID;
            storedObjectAssetPath = _storedObjectAssetPath;
            storedObjectDurability = _storedObjectDurability;
            position = _position;
            rotation = _rotation;
            velocity = _velocity;
            angularVelocity = _angularVelocity;
            canDespawn = _canDespawn;
        }
    }

    /// <summary>
    /// A scout point placed by a factory; ownerFactoryIndex is its index in RobotsManager.pFactories.
    /// </summary>
    [Serializable]
    public class CustomScoutPoint_Save
    {
        public Vector3 position;
        public int ownerFactoryIndex;
    }
}
