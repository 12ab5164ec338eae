/*
 * Declares an empty MonoBehaviour component with no fields or methods.
 */
using UnityEngine;
using Game.Utilities;
using Game.ObjectScripts;
using Game.Saving;
using Game.Audio;
using Game.CreationFramework;
using Game.GUIDSystem;
using Photon.Pun;

namespace Game.Manufacturing
{
	public class ConveyorSegment : MonoBehaviour
	{
		
	}
}
