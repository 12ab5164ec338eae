/*
 * Represents one item riding a conveyor belt, wrapping a StorageUnit that holds the item's asset
 * path and durability. The owning NewConveyorBelt is set through SetParentConveyor. That conveyor
 * computes this item's world position and orientation from distanceToNextPoint, and a pickup from
 * the storage unit is reported back to it.
 */
using UnityEngine;
using Game.Utilities;
using Game.Saving;
using Game.StorageUnitFramework;
using Game.ObjectScripts;

namespace Game.Manufacturing
{
	public class ConveyorItem : MonoBehaviour
	{
		[SerializeField] protected StorageUnit storageUnit;
		public StorageUnit pStorageUnit { get { return storageUnit; } }
		public float distanceToNextPoint;
		protected NewConveyorBelt parentConveyor;

		public string storedItemAssetPath { get { return storageUnit.storedObjectAssetPath; } }
		public float storedItemDurability { get { return storageUnit.storedObjectDurability; } }


		protected virtual void Start()
		{
			// Subscribed in Start, so only pickups after Start are forwarded.
			storageUnit.onPickup += PickedUp;
		}

		public void SetStoredItem(string assetPath, float durability)
		{
			storageUnit.SetStoredObject(assetPath, false, 1, durability);

			// Rotate to correct according to point
			if (storageUnit.conveyorPoint != null)
			{
				storageUnit.transform.rotation *= Quaternion.Inverse(storageUnit.conveyorPoint.rotation) * storageUnit.transform.rotation;

				// Set local position
				storageUnit.transform.localPosition = storageUnit.transform.position - storageUnit.conveyorPoint.position;
			}

			Collider[] colliders = storageUnit.GetComponentsInChildren<Collider>();

			foreach (Collider col in colliders)
			{
				// Every child collider becomes a trigger, so it no longer blocks physical contact.
				col.isTrigger = true;
			}
		}

		public void SetDistanceToNextPoint(float distance)
		{
			// Negative distances clamp to 0, so -0.3 becomes 0. The item is moved at once, so the
			// parent conveyor must already be set.
			distanceToNextPoint = Mathf.Clamp(distance, 0, float.MaxValue);
			UpdatePosition();
		}

		public void SetParentConveyor(NewConveyorBelt cb)
		{
			parentConveyor = cb;
		}

		public void UpdatePosition()
		{
			transform.position = parentConveyor.GetConveyorItemPosition(this);
			transform.rotation = Quaternion.LookRotation(parentConveyor.GetConveyorItemForward(this), parentConveyor.GetConveyorItemUp(this));
		}

		public void PickedUp()
		{
			if (parentConveyor != null) parentConveyor.ItemPickedUp(this);
		}
	}
}
