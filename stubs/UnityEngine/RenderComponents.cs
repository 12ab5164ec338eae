// Stand-in for UnityEngine's renderers, Light, Camera and render settings (Unity engine, not rebuilt): plain holders; the camera projects with a real pinhole model.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [NonSerialized] private bool instanced;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        }

        // As in Unity, reading material gives this renderer its own copies of its materials.
        public Material material
        {
            get
            {
                Instance();
                if (m_Materials.Length == 0)
                {
                    m_Materials = new[] { new Material() };
                }
                return m_Materials[0];
            }
            set
            {
                SetFirst(value);
                instanced = true;
            }
        }

        private void SetFirst(Material m)
        {
            if (m_Materials.Length == 0)
            {
                m_Materials = new Material[1];
            }
            m_Materials[0] = m;
        }

        private void Instance()
        {
            if (instanced)
            {
                return;
            }
            instanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
            {
                if (m_Materials[i] != null)
                {
                    m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                }
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }
    }

    public class TrailRenderer : Renderer
    {
        [SerializeField] private bool m_Emitting = true;

        public bool emitting
        {
            get { return m_Emitting; }
            set { m_Emitting = value; }
        }
    }

    public class Light : Behaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public float intensity
        {
            get { return m_Intensity; }
            set { m_Intensity = value; }
        }

        public float range
        {
            get { return m_Range; }
            set { m_Range = value; }
        }
    }

    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [NonSerialized] private RenderTexture target;

        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        public float fieldOfView
        {
            get { return m_FieldOfView; }
            set { m_FieldOfView = value; }
        }

        public RenderTexture targetTexture
        {
            get { return target; }
            set { target = value; }
        }

        internal int pixelWidth => target != null ? target.width : Screen.width;
        internal int pixelHeight => target != null ? target.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Render draws the camera's view once into
        /// its target.
        /// </summary>
        public void Render()
        {
        }

        private float HalfHeight => (float)Math.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = HalfHeight, hw = hh * aspect;
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(l.x / (z * hw) * 0.5f + 0.5f, l.y / (z * hh) * 0.5f + 0.5f, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        internal Ray ViewportPointToRay(Vector3 position)
        {
            float hh = HalfHeight, hw = hh * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, 1f);
            Vector3 dir = transform.rotation * local;
            return new Ray(transform.position + dir * m_NearClipPlane, dir);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }
    }

    public enum ShadowResolution
    {
        Low,
        Medium,
        High,
        VeryHigh
    }

    /// <summary>
    /// Setting these fields here only stores the value, unlike Unity, where each setter applies the
    /// setting to rendering.
    /// </summary>
    public static class QualitySettings
    {
        public static float lodBias = 2f;
        public static int pixelLightCount = 4;
        public static int vSyncCount = 1;
        public static float shadowDistance = 150f;
        public static ShadowResolution shadowResolution = ShadowResolution.Medium;
        public static int masterTextureLimit;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity = 1f;
        public static Material skybox = new Material { name = "Skybox" };
    }
}
