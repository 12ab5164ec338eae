/*
 * Marks a conveyor transfer point and keeps a child transform that stays level however the point
 * is tilted.
 */
using UnityEngine;
using Game.Saving;

namespace Game.Manufacturing
{
	public class ConveyorTransferPoint : MonoBehaviour
	{
		/// <summary>
		/// A world-space point 0.01 local units behind along x, scaled by the transform.
		/// </summary>
		public Vector3 startPoint { get { return transform.TransformPoint(new Vector3(-0.01f, 0.0f, 0.0f)); } }
		public bool isInput = true;
		public Transform correctedTransform { get; protected set; }

		protected virtual void Start()
		{
			// Set up corrected transform
			correctedTransform = (new GameObject("CorrectedTransform")).transform;
			correctedTransform.parent = this.transform;
			correctedTransform.localPosition = Vector3.zero;
			correctedTransform.localRotation = Quaternion.identity;
		}

		protected virtual void Update()
		{
			// Store forward direction of cb and flatten it
			correctedTransform.up = Vector3.up;
			// Right becomes the point's right with its height removed, so only the heading is
			// kept.
			correctedTransform.right = new Vector3(transform.right.x, 0f, transform.right.z);
		}


	}
}
