/*
 * Places and orients the building preview, templateObject, and marks whether it can be placed,
 * using a separate path for each build mode of the template's class. Most paths follow the same
 * order. A surface raycast runs first. On a hit, the preview's up is aligned to the surface and
 * eased from lastRotation, the active build point is moved onto the hit point, and the preview is
 * turned about that point; the weld indicator is shown or hidden. On a miss, the preview is held
 * in front of the camera. Then UpdateSnapPoints runs, and when snapping is enabled and a snap
 * point is active, the preview's pose is replaced so its first snap point meets that point's first
 * contact. Last, the preview's material is swapped according to collisions and rules specific to
 * the mode. State carried between calls lives in fields such as lastRotation,
 * skipNextFrameSmoothing, wasCollidingLastFrame, dwSnapAngle and hoveringDirt, and the final pose
 * is copied to colDetectionObject.
 */
using UnityEngine;

using Game.Player;
using Game.Utilities;
using Game.Welding;
using Game.EntityFramework;

namespace Game.Building
{
    public partial class BuildingSystem : Singleton<BuildingSystem>
    {
        /// <summary>
        /// Writes its whole result into shared state rather than returning it: the template's
        /// transform, the weld indicator's pose and visibility, the preview material, and fields
        /// such as lastRotation and wasCollidingLastFrame. The rotation easing multiplies by
        /// Time.deltaTime, so it eases at the intended speed only when this runs once per rendered
        /// frame.
        /// </summary>
        protected void TransformTemplate()
        {
            // Without a preview object or its class there is nothing to move, so the call returns
            // early. It leaves the weld indicator, the materials, the collision proxy and every
            // tracking field exactly as the previous call left them.
            if (templateObject == null || templateObjectClass == null)
                return;
            // Every miss path below places the preview relative to playerCam. The method therefore
            // returns when PlayerCamera reports no instance, and the preview simply stays where it
            // was.
            if (!PlayerCamera.InstanceExists)
                return;
            // These two modes share one path: surface alignment with optional sampled normals,
            // free snapping with optional manual yaw, and a placement check that looks only at
            // active collisions.
            if ( templateObjectClass.pBuildMode == BuildMode.CenterOfScreen ||
                (templateObjectClass.pBuildMode == BuildMode.NoHitIfSnapped))
            {
                // hit is filled by the raycast and read throughout the success block, both for the
                // surface point and normal and for the object whose weldability is checked.
                RaycastHit hit;
                // On success the preview is aligned and placed on the surface; on failure the else
                // block floats it at the hold distance in front of the camera.
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    // The previous frame's eased rotation is copied out first, because the next
                    // lines overwrite the transform and lastRotation is reassigned below.
                    Quaternion lastLastRotation = lastRotation;
                    // Assigning up replaces the rotation with one whose local Y axis points along
                    // the surface normal. The heading is then rebuilt further down each frame by
                    // the facing, world-alignment and yAxisRot turns.
                    templateObject.transform.up = hit.normal;
                    if (templateObjectClass.useSamplePoints)
                    {
                        // With useSamplePoints, GetSampledNormal's result replaces the single
                        // ray's normal for the preview's tilt. The slope test further down still
                        // reads the raw hit.normal, so world alignment can be chosen on a
                        // different normal than the one the preview is tilted to.
                        templateObject.transform.up = GetSampledNormal(hit.normal);
                    }
                    // With R as the aligned rotation and B as the build point's world rotation,
                    // this sets R·B⁻¹·R. If the build point's world rotation equals R·L for a
                    // fixed local rotation L, the product reduces to R·L⁻¹. That turns the preview
                    // so the build point itself ends up with rotation R, its up along the surface
                    // normal.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    // fRotation is the unsmoothed target. It is kept so the lerp below can ease
                    // toward it and so the skip path can jump straight onto it.
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    // The blend factor is deltaTime·s·max(√angle, s), floored at 0.09, where s is
                    // surfaceAlignmentSmoothing. Quaternion.Lerp clamps the factor to 1. With s =
                    // 5 at 60 fps, a 100° gap gives 0.016·5·10 = 0.8, while a 4° gap uses the
                    // floor of 5 and gives 0.4. Large jumps therefore close quickly, and every
                    // frame covers at least 9% of the gap.
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing * Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue), .09f, float.MaxValue));
                    // lastRotation stores the eased pose before any heading turns are applied.
                    // Next frame's lerp therefore compares two surface-aligned rotations, and the
                    // facing and yAxisRot turns never feed back into the easing.
                    lastRotation = templateObject.transform.rotation;
                    // The flag forces one unsmoothed frame: the preview and lastRotation both snap
                    // to fRotation and the flag is cleared, so later frames ease again. Without
                    // this, the preview would ease in from whatever lastRotation last held.
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // This translates the preview by the gap between the hit point and the build
                    // point, which puts the build point exactly on the surface. For example, with
                    // the preview at (0,1,0), the build point at (0,0,0) and a hit at (5,0,3), the
                    // preview moves to (5,1,3). The rotation must be settled first, because it
                    // changes the build point's offset.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    // At most one automatic heading is added. Facing the player takes priority.
                    // Otherwise world alignment runs only when the raw normal is at least
                    // worldAlignmentSlopeMin degrees from world up; for example, a 30° slope
                    // qualifies when the minimum is 20. On flatter ground, the heading comes from
                    // yAxisRot alone.
                    if (objectFacesPlayer)
                    {
                        // The angle comes from CalculateFacePlayerAngle for the build point's
                        // transform, after the point has been moved onto the surface, so it is
                        // measured from the build point's final position.
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        // Pivoting on the build point's position about its own up axis keeps the
                        // build point on hit.point; the preview only spins around the
                        // surface-aligned axis and is never shifted off the surface.
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        // CalculateWorldAlignAngle is given the build point after placement and
                        // its result is applied with the same pivot and axis as the facing turn.
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    // The player's manual yaw is applied last, about the same pivot and axis, so
                    // it adds to any automatic angle. A facing angle of 40° with yAxisRot of 90°
                    // leaves the preview turned 130° about the build point's up.
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // On a hit, the indicator can appear only when autoWeld is on, the template is
                    // flagged neither always-weld nor never-weld, and the surface resolves to a
                    // weldable or placeable ancestor; every other case hides it.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld && !templateObjectClass.pNeverWeld)
                    {
                        // Unity's hit.transform returns an attached rigidbody's transform when
                        // there is one, otherwise the collider's own, so the weldable lookup and
                        // the placeable lookup may start from different objects in the hierarchy.
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            // The indicator is moved onto the build point before its visibility
                            // changes, so on the frame it first appears it is already in place
                            // rather than at its old position.
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            // SetActive is called only when the visibility actually changes, so
                            // hovering over the same weldable surface does not re-activate the
                            // indicator every frame.
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            // Surfaces that belong to neither a weldable nor a placeable object
                            // hide the indicator.
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        // With autoWeld off, or with the template flagged always-weld or
                        // never-weld, the indicator stays hidden on the hit path.
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // With no surface in reach there is nothing to weld to, so the indicator is
                    // hidden before the preview is floated.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    // TransformPoint of (0,0,d) is the point d units straight ahead of the camera;
                    // with a pHoldDistance of 3 the preview sits 3 units along the view direction,
                    // wherever the camera points.
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        // The look target takes the camera's x and z but the preview's own height,
                        // so LookAt only yaws the preview toward the player and never tilts it up
                        // or down.
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        // The same R·B⁻¹·R composition as in the hit path, applied to the yaw-only
                        // LookAt rotation so the build point takes that heading.
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        // This path multiplies B⁻¹ on the left instead. If the build point's world
                        // rotation is R·L for a fixed local L, the product B⁻¹·R is just L⁻¹,
                        // which is the same every frame whatever R was. The build point then ends
                        // up with world axes aligned to the world's.
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    // Recording the held pose means that when the ray hits again, easing starts
                    // from where the preview visibly was rather than from an older surface pose.
                    lastRotation = templateObject.transform.rotation;
                    // Manual yaw still applies in mid-air, after lastRotation is stored, so the
                    // held preview can be turned without that turn entering the easing.
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Runs after the preview has its tentative pose and before activeObjectSnapPoints
                // is read, so the snap list checked next belongs to this frame's position.
                UpdateSnapPoints();

                // Snapping uses only the first active snap point and its first contact. Every
                // active snap point must therefore have at least one contact, or the index below
                // throws.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    // Snapping discards the surface or held pose computed above: the rotation is
                    // restarted from the contact's rotation C.
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    // With S as the preview's own snap point rotation, this sets C·S⁻¹·C. If S
                    // equals C·Ls for a fixed local Ls, the result is C·Ls⁻¹, which gives the snap
                    // point exactly the contact's rotation.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    // A half turn about the snap point's forward axis flips its up and right while
                    // keeping forward, so the snap point faces back against the contact instead of
                    // matching it.
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    // This translates the preview by the gap between contact and snap point. For
                    // example, with the snap point at (1,0,0), the preview at (0,0,0) and the
                    // contact at (4,2,0), the preview moves to (3,2,0) and the two points
                    // coincide.
                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    // Manual yaw survives snapping only when the snap point allows rotation; it
                    // turns about the snap point's up through its position, which keeps the points
                    // joined.
                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    // This only repositions an indicator that the hit path above already
                    // activated. Snapping never switches it on, so it stays hidden when no
                    // weldable surface was hit this frame.
                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {

                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // A non-empty colTracker.activeCollisions marks the preview unplaceable.
                // wasCollidingLastFrame makes the material swap happen only when the state flips,
                // not every frame.
                if (colTracker.activeCollisions.Count > 0)
                {
                    if (!wasCollidingLastFrame)
                    {
                        // The material is set only on the first colliding frame. Anything else
                        // that changes the preview's material while the flag stays true is not
                        // corrected until the state flips back.
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        // Restores the normal preview material once, on the first frame after
                        // collisions clear.
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Foundation)
            {
                // Foundation placement differs from the center-of-screen path in four ways: it
                // uses Raycast_Foundation, keeps the preview upright, never uses sampled normals,
                // and also fails placement when IsFoundationGrounded returns false.
                RaycastHit hit;
                if (Raycast_Foundation(out hit))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Up is forced to world up whatever the surface normal is, so a foundation
                    // never tilts with the terrain. The slope test below still reads hit.normal,
                    // so world alignment can still trigger on steep ground.
                    templateObject.transform.up = Vector3.up;

                    // Same composition and easing as the center-of-screen path; with the up axis
                    // fixed, the eased difference between frames is essentially heading only.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    // One-frame smoothing bypass, as on the center-of-screen path.
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the foundation hit point; the preview's level
                    // orientation from above is kept.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    // Facing the player takes priority over world alignment, and the slope
                    // threshold is measured on the raw hit normal, not on the forced upright axis.
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // Only pAlwaysWeld suppresses the indicator here; this branch does not read
                    // pNeverWeld.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss handling matches the center-of-screen path: the indicator is hidden,
                    // the preview floats pHoldDistance ahead, and lastRotation records the held
                    // pose.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Snap candidates are refreshed after the foundation's tentative pose, before the
                // snap list is read.
                UpdateSnapPoints();

                // Snapping replaces the level pose with one derived from the first contact, so a
                // snapped foundation can take whatever tilt that contact has.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // A foundation is unplaceable when it collides or when IsFoundationGrounded
                // returns false, so a clear but ungrounded foundation shows the unable material.
                // The material swap still happens only on a change of state.
                if (colTracker.activeCollisions.Count > 0 || !IsFoundationGrounded())
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.DefensiveWall)
            {
                // Defensive walls use surface alignment without sampled normals. Their snapping
                // adds an angle around the contact's forward axis and a pitch correction from a
                // ground probe, and it runs only when the raycast produced a collider.
                RaycastHit hit;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the raw hit normal; useSamplePoints is not consulted in this
                    // mode.
                    templateObject.transform.up = hit.normal;

                    // Same build-point composition, easing and one-frame bypass as the
                    // center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Puts the build point on the wall's surface hit before any heading is
                    // applied.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }

                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // The indicator condition here skips pNeverWeld, as in the foundation branch.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the wall floats ahead of the camera,
                    // with the same heading rules as the other modes.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the wall's tentative pose.
                UpdateSnapPoints();

                // Snapping is gated on hit.collider. A default RaycastHit has a null collider, so
                // when the ray misses and leaves hit unset, a floating wall neither snaps nor
                // resets its snap angle.
                if (hit.collider != null)
                {
                    if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                    {
                        // Mates the wall's first snap point with its first contact using the same
                        // rotation, flip and translation as in the other modes.
                        templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                        templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                        (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                        // additionalAngle adds a half turn when both snap points carry the same
                        // pTag1, which puts matching ends the other way round.
                        float additionalAngle = 0;
                        // Tags are compared with ==, so this is value equality for strings or
                        // enums and reference equality for other class types.
                        if (activeObjectSnapPoints[0].pTag1 == activeObjectSnapPoints[0].contacts[0].pTag1)
                        {
                            additionalAngle = 180f;
                        }
                        // The wall is turned about the contact's forward axis by −dwSnapAngle −
                        // yAxisRot + the contact owner's world yaw + additionalAngle. For example,
                        // with dwSnapAngle 10, yAxisRot 30, owner yaw 90 and matching tags, it
                        // turns 230°. GetComponentInParent must find a PlaceableObject above the
                        // contact, or the .transform access throws.
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].contacts[0].transform.position,
                        activeObjectSnapPoints[0].contacts[0].transform.forward,
                        -dwSnapAngle -
                        yAxisRot +
                        activeObjectSnapPoints[0].contacts[0].GetComponentInParent<PlaceableObject>().transform.eulerAngles.y +
                        additionalAngle);

                        // The probe starts 4.2 units above the snap point along its up axis and is
                        // cast along the wall's down direction for at most 2 units, against
                        // groundRaycastLayerMask only. It therefore finds ground only between
                        // about 2.2 and 4.2 units above the snap point.
                        RaycastHit groundCheckHit;
                        if (Physics.Raycast(activeObjectSnapPoints[0].transform.position + (activeObjectSnapPoints[0].transform.up * (4f + .2f)), -templateObject.transform.up, out groundCheckHit, 2, groundRaycastLayerMask))
                        {
                            // validPoint is the probe hit raised by a fixed offset along the
                            // wall's up; the pitch below aims the wall at this point.
                            Vector3 validPoint = groundCheckHit.point + (templateObject.transform.up * 1.43538f); 
                            // SignedAngle measures, about the snap point's right axis, the turn
                            // from the snap point's up to the direction from the snap point to
                            // validPoint, with a sign that gives the way to turn.
                            float additionalRotation = Vector3.SignedAngle(
                            activeObjectSnapPoints[0].transform.up,
                            validPoint - activeObjectSnapPoints[0].transform.position,
                            activeObjectSnapPoints[0].transform.right);
                            // Rotating by that angle about the snap point's right axis, through
                            // its position, pitches the wall so its up points at validPoint
                            // without moving the joined snap point. When the probe misses, the
                            // wall keeps its unpitched pose.
                            templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.right, additionalRotation);
                        }

                        // Like other modes, this only moves an indicator the hit path already made
                        // visible onto the contact.
                        if ((autoWeld || templateObjectClass.pAlwaysWeld) && weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                    else
                    {
                        // With a collider hit but no active snap, both snap angles are zeroed, so
                        // the next snap starts from no extra rotation.
                        targetDWSnapAngle = 0f;
                        dwSnapAngle = 0f;
                    }
                }

                // Wall placement is judged only on collisions, with the material swapped on a
                // change of state.
                if (colTracker.activeCollisions.Count > 0)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Door || templateObjectClass.pBuildMode == BuildMode.ItemBlocker)
            {
                // Doors and item blockers share this path. It matches the roof path except for the
                // final check, which rejects any pose that is not snapped.
                RaycastHit hit;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the raw hit normal; sampled normals are not used for these
                    // modes.
                    templateObject.transform.up = hit.normal;

                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the hit point before the heading turns.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }

                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // The indicator rule skips pNeverWeld in this branch.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) || WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // The miss path floats the preview as in other modes; such a pose is rejected
                    // below anyway because it has no snap.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the tentative pose before they are read below.
                UpdateSnapPoints();

                // Snapping is unconditional on a hit collider here, so a floating door can still
                // snap if UpdateSnapPoints reports a snap point.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    // Manual yaw is kept after snapping only where the snap point allows rotation.
                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // A door or blocker is placeable only when snapping is on, a snap point is active
                // and nothing collides. Free-standing poses always show the unable material.
                if (colTracker.activeCollisions.Count > 0 || activeObjectSnapPoints.Count == 0 || !snappingEnabled)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Roof)
            {
                // Roofs use the same path as doors without the snap requirement: placement fails
                // only on collisions.
                RaycastHit hit;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the raw hit normal; sampled normals are not used.
                    templateObject.transform.up = hit.normal;

                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing * 
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue), 
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the hit point; the heading turns follow.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // The indicator rule skips pNeverWeld in this branch.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the roof is floated at hold distance
                    // with the usual heading rules.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the roof's tentative pose.
                UpdateSnapPoints();

                // Snapping uses the same first-snap, first-contact mating with optional manual yaw
                // as the center-of-screen path.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // Roof validity depends only on collisions, with the material swapped on a change
                // of state.
                if (colTracker.activeCollisions.Count > 0)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }

            }
            else if (templateObjectClass.pBuildMode == BuildMode.Crop) //Some crop-specific things
            {
                // hoveringDirt is cleared at the start of every call and set only by a qualifying
                // hit below, so a miss or a non-dirt surface always leaves it false.
                hoveringDirt = false;
                RaycastHit hit;
                // Crop placement aligns and snaps like other modes, but validity also requires
                // that this frame's ray hit a dirt-tagged collider.
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the raw hit normal; sampled normals are not used for crops.
                    templateObject.transform.up = hit.normal;

                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;

                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }

                    // Moves the build point onto the hit point before the heading turns.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // The indicator rule skips pNeverWeld in this branch.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }

                    // The tag is read from the collider the ray actually struck, not from its
                    // parents, so dirt must be tagged on the collider object itself. Comparing
                    // with == does an exact string match.
                    if (hit.collider.tag == "CropDirt")
                    {
                        hoveringDirt = true;
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the crop is floated, and hoveringDirt
                    // stays false, so the float is always marked unplaceable.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the crop's tentative pose.
                UpdateSnapPoints();

                // Snapping can move the crop away from the ray hit, but the dirt test below still
                // uses that hit's tag.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // A crop fails placement when anything collides or it is not over dirt. Unlike the
                // other modes, the material is reapplied on every call, and wasCollidingLastFrame
                // is only recorded.
                if (colTracker.activeCollisions.Count > 0 || !hoveringDirt)
                {
                    ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    wasCollidingLastFrame = true;
                }
                else
                {
                    ApplyMaterialToObject(templateObject, buildingMaterial);
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.ConveyorBelt)
            {
                // Conveyor belts use surface alignment with optional sampled normals, like the
                // center-of-screen path. After snapping, they also pitch from a ground probe.
                RaycastHit hit;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    templateObject.transform.up = hit.normal;
                    // useSamplePoints replaces the tilt normal with GetSampledNormal's result; the
                    // slope test still reads hit.normal.
                    if (templateObjectClass.useSamplePoints)
                    {
                        templateObject.transform.up = GetSampledNormal(hit.normal);
                    }

                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the hit point before the heading turns.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // The indicator rule skips pNeverWeld in this branch.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the belt floats at hold distance with
                    // the usual headings.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the belt's tentative pose.
                UpdateSnapPoints();

                // Unlike walls and fences, belt snapping does not require a hit collider, so a
                // floating belt can still snap.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }

                    // The ground probe runs after manual yaw, so it uses the final snapped
                    // heading.
                    RaycastHit groundCheckHit;
                    // The probe starts 3.9 units up and 0.5 units back along the snap point's
                    // axes, is cast along the belt's down direction for at most 2 units, and only
                    // hits groundRaycastLayerMask.
                    if (Physics.Raycast(activeObjectSnapPoints[0].transform.position + (activeObjectSnapPoints[0].transform.up * 3.9f) +
                        -activeObjectSnapPoints[0].transform.forward * .5f, -templateObject.transform.up, out groundCheckHit, 2, groundRaycastLayerMask))
                    {
                        // The probe hit is raised by a fixed offset along the belt's up to give
                        // the point the belt should aim at.
                        Vector3 validPoint = groundCheckHit.point + (templateObject.transform.up * .611f);
                        float additionalRotation = Vector3.SignedAngle(
                        activeObjectSnapPoints[0].transform.up,
                        validPoint - activeObjectSnapPoints[0].transform.position,
                        activeObjectSnapPoints[0].transform.right);
                        // The belt pitches about the snap point's right axis, through its
                        // position, by the signed angle between the snap point's up and the
                        // direction to validPoint. The joined point stays fixed; if the probe
                        // misses, no pitch is applied.
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.right, additionalRotation);
                    }

                }

                // Belt validity depends only on collisions, with the material swapped on a change
                // of state.
                if (colTracker.activeCollisions.Count > 0)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Limit45)
            {
                // Limit45 follows the center-of-screen path but rejects any final pose whose up is
                // more than 45° from world up.
                RaycastHit hit;
                // Local to this call, so the tilt verdict is recomputed every call and never
                // carried over.
                bool collidedWithUncompatibleSnap = false;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the hit normal, or the sampled normal when useSamplePoints is
                    // set.
                    templateObject.transform.up = hit.normal;
                    if (templateObjectClass.useSamplePoints)
                    {
                        templateObject.transform.up = GetSampledNormal(hit.normal);
                    }
                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the hit point before the heading turns.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // As on the center-of-screen path, this branch also hides the indicator for
                    // never-weld templates.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld && !templateObjectClass.pNeverWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the preview floats. Its held
                    // orientation is usually near upright, so the tilt test below usually passes.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates before snapping can change the final tilt.
                UpdateSnapPoints();

                // Snapping runs before the tilt test, so a snap that tips the preview past the
                // limit is also rejected.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // The test uses the final pose, after easing, heading and snapping. A surface
                // tilted 50° marks the pose incompatible, and one at exactly 45° passes.
                if (Vector3.Angle(templateObject.transform.up, Vector3.up) > 45f)
                {
                    collidedWithUncompatibleSnap = true;
                }

                // Collisions take priority: while colliding, the unable material is applied once
                // on the state change and the tilt verdict is not consulted.
                if (colTracker.activeCollisions.Count > 0)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    // When clear, the transition swap is followed by an unconditional swap on
                    // every call from the tilt verdict, which decides the final material. A steep
                    // but clear pose leaves wasCollidingLastFrame false.
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    if (collidedWithUncompatibleSnap)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    else
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.SpeederMotor)
            {
                // Speeder motors use surface alignment without sampled normals and, like doors,
                // are placeable only when snapped.
                RaycastHit hit;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the raw hit normal.
                    templateObject.transform.up = hit.normal;

                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the hit point before the heading turns.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // This branch also hides the indicator for never-weld templates, matching the
                    // center-of-screen and Limit45 rules.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld && !templateObjectClass.pNeverWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the motor floats, which counts as
                    // unplaceable unless a snap is reported.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the motor's tentative pose.
                UpdateSnapPoints();

                // Uses the same first-snap, first-contact mating and optional manual yaw as the
                // center-of-screen path.
                if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                {
                    templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                    templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                    (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                    if (activeObjectSnapPoints[0].pCanRotate)
                    {
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.up), yAxisRot);
                    }

                    if (autoWeld || templateObjectClass.pAlwaysWeld)
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                }

                // As for doors, the motor fails placement when snapping is off, no snap point is
                // active or anything collides.
                if (colTracker.activeCollisions.Count > 0 || activeObjectSnapPoints.Count == 0 || !snappingEnabled)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.Fence)
            {
                // Fences follow the wall path: raw-normal alignment, then snapping gated on a hit
                // collider, a turn about the contact's forward axis and a pitch correction from a
                // ground probe with its own offsets.
                RaycastHit hit;
                if (Raycast_SurfaceAlignment(out hit, true))
                {
                    Quaternion lastLastRotation = lastRotation;
                    // Tilt follows the raw hit normal; sampled normals are not used.
                    templateObject.transform.up = hit.normal;

                    // Same composition, easing and one-frame bypass as the center-of-screen path.
                    templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    Quaternion fRotation = templateObject.transform.rotation;
                    templateObject.transform.rotation = lastLastRotation;
                    templateObject.transform.rotation = Quaternion.Lerp(lastLastRotation, fRotation, Mathf.Clamp(Time.deltaTime * surfaceAlignmentSmoothing *
                        Mathf.Clamp(Mathf.Sqrt(Quaternion.Angle(lastLastRotation, fRotation)), surfaceAlignmentSmoothing, float.MaxValue),
                        .09f, float.MaxValue));
                    lastRotation = templateObject.transform.rotation;
                    if (skipNextFrameSmoothing)
                    {
                        templateObject.transform.rotation = fRotation;
                        lastRotation = fRotation;
                        skipNextFrameSmoothing = false;
                    }
                    // Moves the build point onto the hit point before the heading turns.
                    templateObject.transform.position = hit.point + (templateObject.transform.position - activeBuildPoint.transform.position);
                    if (objectFacesPlayer)
                    {
                        float angle = CalculateFacePlayerAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    else if (Vector3.Angle(hit.normal, Vector3.up) >= worldAlignmentSlopeMin)
                    {
                        float angle = CalculateWorldAlignAngle(activeBuildPoint.transform);
                        templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), angle);
                    }
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);

                    // The indicator rule skips pNeverWeld in this branch.
                    if (autoWeld && !templateObjectClass.pAlwaysWeld)
                    {
                        if (WeldingSystem.Instance.GetWeldableObjectAncestor(hit.transform.gameObject) ||
                        WeldingSystem.Instance.GetPlaceableObjectAncestor(hit.collider.gameObject))
                        {
                            weldIndicator.transform.position = activeBuildPoint.transform.position;
                            weldIndicator.transform.rotation = activeBuildPoint.transform.rotation;
                            if (!weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(true);
                            }
                        }
                        else
                        {
                            if (weldIndicator.activeSelf)
                            {
                                weldIndicator.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        if (weldIndicator.activeSelf)
                        {
                            weldIndicator.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Miss path: the indicator is hidden and the fence floats ahead of the camera.
                    if (weldIndicator.activeSelf)
                    {
                        weldIndicator.SetActive(false);
                    }
                    templateObject.transform.position = playerCam.transform.TransformPoint(new Vector3(0, 0, templateObjectClass.pHoldDistance));
                    if (objectFacesPlayer)
                    {
                        templateObject.transform.LookAt(new Vector3(playerCam.position.x, templateObject.transform.position.y, playerCam.position.z));
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    else
                    {
                        templateObject.transform.rotation = Quaternion.Inverse(activeBuildPoint.transform.rotation) * templateObject.transform.rotation;
                    }
                    lastRotation = templateObject.transform.rotation;
                    templateObject.transform.RotateAround(activeBuildPoint.transform.position, activeBuildPoint.transform.TransformDirection(Vector3.up), yAxisRot);
                }

                // Refreshes snap candidates for the fence's tentative pose.
                UpdateSnapPoints();

                // As with walls, a default RaycastHit has a null collider, so an unset miss
                // neither snaps the fence nor clears its snap angles.
                if (hit.collider != null)
                {
                    if (snappingEnabled && activeObjectSnapPoints.Count > 0)
                    {
                        // Mates the fence's first snap point with its first contact, using the
                        // same rotation, flip and translation as the other modes.
                        templateObject.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        templateObject.transform.rotation = templateObject.transform.rotation * Quaternion.Inverse(activeObjectSnapPoints[0].transform.rotation) * templateObject.transform.rotation;
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.TransformDirection(Vector3.forward), 180);

                        templateObject.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position +
                        (templateObject.transform.position - activeObjectSnapPoints[0].transform.position);

                        // A first turn of −dwSnapAngle about the contact's forward axis is applied
                        // before the combined turn below. dwSnapAngle therefore enters the fence's
                        // angle twice.
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].contacts[0].transform.position,
                        activeObjectSnapPoints[0].contacts[0].transform.forward,
                        -dwSnapAngle);


                        // A half turn is added when both snap points share the same pTag1.
                        float additionalAngle = 0;
                        if (activeObjectSnapPoints[0].pTag1 == activeObjectSnapPoints[0].contacts[0].pTag1)
                        {
                            additionalAngle = 180f;
                        }

                        // The combined turn is −dwSnapAngle − yAxisRot + the owner's world yaw +
                        // additionalAngle. With dwSnapAngle 15, yAxisRot 0, owner yaw 90 and
                        // different tags, the two turns total −15 + 75 = 60°. The contact needs a
                        // PlaceableObject parent, or this throws.
                        templateObject.transform.RotateAround(activeObjectSnapPoints[0].contacts[0].transform.position,
                        activeObjectSnapPoints[0].contacts[0].transform.forward,
                        -dwSnapAngle -
                        yAxisRot +
                        activeObjectSnapPoints[0].contacts[0].GetComponentInParent<PlaceableObject>().transform.eulerAngles.y +
                        additionalAngle);


                        // The probe starts 3.15 units above the snap point, is cast along the
                        // fence's down direction for at most 2 units, and only hits
                        // groundRaycastLayerMask.
                        RaycastHit groundCheckHit;
                        if (Physics.Raycast(activeObjectSnapPoints[0].transform.position + (activeObjectSnapPoints[0].transform.up * 3.15f), -templateObject.transform.up, out groundCheckHit, 2, groundRaycastLayerMask))
                        {
                            // The probe hit is raised by a fixed offset along the fence's up to
                            // give the point the fence is pitched toward.
                            Vector3 validPoint = groundCheckHit.point + (templateObject.transform.up * .75f);
                            float additionalRotation = Vector3.SignedAngle(
                            activeObjectSnapPoints[0].transform.up,
                            validPoint - activeObjectSnapPoints[0].transform.position,
                            activeObjectSnapPoints[0].transform.right);
                            // The fence pitches about the snap point's right axis by the signed
                            // angle, keeping the joined point fixed; if the probe misses, no pitch
                            // is applied.
                            templateObject.transform.RotateAround(activeObjectSnapPoints[0].transform.position, activeObjectSnapPoints[0].transform.right, additionalRotation);
                        }

                        // Moves an already visible indicator onto the contact; it is never
                        // switched on here.
                        if ((autoWeld || templateObjectClass.pAlwaysWeld) && weldIndicator.activeSelf)
                        {
                            weldIndicator.transform.position = activeObjectSnapPoints[0].contacts[0].transform.position;
                            weldIndicator.transform.rotation = activeObjectSnapPoints[0].contacts[0].transform.rotation;
                        }
                    }
                    else
                    {
                        // With a collider hit but no active snap, both snap angles are reset to
                        // zero before the next snap.
                        targetDWSnapAngle = 0f;
                        dwSnapAngle = 0f;
                    }
                }

                // Fence validity depends only on collisions, with the material swapped on a change
                // of state.
                if (colTracker.activeCollisions.Count > 0)
                {
                    if (!wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, unableToPlaceMaterial);
                    }
                    wasCollidingLastFrame = true;
                }
                else
                {
                    if (wasCollidingLastFrame)
                    {
                        ApplyMaterialToObject(templateObject, buildingMaterial);
                    }
                    wasCollidingLastFrame = false;
                }
            }
            else if (templateObjectClass.pBuildMode == BuildMode.FancyConveyorBelt)
            {
                // This mode hands all placement to TransformFancyConveyor. None of the raycast,
                // indicator, snapping or material steps above run here; only the collision-proxy
                // sync below follows.
                TransformFancyConveyor();
            }
            else
            {
                // Any other mode leaves the preview where it was and logs this warning on every
                // call.
                Debug.LogWarning("BuildMode not accounted for in BuildingSystem. Object won't be placed correctly.");
            }

            // The proxy receives the final pose after every branch, including the fancy conveyor
            // and unhandled modes. This happens after the collision checks above have already read
            // colTracker during this call.
            if (colDetectionObject != null)
            {
                colDetectionObject.transform.position = templateObject.transform.position;
                colDetectionObject.transform.rotation = templateObject.transform.rotation;
            }
        }
    }
}
