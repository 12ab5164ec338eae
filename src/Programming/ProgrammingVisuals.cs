/*
 * Central place for programming-view assets and for the floating messages shown above functions
 * and variables. Inspector fields hold the block prefabs, the virtual-object prefabs and a set of
 * materials for each value type, in a normal and an Overall variant for both type markers and
 * links. The lookup methods pick a material or colour by testing the IOType first, Execute then
 * Dynamic, and only then the exact variable type, logging a warning and returning null or white
 * when nothing matches. Every LateUpdate, UpdateMessages filters the public messages list, creates
 * a UI text rect for each newly visible message, moves, scales and fades each one by its remaining
 * life, and destroys rects whose message is no longer visible.
 */
using System;
using System.Collections.Generic;
using Game.EntityFramework;
using Game.GUIDSystem;
using Game.Player;
using Game.UI;
using Game.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Programming {
    public class ProgrammingVisuals : Singleton<ProgrammingVisuals> {
        [Header("Variables")]
        public GameObject variableBlock;
        
        [Header("Functions")]
        public GameObject functionBlock;
        
        [Header("Events")]
        public GameObject eventBlock;
        
        [Header("Other")]
        public GameObject messagePrefab;

        [Header("Materials")] 
        public Material lightOnMat;
        public Material lightOffMat;

        public Material typeMaterial_Execute;
        public Material typeMaterial_Execute_Shaded;
        public Material typeMaterial_Conditional;
        public Material typeMaterial_Text;
        public Material typeMaterial_Number;
        public Material typeMaterial_Percentage;
        public Material typeMaterial_Color;
        public Material typeMaterial_Dynamic;

        public Material linkMaterial_Execute;
        public Material linkMaterial_Conditional;
        public Material linkMaterial_Text;
        public Material linkMaterial_Number;
        public Material linkMaterial_Percentage;
        public Material linkMaterial_Color;
        public Material linkMaterial_GlobalDynamic;
        public Material linkMaterial_VarDynamic;
        
        /// <summary>
        /// The _Overall sets mirror the plain sets one for one and are returned by the _Overall
        /// lookup methods.
        /// </summary>
        public Material linkMaterial_Execute_Overall;
        public Material linkMaterial_Conditional_Overall;
        public Material linkMaterial_Text_Overall;
        public Material linkMaterial_Number_Overall;
        public Material linkMaterial_Percentage_Overall;
        public Material linkMaterial_Color_Overall;
        public Material linkMaterial_GlobalDynamic_Overall;
        public Material linkMaterial_VarDynamic_Overall;

        public Material typeMaterial_Execute_Overall;
        public Material typeMaterial_Execute_Shaded_Overall;
        public Material typeMaterial_Conditional_Overall;
        public Material typeMaterial_Text_Overall;
        public Material typeMaterial_Number_Overall;
        public Material typeMaterial_Percentage_Overall;
        public Material typeMaterial_Color_Overall;
        public Material typeMaterial_Dynamic_Overall;

        /// <summary>
        /// Returned by the type lookups whenever the IOType itself is Dynamic, whatever the
        /// variable type.
        /// </summary>
        public Material dynamic_material;
        public Material dynamic_overall_material;
        public Material execution_unlit_mat;
        public Material execution_halflit_mat;
        public Material execution_lit_mat;
        public Material execution_unlit_overall_mat;
        public Material execution_halflit_overall_mat;
        public Material execution_lit_overall_mat;

        [Header("Virtual objects")]
        public GameObject virtualObject_Head_Prefab;
        public GameObject virtualObject_Segment_Prefab;
        public GameObject virtualObject_Function_Prefab;
        public GameObject virtualObject_Event_Prefab;
        public GameObject virtualObject_Variable_Prefab;
        
        /// <summary>
        /// Awake overwrites the default of 4 with a value derived from LinkManager.signalSpeed; a
        /// signalSpeed of 120 would give 120 / 30 = 4.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            signalLength = LinkManager.signalSpeed / 30f;
        }

        public float pSignalLength {
            get { return signalLength; }
        }

        private float signalLength = 4f;

        /// <summary>
        /// Static, so they are shared by every instance and can be read without going through the
        /// singleton.
        /// </summary>
        public static float parameterSpacing = 0.25f;
        public static float functionSpacing = 0.4f;
        public static float eventSpacing = 0.4f;
        public static float messageDisplayTime = 2f;
        public static float messageVerticalShift = 0.7f;
        public static float sameMessageCooldown = 1f;
        /// <summary>
        /// Messages whose transform is this far or farther from the player camera get no on-screen
        /// rect.
        /// </summary>
        private float messageDisplayRange = 16f;

        /// <summary>
        /// These three collections stay in step: each visible message has exactly one rect, listed
        /// once and mapped both ways.
        /// </summary>
        protected List<RectTransform> messageRects = new List<RectTransform>();
        protected Dictionary<RectTransform, ProgrammingMessage> rectToMessage = new Dictionary<RectTransform, ProgrammingMessage>();
        protected Dictionary<ProgrammingMessage, RectTransform> messageToRect = new Dictionary<ProgrammingMessage, RectTransform>();
        public List<ProgrammingMessage> messages = new List<ProgrammingMessage>();
        
        protected virtual void LateUpdate() {
            UpdateMessages();
        }

        /// <summary>
        /// Runs in four passes: pick visible messages, create missing rects, place, scale and fade
        /// them, then drop rects whose message was not picked this frame.
        /// </summary>
        protected void UpdateMessages() {
            List<ProgrammingMessage> validMessages = new List<ProgrammingMessage>();
            for (int i = 0; i < messages.Count; i++) {
                // While a computer is being edited, only messages of virtual objects belonging to
                // that computer are shown; messages owned through a placed object are skipped.
                if (ProgrammingManager.Instance.editingComputer) {
                    if (messages[i].ownerFunction != null) {
                        if (messages[i].ownerFunction.ownerObject != null) {
                            continue;
                        }

                        if (messages[i].ownerFunction.ownerVirtualObject.ownerComputer != ProgrammingManager.Instance.computer) {
                            continue;
                        }
                    } 
                    else if (messages[i].ownerVar != null && (messages[i].ownerVar.ownerObject != null || messages[i].ownerVar.ownerVirtualObject.ownerComputer != ProgrammingManager.Instance.computer)) {
                        continue;
                    }
                } 
                // The distance test applies in both modes, after the editing filter.
                if ((Vector3.Distance(messages[i].transform.position, PlayerCamera.Instance.transform.position) < messageDisplayRange)) {
                    validMessages.Add(messages[i]);
                }
            }
            
            // Creates a rect only for messages that do not have one yet, so each message gets one
            // rect, with text and colour copied once at creation.
            for (int i = 0; i < validMessages.Count; i++) {
                if (!messageToRect.ContainsKey(validMessages[i])) {
                    RectTransform rect = Instantiate(messagePrefab, HUDSystem.Instance.pProgrammingMessageContainer).GetComponent<RectTransform>();
                    rect.GetComponent<Text>().text = validMessages[i].messageText;
                    rect.GetComponent<Text>().color = validMessages[i].messageColor;
                    messageRects.Add(rect);
                    rectToMessage.Add(rect, validMessages[i]);
                    messageToRect.Add(validMessages[i], rect);
                } 
            }

            // Positions every visible message above its function or variable model, rising as its
            // life runs out.
            for (int i = 0; i < validMessages.Count; i++) {
                Vector3 worldPos = Vector3.zero;
                // While editing, the rise is cut to a fifth; with remainingLife 1 of a display
                // time of 2, the rise is 0.7 × 0.5 = 0.35 units, or 0.07 while editing.
                float shiftModifier = 1f;
                if (ProgrammingManager.Instance.editingComputer) {
                    shiftModifier = 0.2f;
                }
                
                if (validMessages[i].ownerFunction != null) {
                    // A message with an ownerFunction is placed on the function model; any other
                    // is placed on its variable's model and so needs an ownerVar.
                    worldPos = validMessages[i].ownerFunction.pFunctionModel.transform.position + new Vector3(0f, messageVerticalShift * shiftModifier * (messageDisplayTime - validMessages[i].remainingLife) / messageDisplayTime);
                }
                else {
                    worldPos = validMessages[i].ownerVar.pVariableModel.transform.position + new Vector3(0f, messageVerticalShift * shiftModifier * (messageDisplayTime - validMessages[i].remainingLife) / messageDisplayTime);
                }
                Vector3 screenPos = PlayerCamera.Instance.pPlayerCam.WorldToScreenPoint(worldPos);
                messageToRect[validMessages[i]].position = screenPos;
                // A negative z from WorldToScreenPoint means the point lies behind the camera, so
                // the rect is hidden rather than drawn mirrored.
                messageToRect[validMessages[i]].gameObject.SetActive(screenPos.z > 0f);

                // Size falls with distance: at 4 units the scale is 0.25, and 0.0875 after the
                // editing factor.
                float scale = 1f / Vector3.Distance(worldPos, PlayerCamera.Instance.transform.position);
                if (ProgrammingManager.Instance.editingComputer) {
                    scale *= 0.35f;
                }
                messageToRect[validMessages[i]].localScale = new Vector3(scale, scale, 1f);

                // Alpha falls linearly from 1 to 0 as remainingLife goes from the display time to
                // zero; remainingLife 1 of 2 gives 0.5, and values outside that range are clamped.
                float textAlpha = Mathf.Clamp(1f - ((messageDisplayTime - validMessages[i].remainingLife) / messageDisplayTime), 0f, 1f);
                Text rectText = messageToRect[validMessages[i]].GetComponent<Text>();
                rectText.color = new Color(rectText.color.r, rectText.color.g, rectText.color.b, textAlpha);
            }
            
            // Removes stale rects from all three collections and destroys them; i is stepped back
            // because List.Remove shifts the next rect into the current index.
            for (int i = 0; i < messageRects.Count; i++) {
                if (!validMessages.Contains(rectToMessage[messageRects[i]])) {
                    RectTransform rect = messageRects[i];
                    messageToRect.Remove(rectToMessage[rect]);
                    rectToMessage.Remove(rect);
                    messageRects.Remove(rect);
                    Destroy(rect.gameObject);
                    i--;
                }
            }
        }

        /// <summary>
        /// The segment must have a child named Model with a MeshRenderer; its material is replaced
        /// with the one GetLinkMaterial picks.
        /// </summary>
        public void SetupLinkSegmentMaterials(Transform linkSegment, IOType ioType, Type variableType) {
            linkSegment.Find("Model").GetComponent<MeshRenderer>().material = GetLinkMaterial(ioType, variableType);
        }
        
        public void SetupLinkSegmentMaterials_Overall(Transform linkSegment, IOType ioType, Type variableType) {
            linkSegment.Find("Model").GetComponent<MeshRenderer>().material = GetLinkMaterial_Overall(ioType, variableType);
        }

        /// <summary>
        /// Execute icons are black, Dynamic icons dark grey, and all other icons white.
        /// </summary>
        public Color32 GetIconColor(IOType ioType) {
            if (ioType == IOType.Execute) {
                return new Color32(0, 0, 0, 255);
            }
            else {
                if (ioType == IOType.Dynamic) {
                    return new Color32(70, 70, 70, 255);
                }
                else {
                    return new Color32(255, 255, 255, 255);
                }
            }
        }
        
        /// <summary>
        /// Variable types are compared with ==, so only these exact classes match; a subclass of
        /// one of them falls through to the warning and a null material.
        /// </summary>
        public Material GetTypeMaterial(IOType ioType, Type variableType) {
            if (ioType == IOType.Execute) {
                return typeMaterial_Execute;
            }
            else {
                if (ioType == IOType.Dynamic) {
                    return dynamic_material;
                }
                else {
                    if (variableType == typeof(MVariable_Conditional)) {
                        return typeMaterial_Conditional;
                    }
                    else if (variableType == typeof(MVariable_Text)) {
                        return typeMaterial_Text;
                    }
                    else if (variableType == typeof(MVariable_Number)) {
                        return typeMaterial_Number;
                    }
                    else if (variableType == typeof(MVariable_Percentage)) {
                        return typeMaterial_Percentage;
                    }
                    else if (variableType == typeof(MVariable_Color)) {
                        return typeMaterial_Color;
                    }
                    else if (variableType == typeof(MVariable_Dynamic)) {
                        return typeMaterial_Dynamic;
                    }
                    else {
                        Debug.LogWarning("No material found!");
                        return null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Same selection order as GetTypeMaterial, returning the Overall materials.
        /// </summary>
        public Material GetTypeMaterial_Overall(IOType ioType, Type variableType) {
            if (ioType == IOType.Execute) {
                return typeMaterial_Execute_Overall;
            }
            else {
                if (ioType == IOType.Dynamic) {
                    return dynamic_overall_material;
                }
                else {
                    if (variableType == typeof(MVariable_Conditional)) {
                        return typeMaterial_Conditional_Overall;
                    }
                    else if (variableType == typeof(MVariable_Text)) {
                        return typeMaterial_Text_Overall;
                    }
                    else if (variableType == typeof(MVariable_Number)) {
                        return typeMaterial_Number_Overall;
                    }
                    else if (variableType == typeof(MVariable_Percentage)) {
                        return typeMaterial_Percentage_Overall;
                    }
                    else if (variableType == typeof(MVariable_Color)) {
                        return typeMaterial_Color_Overall;
                    }
                    else if (variableType == typeof(MVariable_Dynamic)) {
                        return typeMaterial_Dynamic_Overall;
                    }
                    else {
                        Debug.LogWarning("No material found!");
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// A Dynamic IOType selects the global dynamic link, while a variable of type
        /// MVariable_Dynamic under another IOType selects the variable dynamic link.
        /// </summary>
        public Material GetLinkMaterial_Overall(IOType ioType, Type variableType) {
            if (ioType == IOType.Execute) {
                return linkMaterial_Execute_Overall;
            }
            else {
                if (ioType == IOType.Dynamic) {
                    return linkMaterial_GlobalDynamic_Overall;
                }
                else {
                    if (variableType == typeof(MVariable_Conditional)) {
                        return linkMaterial_Conditional_Overall;
                    }
                    else if (variableType == typeof(MVariable_Text)) {
                        return linkMaterial_Text_Overall;
                    }
                    else if (variableType == typeof(MVariable_Number)) {
                        return linkMaterial_Number_Overall;
                    }
                    else if (variableType == typeof(MVariable_Percentage)) {
                        return linkMaterial_Percentage_Overall;
                    }
                    else if (variableType == typeof(MVariable_Color)) {
                        return linkMaterial_Color_Overall;
                    }
                    else if (variableType == typeof(MVariable_Dynamic)) {
                        return linkMaterial_VarDynamic_Overall;
                    }
                    else {
                        Debug.LogWarning("No material found!");
                        return null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Same selection order as GetLinkMaterial_Overall, returning the plain link materials.
        /// </summary>
        public Material GetLinkMaterial(IOType ioType, Type variableType) {
            if (ioType == IOType.Execute) {
                return linkMaterial_Execute;
            }
            else {
                if (ioType == IOType.Dynamic) {
                    return linkMaterial_GlobalDynamic;
                }
                else {
                    if (variableType == typeof(MVariable_Conditional)) {
                        return linkMaterial_Conditional;
                    }
                    else if (variableType == typeof(MVariable_Text)) {
                        return linkMaterial_Text;
                    }
                    else if (variableType == typeof(MVariable_Number)) {
                        return linkMaterial_Number;
                    }
                    else if (variableType == typeof(MVariable_Percentage)) {
                        return linkMaterial_Percentage;
                    }
                    else if (variableType == typeof(MVariable_Color)) {
                        return linkMaterial_Color;
                    }
                    else if (variableType == typeof(MVariable_Dynamic)) {
                        return linkMaterial_VarDynamic;
                    }
                    else {
                        Debug.LogWarning("No material found!");
                        return null;
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns a fixed colour for each type in the same order as the material lookups; an
        /// unknown type logs a warning and yields opaque white.
        /// </summary>
        public Color32 GetTypeColor(IOType ioType, Type variableType) {
            if (ioType == IOType.Execute) {
                return new Color32(225, 225, 225, 255);
            }
            else {
                if (ioType == IOType.Dynamic) {
                    return new Color32(200, 200, 200, 255);
                }
                else {
                    if (variableType == typeof(MVariable_Conditional)) {
                        return new Color32(242, 55, 55, 255);
                    }
                    else if (variableType == typeof(MVariable_Text)) {
                        return new Color32(55, 193, 61, 255);
                    }
                    else if (variableType == typeof(MVariable_Number)) {
                        return new Color32(83, 176, 255, 255);
                    }
                    else if (variableType == typeof(MVariable_Percentage)) {
                        return new Color32(215, 50, 255, 255);
                    }
                    else if (variableType == typeof(MVariable_Color)) {
                        return new Color32(242, 198, 83, 255);
                    }
                    else if (variableType == typeof(MVariable_Dynamic)) {
                        return new Color32(175, 175, 175, 255);
                    }
                    else {
                        Debug.LogWarning("No color found!");
                        return new Color32(255, 255, 255, 255);
                    }
                }
            }
        }
    }
}
