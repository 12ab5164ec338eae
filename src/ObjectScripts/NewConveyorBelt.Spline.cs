using System.Collections.Generic;
using UnityEngine;

using FluffyUnderware.Curvy;
using FluffyUnderware.Curvy.Generator;
using FluffyUnderware.Curvy.Generator.Modules;
using Game.Building;
using Game.Utilities;

namespace Game.ObjectScripts
{
    public partial class NewConveyorBelt
    {
        /// <summary>
        /// Builds the belt from lists local to the belt, as BuildingSystem sends them and the save
        /// keeps them. The spline stays at the world origin, unrotated, so its own positions are
        /// world positions, as the item, collider and collision code read them.
        /// </summary>
        public void SetSplineData(List<Vector3> _controlPoints, List<Vector3> _handleIns, List<Vector3> _handleOuts, List<Vector3> _controlPointRots, CurvyInterpolation _interpolationMode, bool _splineStartIsInput)
        {
            controlPoints = _controlPoints;
            handleIns = _handleIns;
            handleOuts = _handleOuts;
            controlPointRots = _controlPointRots;
            interpolationMode = _interpolationMode;
            splineStartIsInput = _splineStartIsInput;

            spline = CurvySpline.Create();
            spline.transform.SetParent(transform, true);
            spline.Interpolation = interpolationMode;
            for (int i = 0; i < controlPoints.Count; i++)
            {
                CurvySplineSegment cp = spline.Add(transform.TransformPoint(controlPoints[i]), Space.World);
                cp.AutoHandles = false;
                cp.HandleInPosition = transform.TransformPoint(handleIns[i]);
                cp.HandleOutPosition = transform.TransformPoint(handleOuts[i]);
                cp.transform.rotation = transform.rotation * Quaternion.Euler(controlPointRots[i]);
            }

            curvyGenerator = Instantiate(Singleton<BuildingSystem>.Instance.pConveyorGenerator, transform).GetComponent<CurvyGenerator>();
            curvyGenerator.GetComponentInChildren<InputSplinePath>().Spline = spline;
            curvyGenerator.Refresh();

            PositionTransferPoints();
            // A ghost (a creation being placed) only shows the belt; supports and colliders are for
            // real belts.
            if (!isGhost)
            {
                StartCoroutine(SetupStuff());
            }
        }

        /// <summary>
        /// Scrolls the belt texture with the items, beltFPS times a second.
        /// </summary>
        protected void AnimateBelt()
        {
            MeshRenderer belt = curvyGenerator != null ? curvyGenerator.GetComponentInChildren<MeshRenderer>() : null;
            if (belt != null)
            {
                belt.material.mainTextureOffset += new Vector2(0f, (splineStartIsInput ? -1f : 1f) * itemSpeed * beltAnimMultiplier / beltFPS);
            }
        }
    }
}
