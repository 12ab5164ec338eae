/*
 * Moves a hovering physics bot by pulling its Rigidbody toward a separate RichAI pathfinding agent
 * that walks ahead of it. SetGuidanceAgent must be called before the first Update, because Update
 * and FixedUpdate read aiAgent and the saved default speed. Each frame, Update keeps the agent
 * within range of the body and computes angular velocity. Each physics step, FixedUpdate picks a
 * destination from the behaviour state; then Move applies tilt and hover forces, FaceTarget turns
 * the body toward the agent and MoveToGuidanceAgent pulls the body after it. On death the
 * component stops hovering, frees the agent and removes itself.
 */
using UnityEngine;
using Pathfinding;
using Game.Player;
using Game.Utilities;
using Photon.Pun;

namespace Game.BotFramework
{
    public class Frank_Motion : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] protected Rigidbody rb;
        [SerializeField] protected Frank_Behaviour fBehaviour;
        
        [Header("Motion")]
        public float moveSpeedMultiplier = 5f;
        public float hoverHeight = 1f;
        /// <summary>
        /// PID controller for hover height; Move turns its output into an upward acceleration.
        /// </summary>
        protected PID motionPID;
        public Transform detectionRayStart;
        public LayerMask groundDetectionMask;

        protected Vector3 currentDestination = Vector3.zero;
        /// <summary>
        /// Farthest distance the agent may lead the body before it is teleported back; between 2
        /// units and this value the agent's speed is reduced.
        /// </summary>
        public float aiAgentOffsetLimit = 5f;
        public float maxHeightForGrounded = 1.5f;
        public bool paralysed = false;

        [Header("Rotation")]
        public float pGain = 20f;
        public float dGain = 10f;
        public float maxAccel = 180f;
        public float maxASpeed = 90f;
        public float maxGimbal = 15f;

        public float faceTargetStrength = 5f;
        protected float targetAngleX;
        protected float targetAngleZ;

        protected float currentAngleX;
        protected float accelX;
        protected float angSpeedX;

        protected float currentAngleZ;
        protected float accelZ;
        protected float angSpeedZ;

        protected float lastErrorX;
        protected float lastErrorZ;

        /// <summary>
        /// True while the body is within 0.25 of the agent's flattened position; only then does
        /// Move tilt the body by its velocity.
        /// </summary>
        protected bool reachedAgent = false;

        [Header("Temporary")]
        public Transform target;

        [Header("Pathfinding settings")]
        [SerializeField] protected float minNewDestinationDifference = 0.25f;

        public Rigidbody pRb
        {
            get
            {
                return rb;
            }
        }

        public Vector3 pCurrentDestination
        {
            get
            {
                return currentDestination;
            }
        }

        public RichAI aiAgent { get; protected set; }

        /// <summary>
        /// The agent's position at the body's own height, so the pull in MoveToGuidanceAgent and
        /// the turn in FaceTarget act only in the horizontal plane and height is left to the hover
        /// force.
        /// </summary>
        protected Vector3 correctedGuidanceTransformPos
        {
            get
            {
                return new Vector3(aiAgent.transform.position.x, transform.position.y, aiAgent.transform.position.z);
            }
        }

        /// <summary>
        /// Hovering is just the negation of paralysed, which Died sets.
        /// </summary>
        public bool isHovering
        {
            get
            {
                return !paralysed;
            }
        }

        public Vector3 angularVelocity { get; protected set; }
        private float defaultSpeed;

        protected virtual void Awake()
        {
            targetAngleX = transform.eulerAngles.x;
            currentAngleX = targetAngleX;
            targetAngleZ = transform.eulerAngles.z;
            currentAngleZ = targetAngleZ;
            motionPID = new PID(150f, 0f, 5f);
            currentDestination = transform.position;
            // The default target is the local player's transform, taken from the PlayerMovement
            // singleton, which must exist when this bot awakes.
            target = PlayerMovement.Instance.transform;
        }

        protected virtual void Start()
        {
            fBehaviour.onPreDeath += Died;
        }

        public void SetGuidanceAgent(RichAI _aiPath)
        {
            aiAgent = _aiPath;
            aiAgent.Teleport(transform.position, true);
            // When robots deal no damage to objects, path tags 1 and 2 get the largest int penalty
            // so the seeker routes around them.
            if(GameManager.Instance.robotDamageAgainstObjectsMultiplier == 0f)
            {
                aiAgent.gameObject.GetComponent<Seeker>().tagPenalties[1] = int.MaxValue;
                aiAgent.gameObject.GetComponent<Seeker>().tagPenalties[2] = int.MaxValue;
            }
            // The agent's starting max speed is kept so LimitAgentOffset can scale it down and
            // restore it.
            defaultSpeed = aiAgent.maxSpeed;
        }

        protected virtual void Update()
        {
            LimitAgentOffset();
            CalculateAngularVelocity();
        }

        protected virtual void FixedUpdate()
        {
            // Chase follows the target player each physics step; SetDestination drops small moves,
            // so this does not repath every step.
            if(fBehaviour.currentBehaviour == FrankBehaviour.Chase)
            {
                if(fBehaviour.pTargetPlayer != null)
                {
                    SetDestination(fBehaviour.pTargetPlayer.transform.position);
                }
            }
            
            if(fBehaviour.currentBehaviour == FrankBehaviour.ReturnToFactory)
            {
                // ReturnToFactory heads for the first spawn point of the owner factory.
                SetDestination(fBehaviour.ownerFactory.pRobotSpawnPoints[0].transform.position);
            }
            
            Move();
            FaceTarget();
            MoveToGuidanceAgent();
        }

        protected void CalculateAngularVelocity()
        {
            // The rotation change since the previous frame, turned from degrees into radians and
            // divided by the frame time, gives angular velocity in radians per second about the
            // change axis.
            Quaternion rotationDelta = this.transform.rotation * Quaternion.Inverse(previousRotation);
            previousRotation = this.transform.rotation;
            float angle;
            Vector3 axis;
            rotationDelta.ToAngleAxis(out angle, out axis);
            angle = angle * Mathf.Deg2Rad;
            angularVelocity = 1.0f / Time.deltaTime * angle * axis;
        }

        protected void LimitAgentOffset()
        {
            if((Vector3.Distance(transform.position, aiAgent.position) > aiAgentOffsetLimit*10f))
            {
                aiAgent.Teleport(rb.transform.position, true);
            }
            // An agent that leads by more than aiAgentOffsetLimit is teleported onto the body, so
            // the body is never pulled toward a far point.
            if((Vector3.Distance(rb.transform.position, aiAgent.position) > aiAgentOffsetLimit))
            {
                aiAgent.Teleport(rb.transform.position, true);
            }
            else
            {
                // Within the limit, agent speed falls linearly with horizontal lead beyond 2
                // units: with limit 5 and a lead of 3.5, t = 1 - 1.5/3 = 0.5 and the agent moves
                // at half speed, reaching zero at the limit, so it waits for the body.
                if(Vector2.Distance(new Vector2(rb.transform.position.x, rb.transform.position.z), new Vector2(aiAgent.position.x, aiAgent.position.z)) > 2f)
                {
                    float t = 1f - Mathf.Clamp((Vector2.Distance(new Vector2(rb.transform.position.x, rb.transform.position.z), new Vector2(aiAgent.position.x, aiAgent.position.z)) - 2f) / (aiAgentOffsetLimit - 2f), 0f, 1f);
                    aiAgent.maxSpeed = defaultSpeed*t;
                }
                else
                {
                    aiAgent.maxSpeed = defaultSpeed;
                }
            }
        }

        public void SetDestination(Vector3 newPos)
        {
            // Destinations closer than minNewDestinationDifference to the last accepted one are
            // dropped, which avoids repathing every physics step for a target that barely moves.
            if(Vector3.Distance(currentDestination, newPos) < minNewDestinationDifference)
            {
                return;
            }

            aiAgent.destination = newPos;
            // A new search starts only when none is pending; the agent's destination and
            // currentDestination are updated either way.
            if(!aiAgent.pathPending)
            {
                aiAgent.SearchPath();
            }
            
            currentDestination = newPos;
        }

        protected virtual void Move()
        {
            // A paralysed body gets near-zero drag and no hover or tilt, so it falls and tumbles
            // freely.
            if(paralysed)
            {
                rb.drag = 0.1f;
                rb.angularDrag = 0.0f;
                return;
            }

            rb.drag = 2.5f;
            rb.angularDrag = 1f;

            if(reachedAgent)
            {
                // The tilt target is proportional to velocity: at a Z speed of 3.5 the body
                // pitches by maxGimbal, -15 degrees with the default; when it is away from the
                // agent it levels out.
                targetAngleX = -(rb.velocity.z/3.5f) * maxGimbal;
            }
            else
            {
                targetAngleX = 0f;
            }
            
            float errorX = targetAngleX - currentAngleX;
            // Time.deltaTime inside FixedUpdate is the fixed step, so this is the change in error
            // per physics step divided by that step.
            float accel_dX = (errorX - lastErrorX)/Time.deltaTime;
            lastErrorX = errorX;

            accelX = errorX * pGain + accel_dX * dGain;
            accelX = Mathf.Clamp(accelX, -maxAccel, maxAccel);
            // Acceleration and angular speed are each clamped before integrating, which bounds how
            // fast the tilt can change.
            angSpeedX += accelX * Time.deltaTime;
            angSpeedX = Mathf.Clamp(angSpeedX, -maxASpeed, maxASpeed);
            currentAngleX += angSpeedX * Time.deltaTime;

            if(reachedAgent)
            {
                targetAngleZ = (rb.velocity.x/3.5f) * maxGimbal;
            }
            else
            {
                targetAngleZ = 0f;
            }
            targetAngleZ = 0f;
            float errorZ = targetAngleZ - currentAngleZ;
            float accel_dZ = (errorZ - lastErrorZ)/Time.deltaTime;
            lastErrorZ = errorZ;


            accelZ = errorZ * pGain + accel_dZ * dGain;
            accelZ = Mathf.Clamp(accelZ, -maxAccel, maxAccel);
            angSpeedZ += accelZ * Time.deltaTime;
            angSpeedZ = Mathf.Clamp(angSpeedZ, -maxASpeed, maxASpeed);
            currentAngleZ += angSpeedZ * Time.deltaTime;

            // Only pitch and roll are replaced; yaw is kept from the current rotation, and % 360
            // keeps the angles within one turn.
            rb.rotation = Quaternion.Euler((currentAngleX % 360),
                                            rb.rotation.eulerAngles.y,
                                            (currentAngleZ % 360));

            RaycastHit hit;
            if(Physics.Raycast(detectionRayStart.position, Vector3.down, out hit, 10f, groundDetectionMask, QueryTriggerInteraction.Ignore))
            {
                // The ray reaches 10 units; on a hit, the PID output for hoverHeight against the
                // measured distance is clamped to 0..100 and applied as upward acceleration in
                // local space, so it can lift the body but never push it down.
                rb.AddRelativeForce(Vector3.up * Mathf.Clamp(motionPID.Update(hoverHeight, hit.distance, Time.deltaTime), 0f, 100f), ForceMode.Acceleration);
            }

            //Damp spinning angularVelocity y
            rb.angularVelocity = new Vector3(rb.angularVelocity.x, rb.angularVelocity.y*.998f, rb.angularVelocity.z);
        }

        protected void MoveToGuidanceAgent()
        {
            if(paralysed)
            {
                aiAgent.isStopped = true;
                return;
            }

            aiAgent.isStopped = false;

            // Within 0.25 units no pull force is applied and the body counts as having reached the
            // agent.
            if(Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) < 0.25f)
            {
                reachedAgent = true;
            }
            else
            {
                reachedAgent = false;

                float msTargetDistMod = 1f;
                // Under 1 unit the pull is scaled by half the distance, e.g. at 0.5 units
                // msTargetDistMod is 0.25, which softens the final approach.
                if(Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) < 1f)
                {
                    msTargetDistMod = Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos)/2f;
                }

                // The force grows with the offset, so an agent farther ahead pulls harder.
                rb.AddForce((correctedGuidanceTransformPos - transform.position) * moveSpeedMultiplier * msTargetDistMod, ForceMode.Acceleration);
            }
        }

        protected void FaceTarget()
        {
            if(paralysed)
            {
                return;
            }

            if(fBehaviour.stopFaceTargetForce) return;

            // A zero vector has no direction for LookRotation, so turning is skipped when the body
            // sits exactly at the agent's flattened position.
            if(correctedGuidanceTransformPos - transform.position != Vector3.zero)
            {
                // The extra 180 degree yaw points the body's local negative Z axis at the agent.
                var modAngle = Quaternion.LookRotation(correctedGuidanceTransformPos - transform.position) * Quaternion.Euler(0f, 180f, 0f);
                // Lerping by deltaTime times faceTargetStrength turns the body through a fraction
                // of the remaining angle each step.
                rb.MoveRotation(Quaternion.Lerp(rb.transform.rotation, modAngle, Time.deltaTime * faceTargetStrength));
            }
        }
        
        public bool IsGrounded()
        {
            RaycastHit hit;
            // Grounded means ground within maxHeightForGrounded below the ray start, a shorter
            // reach than the 10-unit hover ray.
            if(Physics.Raycast(detectionRayStart.position, Vector3.down, out hit, maxHeightForGrounded, groundDetectionMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            return false;
        }

        protected void Died()
        {
            if(aiAgent != null)
            {
                GameObject.Destroy(aiAgent.gameObject);
            }
            rb.drag = 0.1f;
            rb.angularDrag = 0.05f;
            float angularForce = 1.5f;
            // A random torque of up to 1.5 per axis, applied as an immediate velocity change, sets
            // the dead body tumbling.
            rb.AddTorque(new Vector3(Random.Range(-1f,1f)*angularForce, Random.Range(-1f,1f)*angularForce, Random.Range(-1f,1f)*angularForce), ForceMode.VelocityChange);
            paralysed = true;
            // Removes only this component and stops the motion updates; the Rigidbody is left to
            // plain physics.
            GameObject.Destroy(this);
        }

        public void DestroyGuidanceAgent()
        {
            if(aiAgent != null)
            {
                GameObject.Destroy(aiAgent.gameObject);
            }
        }

        /// <summary>
        /// Rotation from the previous Update, which CalculateAngularVelocity compares against the
        /// current one.
        /// </summary>
        private Quaternion previousRotation;
    }



}
