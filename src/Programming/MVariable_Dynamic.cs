/*
 * Acts as a variable whose concrete type is chosen at run time: it wraps one inner conditional,
 * number, text, percentage or color variable. Reads, writes, change events, link traffic, visuals,
 * saving and network replication are forwarded to that inner variable. SetSpecifiedType is the
 * hub: it swaps the inner variable, retypes both link points, relays the inner onValueChanged into
 * this one, refreshes visuals and replicates the new type. Until a type is set, values read as
 * null and the friendly text says Unspecified, while hovering a link over the ports previews the
 * other port's type colour. Saving writes the inner variable's save file into a SpecifiedVariable
 * subfolder, and loading restores the type before reloading that file.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using Game;

using Game.Utilities;

using TMPro;

using Game.Saving;


using Photon.Pun;

namespace Game.Programming
{
    public class MVariable_Dynamic : MVariable<object>
    {








        /// <summary>
        /// The concrete inner variable, or null when no type or an unhandled type is set. GetVar
        /// hands it to links so they deal with a typed variable rather than this wrapper.
        /// </summary>
        public MVariableBase specifiedVariable;
        /// <summary>
        /// The type last passed to SetSpecifiedType, kept even when no inner variable could be
        /// built for it. GetValue, SetValue, pull and push all branch on it.
        /// </summary>
        public System.Type specifiedVariableType;

        /// <summary>
        /// Raised after each real type change, once the inner variable, link points and visuals are
        /// updated.
        /// </summary>
        public System.Action specifiedTypeChanged;
        public virtual void SetSpecifiedType(System.Type type)
        {
            // Re-selecting the current type returns early, so the existing inner variable and its
            // value survive. Nothing below runs in that case, not even replication.
            if (type == specifiedVariableType)
                return;

            if(specifiedVariable != null)
            {
                // Unhooks the outgoing inner variable so its later changes no longer reach this
                // variable's listeners.
                specifiedVariable.onValueChanged -= SpecifiedVariableValueChange;
            }











            // Both link points take the new type before the inner variable is built, even for a
            // type that none of the branches below handle.
            inputPoint.SetIOType(IOType.Variable, type);
            outputPoint.SetIOType(IOType.Variable, type);

            // After the early return above this test always holds. Each branch builds a brand-new
            // inner variable, so switching type discards the previous value.
            if (specifiedVariableType != type)
            {
                if (type == typeof(MVariable_Conditional))
                {
                    specifiedVariable = new MVariable_Conditional();
                    ((MVariable_Conditional)specifiedVariable).SetupVariable_Wrapped();
                }
                else if (type == typeof(MVariable_Number))
                {
                    specifiedVariable = new MVariable_Number();
                    ((MVariable_Number)specifiedVariable).SetupVariable_Wrapped();
                }
                else if (type == typeof(MVariable_Text))
                {
                    specifiedVariable = new MVariable_Text();
                    ((MVariable_Text)specifiedVariable).SetupVariable_Wrapped();
                }
                else if (type == typeof(MVariable_Percentage))
                {
                    specifiedVariable = new MVariable_Percentage();
                    ((MVariable_Percentage)specifiedVariable).SetupVariable_Wrapped();
                }
                else if (type == typeof(MVariable_Color))
                {
                    specifiedVariable = new MVariable_Color();
                    ((MVariable_Color)specifiedVariable).SetupVariable_Wrapped();
                }
                else
                {
                    // Any other type leaves no inner variable. GetValue then returns null,
                    // SetValue logs a warning, and the save and replication type code becomes -1.
                    specifiedVariable = null;
                }
            }



            if(specifiedVariable != null)
            {
                // Setting the parent makes the inner variable replicate through this variable's
                // owner. The subscription relays its value changes through
                // SpecifiedVariableValueChange.
                specifiedVariable.parentDynamicVar = this;
                specifiedVariable.onValueChanged += SpecifiedVariableValueChange;
            }

            specifiedVariableType = type;

            UpdateVisuals();
            if(specifiedTypeChanged != null)
                specifiedTypeChanged();

            // Sends the new type code together with the current value to other clients.
            ReplicateValue();
        }



        /// <summary>
        /// Links call this to reach the typed variable; with no inner variable they get the dynamic
        /// itself.
        /// </summary>
        public override MVariableBase GetVar()
        {
            if (specifiedVariable != null)
            {
                return specifiedVariable;
            }
            return this;
        }



        public override object GetValue()
        {
            // Nothing can be read until a type with an inner variable is chosen.
            if (specifiedVariable == null)
                return null;



            // Each branch casts to the concrete subtype and boxes its value. For example, a number
            // inner variable holding 3 returns a boxed double 3.
            if(specifiedVariableType == typeof(MVariable_Conditional))
            {
                return ((MVariable_Conditional)specifiedVariable).GetValue();
            }
            else if (specifiedVariableType == typeof(MVariable_Number))
            {
                return ((MVariable_Number)specifiedVariable).GetValue();
            }
            else if (specifiedVariableType == typeof(MVariable_Text))
            {
                return ((MVariable_Text)specifiedVariable).GetValue();
            }
            else if (specifiedVariableType == typeof(MVariable_Percentage))
            {
                return ((MVariable_Percentage)specifiedVariable).GetValue();
            }
            else if (specifiedVariableType == typeof(MVariable_Color))
            {
                return ((MVariable_Color)specifiedVariable).GetValue();
            }


            return null;
        }

        public override void SetValue(object newValue, bool replicate)
        {
            if (specifiedVariable != null)
            {
                // Each branch unboxes newValue, so it must be boxed as exactly the inner type's
                // value type: bool, double, string, float or MColor. A boxed int passed for a
                // number throws, even though int converts to double.
                if (specifiedVariableType == typeof(MVariable_Conditional))
                {
                    ((MVariable_Conditional)specifiedVariable).SetValue((bool)newValue, replicate);
                }
                else if (specifiedVariableType == typeof(MVariable_Number))
                {
                    ((MVariable_Number)specifiedVariable).SetValue((double)newValue, replicate);
                }
                else if (specifiedVariableType == typeof(MVariable_Text))
                {
                    ((MVariable_Text)specifiedVariable).SetValue((string)newValue, replicate);
                }
                else if (specifiedVariableType == typeof(MVariable_Percentage))
                {
                    ((MVariable_Percentage)specifiedVariable).SetValue((float)newValue, replicate);
                }
                else if (specifiedVariableType == typeof(MVariable_Color))
                {
                    ((MVariable_Color)specifiedVariable).SetValue((MColor)newValue, replicate);
                }
                else
                {
                    // An unmatched type returns before the replication step below, so nothing is
                    // sent.
                    Debug.LogWarning("Dynamic variable type not accounted for!");
                    return;
                }
            }

            // When replicate is true, the inner variable has already sent its value through this
            // variable's owner, and this call sends the dynamic's type code and value as well.
            // With no inner variable only this call runs, sending -1 and null.
            if(replicate)
                ReplicateValue();
        }



        //UI

        public override string GetFriendlyType()
        {
            if(specifiedVariable != null)
            {
                // Wraps the inner variable's type name, e.g. "Dynamic (Number)".
                return "Dynamic (" + specifiedVariable.GetFriendlyType() + ")";
            }
            return "Dynamic (Unspecified)";
        }

        public override string GetFriendlyValue()
        {
            if(specifiedVariable != null)
            {
                return specifiedVariable.GetFriendlyValue();
            }
            return "Unspecified";
        }



        protected override void UpdateVisuals(Transform _varModel, bool overrideVisuals = false, IOType ioTypeOverride = IOType.Execute, System.Type varTypeOverride = null)
        {

            // Starts from the dynamic's own type so an unset variable shows its own colours; a set
            // inner type takes over from it.
            System.Type visualsType = this.GetType();

            if (specifiedVariable != null)
            {
                visualsType = specifiedVariable.GetType();
            }
            IOType visualsIOType = IOType.Variable;

            // Link hovering passes the other port's IO kind and variable type to preview what this
            // port would become. Both replace the real ones for this call only.
            if (overrideVisuals)
            {
                visualsIOType = ioTypeOverride;
                visualsType = varTypeOverride;
            }

            if (intObj_Combined != null)
            {
                // The three interactable outlines share one colour from ProgrammingVisuals; an
                // outline whose interactable is absent is skipped.
                intObj_Combined.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(visualsIOType, visualsType);
            }
            if (intObj_Input != null)
            {
                intObj_Input.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(visualsIOType, visualsType);
            }
            if (intObj_Output != null)
            {
                intObj_Output.outlineColor = Singleton<ProgrammingVisuals>.Instance.GetTypeColor(visualsIOType, visualsType);
            }

            //Object instance
            if (ownerObject != null)
            {
                //Combine Port
                _varModel.transform.Find("VariablePort_Combined/placeholder_port_small/Face").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);

                //Enlarged Model
                enlargedModel.transform.Find("circularindicator_whole").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial_Overall(visualsIOType, visualsType);
            }

            //Virtual Object instance
            if (ownerVirtualObject != null)
            {
                // On a virtual object, an unset variable that is not being previewed keeps its
                // inner faces in the type colour and shows its outer faces with the unlit
                // execution material. A set or previewed type colours all four faces.
                if (specifiedVariable != null || overrideVisuals)
                {
                    //Output Variable
                    _varModel.transform.Find("MiniPort_Output/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);
                    _varModel.transform.Find("MiniPort_Output/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);

                    //Input Variable
                    _varModel.transform.Find("MiniPort_Input/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);
                    _varModel.transform.Find("MiniPort_Input/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);
                }
                else
                {
                    //Output Variable
                    _varModel.transform.Find("MiniPort_Output/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);
                    _varModel.transform.Find("MiniPort_Output/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.execution_unlit_mat;

                    //Input Variable
                    _varModel.transform.Find("MiniPort_Input/computer_miniport/Face_Inner").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.GetTypeMaterial(visualsIOType, visualsType);
                    _varModel.transform.Find("MiniPort_Input/computer_miniport/Face_Outer").GetComponent<MeshRenderer>().material = Singleton<ProgrammingVisuals>.Instance.execution_unlit_mat;
                }
            }
        }



        protected override void Hovered_Combined()
        {
            base.Hovered_Combined();

            // Hover previews only apply in programming mode while a link is being dragged.
            if (!Singleton<ProgrammingManager>.Instance.programmingMode)
                return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                // The drag may have started from either side: an input heading for this output, or
                // an output heading for this input. Either valid pairing allows the preview.
                if (Singleton<LinkManager>.Instance.IsLinkValid(outputPoint, Singleton<LinkManager>.Instance.pStartInput) || Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint))
                {
                    // Only an unset variable previews, since a set one already shows its real
                    // type.
                    if (specifiedVariable == null)
                    {
                        // When both pairings are valid, the dragged output's type is the one
                        // previewed.
                        if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint))
                            UpdateVisuals(true, Singleton<LinkManager>.Instance.pStartOutput.ioType, Singleton<LinkManager>.Instance.pStartOutput.variableType);
                        else
                            UpdateVisuals(true, Singleton<LinkManager>.Instance.pStartInput.ioType, Singleton<LinkManager>.Instance.pStartInput.variableType);
                    }
                }
            }
        }

        protected override void Combined_HoverEnd()
        {
            base.Combined_HoverEnd();

            // Leaving the port restores the real type's visuals, undoing any preview made while
            // hovering.
            UpdateVisuals();
        }







        protected override void Hovered_Input()
        {
            base.Hovered_Input();

            if (!Singleton<ProgrammingManager>.Instance.programmingMode)
                return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                if (Singleton<LinkManager>.Instance.IsLinkValid(Singleton<LinkManager>.Instance.pStartOutput, inputPoint))
                {
                    // Marks the input as a valid drop target with a green "finish link" prompt.
                    intObj_Input.SetActionTitle("<color=#44DB45>finish link</color>");
                    intObj_Input.interactable = true;

                    if (specifiedVariable == null)
                    {
                        UpdateVisuals(true, Singleton<LinkManager>.Instance.pStartOutput.ioType, Singleton<LinkManager>.Instance.pStartOutput.variableType);
                    }
                }
            }
        }

        protected override void Input_HoverEnd()
        {
            base.Input_HoverEnd();

            UpdateVisuals();
        }




        protected override void Hovered_Output()
        {
            base.Hovered_Output();

            if (!Singleton<ProgrammingManager>.Instance.programmingMode)
                return;

            if (Singleton<LinkManager>.Instance.isLinking)
            {
                // Mirror of the input case: this output can finish a link that was dragged from an
                // input.
                if (Singleton<LinkManager>.Instance.IsLinkValid(outputPoint, Singleton<LinkManager>.Instance.pStartInput))
                {
                    intObj_Output.SetActionTitle("<color=#44DB45>finish link</color>");
                    intObj_Output.interactable = true;

                    if (specifiedVariable == null)
                    {
                        UpdateVisuals(true, Singleton<LinkManager>.Instance.pStartInput.ioType, Singleton<LinkManager>.Instance.pStartInput.variableType);
                    }
                }
            }
        }

        protected override void Output_HoverEnd()
        {
            base.Output_HoverEnd();

            UpdateVisuals();
        }

        




        //Link Interactions

        protected override void PullInputUpstreamValue()
        {
            // Unlike the fixed-type variables, this does not call the base pull. It copies the
            // upstream value into the inner variable by casting the upstream's GetVar result to
            // the same subtype, so a wrapped upstream contributes its inner variable. The upstream
            // must be of the matching concrete kind, or the cast throws.
            if (specifiedVariableType != null)
            {
                MVariableBase up_var = inputPoint.GetUpstreamVariable();
                if (up_var != null)
                {
                    if (specifiedVariableType == typeof(MVariable_Conditional))
                    {
                        ((MVariable_Conditional)specifiedVariable).SetValue(((MVariable_Conditional)up_var.GetVar()).pValue, false);
                    }
                    else if (specifiedVariableType == typeof(MVariable_Number))
                    {
                        ((MVariable_Number)specifiedVariable).SetValue(((MVariable_Number)up_var.GetVar()).pValue, false);
                    }
                    else if (specifiedVariableType == typeof(MVariable_Text))
                    {
                        ((MVariable_Text)specifiedVariable).SetValue(((MVariable_Text)up_var.GetVar()).pValue, false);
                    }
                    else if (specifiedVariableType == typeof(MVariable_Percentage))
                    {
                        ((MVariable_Percentage)specifiedVariable).SetValue(((MVariable_Percentage)up_var.GetVar()).pValue, false);
                    }
                    else if (specifiedVariableType == typeof(MVariable_Color))
                    {
                        ((MVariable_Color)specifiedVariable).SetValue(((MVariable_Color)up_var.GetVar()).pValue, false);
                    }
                    else
                    {
                        // An unmatched type is logged, and the inner value stays unchanged.
                        Debug.LogWarning("Dynamic variable type not accounted for!");
                    }
                }
            }
        }


        public override void PushValueDownstream()
        {
            // Nothing is pushed until a type with an inner variable is set.
            if (specifiedVariable == null)
                return;
            List<MVariableBase> mVariables = outputPoint.GetDownstreamVariables();

            for (int i = 0; i < mVariables.Count; i++)
            {
                // GetVar unwraps a downstream dynamic to its inner variable, so values land in a
                // typed variable. Each cast below expects the downstream to hold the same concrete
                // kind as this one. Writes pass false, so pushing does not replicate.
                MVariableBase down_var = mVariables[i].GetVar();
                if (down_var.GetVar() != null)
                {
                    if (specifiedVariableType == typeof(MVariable_Conditional))
                    {
                        Debug.Log(down_var.GetType());
                        Debug.Log((MVariable_Conditional)down_var);

                        Debug.Log((MVariable_Conditional)specifiedVariable);


                        ((MVariable_Conditional)down_var).SetValue(((MVariable_Conditional)specifiedVariable.GetVar()).pValue, false);
                        
                        Debug.Log("Pushing variable value downstream.");
                    }
                    else if (specifiedVariableType == typeof(MVariable_Number))
                    {
                        
                        ((MVariable_Number)down_var).SetValue(((MVariable_Number)specifiedVariable.GetVar()).pValue, false);
                        Debug.Log("Pushing variable value downstream.");
                    }
                    else if (specifiedVariableType == typeof(MVariable_Text))
                    {
                        
                        ((MVariable_Text)down_var).SetValue(((MVariable_Text)specifiedVariable.GetVar()).pValue, false);
                        Debug.Log("Pushing variable value downstream.");
                    }
                    else if (specifiedVariableType == typeof(MVariable_Percentage))
                    {
                        
                        ((MVariable_Percentage)down_var).SetValue(((MVariable_Percentage)specifiedVariable.GetVar()).pValue, false);
                        Debug.Log("Pushing variable value downstream.");
                    }
                    else if (specifiedVariableType == typeof(MVariable_Color))
                    {
                        
                        ((MVariable_Color)down_var).SetValue(((MVariable_Color)specifiedVariable.GetVar()).pValue, false);
                        Debug.Log("Pushing variable value downstream.");
                    }
                    else
                    {
                        Debug.LogWarning("Dynamic variable type not accounted for!");
                    }
                }
            }
        }

        



        //Saving & Loading

        public override MVariable_Base_Save GetSaveClass()
        {
            // The save stores the type code from VariableTypeToInt, or -1 when there is no inner
            // variable; Load reads -1 as no type.
            int mVariableValue = -1;

            if (specifiedVariable != null)
            {
                mVariableValue = Singleton<ProgrammingManager>.Instance.VariableTypeToInt(specifiedVariable.GetType());
            }

            return new MVariable_Dynamic_Save(GUID.ToString(), variableName, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), linkHasPriority, mVariableValue);
        }

        public override void Save(string parentPath)
        {
            // The folder name joins variableName with the first six characters of the GUID string
            // and is made filesafe. The SpecifiedVariable subfolder goes inside it.
            string variablePath = System.IO.Path.Combine(parentPath, Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes(variableName + " " + GUID.ToString().Substring(0, 6)));

            base.Save(parentPath);







            if (specifiedVariable != null)
            {
                string specifiedVariablePath = System.IO.Path.Combine(variablePath, Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes("SpecifiedVariable"));
                Singleton<SaveManager>.Instance.CreateDirectory(specifiedVariablePath);
                // The folder and the info file are both recorded in SaveManager's validPaths list.
                Singleton<SaveManager>.Instance.validPaths.Add(specifiedVariablePath);

                string specVarInfoFilePath = System.IO.Path.Combine(specifiedVariablePath, "specifiedvariableinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension);
                Singleton<SaveManager>.Instance.validPaths.Add(specVarInfoFilePath);

                var jsonString = JsonUtility.ToJson(specifiedVariable.GetSaveClass(), true);

                // The write is skipped when the JSON matches what this instance last wrote and the
                // file still exists. A missing file is always rewritten.
                if(jsonString == specifiedVariableOriginalSaveString && System.IO.File.Exists(System.IO.Path.Combine(specVarInfoFilePath)))
                {
                    return;
                }
                else
                {
                    // The cache is updated before writing, so the next save compares against this
                    // content.
                    specifiedVariableOriginalSaveString = jsonString;

                    Singleton<SaveManager>.Instance.WriteFile(specVarInfoFilePath, jsonString);
                }
            }
        }
        /// <summary>
        /// The last JSON written for the inner variable, which Save compares against to avoid
        /// rewriting an unchanged file.
        /// </summary>
        protected string specifiedVariableOriginalSaveString = string.Empty;


        public override void Load(MVariable_Base_Save saveClass, string _saveString, string _parentPath)
        {
            base.Load(saveClass, _saveString, _parentPath);

            MVariable_Dynamic_Save mVariable_save = null;

            try
            {
                // base.Load has applied the shared fields; this parse reads the type code from the
                // same string. A parse exception is caught and logged, which leaves mVariable_save
                // null.
                mVariable_save = JsonUtility.FromJson<MVariable_Dynamic_Save>(_saveString);
            }
            catch
            {
                Debug.LogWarning("Error getting exact variable type save");
            }

            if(mVariable_save != null)
            {
                // -1 means the variable was saved without a type, so it stays unset.
                if(mVariable_save.value != -1)
                {
                    // Restoring the type first builds a fresh inner variable, retypes the ports
                    // and replicates, so the inner Load below has a target.
                    SetSpecifiedType(Singleton<ProgrammingManager>.Instance.IntToVariableType((int)mVariable_save.value));

                    // Looks for the SpecifiedVariable folder directly under _parentPath. A missing
                    // folder or file leaves the inner variable at its freshly built value.
                    string specifiedVariableFolder = System.IO.Path.Combine(_parentPath, Singleton<SaveManager>.Instance.GenerateFilesafeName_IgnoreDupes("SpecifiedVariable"));
                    if (System.IO.Directory.Exists(specifiedVariableFolder))
                    {
                        string specVarInfoFilePath = System.IO.Path.Combine(specifiedVariableFolder, "specifiedvariableinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension);

                        if (System.IO.File.Exists(specVarInfoFilePath))
                        {

                            var jsonString = string.Empty;

                            try
                            {
                                // A read failure is logged and ends the load, with the type set
                                // but the value not restored.
                                jsonString = System.IO.File.ReadAllText(specVarInfoFilePath);
                            }
                            catch
                            {
                                Debug.LogWarning("Error loading specified variable save string.");
                                return;
                            }

                            // The file is parsed as the base save class for the shared fields, and
                            // the full JSON goes along so the inner Load can parse its exact
                            // subtype. The info file's path is passed as that Load's parent path.
                            MVariable_Base_Save mVarBase_save = JsonUtility.FromJson<MVariable_Base_Save>(System.IO.File.ReadAllText(specVarInfoFilePath));

                            if (mVariable_save != null)
                            {
                                specifiedVariable.Load(mVarBase_save, jsonString, specVarInfoFilePath);
                            }
                        }
                    }
                }
            }
        }












        //Network Replication

        public override void ReplicateValue(int rpcType = -1)
        {
            // Type code -1 with a null value describes an unset variable to the receiving side.
            int mVariableValue = -1;

            if (specifiedVariable != null)
            {
                mVariableValue = Singleton<ProgrammingManager>.Instance.VariableTypeToInt(specifiedVariable.GetType());
            }

            // Each owner reference that is set receives the call, whether an object or a virtual
            // object's computer.
            if (ownerObject != null)
                ownerObject.ReplicateVariableValue_MDynamic(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), mVariableValue, GetValue());
            if (ownerVirtualObject != null)
                ownerVirtualObject.ownerComputer.ReplicateVariableValue_MDynamic(rpcType, (int)mVariableType, GetOwnerEntityIndex(), GetVariableIndex(), mVariableValue, GetValue());
        }










        /// <summary>
        /// Relays inner value changes as changes of this variable, so anything listening on the
        /// dynamic reacts when the wrapped value changes.
        /// </summary>
        protected void SpecifiedVariableValueChange()
        {
            if (onValueChanged != null)
                onValueChanged();
        }
    }
}
