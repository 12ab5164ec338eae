/*
 * Save records for two primitive traps. Each passes the nine shared placeable values to
 * PlaceableObject_Save in the order received and adds an armed flag, and the noose record also
 * keeps the trapped bot's GUID as a string.
 */
using UnityEngine;

namespace Game.Saving
{
    #region PrimitiveNooseTrap
    /// <summary>
    /// Extended save for PrimitiveNooseTrap
    /// </summary>
    [System.Serializable]
    public class PrimitiveNooseTrap_Save : PlaceableObject_Save
    {
        public bool isArmed;
        /// <summary>
        /// Stored as given, so null or empty is kept. Only the noose record tracks a trapped bot;
        /// the rake record has no such field.
        /// </summary>
        public string trappedBotGUID;

        public PrimitiveNooseTrap_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _isArmed, string _trappedBotGUID) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            isArmed = _isArmed;
            trappedBotGUID = _trappedBotGUID;
        }
    }
    #endregion

    #region PrimitiveRakeTrap
    /// <summary>
    /// Extended save for PrimitiveRakeTrap
    /// </summary>
    [System.Serializable]
    public class PrimitiveRakeTrap_Save : PlaceableObject_Save
    {
        public bool isArmed;

        public PrimitiveRakeTrap_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _isArmed) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            isArmed = _isArmed;
        }
    }
    #endregion
}
