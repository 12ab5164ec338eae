// Stand-in for Curvy's CurvyGenerator and its mesh modules (FluffyUnderware Curvy splines, not rebuilt): plain holders, no mesh is built.
using System.Collections.Generic;
using UnityEngine;

namespace FluffyUnderware.Curvy.Generator
{
    public class CurvyGenerator : MonoBehaviour
    {
        /// <summary>
        /// The body is empty in this stub, so nothing is regenerated; in Curvy, Refresh runs the
        /// generator's modules and rebuilds their output.
        /// </summary>
        public void Refresh(bool forceUpdate = false)
        {
        }
    }
}

namespace FluffyUnderware.Curvy.Generator.Modules
{
    public class InputSplinePath : MonoBehaviour
    {
        [SerializeField] CurvySpline m_Spline;

        public CurvySpline Spline { get { return m_Spline; } set { m_Spline = value; } }
    }

    public class BuildVolumeMesh : MonoBehaviour
    {
        [SerializeField] List<Material> m_Material = new List<Material>();

        public void SetMaterial(int index, Material mat)
        {
            while (m_Material.Count <= index)
            {
                m_Material.Add(null);
            }
            m_Material[index] = mat;
        }
    }

    public class BuildVolumeCaps : MonoBehaviour
    {
        [SerializeField] Material m_StartMaterial;
        [SerializeField] Material m_EndMaterial;

        public Material StartMaterial { get { return m_StartMaterial; } set { m_StartMaterial = value; } }
        public Material EndMaterial { get { return m_EndMaterial; } set { m_EndMaterial = value; } }
    }
}
