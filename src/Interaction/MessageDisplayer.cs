/*
 * Holds a prompt text, replaceable through SetMessage, and a public msgActive flag.
 */
using UnityEngine;

namespace Game.Interaction
{
	public class MessageDisplayer : MonoBehaviour
	{
		[SerializeField] protected string message = "<Action>";
		public string pMessage { get { return message; } }

		public bool msgActive = true;

		public void SetMessage(string newMsg)
		{
			message = newMsg;
		}
	}
}
