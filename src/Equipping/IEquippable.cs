using UnityEngine;

namespace Game.Equipping {
    /// <summary>
    /// Items the player can equip, use and unequip.
    /// </summary>
    public interface IEquippable {
        public bool pIsEquipped { get; }
        public float pDurability { get; set; }
        public float weight { get; set; }
        public bool isWearable { get; }
        public GameObject thirdPersonModel { get; }

        public void Equip();
        public void Unequip();
    }
}
