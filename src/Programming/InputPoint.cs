/*
 * Represents an input connector on a programming element. A function, variable or computer port
 * owns it, links attach to it in connectedLinks, and RecieveSignal fires onSignalRecieved. The
 * upstream queries follow the first connected link backward; while the source is a computer port,
 * they jump to the first link on that port's own input point, until they reach a non-port source.
 * They then return that source's variable, its name or its owner's name.
 */
using Game.Player;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Programming
{
    public class InputPoint : MonoBehaviour
    {
        public delegate void SignalRecieve();

        public SignalRecieve onSignalRecieved;
        /// <summary>
        /// The getters below check owner_function, then owner_variable, then owner_computerport,
        /// and use the first that is set.
        /// </summary>
        public MFunction owner_function;
        public MVariableBase owner_variable;
        public MComputerPort owner_computerport;
        /// <summary>
        /// The upstream queries only ever follow the first entry.
        /// </summary>
        public List<MLink> connectedLinks = new List<MLink>();
        [HideInInspector] public IOType ioType;
        [HideInInspector] public Type variableType;

        /// <summary>
        /// Changing the type disconnects every link. The loop runs over a copy so it is not
        /// disturbed if DestroyLink changes connectedLinks.
        /// </summary>
        public void SetIOType(IOType _ioType, Type type)
        {
            ioType = _ioType;
            variableType = type;
            List<MLink> l = new List<MLink>();
            l.AddRange(connectedLinks);
            for (int i = 0; i < l.Count; i++)
            {
                l[i].DestroyLink(false);
            }
        }

        /// <summary>
        /// Returns null when this point has no links, or when a port along the chain has none. At a
        /// function or event source, the result is that source's owner_variable, which can be null.
        /// For example, with variable → port → this point, the port hop leads back to the variable.
        /// </summary>
        public virtual MVariableBase GetUpstreamVariable()
        {
            if (connectedLinks.Count == 0) return null;
            MLink link = connectedLinks[0];
            while (link.pUpstream.owner_computerport != null)
            {
                if (link.pUpstream.owner_computerport.inputPoint.connectedLinks.Count == 0) return null;
                link = link.pUpstream.owner_computerport.inputPoint.connectedLinks[0];
            }
            return link.pUpstream.owner_variable;
        }

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public virtual void RecieveSignal()
        {
            if (onSignalRecieved != null) onSignalRecieved();
        }

        /// <summary>
        /// Falls back to Guid.Empty, with a warning, when no owner is set.
        /// </summary>
        public Guid GetOwnerGUID()
        {
            if (owner_function != null) return owner_function.GUID;
            if (owner_variable != null) return owner_variable.GUID;
            if (owner_computerport != null) return owner_computerport.GUID;
            Debug.LogWarning("GetOwnerGUID: could not identify owner!");
            return Guid.Empty;
        }

        /// <summary>
        /// Functions supply pLinkConnectionPoint, while variables and ports supply their _Input
        /// point; the result is Vector3.zero when no owner is set.
        /// </summary>
        public Vector3 GetConnectionPoint()
        {
            if (owner_function != null) return owner_function.pLinkConnectionPoint;
            if (owner_variable != null) return owner_variable.pLinkConnectionPoint_Input;
            if (owner_computerport != null) return owner_computerport.pLinkConnectionPoint_Input;
            return Vector3.zero;
        }

        /// <summary>
        /// Reads connectedLinks[0] directly, so at least one link is required. For a function,
        /// event or variable source, the owning entity's pEntityName is preferred over the owning
        /// virtual object's objectName. Returns null if a port chain ends without links, and an
        /// empty string if no name is found.
        /// </summary>
        public string GetUpstreamEntityOwnerName()
        {
            MLink link = connectedLinks[0];
            while (link.pUpstream.owner_computerport != null)
            {
                if (link.pUpstream.owner_computerport.inputPoint.connectedLinks.Count == 0) return null;
                link = link.pUpstream.owner_computerport.inputPoint.connectedLinks[0];
            }

            if (link.pUpstream.owner_function != null)
            {
                if (link.pUpstream.owner_function.ownerObject != null)
                {
                    return link.pUpstream.owner_function.ownerObject.pEntityName;
                }
                if (link.pUpstream.owner_function.ownerVirtualObject != null)
                {
                    return link.pUpstream.owner_function.ownerVirtualObject.objectName;
                }
            }
            if (link.pUpstream.owner_event != null)
            {
                if (link.pUpstream.owner_event.ownerObject != null)
                {
                    return link.pUpstream.owner_event.ownerObject.pEntityName;
                }
                if (link.pUpstream.owner_event.ownerVirtualObject != null)
                {
                    return link.pUpstream.owner_event.ownerVirtualObject.objectName;
                }
            }
            if (link.pUpstream.owner_variable != null)
            {
                if (link.pUpstream.owner_variable.ownerObject != null)
                {
                    return link.pUpstream.owner_variable.ownerObject.pEntityName;
                }
                if (link.pUpstream.owner_variable.ownerVirtualObject != null)
                {
                    return link.pUpstream.owner_variable.ownerVirtualObject.objectName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Same walk as above, but returns the source element's own function, event or variable
        /// name rather than its owner's.
        /// </summary>
        public string GetUpstreamEntityName()
        {
            MLink link = connectedLinks[0];
            while (link.pUpstream.owner_computerport != null)
            {
                if (link.pUpstream.owner_computerport.inputPoint.connectedLinks.Count == 0) return null;
                link = link.pUpstream.owner_computerport.inputPoint.connectedLinks[0];
            }

            if (link.pUpstream.owner_function != null)
            {
                return link.pUpstream.owner_function.pFunctionName;
            }
            if (link.pUpstream.owner_event != null)
            {
                return link.pUpstream.owner_event.pEventName;
            }
            if (link.pUpstream.owner_variable != null)
            {
                return link.pUpstream.owner_variable.pVariableName;
            }
            return string.Empty;
        }
    }
}
