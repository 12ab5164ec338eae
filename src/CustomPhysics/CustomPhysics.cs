/*
 * Holds per-object physics settings: one component exposes inspector-set break force, break torque
 * and priority read-only; another raises a moving non-kinematic rigidbody's solver iterations with
 * its speed each frame.
 */
using UnityEngine;

namespace Game.CustomPhysics
{
	public class RigidbodyManager : MonoBehaviour
	{
	}

	public class BreakForceDesignator : MonoBehaviour
	{
		[SerializeField]
		protected float breakForce = 100000;
		[SerializeField]
		protected float breakTorque = 100000;

		[SerializeField]
		protected int priority;

		public float pBreakForce
		{
			get { return breakForce; }
		}

		public float pBreakTorque
		{
			get { return breakTorque; }
		}

		public int pPriority
		{
			get { return priority; }
		}
	}

	public class SolverIterationScaler : MonoBehaviour
	{
		protected int minIterations = 12;
		protected static int maxIterations = 18;
		protected Rigidbody rb;

		protected virtual void Start()
		{
			minIterations = Physics.defaultSolverIterations;
			rb = GetComponent<Rigidbody>();
		}

		protected virtual void Update()
		{
			if (rb == null) return;
			if (rb.isKinematic) return;

			float velocityEdge = 20;
			// Speed maps linearly onto the iteration range and saturates at 20; with a minimum of
			// 6, speed 10 gives 6 + (int)(0.5 × 12) = 12.
			int newIterations = minIterations + (int)(Mathf.Clamp(rb.velocity.magnitude / velocityEdge, 0.0f, 1.0f) * (maxIterations - minIterations));
			newIterations = Mathf.Clamp(newIterations, minIterations, maxIterations);

			rb.solverIterations = newIterations;
		}
	}

}
