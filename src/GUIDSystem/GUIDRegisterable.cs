using UnityEngine;

namespace Game.GUIDSystem
{
    /// <summary>
    /// The thing that 'GUIDGenerator.cs' searches for to know what object to assign a randomly generated GUID to
    /// </summary>
    public interface GUIDRegisterable
    {
        /// <summary>
        /// Property for the current GUID of the object
        /// </summary>
        public System.Guid GUID { get; }
    }
}
