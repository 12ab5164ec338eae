/*
 * Holds one true/false value for the programming system. It raises onValueChanged only when the
 * stored value actually flips, and it sends the value over the network when asked. The value can
 * be pulled from an upstream dynamic variable and written to and read back from a JSON save class.
 * Replication goes through its own owner, or through the dynamic variable's owner when a dynamic
 * variable wraps it as its concrete inner value.
 */
using UnityEngine;
using UnityEngine.UI;

using Game;

using Game.Utilities;

using TMPro;

using Game.Saving;


using Photon.Pun;

namespace Game.Programming
{
    public class MVariable_Conditional : MVariable<bool>
    {




        public override bool GetValue()
        {
            return value;
        }

        public override void SetValue(bool newValue, bool replicate = false)
        {
            // The old value is kept so listeners fire only on a real change. Replication below
            // still runs whenever it is requested, even if the value stayed the same.
            bool _oldVal = value;
            value = newValue;

            if(value != _oldVal)
            {
                if (onValueChanged != null)
                    onValueChanged();
            }

            if (replicate)
                ReplicateValue();
        }



        //UI

        public override string GetFriendlyType()
        {
            return "Conditional";
        }

        public override string GetFriendlyValue()
        {
            return value ? "True" : "False";
        }






        //Link Interactions

        protected override void PullInputUpstreamValue()
        {
            base.PullInputUpstreamValue();

            // Without an input point there is no link to read from, so the value stays as it is.
            if (inputPoint == null)
                return;

            MVariableBase up_var = inputPoint.GetUpstreamVariable();
            if (up_var != null)
            {
                if (up_var is MVariable_Dynamic)
                {
                    MVariable_Dynamic dynVar = up_var as MVariable_Dynamic;
                    if(dynVar != null)
                    {
                        // The cast unboxes the object that the dynamic's GetValue returns, so it
                        // only succeeds while that dynamic wraps a conditional; any other inner
                        // type, or none, makes it throw. Passing false keeps a pull along a link
                        // local instead of broadcasting it.
                        SetValue((bool)dynVar.GetValue(), false);
                    }
                }
            }
        }




        //Saving & Loading

        public override MVariable_Base_Save GetSaveClass()
        {
            return new MVariable_Conditional_Save(GUID.ToString(), variableName, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority, value);
        }

        public override void Load(MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            base.Load(saveClass, _saveString, _parentPath);

            MVariable_Conditional_Save mVariable_save = null;

            try
            {
                // base.Load has already applied the shared fields. The same string is parsed again
                // as the exact subtype to reach the boolean. A parse exception is caught and
                // logged, which leaves mVariable_save null.
                mVariable_save = JsonUtility.FromJson<MVariable_Conditional_Save>(_saveString);
            }
            catch
            {
                Debug.LogWarning("Error getting exact variable type save");
            }

            if(mVariable_save != null)
            {
                // Passing true sends the loaded value to other clients as part of loading.
                SetValue(mVariable_save.value, true);
                return;
            }

            Debug.LogWarning("Failed to load specific save class");
        }


        //Network Replication

        public override void ReplicateValue(int rpcType = -1)
        {
            // A conditional wrapped by a dynamic variable has parentDynamicVar set. It then sends
            // through the dynamic's owner object or owning computer rather than its own, and each
            // owner reference that is set gets the call.
            if (parentDynamicVar == null)
            {
                if (ownerObject != null)
                    ownerObject.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
                if (ownerVirtualObject != null)
                    ownerVirtualObject.ownerComputer.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
            }
            else
            {
                if (parentDynamicVar.ownerObject != null)
                    parentDynamicVar.ownerObject.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
                if (parentDynamicVar.ownerVirtualObject != null)
                    parentDynamicVar.ownerVirtualObject.ownerComputer.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
            }
        }
    }
}
