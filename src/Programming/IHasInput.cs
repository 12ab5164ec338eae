using UnityEngine;

namespace Game.Programming
{
    /// <summary>
    /// The point is exposed get-only, so callers cannot replace it.
    /// </summary>
    public interface IHasInput
    {
        /// <summary>
        /// A property for easy access to someone's input point
        /// </summary>
        public InputPoint inputPoint { get; }
    }
}
