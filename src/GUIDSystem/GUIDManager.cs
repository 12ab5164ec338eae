/*
 * Keeps a scene-wide registry that maps Guid ids to registered objects, plus a redirect table that
 * lets one id stand for another id's object. Objects enter and leave through RegisterObject and
 * DeregisterObject. GetObject and GetObjectType resolve an id by checking redirects first, then
 * the direct registration. AddRegisterNotify queues callbacks for an id, and CheckNotify runs and
 * discards them once that id is registered or redirected. The networked variants send redirect
 * changes through the PhotonView to every client, including the sender, so each client builds the
 * same redirect table.
 */
using System.Collections.Generic;
using UnityEngine;
using Game.Utilities;
using Game.Saving;
using System;
using UnityEngine.Events;
using Photon.Pun;

namespace Game.GUIDSystem
{
	public class GUIDManager : Singleton<GUIDManager>
	{
		/// <summary>
		/// Mirrors the keys of guidToObject. The existence checks below read this list, so the two
		/// must be kept in step.
		/// </summary>
		protected List<Guid> registeredGUIDs = new List<Guid>();
		protected Dictionary<Guid, object> guidToObject = new Dictionary<Guid, object>();
		protected Dictionary<Guid, Guid> redirects = new Dictionary<Guid, Guid>();
		/// <summary>
		/// Callbacks waiting for an id. Each runs once and is then dropped.
		/// </summary>
		protected Dictionary<Guid, List<Action>> notifies = new Dictionary<Guid, List<Action>>();
		[SerializeField] protected PhotonView pView;

		public void RegisterObject(GUIDRegisterable obj)
		{
			// A duplicate id replaces the earlier object instead of making Dictionary.Add below
			// throw.
			if (registeredGUIDs.Contains(obj.GUID))
			{
				Debug.LogWarning("RegisterObject called and passed obj whose GUID is already registered. Replacing old entries with new");
				registeredGUIDs.Remove(obj.GUID);
				guidToObject.Remove(obj.GUID);
			}

			registeredGUIDs.Add(obj.GUID);
			guidToObject.Add(obj.GUID, obj);

			// Fires any callbacks queued for this id by AddRegisterNotify.
			CheckNotify(obj.GUID);
		}

		public void DeregisterObject(GUIDRegisterable obj)
		{
			registeredGUIDs.Remove(obj.GUID);
			guidToObject.Remove(obj.GUID);
		}

		/// <summary>
		/// Redirects take priority over a direct registration of the same id. Only one hop is
		/// followed, so a chain A to B to C resolves A to B's object. A redirect whose target is
		/// not registered returns default(T).
		/// </summary>
		public T GetObject<T>(Guid guid)
		{
			// An id known only as a redirect source still passes this check, because it is
			// resolved below.
			if (!registeredGUIDs.Contains(guid) && !redirects.ContainsKey(guid))
			{
				Debug.LogWarning("GetObject called and passed GUID that is not registered. Returning default(T)");
				return default(T);
			}

			object obj = null;

			if (redirects.ContainsKey(guid))
			{
				Debug.Log("Rerouting " + guid + " to " + redirects[guid]);
				if (!guidToObject.TryGetValue(redirects[guid], out obj))
				{
					Debug.LogWarning("GetObject called and passed GUID whose redirect target is not registered. Returning default(T)");
					return default(T);
				}
			}
			else
			{
				obj = guidToObject[guid];
			}

			if (!(obj is T))
			{
				Debug.LogWarning("Object is not of requested type. Returning default(T)");
				return default(T);
			}

			return (T)obj;
		}

		public Type GetObjectType(Guid guid)
		{
			if (!registeredGUIDs.Contains(guid) && !redirects.ContainsKey(guid))
			{
				Debug.LogWarning("GetObjectType called and passed GUID that is not registered. Returning default(T)");
				return null;
			}

			object obj = null;

			if (redirects.ContainsKey(guid))
			{
				Debug.Log("Rerouting " + guid + " to " + redirects[guid]);
				if (!guidToObject.TryGetValue(redirects[guid], out obj))
				{
					Debug.LogWarning("GetObjectType called and passed GUID whose redirect target is not registered. Returning null");
					return null;
				}
			}
			else
			{
				obj = guidToObject[guid];
			}

			return obj.GetType();
		}

		public Guid GenerateUniqueGUID()
		{
			Guid g = new Guid();

			bool unique = false;

			while (!unique)
			{
				g = Guid.NewGuid();

				// Only direct registrations are compared. On a collision a fresh NewGuid is drawn
				// and checked again.
				if (!registeredGUIDs.Contains(g)) unique = true;
			}

			return g;
		}

		public bool IsGUIDAlreadyRegistered(Guid guid)
		{
			// An id counts as taken whether it is registered directly or used as a redirect
			// source.
			if (registeredGUIDs.Contains(guid) || redirects.ContainsKey(guid)) return true;
			else return false;
		}

		public bool IsGUIDValid(string guid)
		{
			if (guid == null) return false;
			if (guid == string.Empty) return false;
			// Text that is not a valid id returns false.
			Guid parsed;
			// Rejects text that fails to parse, and text that parses to Guid.Empty.
			if (!Guid.TryParse(guid, out parsed) || parsed == Guid.Empty) return false;
			return true;
		}

		public void AddRedirect(Guid guidToReplace, Guid replacement)
		{
			// Remove redirect if it already exists
			if (redirects.ContainsKey(guidToReplace))
			{
				redirects.Remove(guidToReplace);
			}

			// Remove-then-add means a later redirect for the same id overwrites the earlier one.
			redirects.Add(guidToReplace, replacement);

			CheckNotify(guidToReplace);
		}

		public void AddNetworkedRedirect(Guid guidToReplace, Guid replacement)
		{
			// RpcTarget.All includes this client, so the local redirect is applied only when the
			// RPC arrives, through the string overload below. Ids travel as text.
			pView.RPC("AddNetworkedRedirect", RpcTarget.All, guidToReplace.ToString(), replacement.ToString());
		}

		[PunRPC]
		protected void AddNetworkedRedirect(string _guidToReplace, string _replacement)
		{
			// The Guid constructor throws on text that is not a valid id.
			Guid guidToReplace = new Guid(_guidToReplace);
			Guid replacement = new Guid(_replacement);

			// Remove redirect if it already exists
			if (redirects.ContainsKey(guidToReplace))
			{
				Debug.Log("Removing redirect: " + guidToReplace);
				redirects.Remove(guidToReplace);
			}

			redirects.Add(guidToReplace, replacement);

			CheckNotify(guidToReplace);
		}

		protected void CheckNotify(Guid guid)
		{
			// Check if we have an entry for this guid. If we do, invoke the callback method
			if (notifies.ContainsKey(guid))
			{
				for (int i = 0; i < notifies[guid].Count; i++)
				{
					if (notifies[guid][i] != null)
					{
						notifies[guid][i].Invoke();
					}
				}

				// Callbacks are one-shot: the list is removed after running, so registering the
				// same id again later triggers nothing.
				notifies.Remove(guid);
			}
		}

		[PunRPC] public void ClearRedirections()
		{
			Debug.Log("Clearing redirects");
			// Pending notifies are left untouched.
			redirects.Clear();
		}

		public void ClearNetworkedRedirections()
		{
			pView.RPC("ClearRedirections", RpcTarget.All);
		}

		public void AddRegisterNotify(Guid guid, Action method)
		{
			Debug.Log("Will be notified for " + guid.ToString());

			// If this guid already has entries, add this new method to that list.
			if (notifies.ContainsKey(guid))
			{
				// Duplicates are kept, so the same method added twice runs twice.
				notifies[guid].Add(method);
			}
			// Otherwise create the value pair.
			else
			{
				List<Action> methods = new List<Action>();
				methods.Add(method);
				notifies.Add(guid, methods);
			}
		}
	}
}
