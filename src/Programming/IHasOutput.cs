using UnityEngine;

namespace Game.Programming
{
    /// <summary>
    /// The point is exposed get-only, so callers cannot replace it.
    /// </summary>
    public interface IHasOutput
    {
        /// <summary>
        /// A property for easy access to someone's output point
        /// </summary>
        public OutputPoint outputPoint { get; }
    }
}
