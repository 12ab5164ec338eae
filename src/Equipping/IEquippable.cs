using UnityEngine;

namespace Game.Equipping
{
    /// <summary>
    /// Implementers should keep pIsEquipped in step with Equip and Unequip. pDurability is settable
    /// here, so any holder of the interface can change it.
    /// </summary>
    public interface IEquippable
    {
        /// <summary>
        /// Method for when object is equipped
        /// </summary>
        public void Equip();

        /// <summary>
        /// Method for when object is unequipped
        /// </summary>
        public void Unequip();

        /// <summary>
        /// A local reference to Third Person model of player when equipped
        /// </summary>
        public GameObject thirdPersonModel { get;  }

        /// <summary>
        /// Property for if object is equipped
        /// </summary>
        public bool pIsEquipped { get; }

        /// <summary>
        /// Property For Durability
        /// </summary>
        public float pDurability { get; set; }
    }
}
