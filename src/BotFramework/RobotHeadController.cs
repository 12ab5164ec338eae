/*
 * Drives a hovering robot whose rigidbody chases a separate pathfinding agent, and turns its head
 * on top of that. RobotMotion does the physics in FixedUpdate. It tilts the body with a PD loop
 * and holds hover height with a PID force. It turns the body toward the agent or the target
 * player, and pulls the body toward the agent's position flattened to the robot's own height. In
 * Update it slows the agent down or teleports it back so the agent never runs far ahead.
 * RobotHeadController picks a head mode each frame and reads RobotMotion's pReachedAgent and
 * pGuidanceTransform. SetGuidanceAgent must run before these per-frame methods, which dereference
 * the agent and its transform.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Networking;
using Game.Utilities;
using UnityEngine;

namespace Game.BotFramework
{
    /// <summary>
    /// Each frame this chooses a head mode from nearby players, line of sight and the robot's
    /// behaviour, then eases the head's local yaw toward that mode's angle.
    /// </summary>
    public class RobotHeadController : MonoBehaviour
    {
        public enum HeadMotionMode { FaceMotion, TrackPlayer, Glancing }

        [Header("Settings")]
        [SerializeField] protected float rotationSpeedMultiplier = 500;

        [Header("References")]
        [SerializeField] protected Transform head;
        [SerializeField] protected RobotMotion robotMotion;
        [SerializeField] protected Robot robot;

        public float targetAngle;
        protected Coroutine glanceCoroutine;
        /// <summary>
        /// Written by the Glance coroutine; 0 means look along the path, anything else is a fixed
        /// yaw in degrees.
        /// </summary>
        protected float glanceAngle;
        [HideInInspector] public bool frozen = false;

        public HeadMotionMode headMotionMode { get; protected set; }

        protected virtual void Awake()
        {
            // Starting in Glancing also starts the glance coroutine right away.
            SetHeadMotionMode(HeadMotionMode.Glancing);
        }

        protected virtual void Update()
        {
            if (frozen) { return; }

            if (robot == null || robotMotion == null) { return; }

            // Switch between head tracking modes
            List<NetworkedPlayer> visiblePlayers = new List<NetworkedPlayer>();
            for (int i = 0; i < NetworkedGameManager.Instance.players.Count; i++)
            {
                // The detection radius grows with awareness: 12 + 12 * awarenessDelta / 100, so an
                // awarenessDelta of 50 gives 18 units, measured from the motion body.
                if (Vector3.Distance(NetworkedGameManager.Instance.players[i].transform.position, robotMotion.transform.position) < 12f + 12f * (robot.awarenessDelta / 100f))
                {
                    visiblePlayers.Add(NetworkedGameManager.Instance.players[i]);
                }
            }
            // Becomes true only when at least one player inside the radius is also in line of
            // sight; the loop stops at the first such player.
            bool flag = false;
            for (int i = 0; i < visiblePlayers.Count; i++)
            {
                if (robot.HasLineOfSightToPlayer(visiblePlayers[i]))
                {
                    SetHeadMotionMode(HeadMotionMode.TrackPlayer);
                    flag = true;
                    break;
                }
            }
            if(!flag)
            {
                // With no player seen, an attacking robot looks where it is moving, and any other
                // robot falls back to glancing.
                if (robot.currentBehaviour == Robot.Behaviour.Attacking)
                {
                    SetHeadMotionMode(HeadMotionMode.FaceMotion);
                }
                else if(headMotionMode != HeadMotionMode.Glancing)
                {
                    SetHeadMotionMode(HeadMotionMode.Glancing);
                }
            }
            if (headMotionMode == HeadMotionMode.FaceMotion)
            {
                if (robotMotion.pReachedAgent)
                {
                    // Once the body sits on the agent, the head recentres to yaw 0.
                    MoveHeadTowardsAngle(0);
                }
                else
                {
                    Vector3 posToFace = new Vector3(robotMotion.pGuidanceTransform.position.x, robotMotion.transform.position.y, robotMotion.pGuidanceTransform.position.z);
                    // The target is flattened to the robot's height before the angle is taken. If
                    // the target lies straight along -forward, then robot minus target is
                    // +forward, the angle is 180, and 180 - 180 gives yaw 0. This matches the
                    // body, which faces its -forward side toward its target.
                    float newAngle = Vector3.SignedAngle(-robotMotion.transform.forward, robotMotion.transform.position - posToFace, Vector3.up);
                    MoveHeadTowardsAngle(newAngle - 180);
                }
            }
            else if (headMotionMode == HeadMotionMode.TrackPlayer)
            {
                // When no nearest player exists, nothing is applied and the head keeps its last
                // rotation.
                if (robot.GetNearestPlayer() != null)
                {
                    Transform targetPlayer = robot.GetNearestPlayer().transform;
                    if (targetPlayer != null)
                    {
                        Vector3 posToFace = new Vector3(targetPlayer.position.x, robotMotion.transform.position.y, targetPlayer.position.z);
                        float newAngle = Vector3.SignedAngle(-robotMotion.transform.forward, robotMotion.transform.position - posToFace, Vector3.up);
                        float modifier = 1f;
                        // When the robot is upside down (up.y < 0), the yaw is negated so the head
                        // still turns toward the player.
                        if (robot.transform.up.y < 0) { modifier = -1f; }
                        MoveHeadTowardsAngle((newAngle - 180) * modifier);
                    }
                    else
                    {
                        // Only reached when the nearest player's transform compares as null, which
                        // also covers a destroyed Unity object.
                        SetHeadMotionMode(HeadMotionMode.FaceMotion);
                    }
                }
            }
            else if (headMotionMode == HeadMotionMode.Glancing)
            {
                // A zero glance angle follows the path direction, like FaceMotion. Unlike
                // FaceMotion, it does not recentre when the agent is reached.
                if (glanceAngle == 0)
                {
                    Vector3 posToFace = new Vector3(robotMotion.pGuidanceTransform.position.x, robotMotion.transform.position.y, robotMotion.pGuidanceTransform.position.z);
                    float newAngle = Vector3.SignedAngle(-robotMotion.transform.forward, robotMotion.transform.position - posToFace, Vector3.up);
                    MoveHeadTowardsAngle(newAngle - 180);
                }
                else
                {
                    MoveHeadTowardsAngle(glanceAngle);
                }
            }
        }

        protected void MoveHeadTowardsAngle(float newAngle)
        {
            // Pitch is fixed at -90 and roll at 0, so only the yaw component changes.
            Quaternion newRotation = Quaternion.Euler(new Vector3(-90, newAngle, 0));
            newRotation = Quaternion.Lerp(head.localRotation, newRotation, rotationSpeedMultiplier * Time.deltaTime);
            head.localRotation = newRotation;
        }

        /// <summary>
        /// Keeps at most one glance coroutine alive: it starts on entering Glancing and stops on
        /// leaving it. glanceAngle keeps its last value after the stop.
        /// </summary>
        protected virtual void SetHeadMotionMode(HeadMotionMode newMode)
        {
            headMotionMode = newMode;

            // Handle glancing
            if (newMode == HeadMotionMode.Glancing && glanceCoroutine == null)
            {
                glanceCoroutine = StartCoroutine(Glance());
            }
            else if (newMode != HeadMotionMode.Glancing && glanceCoroutine != null)
            {
                StopCoroutine(glanceCoroutine);
                glanceCoroutine = null;
            }
        }

        /// <summary>
        /// Each pass looks ahead with probability 2/3. Otherwise it looks behind with probability
        /// 1/21 overall, or to the side with probability 6/21 at a uniform angle between -80 and
        /// 80.
        /// </summary>
        protected IEnumerator Glance()
        {
            while (true)
            {
                // Decide whether to glance left or right.
                if (Random.Range(0,3) >= 1)
                {
                    // Look ahead
                    glanceAngle = 0;
                }
                else
                {
                    // Could be a behind glance
                    if (Random.Range(0, 7) == 0)
                    {
                        glanceAngle = 180;
                    }

                    // Could be a side glance
                    else
                    {
                        glanceAngle = Random.Range(-80f, 80f);
                    }
                }
                // Holds the choice for 1 to (10 - 0.04 * aggressionDelta) seconds. An
                // aggressionDelta of 100 gives 1 to 6 seconds, so more aggressive robots change
                // their glance more often.
                yield return new WaitForSeconds(Random.Range(1f, 10f - ((4f * robot.aggressionDelta) / 100f)));
            }
        }
    }

    /// <summary>
    /// Physics body that hovers and follows a pathfinding agent; the agent plans the route and this
    /// rigidbody is pulled after it.
    /// </summary>
    public class RobotMotion : MonoBehaviour
    {
        [Header("Motion")]
        public float moveSpeedMultiplier = 5f;
        public float hoverHeight = 1f;
        protected Vector3 currentDestination = Vector3.zero;
        protected bool pathValidWithObstacles = true;

        [Header("Rotation")]
        public float pGain = 20;
        public float dGain = 10;
        public float maxAccel = 180f;
        public float maxASpeed = 90f;
        /// <summary>
        /// Tilt in degrees reached at a velocity of 3.5 units per second along an axis.
        /// </summary>
        public float maxGimbal = 15;

        [Header("Navigation agent settings")]
        [SerializeField] protected float maxNavAgentOffset = 5f;

        [Header("References")]
        [SerializeField] protected Rigidbody rb;
        [SerializeField] protected Transform head;
        protected Transform guidanceTransform;
        protected Pathfinding.RichAI aiAgent;
        [SerializeField] protected ParticleSystem dustParticles;
        [SerializeField] protected ParticleSystem trailParticles;
        [SerializeField] protected Robot robot;

        protected PID motionPID;
        public Transform detectionRayStart;
        public LayerMask groundDetectionMask;
        /// <summary>
        /// True while the body is within 0.25 units of the flattened agent position; it drives body
        /// tilt and head recentring.
        /// </summary>
        [SerializeField] protected bool reachedAgent;

        protected float targetAngleX;
        protected float targetAngleZ;
        protected float currentAngleX;
        protected float accelX;
        protected float angSpeedX;
        protected float currentAngleZ;
        protected float accelZ;
        protected float angSpeedZ;
        protected float lastErrorX = 0f;
        protected float lastErrorZ = 0f;

        /// <summary>
        /// Agent speed captured in SetGuidanceAgent and used as the base for throttling.
        /// </summary>
        private float defaultSpeed;

        /// <summary>
        /// 0 faces the guidance agent, 1 faces robot.pTargetPlayer; set through FaceGuidanceAgent
        /// and FacePlayer.
        /// </summary>
        protected int targetToFace;

        [HideInInspector] public bool paralysed = false;

        public Rigidbody pRb { get { return rb; } }
        public Transform pGuidanceTransform { get { return guidanceTransform; } }
        protected Vector3 correctedGuidanceTransformPos { get { return new Vector3(guidanceTransform.position.x, transform.position.y, guidanceTransform.position.z); } }
        public bool pReachedAgent { get { return reachedAgent; } }
        public Vector3 pCurrentDestination { get { return currentDestination; } }

        protected int pathSetFailures = 0;

        protected virtual void Awake()
        {
            // The current angles start from the spawn rotation, so the tilt loop begins with zero
            // error.
            targetAngleX = transform.eulerAngles.x;
            currentAngleX = targetAngleX;

            targetAngleZ = transform.eulerAngles.z;
            currentAngleZ = targetAngleZ;

            motionPID = new PID(150f, 0f, 5f);

            currentDestination = transform.position;
        }

        protected virtual void Start()
        {
            // Dust is checked once a second rather than every frame.
            InvokeRepeating("UpdateDustEffect", 0f, 1f);
        }

        // To be called to assign a guidance navmesh agent
        public void SetGuidanceAgent(Pathfinding.RichAI _aiPath)
        {
            guidanceTransform = _aiPath.transform;
            defaultSpeed = _aiPath.maxSpeed;
            aiAgent = _aiPath;

            // Warp the robot to the guidance agent
            Warp(transform.position);

            // When robots deal no damage to objects, the maximum penalty is put on seeker tags 1
            // and 2, so paths steer away from nodes with those tags.
            if (Singleton<GameManager>.Instance.robotDamageAgainstObjectsMultiplier == 0)
            {
                aiAgent.gameObject.GetComponent<Pathfinding.Seeker>().tagPenalties[1] = int.MaxValue;
                aiAgent.gameObject.GetComponent<Pathfinding.Seeker>().tagPenalties[2] = int.MaxValue;
            }
        }

        protected virtual void Update()
        {
            // Update the nav mesh agent.
            UpdateNavAgent();
        }

        protected virtual void FixedUpdate()
        {
            // Apply motion.
            Move();
            // Tilt and hover come first, then facing, then the pull toward the agent, all in the
            // same physics step.
            FaceTarget();

            MoveToGuidanceAgent();
        }

        protected virtual void Move()
        {
            if (paralysed)
            {
                // A paralysed body gets almost no drag and no control, so it drifts. It skips
                // tilt, hover and yaw damping.
                rb.drag = 0.1f;
                rb.angularDrag = 0f;
                return;
            }

            rb.drag = 2.5f;
            rb.angularDrag = 1f;

            if (reachedAgent)
            {
                // Tilt follows world velocity only while on the agent; for example a velocity z of
                // 3.5 gives -15 degrees on X. Away from the agent the target is level.
                targetAngleX = -1 * ((rb.velocity.z / 3.5f) * maxGimbal);
            }
            else
            {
                targetAngleX = 0;
            }
            float errorX = targetAngleX - currentAngleX;
            // Proportional-derivative step: acceleration is clamped to maxAccel and angular speed
            // to maxASpeed before being added to the angle, which keeps the tilt from overshooting
            // wildly.
            float errorDerivative = (errorX - lastErrorX) / Time.deltaTime;
            lastErrorX = errorX;
            accelX = (errorX * pGain) + (errorDerivative * dGain);
            accelX = Mathf.Clamp(accelX, -maxAccel, maxAccel);
            angSpeedX += accelX * Time.deltaTime;
            angSpeedX = Mathf.Clamp(angSpeedX, -maxASpeed, maxASpeed);
            currentAngleX += angSpeedX * Time.deltaTime;

            if (reachedAgent)
            {
                targetAngleZ = ((rb.velocity.x / 3.5f) * maxGimbal);
            }
            else
            {
                targetAngleZ = 0;
            }
            float errorZ = targetAngleZ - currentAngleZ;
            errorDerivative = (errorZ - lastErrorZ) / Time.deltaTime;
            lastErrorZ = errorZ;
            accelZ = (errorZ * pGain) + (errorDerivative * dGain);
            accelZ = Mathf.Clamp(accelZ, -maxAccel, maxAccel);
            angSpeedZ += accelZ * Time.deltaTime;
            angSpeedZ = Mathf.Clamp(angSpeedZ, -maxASpeed, maxASpeed);
            currentAngleZ += angSpeedZ * Time.deltaTime;

            // Writes the tilt while keeping the current yaw, and is skipped whenever the robot
            // suppresses facing.
            if (!robot.stopFaceTargetForce) rb.rotation = Quaternion.Euler(currentAngleX % 360, rb.rotation.eulerAngles.y, currentAngleZ % 360);


            RaycastHit hit;
            // Casts 10 units down and applies only upward force, clamped from 0 to 100, leaving
            // gravity to pull the body down. The force is along the body's own up, so a tilted
            // body pushes at a slant.
            if (Physics.Raycast(detectionRayStart.position, -Vector3.up, out hit, 10f, groundDetectionMask, QueryTriggerInteraction.Ignore))
            {
                rb.AddRelativeForce(Vector3.up * Mathf.Clamp(motionPID.Update(hoverHeight, hit.distance, Time.deltaTime), 0f, 100f), ForceMode.Acceleration);
            }

            // Bleeds off 0.2% of yaw spin per physics step.
            rb.angularVelocity = new Vector3(rb.angularVelocity.x, rb.angularVelocity.y * 0.998f, rb.angularVelocity.z);
        }

        protected void FaceTarget()
        {
            if (paralysed) { return; }

            float lerpSpeed = 6f;

            if (!robot.stopFaceTargetForce)
            {
                if (targetToFace == 0)
                {
                    // Skips the case where the agent is exactly at the robot's position, where
                    // LookRotation would get a zero vector.
                    if (correctedGuidanceTransformPos - transform.position != Vector3.zero)
                    {
                        // The extra 180 degree yaw turns the body's -forward toward the target.
                        Quaternion targetRotation = Quaternion.LookRotation(correctedGuidanceTransformPos - transform.position) * Quaternion.Euler(0f, 180f, 0f);
                        rb.MoveRotation(Quaternion.Lerp(rb.transform.rotation, targetRotation, Time.deltaTime * lerpSpeed));
                    }
                }
                else if (targetToFace == 1 && robot.pTargetPlayer != null)
                {
                    Vector3 playerPos = robot.pTargetPlayer.transform.position;
                    playerPos.y = transform.position.y;
                    Quaternion targetRotation = Quaternion.LookRotation(playerPos - transform.position) * Quaternion.Euler(0f, 180f, 0f);
                    rb.MoveRotation(Quaternion.Lerp(rb.transform.rotation, targetRotation, Time.deltaTime * lerpSpeed));
                }
            }
        }

        protected void MoveToGuidanceAgent()
        {
            if (paralysed)
            {
                // The agent is halted too, so it does not walk away while the body cannot follow.
                aiAgent.isStopped = true;
                return;
            }
            else
            {
                aiAgent.isStopped = false;
            }

            if (Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) < 0.25f)
            {
                reachedAgent = true;
            }
            else
            {
                reachedAgent = false;

                float speedModifier = 1f;
                // Inside 1 unit the pull is scaled by distance / 2; at 0.8 units that is 0.4. The
                // scale jumps from 1 to 0.5 at the 1 unit mark. The force is proportional to the
                // offset, like a spring.
                if (Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) < 1f)
                {
                    speedModifier = Vector3.Distance(rb.transform.position, correctedGuidanceTransformPos) / 2;
                }

                if (!robot.stopAgentPursueForce)
                {
                    rb.AddForce((correctedGuidanceTransformPos - transform.position) * moveSpeedMultiplier * speedModifier, ForceMode.Acceleration);
                }
            }
        }

        protected void UpdateNavAgent()
        {
            // The 3D check catches a large vertical separation, for example 50 units with the
            // default offset.
            if (Vector3.Distance(rb.transform.position, guidanceTransform.position) > maxNavAgentOffset * 10)
            {
                Warp(rb.transform.position);
            }

            // When the agent has moved too far ahead horizontally, it is teleported back under the
            // body and throttling is skipped for this frame.
            if (Vector2.Distance(new Vector2(rb.transform.position.x, rb.transform.position.z), new Vector2(guidanceTransform.position.x, guidanceTransform.position.z)) > maxNavAgentOffset)
            {
                Warp(rb.transform.position);
                float previousSpeed = aiAgent.maxSpeed;
                aiAgent.maxSpeed = 0;
                aiAgent.maxSpeed = previousSpeed;
                return;
            }

            if (Vector2.Distance(new Vector2(rb.transform.position.x, rb.transform.position.z), new Vector2(guidanceTransform.position.x, guidanceTransform.position.z)) > 1.5f)
            {
                // The speed falls linearly from full at a 1.5 unit gap to zero at
                // maxNavAgentOffset. With an offset of 5, a 3.25 unit gap gives 1 - 1.75 / 3.5 =
                // 0.5, so the agent waits for the body.
                float speedMultipler = 1 - Mathf.Clamp((Vector2.Distance(new Vector2(rb.transform.position.x, rb.transform.position.z), new Vector2(guidanceTransform.position.x, guidanceTransform.position.z)) - 1.5f) / (maxNavAgentOffset - 1.5f), 0f, 1f);
                aiAgent.maxSpeed = defaultSpeed * speedMultipler;
            }
            else
            {
                aiAgent.maxSpeed = defaultSpeed;
            }
        }

        public void SetDestination(Vector3 newPos, bool expedite = false)
        {
            // IsOnNavMesh returns true unconditionally, so this guard never returns early.
            if (!IsOnNavMesh()) { Debug.LogWarning("SetDestination called on robot those NavMeshAgent is not on the navmesh"); return; }

            aiAgent.destination = newPos;
            // Asks for a new path at once instead of waiting for the agent's next scheduled
            // repath.
            aiAgent.SearchPath();

            currentDestination = newPos;
        }

        protected void UpdateDustEffect()
        {
            RaycastHit hit;
            // Dust plays only within 1 unit of the ground and while not paralysed; the trail
            // always follows the dust state.
            if (Physics.Raycast(detectionRayStart.position, -Vector3.up, out hit, 1f, groundDetectionMask) && !paralysed)
            {
                if (!dustParticles.isPlaying)
                {
                    dustParticles.Play();
                    trailParticles.Play();
                }
            }
            else
            {
                if (dustParticles.isPlaying)
                {
                    dustParticles.Stop();
                    trailParticles.Stop();
                }
            }
        }

        public void Die()
        {
            // Removes the agent object; with low drag afterwards, the body coasts under physics
            // alone.
            Destroy(guidanceTransform.gameObject);

            rb.angularDrag = 0.1f;
            rb.drag = 0.1f;

            if(dustParticles.isPlaying)
            {
                dustParticles.Stop();
                trailParticles.Stop();
            }
        }

        public void FaceGuidanceAgent() { targetToFace = 0; }
        public void FacePlayer() { targetToFace = 1; }

        public bool HasPath() { return aiAgent.hasPath; }
        public bool IsOnNavMesh() { return true; }
        public float RemainingDistance() { return aiAgent.remainingDistance; }

        /// <summary>
        /// Moves the agent, not the body, to the given position.
        /// </summary>
        public void Warp(Vector3 pos) { aiAgent.Teleport(pos); }
    }
}
