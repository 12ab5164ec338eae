/*
 * Stores an MColor value. Setting it raises onValueChanged only on a real change, and it
 * replicates when asked. The colour is saved and sent over the network as its int cast, and it can
 * be pulled from a dynamic upstream variable.
 */
using Game.EntityFramework;
using Game.Saving;
using Game.Utilities;
using UnityEngine;

namespace Game.Programming
{
    public class MVariable_Color : MVariable<MColor>
    {
        public override MColor GetValue()
        {
            return value;
        }

        /// <summary>
        /// Replication runs whenever replicate is true, even when the colour didn't change; the
        /// change callback fires only on a difference.
        /// </summary>
        public override void SetValue(MColor newValue, bool replicate = true)
        {
            MColor oldVal = value;

            value = newValue;

            if (value != oldVal)
            {
                if(onValueChanged != null)
                    onValueChanged();
            }

            if (replicate)
                ReplicateValue();
        }

        public override string GetFriendlyType()
        {
            return "Color";
        }

        /// <summary>
        /// Two colours get spaced display names, and all others fall back to value.ToString().
        /// </summary>
        public override string GetFriendlyValue()
        {
            if (value == MColor.DeepBlue)
            {
                return "Dark Blue";
            }
            else if (value == MColor.LightBlue)
            {
                return "Light Blue";
            }
            return value.ToString();
        }

        /// <summary>
        /// After the base pull, only a dynamic upstream variable is read here, and its value is
        /// cast to MColor. Passing false keeps a pulled value from being replicated again.
        /// </summary>
        protected override void PullInputUpstreamValue()
        {
            base.PullInputUpstreamValue();

            if (inputPoint == null)
                return;

            MVariableBase upstreamVar = inputPoint.GetUpstreamVariable();

            if (upstreamVar != null)
            {
                if (upstreamVar is MVariable_Dynamic)
                {
                    MVariable_Dynamic dynVar = (MVariable_Dynamic)upstreamVar;
                    if (dynVar != null)
                    {
                        SetValue((MColor)dynVar.GetValue(), false);
                    }
                }
            }
        }

        public override MVariable_Base_Save GetSaveClass()
        {
            return new MVariable_Color_Save(GUID.ToString(), variableName, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority, (int)value);
        }

        /// <summary>
        /// Re-parses the string as the colour save type; if parsing fails it logs a warning and
        /// keeps the current colour. The restore uses the default replicate flag, so it replicates.
        /// </summary>
        public override void Load(MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            base.Load(saveClass, _saveString, _parentPath);

            MVariable_Color_Save savedVar = null;

            try
            {
                savedVar = JsonUtility.FromJson<MVariable_Color_Save>(_saveString);
            }
            catch
            {
                Debug.LogWarning("Error getting exact variable type save");
            }

            if (savedVar != null)
            {
                SetValue((MColor)savedVar.value);
            }
        }

        /// <summary>
        /// Sends the colour as an int together with its type, entity index and variable index,
        /// which the receiving owner resolves. It routes through the dynamic parent's owner when
        /// the variable is nested.
        /// </summary>
        public override void ReplicateValue(int rpcType = -1)
        {
            if (parentDynamicVar == null)
            {
                if (ownerObject != null)
                {
                    ownerObject.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), (int)value);
                }
                if (ownerVirtualObject != null)
                {
                    ownerVirtualObject.ownerComputer.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), (int)value);
                }
                return;
            }

            if (parentDynamicVar.ownerObject != null)
            {
                parentDynamicVar.ownerObject.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), (int)value);
            }
            if (parentDynamicVar.ownerVirtualObject != null)
            {
                parentDynamicVar.ownerVirtualObject.ownerComputer.ReplicateVariableValue(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), (int)value);
            }
        }
    }
}
