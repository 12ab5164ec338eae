/*
 * Stores a string value for the visual programming system. It raises onValueChanged only when the
 * text actually changes and can take its text from a connected dynamic variable. It saves and
 * restores itself through a text-specific save record. It sends its value through the computer of
 * whichever object or virtual object owns it. Load and SetValue with replicate set to true both
 * end in ReplicateValue.
 */
using UnityEngine;
using Photon.Pun;

namespace Game.Programming
{
    public class MVariable_Text : MVariable<string>
    {
        public override string GetValue()
        {
            return value;
        }

        /// <summary>
        /// Listeners run only when the new string differs by value, so writing "a" over "a" raises
        /// nothing. Replication ignores that check and runs whenever replicate is true.
        /// </summary>
        public override void SetValue(string newValue, bool replicate = false)
        {
            string oldValue = value;
            value = newValue;
            if (value != oldValue && onValueChanged != null)
            {
                onValueChanged();
            }

            if (replicate) { ReplicateValue(); }
        }

        public override string GetFriendlyType()
        {
            return "Text";
        }

        public override string GetFriendlyValue()
        {
            // Null and the empty string both display as the same placeholder.
            if(value == string.Empty || value == null) { return "<Empty>"; }
            return value;
        }

        protected override void PullInputUpstreamValue()
        {
            base.PullInputUpstreamValue();

            if (inputPoint == null) { return; }

            MVariableBase otherVar = inputPoint.GetUpstreamVariable();
            // Only a dynamic variable upstream is read here. Its value must be a string or null,
            // because the cast throws otherwise. The value is applied locally without replicating.
            if (otherVar != null && otherVar is MVariable_Dynamic)
            {
                MVariable_Dynamic otherVar_D = (MVariable_Dynamic)otherVar;
                if (otherVar_D != null)
                {
                    SetValue((string)otherVar_D.GetValue(), false);
                }
            }
        }
        
        public override Saving.MVariable_Base_Save GetSaveClass()
        {
            return new Saving.MVariable_Text_Save(GUID.ToString(), variableName, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority, value);
        }

        public override void Load(Saving.MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            base.Load(saveClass, _saveString, _parentPath);

            Saving.MVariable_Text_Save textSave = null;
            try
            {
                // The same JSON is parsed again as the text record to reach its value field. If
                // parsing fails, a warning is logged and the current value is kept.
                textSave = JsonUtility.FromJson<Saving.MVariable_Text_Save>(_saveString);
            }
            catch { Debug.LogWarning("Error getting exact variable type save"); }

            if(textSave != null)
            {
                SetValue(textSave.value, true);
            }
        }

        public override void ReplicateValue(int rpcType = -1)
        {
            // When this variable sits inside a dynamic variable, it sends through the parent's
            // owners, but it still uses its own type and indices. The owner object and the owner
            // virtual object are checked separately, so each one that is set sends.
            if (parentDynamicVar == null)
            {
                if (ownerObject != null)
                {
                    ownerObject.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
                }

                if (ownerVirtualObject != null)
                {
                    ownerVirtualObject.ownerComputer.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
                }
            }
            else
            {
                if (parentDynamicVar.ownerObject != null)
                {
                    parentDynamicVar.ownerObject.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
                }

                if (parentDynamicVar.ownerVirtualObject != null)
                {
                    parentDynamicVar.ownerVirtualObject.ownerComputer.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), value);
                }
            }
        }
    }
}
