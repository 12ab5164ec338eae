using Game.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Programming
{
    public class OutputPoint : MonoBehaviour
    {
        //== FIELDS ==
        //The function or event that owns us.
        public MFunction owner_function;
        public MEvent owner_event;
        public MVariableBase owner_variable;
        public MComputerPort owner_computerport;

        //The link attached to this point.
        public List<MLink> connectedLinks = new List<MLink>();


        [HideInInspector]
        public IOType ioType; //Used to infer variable type for variable linking.

        [HideInInspector]
        public Type variableType; //Used whenever concrete variable side type is required for visual reference.

        //== INITIALIZATION == 
        public void SetIOType(IOType _ioType, Type type)
        {
            ioType = _ioType;
            variableType = type;

            //If we already have connected variables, delete them (prevent bad variable connections).
            List<MLink> links = new List<MLink>();
            links.AddRange(connectedLinks);
            for (int i = 0; i < links.Count; i++)
            {
                links[i].DestroyLink(false);
            }
        }

        //== SIGNAL PASSING ==
        public void ReceiveSignal()
        {
            //First pass the execution downstream.
            for (int i = 0; i < connectedLinks.Count; i++)
            {
                connectedLinks[i].ReceiveExecutionSignal();
            }
        }


        //== UTILITY FUNCTIONS ==
        public Guid GetOwnerGUID()
        {
            // Checks run in the order function, event, variable, computer port. The first owner
            // set wins.
            if(owner_function != null)
            {
                return owner_function.GUID;
            }
            else if (owner_event != null)
            {
                return owner_event.GUID;
            }
            else if (owner_variable != null)
            {
                return owner_variable.GUID;
            }
            else if (owner_computerport != null)
            {
                return owner_computerport.GUID;
            }

            //Final failsafe.
            Debug.LogWarning("GetOwnerGUID: could not identify owner!");
            return Guid.Empty;
        }

        public Vector3 GetConnectionPoint()
        {
            if(owner_function != null)
            {
                return owner_function.pLinkConnectionPoint;
            }
            else if (owner_event != null)
            {
                return owner_event.pLinkConnectionPoint;
            }
            else if (owner_variable != null)
            {
                return owner_variable.pLinkConnectionPoint_Output;
            }
            else if(owner_computerport != null)
            {
                return owner_computerport.pLinkConnectionPoint_Output;
            }

            //Final failsafe.
            return Vector3.zero;
        }

        /// <summary>
        /// Requires at least one link, as connectedLinks[0] is read without a check. Only the first
        /// link is followed at each step.
        /// </summary>
        public string GetDownstreamEntityOwnerName()
        {
            MLink firstLinkDownstream = connectedLinks[0];

            //While we are going through ports, we need to daisy chain all of the way to the final port going downstream.
            while (firstLinkDownstream.pDownstream.owner_computerport != null)
            {
                if (firstLinkDownstream.pDownstream.owner_computerport.outputPoint.connectedLinks.Count == 0)
                {
                    return null;
                }
                firstLinkDownstream = firstLinkDownstream.pDownstream.owner_computerport.outputPoint.connectedLinks[0];
            }

            //Now that we've gone down the rabbit ports, return the owner of the final function either variable or function.

            //If the object is a function (which has a ref to the object/virtualobject).
            if (firstLinkDownstream.pDownstream.owner_function != null)
            {
                //If we are just an entity.
                if(firstLinkDownstream.pDownstream.owner_function.ownerObject != null)
                {
                    return firstLinkDownstream.pDownstream.owner_function.ownerObject.pEntityName;
                }
                else if (firstLinkDownstream.pDownstream.owner_function.ownerVirtualObject != null)
                {
                    return firstLinkDownstream.pDownstream.owner_function.ownerVirtualObject.objectName;
                }
            }
            if (firstLinkDownstream.pDownstream.owner_variable != null)
            {
                //If we are just an entity.
                if (firstLinkDownstream.pDownstream.owner_variable.ownerObject != null)
                {
                    return firstLinkDownstream.pDownstream.owner_variable.ownerObject.pEntityName;
                }
                else if (firstLinkDownstream.pDownstream.owner_variable.ownerVirtualObject != null)
                {
                    return firstLinkDownstream.pDownstream.owner_variable.ownerVirtualObject.objectName;
                }
            }

            // Empty means the final target had no owner name, which is different from the null
            // returned for a broken port chain.
            return string.Empty;
        }

        public string GetDownstreamEntityName()
        {
            //This function has a different kind of useage to the above call, by only returning the function/event/value name. The above function should only be used
            //by functions and events that have either an object or virtualobject ref.

            MLink firstLinkDownstream = connectedLinks[0];

            //While we are going through ports, we need to daisy chain all of the way to the final port going downstream.
            while (firstLinkDownstream.pDownstream.owner_computerport != null)
            {
                //Failsafe.
                if (firstLinkDownstream.pDownstream.owner_computerport.outputPoint.connectedLinks.Count == 0)
                {
                    return null;
                }
                firstLinkDownstream = firstLinkDownstream.pDownstream.owner_computerport.outputPoint.connectedLinks[0];
            }

            //Now that we've gone down the rabbit ports, return the owner of the final function either variable or function.

            //If the object is a function (which has a ref to the object/virtualobject).
            if (firstLinkDownstream.pDownstream.owner_function != null)
            {
                return firstLinkDownstream.pDownstream.owner_function.pFunctionName;

            }
            else if (firstLinkDownstream.pDownstream.owner_variable != null)
            {
               return firstLinkDownstream.pDownstream.owner_variable.pVariableName;
               
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects every variable reachable downstream, fanning out across all links through
        /// computer ports. The result has no duplicates.
        /// </summary>
        public List<MVariableBase> GetDownstreamVariables()
        {
            List<MVariableBase> variables = new List<MVariableBase>();

            //First try on all of our output connections.
            for (int i = 0; i < connectedLinks.Count; i++)
            {
                List<MVariableBase> newVariables = GetDownstreamVariables(connectedLinks[i], variables);
                for (int currentVariableIndex = 0; currentVariableIndex < newVariables.Count; currentVariableIndex++)
                {
                    if (!variables.Contains(newVariables[currentVariableIndex]))
                    {
                        variables.Add(newVariables[currentVariableIndex]);
                    }
                }
            }

            return variables;
        }

        /// <summary>
        /// The same list is passed down and filled in place, so the returned list is varList
        /// itself. The merge loops only re-check entries already added.
        /// </summary>
        protected List<MVariableBase> GetDownstreamVariables(MLink link, List<MVariableBase> varList)
        {
            if (link.pDownstream.owner_variable != null)
            {
                //Add us if we are not already in the list.
                if (!varList.Contains(link.pDownstream.owner_variable))
                {
                    varList.Add(link.pDownstream.owner_variable);
                }
            }
            else if (link.pDownstream.owner_computerport != null)
            {
                //Go through all of our links.
                for (int i = 0; i < link.pDownstream.owner_computerport.outputPoint.connectedLinks.Count; i++)
                {
                    List<MVariableBase> newVariables = GetDownstreamVariables(link.pDownstream.owner_computerport.outputPoint.connectedLinks[i], varList);
                    for (int currentVariableIndex = 0; currentVariableIndex < newVariables.Count; currentVariableIndex++)
                    {
                        if (!varList.Contains(newVariables[currentVariableIndex]))
                        {
                            varList.Add(newVariables[currentVariableIndex]);
                        }
                    }
                }
            }

            return varList;
        }
    }
}
