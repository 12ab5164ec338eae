/*
 * Creates an EventSystem with a StandaloneInputModule at Start when the scene has none, so UI
 * input works.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Photon.Chat.UtilityScripts
{
	public class EventSystemSpawner : MonoBehaviour
	{
		void Start()
		{
			EventSystem eventSystemCheck = FindObjectOfType<EventSystem>();

			if (eventSystemCheck == null)
			{
				GameObject go = new GameObject("EventSystem");
				go.AddComponent<EventSystem>();
				go.AddComponent<StandaloneInputModule>();
			}
		}
	}
}
