using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using FluffyUnderware.Curvy;
using FluffyUnderware.Curvy.Generator;
using FluffyUnderware.Curvy.Generator.Modules;
using Pathfinding;
using Game.InventoryFramework;
using Game.Manufacturing;
using Game.Settings;
using Game.Utilities;

namespace Game.Building
{
    public partial class BuildingSystem : Singleton<BuildingSystem>
    {
        #region Ghost preparation
        /// <summary>
        /// Gives every renderer under the object, inactive ones too, the material in all its slots.
        /// </summary>
        public void ApplyMaterialToObject(GameObject _obj, Material _material)
        {
            foreach (Renderer rend in _obj.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = _material;
                }
                rend.sharedMaterials = mats;
            }
        }

        public void DisableObjectColliders(GameObject _obj)
        {
            foreach (Collider col in _obj.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }
        }

        public void DisableObjectVisibility(GameObject _obj)
        {
            foreach (Renderer rend in _obj.GetComponentsInChildren<Renderer>(true))
            {
                rend.enabled = false;
            }
        }

        /// <summary>
        /// Both kinds of obstacle are switched off, so a ghost never carves the bots' navigation.
        /// </summary>
        public void DisableObjectNavObstacles(GameObject _obj)
        {
            foreach (NavMeshObstacle obstacle in _obj.GetComponentsInChildren<NavMeshObstacle>(true))
            {
                obstacle.enabled = false;
            }
            foreach (NavmeshCut cut in _obj.GetComponentsInChildren<NavmeshCut>(true))
            {
                cut.enabled = false;
            }
        }

        public void DisableObjectCanvases(GameObject _obj)
        {
            foreach (Canvas canvas in _obj.GetComponentsInChildren<Canvas>(true))
            {
                canvas.enabled = false;
            }
        }

        public void DisableObjectLights(GameObject _obj)
        {
            foreach (Light light in _obj.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
        }

        public void DisableSpriteRenderers(GameObject _obj)
        {
            foreach (SpriteRenderer sprite in _obj.GetComponentsInChildren<SpriteRenderer>(true))
            {
                sprite.enabled = false;
            }
        }
        #endregion

        #region Input
        /// <summary>
        /// Runs every frame while a template exists. One rotate key held turns the target faster
        /// the longer it is held (rotationSpeedCurve over curveTime); neither or both restart the
        /// curve. The wheel turns by a fixed step only while Left Alt is held (otherwise it
        /// changes the hotbar slot) or while placing a creation: the snap point's own angle when
        /// snapped to one that has it, else scrollRotationAmount. The applied angle eases toward
        /// the target.
        /// </summary>
        protected void Rotate()
        {
            bool left = Input.GetKey(Singleton<SettingsManager>.Instance.pKey_RotateLeft);
            bool right = Input.GetKey(Singleton<SettingsManager>.Instance.pKey_RotateRight);
            timeSinceRotStart = left != right ? timeSinceRotStart + Time.deltaTime / curveTime : 0f;
            calculatedRotationRate = rotationSpeedCurve.Evaluate(Mathf.Clamp01(timeSinceRotStart)) * rotationMultiplier;
            if (left != right)
            {
                targetYAxisRot += (right ? 90f : -90f) * Time.deltaTime * calculatedRotationRate;
            }

            if (Input.mouseScrollDelta.y != 0 && (Input.GetKey(KeyCode.LeftAlt) || isBuildingCreation))
            {
                float step = snappingEnabled && activeObjectSnapPoints.Count > 0 && activeObjectSnapPoints[0].pRotateAngleSnap > 0f ? activeObjectSnapPoints[0].pRotateAngleSnap : scrollRotationAmount;
                targetYAxisRot += Input.mouseScrollDelta.y > 0 ? step : -step;
            }
            yAxisRot = Mathf.Lerp(yAxisRot, targetYAxisRot, Time.deltaTime * rotationSmooth);
        }

        /// <summary>
        /// Cycles the build point the template is placed by. The choice is kept on the equipped
        /// item, where StartBuilding reads it the next time.
        /// </summary>
        public void SwitchBuildPoint()
        {
            if (isBuildingCreation || templateObjectClass.buildPoints.Count < 2)
            {
                return;
            }
            currentBuildPointIndex = (currentBuildPointIndex + 1) % templateObjectClass.buildPoints.Count;
            Singleton<Inventory>.Instance.equippedItem.activeBuildPointIndex = currentBuildPointIndex;
            skipNextFrameSmoothing = true;
        }
        #endregion

        #region Conveyor laying
        /// <summary>
        /// Shows the indicator of every machine input and output that no belt is linked to yet.
        /// StopBuilding hides them all again.
        /// </summary>
        protected void ShowIOIndicatorsForConveyor()
        {
            for (int i = 0; i < inputIndicators.Count; i++)
            {
                if (inputIndicators[i] != null)
                {
                    inputIndicators[i].SetActive(inputIndicators[i].transform.parent.GetComponent<MachineInput>().linkedOutput == null);
                }
            }
            for (int i = 0; i < outputIndicators.Count; i++)
            {
                if (outputIndicators[i] != null)
                {
                    outputIndicators[i].SetActive(outputIndicators[i].transform.parent.GetComponent<MachineOutput>().linkedInput == null);
                }
            }
        }

        /// <summary>
        /// A belt from a machine port (or from the end of the belt just laid) starts curved: points 0
        /// and 1 run along the port's axis from its start point to its second point, 2 ends the
        /// bend and 3 is the free end; TransformFancyConveyor moves 2 and 3 every frame and adds 4
        /// and 5 at an end port. From open ground it is a straight two-point belt at splineHeight
        /// whose end follows the cursor. The spline object sits at the start, unrotated.
        /// </summary>
        protected void StartPlacingConveyor(Vector3 _position)
        {
            CurvySpline newSpline = CurvySpline.Create();
            if (startMachineOutput != null || startMachineInput != null)
            {
                Transform port = startMachineOutput != null ? startMachineOutput.transform : startMachineInput.transform;
                Vector3 start = startMachineOutput != null ? startMachineOutput.startPoint : startMachineInput.startPoint;
                Vector3 second = startMachineOutput != null ? startMachineOutput.secondPoint : startMachineInput.secondPoint;
                newSpline.transform.position = start;
                newSpline.Interpolation = CurvyInterpolation.Bezier;
                for (int i = 0; i < 4; i++)
                {
                    CurvySplineSegment cp = newSpline.Add(i == 0 ? start : second, Space.World);
                    cp.AutoHandles = false;
                    cp.HandleIn = Vector3.zero;
                    cp.HandleOut = Vector3.zero;
                    cp.transform.rotation = Quaternion.LookRotation(second - start, port.up);
                }
                tempCurvedSpline = newSpline;
            }
            else
            {
                newSpline.transform.position = _position + Vector3.up * splineHeight;
                newSpline.Interpolation = CurvyInterpolation.Linear;
                newSpline.Add(newSpline.transform.position, Space.World);
                newSpline.Add(newSpline.transform.position, Space.World);
                tempLinearSpline = newSpline;
            }

            tempGenerator = Instantiate(ghostConveyorGenerator).GetComponent<CurvyGenerator>();
            tempGenerator.GetComponentInChildren<InputSplinePath>().Spline = newSpline;
            // Forces the valid/invalid material onto the new preview on the next frame.
            conveyorMat = null;
        }

        /// <summary>
        /// A belt can be laid when it is at least half a unit long and its tracked stretch
        /// overlaps nothing.
        /// </summary>
        protected bool IsConveyorValid()
        {
            CurvySpline preview = tempLinearSpline != null ? tempLinearSpline : tempCurvedSpline;
            return preview != null && preview.Length >= 0.5f && conveyorColTracker.activeCollisions.Count == 0;
        }

        /// <summary>
        /// Stretches the collision tracker along the run between two control points, kept 0.2 short
        /// of each so the machines and belts it joins don't count.
        /// </summary>
        protected void PositionConveyorColTracker(CurvySpline _spline, int _from, int _to)
        {
            Vector3 from = _spline.ControlPointsList[_from].transform.position;
            Vector3 to = _spline.ControlPointsList[_to].transform.position;
            if (from == to)
            {
                return;
            }
            Transform tracker = conveyorColTracker.transform;
            tracker.position = (from + to) / 2f;
            tracker.rotation = Quaternion.LookRotation(to - from, Vector3.up);
            tracker.localScale = new Vector3(tracker.localScale.x, tracker.localScale.y, Mathf.Max(Vector3.Distance(from, to) - 0.4f, 0.01f));
        }

        /// <summary>
        /// Called after placement: the new belt's colliders appear a frame later and would stay in
        /// the tracker, blocking the next belt chained from its end.
        /// </summary>
        protected IEnumerator ClearConveyorCollisions()
        {
            yield return new WaitForSeconds(0.25f);
            conveyorColTracker.activeCollisions.Clear();
        }

        /// <summary>
        /// Supports hang under the belt, one per started two units of its length, evenly spaced.
        /// Used for the preview and for placed belts.
        /// </summary>
        public List<Vector3> GetConveyorSupportPositions(CurvySpline _spline)
        {
            List<Vector3> positions = new List<Vector3>();
            int count = Mathf.Max(1, Mathf.CeilToInt(_spline.Length / 2f));
            for (int i = 0; i < count; i++)
            {
                positions.Add(_spline.InterpolateByDistance((i + 0.5f) * _spline.Length / count, Space.World));
            }
            return positions;
        }

        protected void SetupTempSupports()
        {
            // A new belt starts from no supports; UpdateTempSupports makes as many as it needs.
            DestroyTempSupports();
        }

        /// <summary>
        /// Moves the preview supports to the belt's support positions, making more when needed and
        /// hiding the rest; each leg reaches down to the ground as on a placed belt.
        /// </summary>
        protected void UpdateTempSupports(CurvySpline _spline)
        {
            List<Vector3> positions = GetConveyorSupportPositions(_spline);
            while (tempSupports.Count < positions.Count)
            {
                GameObject support = Instantiate(ghostSupportPrefab, templateContainer);
                DisableObjectColliders(support);
                ApplyMaterialToObject(support, conveyorMat != null ? conveyorMat : buildingMaterial);
                tempSupports.Add(support);
            }
            for (int i = 0; i < tempSupports.Count; i++)
            {
                tempSupports[i].SetActive(i < positions.Count);
                if (i >= positions.Count)
                {
                    continue;
                }
                tempSupports[i].transform.position = positions[i];
                tempSupports[i].transform.up = Vector3.up;
                Transform bottom = tempSupports[i].transform.Find("conveyorsupport/Bottom");
                if (bottom != null && Physics.Raycast(positions[i], Vector3.down, out RaycastHit hit, maxConveyorSupportLength, groundRaycastLayerMask))
                {
                    bottom.localScale = new Vector3(1f, 1f, Mathf.Clamp(Vector3.Distance(hit.point, positions[i]) - 0.7f, minConveyorSupportLength - 0.7f, float.MaxValue) + 0.2f);
                }
            }
        }

        protected void DestroyTempSupports()
        {
            for (int i = 0; i < tempSupports.Count; i++)
            {
                Destroy(tempSupports[i]);
            }
            tempSupports.Clear();
        }

        protected Vector3 ProjectPointOnPlane(Vector3 _planeNormal, Vector3 _planePoint, Vector3 _point)
        {
            return _planePoint + Vector3.ProjectOnPlane(_point - _planePoint, _planeNormal);
        }

        /// <summary>
        /// The point where a line from _point touches the circle (_center, _radius) in the plane of
        /// _frame.up, picked so that a belt leaving along the circle in the given sense
        /// (_clockwise as seen from above) reaches it heading for _point. A point on or inside the
        /// circle has no tangent, and _fallback is returned.
        /// </summary>
        protected Vector3 GetTangentWithIncidentPoint(Vector3 _center, float _radius, Vector3 _point, Transform _frame, bool _clockwise, Vector3 _fallback)
        {
            Vector3 toPoint = _point - _center;
            float dist = toPoint.magnitude;
            if (dist <= _radius)
            {
                return _fallback;
            }
            float angle = Mathf.Acos(_radius / dist) * Mathf.Rad2Deg;
            Vector3 radial = toPoint / dist * _radius;
            Vector3 tangent = _center + Quaternion.AngleAxis(angle, _frame.up) * radial;
            Vector3 travel = Quaternion.AngleAxis(_clockwise ? 90f : -90f, _frame.up) * (tangent - _center);
            return Vector3.Dot(travel, _point - tangent) > 0f ? tangent : _center + Quaternion.AngleAxis(-angle, _frame.up) * radial;
        }

        /// <summary>
        /// Shapes the end of a curved belt that meets a port: the start arc mirrored. Seen from the
        /// port, the belt leaves along its right axis from the start point through the second
        /// point (5 and 4), bends round a circle of radius _endHandle on the side the belt comes
        /// from (_targetPos) and runs straight to the start bend's end (2); point 3 is where the
        /// bend meets that run. Points 4 and 5 take the port's roll.
        /// </summary>
        protected void TransformEndpointArc(Transform _correctedTransform, Transform _portTransform, Vector3 _startPoint, Vector3 _secondPoint, Vector3 _targetPos, float _endHandle)
        {
            List<CurvySplineSegment> cps = tempCurvedSpline.ControlPointsList;
            Vector3 runStart = cps[2].transform.position;
            bool farSide = _portTransform.InverseTransformPoint(_targetPos).z > 0f;
            Vector3 center = _secondPoint + (farSide ? _portTransform.forward : -_portTransform.forward) * _endHandle;
            Vector3 tangentPos = GetTangentWithIncidentPoint(center, _endHandle, ProjectPointOnPlane(_portTransform.up, _startPoint, runStart), _portTransform, !farSide, _secondPoint);
            float bendAngle = Vector3.Angle(farSide ? -_portTransform.forward : _portTransform.forward, tangentPos - center);
            float bendHandle = (4f / 3f) * Mathf.Tan(bendAngle * Mathf.Deg2Rad / 4f) * _endHandle;
            Vector3 runDir = (tangentPos - runStart).normalized;

            cps[3].SetPosition(tangentPos);
            cps[3].HandleIn = -runDir * _endHandle / 2f;
            cps[3].HandleOut = runDir * bendHandle;
            cps[4].SetPosition(_secondPoint);
            cps[4].HandleIn = _correctedTransform.right * bendHandle;
            cps[4].HandleOut = (_startPoint - _secondPoint) / 3f;
            cps[5].SetPosition(_startPoint);
            cps[5].HandleIn = (_secondPoint - _startPoint) / 3f;
            cps[5].HandleOut = Vector3.zero;
            cps[4].transform.rotation = Quaternion.LookRotation(_startPoint - _secondPoint, _portTransform.up);
            cps[5].transform.rotation = cps[4].transform.rotation;
        }
        #endregion
    }
}
