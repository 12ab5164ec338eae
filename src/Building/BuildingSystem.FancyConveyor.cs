/*
 * Places conveyor belts from mouse input. A left click on a free machine output, a free machine
 * input or any surface starts a preview. A second left click commits the preview when
 * IsConveyorValid passes, and a right click cancels it. The fields shared across calls carry the
 * state between clicks: conveyorStarted, the temporary linear or curved spline, the start and end
 * endpoints, tempGenerator, tempSupports and conveyorColTracker. After the clicks are handled, the
 * method reshapes whichever preview spline exists toward the camera ray, updates supports and the
 * collision tracker, shows a ghost when nothing is started, and tints the preview by validity. The
 * master client builds the belt directly; other clients send the same data to the master by RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Game.InventoryFramework;
using Game.EntityFramework;
using Game.Manufacturing;
using Game.UI;
using Game.Utilities;
using FluffyUnderware.Curvy;
using FluffyUnderware.Curvy.Generator;
using FluffyUnderware.Curvy.Generator.Modules;
using Photon.Pun;
using Photon.Realtime;
using Game.ObjectScripts;

namespace Game.Building {
    public partial class BuildingSystem : Singleton<BuildingSystem> {
        /// <summary>
        /// A single call can start or commit on a left click and cancel on a right click. A commit
        /// returns early, so the cancel branch and the preview update run only when no commit
        /// happened in this call.
        /// </summary>
        protected void TransformFancyConveyor() {
            weldIndicator.SetActive(false);
            // buildDistance limits the start ray and the ghost ray. maxLength caps straight runs,
            // the reach to an end input and the straight tail of a curve. maxSlope / 45 gives a
            // rise ratio of 1/3, so a run 3 units long horizontally may climb or drop at most 1
            // unit.
            float buildDistance = 8f;
            float maxLength = 4f;
            float maxSlope = 15f;
            // Clicks are ignored while the inventory is open or the game is paused, so placement
            // cannot begin behind a menu.
            if (Input.GetMouseButtonDown(0) && !Inventory.Instance.isOpen && !PauseMenu.Instance.pIsPaused) {
                if (!conveyorStarted) {
                    RaycastHit hit;
                    // A miss leaves hit.collider null and nothing is started.
                    Physics.Raycast(playerCam.position, playerCam.TransformDirection(Vector3.forward), out hit, buildDistance, (int)buildLayerMask, QueryTriggerInteraction.Ignore);
                    if (hit.collider != null) {
                        conveyorStarted = true;
                        // GetComponentInParent searches the hit object and its parents. A free
                        // output is preferred over a free input. If neither is free, both start
                        // fields stay null and the conveyor starts from a bare surface point.
                        if (hit.collider.GetComponentInParent<MachineOutput>() != null && hit.collider.GetComponentInParent<MachineOutput>().linkedInput == null) {
                            startMachineOutput = hit.collider.GetComponentInParent<MachineOutput>();
                        } else if (hit.collider.GetComponentInParent<MachineInput>() != null && hit.collider.GetComponentInParent<MachineInput>().linkedOutput == null) {
                            startMachineInput = hit.collider.GetComponentInParent<MachineInput>();
                        }
                        // Supports are created before StartPlacingConveyor so the preview has
                        // supports to update below.
                        SetupTempSupports();
                        // The tracker is parked far from the scene before it is activated, so it
                        // sits away from build geometry until PositionConveyorColTracker moves it
                        // onto the preview.
                        conveyorColTracker.transform.position = new Vector3(0, 0, 100000);
                        conveyorColTracker.gameObject.SetActive(true);
                        StartPlacingConveyor(hit.point);
                    }
                } else { // finalise placement
                    // If the preview is invalid the click does nothing and the preview stays
                    // active.
                    if (IsConveyorValid()) {
                        CurvySpline tempConveyor = null;
                        // A linear preview takes priority when both exist.
                        if (tempLinearSpline != null) {
                            tempConveyor = tempLinearSpline;
                        } else if (tempCurvedSpline != null) {
                            tempConveyor = tempCurvedSpline;
                            // With a free end on a curved preview, the roll (z euler) of the last
                            // control point is zeroed while x and y are kept, so the belt ends
                            // level.
                            if (endInput == null && endOutput == null) {
                                tempCurvedSpline.ControlPointsList[tempCurvedSpline.ControlPointsList.Count - 1].transform.localEulerAngles = new Vector3(tempCurvedSpline.ControlPointsList[tempCurvedSpline.ControlPointsList.Count - 1].transform.localEulerAngles.x, tempCurvedSpline.ControlPointsList[tempCurvedSpline.ControlPointsList.Count - 1].transform.localEulerAngles.y, 0f);
                            }
                        }
                        
                        List<Vector3> posList = new List<Vector3>();
                        List<Vector3> hiList = new List<Vector3>();
                        List<Vector3> hoList = new List<Vector3>();
                        List<Vector3> rotList = new List<Vector3>();

                        MachineInput inputMachine = null;
                        MachineOutput outputMachine = null;
                        bool emptyHandAfterPlacement = false;
                        bool startedFromOutput = true;

                        // End endpoints are checked after start endpoints and so override them.
                        // Example: start on an output, end on an input gives inputMachine =
                        // endInput, outputMachine = startMachineOutput, startedFromOutput true and
                        // emptyHandAfterPlacement true. Starting on an input, an end output or an
                        // input transfer point all make startedFromOutput false.
                        if (startMachineInput != null) {
                            inputMachine = startMachineInput;
                            startedFromOutput = false;
                        }
                        if (endInput != null) {
                            inputMachine = endInput;
                            emptyHandAfterPlacement = true;
                        }
                        if (startMachineOutput != null) {
                            outputMachine = startMachineOutput;
                        }
                        if (endOutput != null) {
                            outputMachine = endOutput;
                            startedFromOutput = false;
                            emptyHandAfterPlacement = true;
                        }
                        if (startInputTransferPoint != null) {
                            startedFromOutput = false;
                        }

                        // Positions and handles are stored in the spline's local space, so the
                        // spline's position and rotation are sent separately and reapplied by the
                        // receiver. Rotations are taken as local euler angles.
                        for (int i = 0; i < tempConveyor.ControlPointCount; i++) {
                            //pos localised to the spline object
                            posList.Add(tempConveyor.transform.InverseTransformPoint(tempConveyor.ControlPointsList[i].transform.position));
                            hiList.Add(tempConveyor.transform.InverseTransformPoint(tempConveyor.ControlPointsList[i].HandleInPosition));
                            hoList.Add(tempConveyor.transform.InverseTransformPoint(tempConveyor.ControlPointsList[i].HandleOutPosition));
                            rotList.Add(tempConveyor.ControlPointsList[i].transform.localEulerAngles);
                        }

                        NewConveyorBelt newConveyor = null;

                        // Only the master client gets a NewConveyorBelt back. On other clients
                        // newConveyor stays null, so the chaining branch below is skipped and the
                        // supports are torn down.
                        if (PhotonNetwork.IsMasterClient) {
                            // Create conveyor
                            newConveyor = PlaceConveyorBelt(tempConveyor.transform.position, tempConveyor.transform.rotation, tempConveyor.Interpolation, posList, hiList, hoList, rotList, startedFromOutput, inputMachine, outputMachine);
                        } else {
                            PhotonView photonView = PhotonView.Get(this);

                            // -1 and an empty GUID string are sent for a side that has no machine.
                            string inputGUID = string.Empty;
                            int inputIndex = -1;
                            string outputGUID = string.Empty;
                            int outputIndex = -1;

                            // On each side the start endpoint takes priority over the end
                            // endpoint. The owning PlaceableObject's GUID, together with the
                            // endpoint's index in its machIns or machOuts list, lets the master
                            // find the same component. IndexOf yields -1 if the component is not
                            // in the list.
                            if (startMachineInput != null) {
                                inputGUID = startMachineInput.GetComponentInParent<PlaceableObject>().GUID.ToString();
                                inputIndex = startMachineInput.GetComponentInParent<PlaceableObject>().machIns.IndexOf(startMachineInput);
                            } else if (endInput != null) {
                                inputGUID = endInput.GetComponentInParent<PlaceableObject>().GUID.ToString();
                                inputIndex = endInput.GetComponentInParent<PlaceableObject>().machIns.IndexOf(endInput);
                            }
                            if (startMachineOutput != null) {
                                outputGUID = startMachineOutput.GetComponentInParent<PlaceableObject>().GUID.ToString();
                                outputIndex = startMachineOutput.GetComponentInParent<PlaceableObject>().machOuts.IndexOf(startMachineOutput);
                            } else if (endOutput != null) {
                                outputGUID = endOutput.GetComponentInParent<PlaceableObject>().GUID.ToString();
                                outputIndex = endOutput.GetComponentInParent<PlaceableObject>().machOuts.IndexOf(endOutput);
                            }

                            // Interpolation is cast to int and the lists are converted to arrays
                            // so they can travel as RPC arguments. The call targets only the
                            // master client.
                            photonView.RPC("PlaceConveyorBelt_Networked", RpcTarget.MasterClient, tempConveyor.transform.position, tempConveyor.transform.rotation, (int)tempConveyor.Interpolation, posList.ToArray(), hiList.ToArray(), hoList.ToArray(), rotList.ToArray(), startedFromOutput, inputGUID, inputIndex, outputGUID, outputIndex);
                        }

                        // Subtract from inventory
                        Inventory.Instance.equippedItem.ChangeAmount(-1);
                        // One item has been consumed, so every preview object and endpoint
                        // reference is released before any chaining decision is made.
                        conveyorStarted = false;

                        if (tempGenerator != null) {
                            Destroy(tempGenerator.gameObject);
                            tempGenerator = null;
                        }

                        if (tempLinearSpline != null) {
                            Destroy(tempLinearSpline.gameObject);
                            tempLinearSpline = null;
                        }

                        if (tempCurvedSpline != null) {
                            Destroy(tempCurvedSpline.gameObject);
                            tempCurvedSpline = null;
                        }

                        startMachineInput = null;
                        startMachineOutput = null;
                        endInput = null;
                        endOutput = null;
                        startInputTransferPoint = null;
                        startOutputTransferPoint = null;

                        // If no longer holding item, destroy temp supports and preview model and collider tracker
                        if (!emptyHandAfterPlacement && Inventory.Instance.equippedItem != null && newConveyor != null) {
                            // Place empty hand at the opposite end of the newly created conveyor to continue placing conveyors
                            if (startedFromOutput) {
                                // Chaining: the new belt's output transfer point becomes the
                                // start, and a fresh preview begins at its position without
                                // another click. The supports and tracker created earlier are
                                // reused, so SetupTempSupports is not called again.
                                startMachineOutput = newConveyor.pOutputTransferPoint;
                                conveyorStarted = true;
                                StartPlacingConveyor(newConveyor.pOutputTransferPoint.transform.position);
                            } else {
                                // When the belt did not start from an output, the chain continues
                                // from the new belt's input transfer point instead.
                                startMachineInput = newConveyor.pInputTransferPoint;
                                conveyorStarted = true;
                                StartPlacingConveyor(newConveyor.pInputTransferPoint.transform.position);
                            }
                        } else {
                            // If the belt ended on a machine, the hand is empty, or this is a
                            // non-master client, the supports and tracker are removed.
                            DestroyTempSupports();

                            conveyorColTracker.gameObject.SetActive(false);
                        }

                        // After a quick delay, reset the conveyor collision tracker for the next placement
                        StartCoroutine(ClearConveyorCollisions());
                        // The early return skips the cancel check and the preview reshaping for
                        // the spline objects that were just destroyed.
                        return;
                    }
                }
            }
            // Cancelling consumes no item. It performs the same teardown as a commit and clears
            // the tracker's collisions at once instead of through the coroutine.
            if (Input.GetMouseButtonDown(1) && !Inventory.Instance.isOpen && !PauseMenu.Instance.pIsPaused) { // cancel
                conveyorStarted = false;

                if (tempGenerator != null) {
                    Destroy(tempGenerator.gameObject);
                    tempGenerator = null;
                }

                if (tempLinearSpline != null) {
                    Destroy(tempLinearSpline.gameObject);
                    tempLinearSpline = null;
                }

                if (tempCurvedSpline != null) {
                    Destroy(tempCurvedSpline.gameObject);
                    tempCurvedSpline = null;
                }

                startMachineInput = null;
                startMachineOutput = null;
                endInput = null;
                endOutput = null;
                startInputTransferPoint = null;
                startOutputTransferPoint = null;

                DestroyTempSupports();

                conveyorColTracker.gameObject.SetActive(false);
                conveyorColTracker.activeCollisions.Clear();
            }

            // Linear preview: the end point follows the helper Raycast hit, lifted by
            // splineHeight. The length along the aim direction is clamped to the range 0.525 to
            // maxLength. The vertical part is clamped by the horizontal distance times 1/3.
            // Example: a target 3 units away horizontally limits y to ±1; a target 10 away clamps
            // horizontalDistance to 4, so y is limited to about ±1.33.
            if (tempLinearSpline != null) {
                RaycastHit hit;
                Raycast(out hit, true);
                Vector3 placementPos = hit.point + Vector3.up * splineHeight;
                float horizontalDistance = Vector3.Distance(new Vector3(placementPos.x, 0, placementPos.z), new Vector3(tempLinearSpline.ControlPointsList[0].transform.position.x, 0, tempLinearSpline.ControlPointsList[0].transform.position.z));
                horizontalDistance = Mathf.Clamp(horizontalDistance, 0f, maxLength);

                Vector3 relativePos = (placementPos - tempLinearSpline.ControlPointsList[0].transform.position).normalized;
                relativePos *= Mathf.Clamp(Vector3.Distance(placementPos, tempLinearSpline.ControlPointsList[0].transform.position), 0.525f, maxLength);

                relativePos.y = Mathf.Clamp(relativePos.y, -horizontalDistance * (maxSlope / 45f), horizontalDistance * (maxSlope / 45f));
                // relativePos is applied as an offset in the first control point's local space
                // before being set on the last point.
                Vector3 finalPos = tempLinearSpline.ControlPointsList[0].transform.TransformPoint(relativePos);

                tempLinearSpline.ControlPointsList[tempLinearSpline.ControlPointsList.Count - 1].SetPosition(finalPos);
            }
            if (tempCurvedSpline != null) {
                // endHandle (0.333) is used below as the handle length at the start and as the
                // size of the turning arc; minEndMarkerDistance keeps the straight tail at least
                // 0.2 long.
                float endHandle = 0.333f;
                float minEndMarkerDistance = 0.2f;

                RaycastHit hit;
                // On a miss the out RaycastHit is left at its default, so hit.point and therefore
                // targetPos start at the world origin.
                Physics.Raycast(playerCam.position, playerCam.TransformDirection(Vector3.forward), out hit, 100f, (int)buildLayerMask, QueryTriggerInteraction.Ignore);

                // End endpoints are recomputed on every call, so looking away from a machine
                // unlocks the end.
                endInput = null;
                endOutput = null;
                // From an output start, a free input counts only if its startPoint lies within
                // maxLength of the start's secondPoint, or of the transfer point's startPoint.
                // From an input start, any free output is accepted regardless of distance.
                if (startMachineOutput != null || startOutputTransferPoint != null) {
                    if (hit.collider != null) {
                        MachineInput hitMachineInput = hit.collider.GetComponentInParent<MachineInput>();
                        if (hitMachineInput != null && hitMachineInput.linkedOutput == null) {
                            Vector3 compareToPosition = Vector3.zero;
                            if (startMachineOutput != null) {
                                compareToPosition = startMachineOutput.secondPoint;
                            } else {
                                compareToPosition = startOutputTransferPoint.startPoint;
                            }
                            if (Vector3.Distance(hitMachineInput.startPoint, compareToPosition) <= maxLength) {
                                endInput = hitMachineInput;
                            }
                        }
                    }
                } else if (startMachineInput != null || startInputTransferPoint != null) {
                    if (hit.collider != null) {
                        MachineOutput hitMachineOutput = hit.collider.GetComponentInParent<MachineOutput>();
                        if (hitMachineOutput != null && hitMachineOutput.linkedInput == null) {
                            endOutput = hitMachineOutput;
                        }
                    }
                }

                // Every branch sets planeTangent 1 and planeControlPoint 2; the curve's arc is
                // shaped between those points. Transfer points supply only startPoint, which is
                // used as localSecond, and localStart stays zero for them.
                Transform startAttachmentTransform = null;
                Transform machTransform = null;
                Vector3 localStart = Vector3.zero;
                Vector3 localSecond = Vector3.zero;
                int planeTangent = 0;
                int planeControlPoint = 0;
                if (startMachineOutput != null) {
                    localStart = startMachineOutput.startPoint;
                    localSecond = startMachineOutput.secondPoint;
                    startAttachmentTransform = startMachineOutput.correctedTransform;
                    machTransform = startMachineOutput.transform;
                    planeTangent = 1;
                    planeControlPoint = 2;
                } else if (startMachineInput != null) {
                    localStart = startMachineInput.startPoint;
                    localSecond = startMachineInput.secondPoint;
                    startAttachmentTransform = startMachineInput.correctedTransform;
                    machTransform = startMachineInput.transform;
                    planeTangent = 1;
                    planeControlPoint = 2;
                } else if (startOutputTransferPoint != null) {
                    localSecond = startOutputTransferPoint.startPoint;
                    startAttachmentTransform = startOutputTransferPoint.correctedTransform;
                    machTransform = startOutputTransferPoint.transform;
                    planeTangent = 1;
                    planeControlPoint = 2;
                } else if (startInputTransferPoint != null) {
                    localSecond = startInputTransferPoint.startPoint;
                    startAttachmentTransform = startInputTransferPoint.correctedTransform;
                    machTransform = startInputTransferPoint.transform;
                    planeTangent = 1;
                    planeControlPoint = 2;
                }

                Vector3 targetPos = hit.point;
                float verticalOffset = 0f;
                // With verticalOffset 0, horizontalOffset is the zero vector and the x comparisons
                // below test against 0.
                Vector3 horizontalOffset = machTransform.right * verticalOffset;
                // With a machine at both ends, the aim point is replaced by the midpoint of the
                // two secondPoints, so the curve is shaped toward the gap between the machines
                // rather than toward the cursor.
                if (endInput != null) {
                    if (startMachineOutput != null) {
                        targetPos = (startMachineOutput.secondPoint + endInput.secondPoint) / 2;
                    }
                }
                if (endOutput != null) {
                    if (startMachineInput != null) {
                        targetPos = (startMachineInput.secondPoint + endOutput.secondPoint) / 2;
                    }
                }

                float newAngle = 0f;
                Vector3 tangentStart = Vector3.zero;
                // The branch is chosen by whether the target lies in front of the start machine on
                // its local z axis. tangentStart is moved endHandle along forward on that side.
                if (machTransform.InverseTransformPoint(targetPos).z > 0f) {
                    tangentStart = localSecond + machTransform.forward * endHandle + horizontalOffset;
                    // A target on the negative local x side of the attachment has its z offset
                    // from tangentStart raised to at least endHandle, so the arc cannot fold back
                    // past the start.
                    if (startAttachmentTransform.transform.InverseTransformDirection(targetPos - tangentStart).x < -verticalOffset) {
                        Vector3 dir = targetPos - tangentStart;
                        dir = startAttachmentTransform.transform.InverseTransformDirection(dir);
                        dir.z = Mathf.Clamp(dir.z, endHandle, float.MaxValue);
                        dir = startAttachmentTransform.transform.TransformDirection(dir);

                        targetPos = tangentStart + dir;
                    } else {
                        // A target within ±endHandle of tangentStart in local z is pushed out in x
                        // past a curved boundary. Examples: with a z offset of 0 the margin is
                        // sqrt(0.333) ≈ 0.577; with a z offset of 0.333 it is sqrt(0.222) ≈ 0.471.
                        // Inside this band the square root's argument stays positive.
                        if (startAttachmentTransform.InverseTransformPoint(targetPos).z > startAttachmentTransform.InverseTransformPoint(tangentStart).z - endHandle && startAttachmentTransform.InverseTransformPoint(targetPos).z < startAttachmentTransform.InverseTransformPoint(tangentStart).z + endHandle) {
                            Vector3 localPos = startAttachmentTransform.InverseTransformPoint(targetPos);
                            float localHorizontalOffset = startAttachmentTransform.InverseTransformPoint(tangentStart).z - localPos.z;
                            float verticalCicleOffset = Mathf.Sqrt(endHandle - Mathf.Pow(localHorizontalOffset, 2f));
                            localPos.x = Mathf.Clamp(localPos.x, startAttachmentTransform.InverseTransformPoint(tangentStart).x + verticalCicleOffset + verticalOffset, float.MaxValue);
                            targetPos = startAttachmentTransform.TransformPoint(localPos);
                        }
                    }

                    // The target is first projected onto the plane through localStart with normal
                    // machTransform.up. The resulting tangent point becomes control point 2.
                    // newAngle, measured by Vector3.Angle and so between 0 and 180, is the turn
                    // away from the machine's backward direction.
                    Vector3 tangentPos = GetTangentWithIncidentPoint(tangentStart, endHandle, ProjectPointOnPlane(machTransform.up, localStart, targetPos), machTransform, false, tangentStart);
                    tempCurvedSpline.ControlPointsList[planeControlPoint].SetPosition(tangentPos);
                    newAngle = Vector3.Angle(-machTransform.forward, tangentPos - tangentStart);
                } else {
                    // Mirror of the front-side branch for targets behind the machine: forward is
                    // reversed, z is clamped to at most -endHandle, the tangent flag is true, and
                    // the angle is measured from forward.
                    tangentStart = localSecond - machTransform.forward * endHandle + horizontalOffset;
                    if (startAttachmentTransform.transform.InverseTransformDirection(targetPos - tangentStart).x < -verticalOffset) {
                        Vector3 dir = targetPos - tangentStart;
                        dir = startAttachmentTransform.transform.InverseTransformDirection(dir);
                        dir.z = Mathf.Clamp(dir.z, float.MinValue, -endHandle);
                        dir = startAttachmentTransform.transform.TransformDirection(dir);

                        targetPos = tangentStart + dir;
                    } else {
                        if (startAttachmentTransform.InverseTransformPoint(targetPos).z > startAttachmentTransform.InverseTransformPoint(tangentStart).z - endHandle && startAttachmentTransform.InverseTransformPoint(targetPos).z < startAttachmentTransform.InverseTransformPoint(tangentStart).z + endHandle) {
                            Vector3 localPos = startAttachmentTransform.InverseTransformPoint(targetPos);
                            float localHorizontalOffset = startAttachmentTransform.InverseTransformPoint(tangentStart).z - localPos.z;
                            float verticalCicleOffset = Mathf.Sqrt(endHandle - Mathf.Pow(localHorizontalOffset, 2f));
                            localPos.x = Mathf.Clamp(localPos.x, startAttachmentTransform.InverseTransformPoint(tangentStart).x + verticalCicleOffset + verticalOffset, float.MaxValue);
                            targetPos = startAttachmentTransform.TransformPoint(localPos);
                        }
                    }

                    Vector3 tangentPos = GetTangentWithIncidentPoint(tangentStart, endHandle, ProjectPointOnPlane(machTransform.up, localStart, targetPos), machTransform, true, tangentStart);
                    tempCurvedSpline.ControlPointsList[planeControlPoint].SetPosition(tangentPos);

                    newAngle = Vector3.Angle(machTransform.forward, tangentPos - tangentStart);
                }

                // Angle snapping applies only to a free end and is skipped while LeftControl is
                // held. Within 10 degrees of a multiple of 45 the angle rounds to it. Example: 83
                // gives 83 % 45 = 38, then 45 - 38 = 7 ≤ 10, so it snaps to 90. 30 leaves 30 and
                // 15, neither ≤ 10, so it is not snapped. 6 rounds to 0.
                if (endInput == null && endOutput == null && !Input.GetKey(KeyCode.LeftControl)) {
                    float rotationIncrement = newAngle;
                    float rotationSnappingIncrement = 10f;
                    if ((45f - (newAngle % 45f)) <= rotationSnappingIncrement || (newAngle % 45f) <= rotationSnappingIncrement) {
                        rotationIncrement = Mathf.Round(newAngle / 45f) * 45f;
                    } else if (newAngle <= rotationSnappingIncrement) {
                        rotationIncrement = 0f;
                    }
                    // Snapping rebuilds control point 2 at endHandle from tangentStart along
                    // forward rotated by the snapped angle. The target is then moved along the
                    // horizontal perpendicular of that direction by its former planar distance, so
                    // the straight tail follows the snapped heading.
                    if (rotationIncrement != newAngle) {
                        float planarDistancePlacementPos = Vector3.Distance(tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position, new Vector3(targetPos.x, tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position.y, targetPos.z));
                        Vector3 rotateVector = machTransform.forward;
                        if (machTransform.InverseTransformPoint(targetPos).z < 0f) {
                            rotateVector = (Quaternion.AngleAxis(rotationIncrement, machTransform.up) * rotateVector).normalized * endHandle;
                            targetPos = tangentStart + rotateVector;
                        } else {
                            rotateVector = -machTransform.forward;
                            rotateVector = (Quaternion.AngleAxis(-rotationIncrement, machTransform.up) * -rotateVector).normalized * endHandle;
                            targetPos = tangentStart - rotateVector;
                        }
                        tempCurvedSpline.ControlPointsList[planeControlPoint].SetPosition(targetPos);
                        targetPos = targetPos + new Vector3(rotateVector.z, 0, -rotateVector.x).normalized * planarDistancePlacementPos;
                        newAngle = rotationIncrement;

                        // The hint is shown only while a snap is actually changing the angle.
                        HUDSystem.Instance.pActionText.text = "Hold 'control' to ignore snapping";
                        HUDSystem.Instance.pActionText.enabled = true;
                    }
                }

                // The value 4/3·tan(θ/4) is the usual cubic Bezier handle factor for a circular
                // arc of angle θ. Example: θ = 90° gives 4/3·tan(22.5°) ≈ 0.552, and scaled by
                // endHandle the handle is about 0.184.
                float planeTangentMagnitude = (4f / 3f) * Mathf.Tan(newAngle * Mathf.Deg2Rad / 4f);
                float radianAngle = newAngle * Mathf.Deg2Rad;
                float horizontalHandle_1 = 0f;
                float horizontalHandle_2 = 0f;
                // The in-handle of point 2 is split into a sine part along local z and a cosine
                // part along local x. Past 90 degrees the x part becomes positive, and the z part
                // is negated when the target is in front of the attachment.
                if (newAngle > 90f) {
                    horizontalHandle_2 = planeTangentMagnitude * Mathf.Sin(radianAngle);
                    horizontalHandle_1 = planeTangentMagnitude * Mathf.Abs(Mathf.Cos(radianAngle));
                } else {
                    horizontalHandle_2 = planeTangentMagnitude * Mathf.Sin(radianAngle);
                    horizontalHandle_1 = -planeTangentMagnitude * Mathf.Abs(Mathf.Cos(radianAngle));
                }
                if (startAttachmentTransform.InverseTransformPoint(targetPos).z > 0f) {
                    horizontalHandle_2 *= -1f;
                }

                // Set handle arc and surface alignment
                tempCurvedSpline.ControlPointsList[planeTangent].HandleOut = startAttachmentTransform.TransformDirection(new Vector3(planeTangentMagnitude * endHandle, 0, 0));
                tempCurvedSpline.ControlPointsList[planeControlPoint].HandleIn = startAttachmentTransform.TransformDirection(new Vector3(horizontalHandle_1 * endHandle, 0, horizontalHandle_2 * endHandle));

                // Point 0's out-handle is half the local x gap between points 0 and 1, giving a
                // straight-ish lead-out. Its in-handle is a fixed unit vector opposite right.
                float arcfactor = (startAttachmentTransform.transform.InverseTransformPoint(tempCurvedSpline.ControlPointsList[1].transform.position).x - startAttachmentTransform.transform.InverseTransformPoint(tempCurvedSpline.ControlPointsList[0].transform.position).x) / 2f;
                tempCurvedSpline.ControlPointsList[0].HandleOut = machTransform.right * arcfactor;
                tempCurvedSpline.ControlPointsList[0].HandleIn = -machTransform.right;

                // The tail length is maxLength minus the arc length (angle × endHandle), clamped
                // between 0.2 and the planar distance to the target (itself at least 0.2).
                // Example: at 90 degrees the arc uses 1.571 × 0.333 ≈ 0.523, leaving 3.477. A
                // target 2 away yields 2; a target 0.1 away yields 0.2.
                float constantTangentDistance = Mathf.Clamp((maxLength - radianAngle * endHandle), minEndMarkerDistance, Mathf.Clamp(Vector3.Distance(new Vector3(targetPos.x, startAttachmentTransform.position.y, targetPos.z), tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position), minEndMarkerDistance, float.MaxValue));
                // The direction is taken at the attachment's height, so the tail is first laid out
                // level before any ground or slope adjustment.
                Vector3 surfaceDir = (new Vector3(targetPos.x, startAttachmentTransform.position.y, targetPos.z) - tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position).normalized;
                surfaceDir *= constantTangentDistance;
                Vector3 constantTangent = tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position + surfaceDir;
                // A free end is dropped onto ground found within 3 units below and raised by
                // splineHeight. A locked end keeps the computed height.
                if (endInput == null && endOutput == null && Physics.Raycast(constantTangent, Vector3.down, out RaycastHit raycastHit2, 3f, groundRaycastLayerMask)) {
                    constantTangent.y = raycastHit2.point.y + splineHeight;
                }
                float horizontalDistSurfaceTg = Vector3.Distance(new Vector3(constantTangent.x, 0, constantTangent.z), new Vector3(tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position.x, 0, tempCurvedSpline.ControlPointsList[planeControlPoint].transform.position.z));
                // The tail's rise in attachment-local y is clamped to 1/3 of its horizontal
                // length. Example: a 3 unit tail may rise or fall at most 1.
                constantTangent = startAttachmentTransform.TransformPoint(new Vector3(startAttachmentTransform.InverseTransformPoint(constantTangent).x, Mathf.Clamp(startAttachmentTransform.InverseTransformPoint(constantTangent).y, -horizontalDistSurfaceTg * (maxSlope / 45f), horizontalDistSurfaceTg * (maxSlope / 45f)), startAttachmentTransform.InverseTransformPoint(constantTangent).z));
                // Control point 3 is the end of the straight tail and has its roll zeroed so the
                // belt stays level.
                tempCurvedSpline.ControlPointsList[planeControlPoint + 1].SetPosition(constantTangent);
                tempCurvedSpline.ControlPointsList[planeControlPoint + 1].transform.localEulerAngles = new Vector3(tempCurvedSpline.ControlPointsList[planeControlPoint + 1].transform.localEulerAngles.x, tempCurvedSpline.ControlPointsList[planeControlPoint + 1].transform.localEulerAngles.y, 0f);

                // Point 2's out-handle follows only the horizontal part of the tail direction,
                // with length endHandle / 2 ≈ 0.167.
                tempCurvedSpline.ControlPointsList[planeControlPoint].HandleOut = machTransform.TransformDirection(new Vector3(machTransform.InverseTransformDirection(surfaceDir).x, 0f, machTransform.InverseTransformDirection(surfaceDir).z)).normalized * endHandle / 2f;

                // If its an endpoint, add extra controlpoints
                if (endInput != null) {
                    // The count check adds the two extra endpoint points only once; later calls
                    // reuse them. AutoHandles is turned off so TransformEndpointArc alone sets
                    // their handles.
                    if (tempCurvedSpline.ControlPointsList.Count == 4) {
                        tempCurvedSpline.Add(endInput.startPoint, Space.World);
                        tempCurvedSpline.Add(endInput.startPoint, Space.World);
                        tempCurvedSpline.ControlPointsList[4].AutoHandles = false;
                        tempCurvedSpline.ControlPointsList[5].AutoHandles = false;
                    }
                    TransformEndpointArc(endInput.correctedTransform, endInput.transform, endInput.startPoint, endInput.secondPoint, targetPos, endHandle);
                } else if (endOutput != null) {
                    if (tempCurvedSpline.ControlPointsList.Count == 4) {
                        tempCurvedSpline.Add(endOutput.startPoint, Space.World);
                        tempCurvedSpline.Add(endOutput.startPoint, Space.World);
                        tempCurvedSpline.ControlPointsList[4].AutoHandles = false;
                        tempCurvedSpline.ControlPointsList[5].AutoHandles = false;
                    }
                    TransformEndpointArc(endOutput.correctedTransform, endOutput.transform, endOutput.startPoint, endOutput.secondPoint, targetPos, endHandle);
                } else {
                    // If no endpoint, remove extra controlpoints
                    if (tempCurvedSpline.ControlPointsList.Count == 6) {
                        tempCurvedSpline.Delete(tempCurvedSpline.ControlPointsList[tempCurvedSpline.ControlPointsList.Count - 1], false);
                        tempCurvedSpline.Delete(tempCurvedSpline.ControlPointsList[tempCurvedSpline.ControlPointsList.Count - 1], false);
                    }
                    tempCurvedSpline.ControlPointsList[3].HandleIn = Vector3.zero;
                    tempCurvedSpline.ControlPointsList[3].HandleOut = Vector3.zero;
                }
            }

            // Visually support the conveyor with procedural supports.
            if (tempLinearSpline != null) {
                // The collision tracker follows points 0-1 of a linear preview but points 2-3 of a
                // curved one, which is the straight tail after the arc.
                UpdateTempSupports(tempLinearSpline);
                PositionConveyorColTracker(tempLinearSpline, 0, 1);
            } else if (tempCurvedSpline != null) {
                UpdateTempSupports(tempCurvedSpline);
                PositionConveyorColTracker(tempCurvedSpline, 2, 3);
            }

            // The ghost shows only before a conveyor is started. It snaps to a free output first,
            // then a free input, facing the endpoint's correctedTransform.right with its support
            // hidden. On a surface hit it floats 1.375 above the hit point with the support shown.
            // On a miss it hangs at hold distance and the support keeps its previous state.
            if (tempLinearSpline == null && tempCurvedSpline == null && !conveyorStarted) {
                // Lock the preview conveyor to a free machine input/output
                Vector3 conveyorOffset = new Vector3(0, 1.375f, 0);
                Vector3 targetPos = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance)) + conveyorOffset / 2f;
                Vector3 forwardDirection = new Vector3(playerCam.transform.forward.x, 0, playerCam.transform.forward.z);
                RaycastHit hit;
                if (Physics.Raycast(playerCam.position, playerCam.TransformDirection(Vector3.forward), out hit, buildDistance, (int)buildLayerMask, QueryTriggerInteraction.Ignore) && hit.collider != null) {
                    if (hit.collider.GetComponentInParent<MachineOutput>() != null && hit.collider.GetComponentInParent<MachineOutput>().linkedInput == null) {
                        targetPos = hit.collider.GetComponentInParent<MachineOutput>().startPoint;
                        forwardDirection = hit.collider.GetComponentInParent<MachineOutput>().correctedTransform.right;
                        conveyorAlphaGhost.transform.Find("Support").gameObject.SetActive(false);
                    } else if (hit.collider.GetComponentInParent<MachineInput>() != null && hit.collider.GetComponentInParent<MachineInput>().linkedOutput == null) {
                        targetPos = hit.collider.GetComponentInParent<MachineInput>().startPoint;
                        forwardDirection = hit.collider.GetComponentInParent<MachineInput>().correctedTransform.right;
                        conveyorAlphaGhost.transform.Find("Support").gameObject.SetActive(false);
                    } else {
                        targetPos = hit.point + conveyorOffset;
                        conveyorAlphaGhost.transform.Find("Support").gameObject.SetActive(true);
                    }
                }

                conveyorAlphaGhost.transform.position = targetPos;
                conveyorAlphaGhost.transform.rotation = Quaternion.LookRotation(forwardDirection, Vector3.up);
                conveyorAlphaGhost.gameObject.SetActive(true);
            } else {
                conveyorAlphaGhost.gameObject.SetActive(false);
            }

            // Change conveyor color as valid/invalid placement
            if (conveyorStarted) {
                // conveyorMat caches the material last applied, so meshes, caps and supports are
                // updated only when validity changes, not on every call.
                if (IsConveyorValid()) {
                    if (conveyorMat != buildingMaterial) {
                        conveyorMat = buildingMaterial;

                        // tempGenerator exists while conveyorStarted is true.
                        foreach (BuildVolumeMesh mesh in tempGenerator.GetComponentsInChildren<BuildVolumeMesh>()) {
                            mesh.SetMaterial(0, buildingMaterial);
                        }
                        tempGenerator.GetComponentInChildren<BuildVolumeCaps>().StartMaterial = buildingMaterial;
                        tempGenerator.GetComponentInChildren<BuildVolumeCaps>().EndMaterial = buildingMaterial;

                        for (int i = 0; i < tempSupports.Count; i++) {
                            ApplyMaterialToObject(tempSupports[i].gameObject, buildingMaterial);
                        }
                    }
                } else {
                    // The same update applied to the invalid material: volume meshes, both caps
                    // and all supports switch together so the preview reads as one object.
                    if (conveyorMat != unableToPlaceMaterial) {
                        conveyorMat = unableToPlaceMaterial;

                        foreach (BuildVolumeMesh mesh in tempGenerator.GetComponentsInChildren<BuildVolumeMesh>()) {
                            mesh.SetMaterial(0, unableToPlaceMaterial);
                        }
                        tempGenerator.GetComponentInChildren<BuildVolumeCaps>().StartMaterial = unableToPlaceMaterial;
                        tempGenerator.GetComponentInChildren<BuildVolumeCaps>().EndMaterial = unableToPlaceMaterial;

                        for (int i = 0; i < tempSupports.Count; i++) {
                            ApplyMaterialToObject(tempSupports[i].gameObject, unableToPlaceMaterial);
                        }
                    }
                }
            }
        }
    }
}
