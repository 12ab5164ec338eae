/*
 * Enumerates three interaction kinds: Press is 0, Hold 1, Click 2.
 */
using UnityEngine;

namespace Game.Interaction
{
    public enum InteractionType
    {
        Press,

        Hold,

        Click
    }
}
