/*
 * Holds a percentage as a float that SetValue keeps within 0 to 100, raising onValueChanged only
 * when the clamped value changes. It shows the value rounded to one decimal with a percent sign.
 * The value can be pulled from an upstream dynamic variable and saved to and loaded from a JSON
 * save class. Replication goes through its own owner, or through the wrapping dynamic variable's
 * owner.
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
    public class MVariable_Percentage : MVariable<float>
    {



        public override float GetValue()
        {
            return value;
        }

        public override void SetValue(float newValue, bool replicate = false)
        {
            // Every write passes through this clamp, including loads and link pulls, so 150 is
            // stored as 100 and -5 as 0. Because the clamp happens before the comparison, writing
            // 150 over a stored 100 fires no change event.
            newValue = Mathf.Clamp(newValue, 0f, 100f);

            float _oldVal = value;
            value = newValue;

            if (value != _oldVal)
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
            return "Percentage";
        }

        public override string GetFriendlyValue()
        {
            // Rounds to one decimal place: 33.333 becomes 333.33, then 333, then 33.3, shown as
            // "33.3%". ToString here uses the current culture.
            return ((Mathf.Round(value * 10f) / 10f)).ToString() + "%";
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
                        // percentage holding a float. The clamp in SetValue then applies to the
                        // pulled value.
                        SetValue((float)dynVar.GetValue(), false);
                    }
                }
            }
        }




        //Saving & Loading

        public override MVariable_Base_Save GetSaveClass()
        {
            return new MVariable_Percentage_Save(GUID.ToString(), variableName, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority, value);
        }

        public override void Load(MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            base.Load(saveClass, _saveString, _parentPath);

            MVariable_Percentage_Save mVariable_save = null;

            try
            {
                // Parses the same string as the exact subtype to reach the percentage. A parse
                // exception is caught and logged, and the current value is then kept.
                mVariable_save = JsonUtility.FromJson<MVariable_Percentage_Save>(_saveString);
            }
            catch
            {
                Debug.LogWarning("Error getting exact variable type save");
            }

            if (mVariable_save != null)
            {
                // The loaded value is clamped like any other write, and passing true sends it to
                // other clients.
                SetValue(mVariable_save.value, true);
            }
        }


        //Network Replication

        public override void ReplicateValue(int rpcType = -1)
        {
            // When a dynamic variable wraps this percentage, it sends through that dynamic's owner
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
