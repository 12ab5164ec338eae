/*
 * Holds one double-precision number for the programming system, raising onValueChanged only when
 * the stored value changes. It shows the number in invariant-culture text. The value can be pulled
 * from an upstream dynamic variable and saved to and loaded from a JSON save class. Replication
 * goes through its own owner, or through the wrapping dynamic variable's owner when it serves as
 * that variable's inner value.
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
    public class MVariable_Number : MVariable<double>
    {




        public override double GetValue()
        {
            return value;
        }

        public override void SetValue(double newValue, bool replicate = false)
        {
            // Change detection uses !=, so a listener fires only on a different value. Since NaN
            // never equals itself, storing NaN fires every time.
            double _oldVal = value;
            value = newValue;

            if (value != _oldVal)
            {
                if(onValueChanged != null)
                    onValueChanged();
            }

            if (replicate)
                ReplicateValue();
        }

        //UI

        public override string GetFriendlyType()
        {
            return "Number";
        }

        public override string GetFriendlyValue()
        {
            // The invariant culture keeps a period as decimal separator, so 2.5 shows as "2.5"
            // whatever the system culture is.
            return value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }






        //Link Interactions

        protected override void PullInputUpstreamValue()
        {
            base.PullInputUpstreamValue();

            if (inputPoint == null)
                return;

            MVariableBase up_var = inputPoint.GetUpstreamVariable();
            if (up_var != null)
            {
                if (up_var is MVariable_Dynamic)
                {
                    MVariable_Dynamic dynVar = up_var as MVariable_Dynamic;
                    if (dynVar != null)
                    {
                        // The cast unboxes, so it only succeeds while the upstream dynamic wraps a
                        // number holding a double. Passing false keeps the pull local.
                        SetValue((double)dynVar.GetValue(), false);
                    }
                }
            }
        }




        //Saving & Loading

        public override MVariable_Base_Save GetSaveClass()
        {
            return new MVariable_Number_Save(GUID.ToString(), variableName, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority, value);
        }

        public override void Load(MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            base.Load(saveClass, _saveString, _parentPath);

            MVariable_Number_Save mVariable_save = null;

            try
            {
                // Parses the same string as the exact subtype to reach the number. A parse
                // exception is caught and logged, and the current value is then kept.
                mVariable_save = JsonUtility.FromJson<MVariable_Number_Save>(_saveString);
            }
            catch
            {
                Debug.LogWarning("Error getting exact variable type save");
            }

            if (mVariable_save != null)
            {
                // Passing true sends the loaded value to other clients.
                SetValue(mVariable_save.value, true);
            }
        }


        //Network Replication

        public override void ReplicateValue(int rpcType = -1)
        {
            // When a dynamic variable wraps this number, it sends through that dynamic's owner
            // object or computer. Each owner reference that is set gets the call.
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
