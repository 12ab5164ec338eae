/*
 * Plain data holder counting coal items, starting at zero.
 */
using UnityEngine;

namespace Game.Manufacturing
{
	public class CoalHopperInventorySlot
	{
		public int coalAmount = 0;
	}
}
