/*
 * Save record for a crusher placeable. It passes the nine shared placeable values to
 * PlaceableObject_Save in the order received and adds one armed flag.
 */
using UnityEngine;

namespace Game.Saving
{
    [System.Serializable]
    public class BasicCrusher_Save : PlaceableObject_Save
    {
        public bool isArmed;

        public BasicCrusher_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _isArmed) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            isArmed = _isArmed;
        }
    }
}
