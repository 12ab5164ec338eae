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

        protected virtual void Update () {
            timeSinceLastImpact += Time.deltaTime;
        }

        /// <summary>
        /// An impact whose momentum (relative speed times this body's mass) reaches requiredImpactMomentum plays this
        /// object's impact sound at the contact point, its pitch varied around basePitch. Impacts less than a tenth of a
        /// second after the last one (a bounce, a second contact) play nothing.
        /// </summary>
        protected virtual void OnCollisionEnter (Collision collision) {
            float momentum = collision.relativeVelocity.magnitude * (rb != null ? rb.mass : 1f);
            if (momentum < requiredImpactMomentum || timeSinceLastImpact < 0.1f) return;
            timeSinceLastImpact = 0f;
            AudioManager.Instance.CreateImpactEffect (collision.GetContact (0).point, impactType, volumeMultiplier, basePitch + Random.Range (-maxPitchVariation, maxPitchVariation));
        }
    }
}
