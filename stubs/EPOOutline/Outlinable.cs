// Stand-in for EPOOutline's Outlinable and OutlineTarget (Easy Performant Outline, not rebuilt): plain holders, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EPOOutline
{
    public enum RenderersAddingMode { All }

    [Serializable]
    public class OutlineTarget
    {
        public Renderer Renderer;
        public int SubmeshIndex;
        public string CutoutTextureName;

        public OutlineTarget(Renderer renderer, int submesh = 0)
        {
            Renderer = renderer;
            SubmeshIndex = submesh;
        }
    }

    [Serializable]
    public class SerializedPass
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Shader Shader { get; set; }

        /// <summary>
        /// Colours are only kept in a private dictionary that nothing reads, whereas Easy
        /// Performant Outline applies them to the fill pass shader when drawing.
        /// </summary>
        public void SetColor(string name, Color color)
        {
            colors[name] = color;
        }
    }

    public class Outlinable : MonoBehaviour
    {
        [Serializable]
        public class OutlineProperties
        {
            public Color Color = Color.yellow;
            public SerializedPass FillPass = new SerializedPass();
        }

        [SerializeField] List<OutlineTarget> outlineTargets = new List<OutlineTarget>();
        [SerializeField] OutlineProperties outlineParameters = new OutlineProperties();

        public List<OutlineTarget> OutlineTargets { get { return outlineTargets; } }
        public OutlineProperties OutlineParameters { get { return outlineParameters; } }

        public bool TryAddTarget(OutlineTarget target)
        {
            if (target == null || outlineTargets.Contains(target))
            {
                return false;
            }
            outlineTargets.Add(target);
            return true;
        }

        public void AddAllChildRenderersToRenderingList(RenderersAddingMode mode = RenderersAddingMode.All)
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (outlineTargets.Find(t => t.Renderer == r) == null)
                {
                    outlineTargets.Add(new OutlineTarget(r, 0));
                }
            }
        }
    }
}
