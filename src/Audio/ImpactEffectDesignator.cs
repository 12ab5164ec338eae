using UnityEngine;

namespace Game.Audio {
    public class ImpactEffectDesignator : MonoBehaviour {
        [Header ("Impact Details")]
        [SerializeField] protected AudioManager.ImpactType impactType;
        [SerializeField, Range (0f, 10f)] protected float volumeMultiplier = 0.2f;
        [SerializeField, Range (0f, 2f)] protected float basePitch = 1f;
        [SerializeField, Range (0f, 1f)] protected float maxPitchVariation= 0.4f;
        /// <summary>
        /// The Inspector limits this to 1 through 50000.
        /// </summary>
        [SerializeField, Range (1, 50000f)] protected float requiredImpactMomentum = 100f;

        protected Rigidbody rb;

        protected float timeSinceLastImpact = 0f;
        protected virtual void Awake () {
            // Null if this GameObject has no Rigidbody; overrides of Awake must call base to set
            // it.
            rb = GetComponent<Rigidbody> ();
        }
    }
}
