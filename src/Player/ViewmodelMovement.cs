/*
 * Each frame the view model eases toward a target made of its starting local position plus two
 * offsets: a sway that opposes mouse movement, and a bob that runs only while PlayerMovement
 * exists, reports grounded and moves faster than 0.1 horizontally. Sprinting speeds up the bob
 * timer. The Lerp by deltaTime times smoothing spreads each change over several frames, so sudden
 * mouse or stop events do not snap the model.
 */
using UnityEngine;
using Game.Utilities;

namespace Game.Player
{
    /// <summary>
    /// Sways the first-person view model against mouse look and bobs it while walking. Tools and
    /// consumables scale the bob through walkBobMultiplier while they are in use.
    /// </summary>
    public class ViewmodelMovement : Singleton<ViewmodelMovement>
    {
        [Header("Sway")]
        [SerializeField] protected float swayAmount = 0.02f;
        /// <summary>
        /// Caps each sway axis, so a fast flick of 10 mouse units gives 10 × 0.02 = 0.2, clamped to
        /// 0.06.
        /// </summary>
        [SerializeField] protected float maxSway = 0.06f;
        [SerializeField] protected float smoothing = 6f;

        [Header("Walk Bob")]
        [SerializeField] protected float bobFrequency = 10f;
        [SerializeField] protected float bobAmount = 0.01f;
        [SerializeField] protected float sprintBobFrequencyMultiplier = 1.5f;
        public float walkBobMultiplier = 1f;

        protected Vector3 defaultLocalPos;
        protected float bobTimer;

        protected override void Awake()
        {
            base.Awake();
            // Sway and bob are offsets from this position, captured once here.
            defaultLocalPos = transform.localPosition;
        }

        protected virtual void Update()
        {
            Vector3 sway = new Vector3(
                -Mathf.Clamp(Input.GetAxis("Mouse X") * swayAmount, -maxSway, maxSway),
                -Mathf.Clamp(Input.GetAxis("Mouse Y") * swayAmount, -maxSway, maxSway),
                0f);

            Vector3 bob = Vector3.zero;
            if (PlayerMovement.InstanceExists && PlayerMovement.Instance.isGrounded())
            {
                Vector3 velocity = PlayerMovement.Instance.pController.velocity;
                if (new Vector2(velocity.x, velocity.z).magnitude > 0.1f)
                {
                    bobTimer += Time.deltaTime * bobFrequency * (PlayerMovement.Instance.isSprinting() ? sprintBobFrequencyMultiplier : 1f);
                    //A figure of eight: sideways at half the vertical rate
                    bob = new Vector3(Mathf.Cos(bobTimer * 0.5f), Mathf.Sin(bobTimer), 0f) * bobAmount * walkBobMultiplier;
                }
                else
                {
                    // Resetting makes the next walk start at Cos(0), Sin(0): a sideways offset of
                    // bobAmount and no vertical offset.
                    bobTimer = 0f;
                }
            }

            transform.localPosition = Vector3.Lerp(transform.localPosition, defaultLocalPos + sway + bob, Time.deltaTime * smoothing);
        }
    }
}
