using System.Collections.Generic;

using UnityEngine;

namespace Game.Saving
{
    #region Function_Base_Save
    /// <summary>
    /// Extended save data for Function_Base
    /// </summary>
    [System.Serializable]
    public class Function_Base_Save : PlaceableObject_Save
    {
        public bool isFolded;

        /// <summary>
        /// Records whether the function block is folded in the editor.
        /// </summary>
        public Function_Base_Save(string _entityName, string _objectGUID, string _objectType, string _objectPrefabAssetPath, Vector3 _position, Quaternion _rotation, Vector3 _velocity, Vector3 _angularVelocity, float _currentHealth, bool _isFolded) : base(_entityName, _objectGUID, _objectType, _objectPrefabAssetPath, _position, _rotation, _velocity, _angularVelocity, _currentHealth)
        {
            isFolded = _isFolded;
        }
    }
    #endregion

    #region Function_Interval
    /// <summary>
    /// Base save struct for Function_Interval type scripts
    /// </summary>
    [System.Serializable]
    public class Function_Interval_Save : VirtualObject_Save
    {
        /// <summary>
        /// How long this object has waited for
        /// </summary>
        public float waitedTime;

        /// <summary>
        /// Saves a virtual object
        /// </summary>
        /// <param name="_virtualObjectName">Saved object name, should match original category name</param>
        /// <param name="_virtualObjectGUID">Unique GUID for this instance</param>
        /// <param name="_gridCoordinates">Grid coordinates for reconnecting</param>
        public Function_Interval_Save(string _virtualObjectName, string _virtualObjectGUID, Vector2 _gridCoordinates, float _waitedTime) : base(_virtualObjectName, _virtualObjectGUID, _gridCoordinates)
        {
            // Saving the elapsed wait lets a running interval resume instead of restarting.
            waitedTime = _waitedTime;
        }
    }
    #endregion

    #region Function_Repeat
    /// <summary>
    /// Base save struct for Function_Repeat type scripts
    /// </summary>
    [System.Serializable]
    public class Function_Repeat_Save : VirtualObject_Save
    {
        /// <summary>
        /// Current Reps Per Task
        /// </summary>
        public List<int> currentReps = new List<int>();

        /// <summary>
        /// Total Reps Per Task
        /// </summary>
        public List<int> totalReps = new List<int>();

        /// <summary>
        /// Current Time Per Task
        /// </summary>
        public List<float> currentTimes = new List<float>();

        /// <summary>
        /// Total Time Per Task
        /// </summary>
        public List<float> totalTimes = new List<float>();

        /// <summary>
        /// Saves a virtual object
        /// </summary>
        /// <param name="_virtualObjectName">Saved object name, should match original category name</param>
        /// <param name="_virtualObjectGUID">Unique GUID for this instance</param>
        /// <param name="_gridCoordinates">Grid coordinates for reconnecting</param>
        public Function_Repeat_Save(string _virtualObjectName, string _virtualObjectGUID,Vector2 _gridCoordinates, List<int> _currentReps, List<int> _totalReps, List<float> _currentTimes, List<float> _totalTimes) : base(_virtualObjectName, _virtualObjectGUID, _gridCoordinates)
        {
            // The four lists are stored as given and indexed per task, so they should all be the
            // same length.
            currentReps = _currentReps;
            totalReps = _totalReps;
            currentTimes = _currentTimes;
            totalTimes = _totalTimes;
        }
    }
    #endregion

    #region Function_ValueBranch_Save
    /// <summary>
    /// Save record for a value branch block, storing which variable is selected.
    /// </summary>
    [System.Serializable]
    public class Function_ValueBranch_Save : VirtualObject_Save
    {
        public int selectedVar;

        public Function_ValueBranch_Save(string _virtualObjectName, string _virtualObjectGUID, Vector2 _gridCoordinates, int _selectedVar) : base(_virtualObjectName, _virtualObjectGUID, _gridCoordinates)
        {
            // Stored as an index. It stays valid only while the variable order is the same when
            // loading.
            selectedVar = _selectedVar;
        }
    }
    #endregion

    #region Function_Wait_Save
    /// <summary>
    /// Base save struct for Function_Wait type scripts
    /// </summary>
    [System.Serializable]
    public class Function_Wait_Save : VirtualObject_Save
    {
        /// <summary>
        /// Current waited times per task
        /// </summary>
        public List<float> currentWaitTimes = new List<float>();

        /// <summary>
        /// Current times needed to wait per task
        /// </summary>
        public List<float> currentTimesToWait = new List<float>();

        /// <summary>
        /// Saves a virtual object
        /// </summary>
        /// <param name="_virtualObjectName">Saved object name, should match original category name</param>
        /// <param name="_virtualObjectGUID">Unique GUID for this instance</param>
        /// <param name="_gridCoordinates">Grid coordinates for reconnecting</param>
        public Function_Wait_Save(string _virtualObjectName, string _virtualObjectGUID, Vector2 _gridCoordinates, List<float> _currentWaitTimes, List<float> _currentTimesToWait) : base(_virtualObjectName, _virtualObjectGUID, _gridCoordinates)
        {
            // Save times waited
            currentWaitTimes = _currentWaitTimes;

            // Save times to wait
            currentTimesToWait = _currentTimesToWait;
        }
    }
    #endregion
}
