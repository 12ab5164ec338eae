/*
 * A Unity component for an object the player can interact with. It holds serialized settings and
 * UnityEvents, attaches an outline component on demand and tracks whether an interaction is in
 * progress. AddOutline creates the Outlinable on objectToOutline, which Awake sets to this
 * GameObject if left empty. LateUpdate pushes outlineColor into the outline every frame while it
 * exists, and RemoveOutline destroys it. StartInteract fires the start event, while EndInteract
 * fires the end event only when canHold is set.
 */
using UnityEngine;
using UnityEngine.Events;
using EPOOutline;

namespace Game.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        [SerializeField] protected GameObject objectToOutline;
        [SerializeField] private InteractionType interactionType;
        public bool interactable = true;
        public bool canHold;
        [SerializeField] public bool autoInteractStart;
        [SerializeField] protected string actionTitle = "<Action>";

        [Header("Functions")]
        public UnityEvent interactStartFunction;
        public UnityEvent interactEndFunction;

        [Header("Events")]
        public UnityEvent onHovered;
        public UnityEvent onHoverEnd;
        public Color32 outlineColor = new Color32(0, 144, 255, 255);
        [SerializeField] protected bool requiresConstantHover = true;
        public bool overrideFullText;

        public string pActionTitle
        {
            get { return actionTitle; }
        }
        public InteractionType pInteractionType
        {
            get { return interactionType; }
        }
        public bool pRequiresConstantHover
        {
            get { return requiresConstantHover; }
        }
        public bool currentlyInteracted { get; protected set; }

        /// <summary>
        /// Non-null only between AddOutline and RemoveOutline; SetObjectToOutline uses its nullness
        /// to tell whether an outline is currently shown.
        /// </summary>
        protected Outlinable outlineEffect;
        protected virtual void Awake()
        {
            // Falling back to this GameObject means AddOutline's null check only stops it if
            // SetObjectToOutline later passes null.
            if (objectToOutline == null)
            {
                objectToOutline = gameObject;
            }

            currentlyInteracted = false;
        }

        protected virtual void LateUpdate()
        {
            // Re-applying the colour each frame lets runtime changes to outlineColor show on an
            // outline that already exists; the fill keeps the same RGB at alpha 50 of 255, about
            // 20% opacity.
            if(outlineEffect != null)
            {
                outlineEffect.OutlineParameters.Color = outlineColor;
                outlineEffect.OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(outlineColor.r, outlineColor.g, outlineColor.b, 50));
            }
        }

        public virtual void AddOutline()
        {
            // Returning early makes repeated calls harmless, so hovering again never stacks a
            // second Outlinable.
            if(outlineEffect != null)
            {
                return;
            }

            if(objectToOutline == null)
            {
                return;
            }

            outlineEffect = objectToOutline.AddComponent<Outlinable>();
            // Outlines every child renderer of objectToOutline, not only its own renderer.
            outlineEffect.AddAllChildRenderersToRenderingList(RenderersAddingMode.All);
            outlineEffect.OutlineParameters.Color = outlineColor;
            outlineEffect.OutlineParameters.FillPass.Shader = Resources.Load<Shader>("Easy performant outline/Shaders/Fills/ColorFill");
            outlineEffect.OutlineParameters.FillPass.SetColor("_PublicColor", new Color32(outlineColor.r, outlineColor.g, outlineColor.b, 50));
        }

        public virtual void RemoveOutline()
        {
            if (outlineEffect == null)
            {
                return;
            }

            Destroy(outlineEffect);
            // Destroy only takes effect at the end of the frame, so the field is cleared at once
            // to let AddOutline build a new outline right away.
            outlineEffect = null;
        }

        public void StartInteract()
        {
            if(interactStartFunction != null)
            {
                interactStartFunction.Invoke();
            }
            currentlyInteracted = true;
        }
        /// <summary>
        /// The flag is cleared whatever canHold is, but only holdable objects get the end event;
        /// tap interactions fire just the start event.
        /// </summary>
        public void EndInteract()
        {
            currentlyInteracted = false;
            if (canHold)
            {
                if(interactEndFunction != null)
                {
                    interactEndFunction.Invoke();
                }
            }
        }

        public void SetActionTitle(string newTitle)
        {
            actionTitle = newTitle;
        }

        public void SetObjectToOutline(GameObject newObj)
        {
            // Lets the outline follow the new target: outlined on A, SetObjectToOutline(B) removes
            // it from A and adds it to B, while an object that was not outlined stays that way.
            bool wasOutlining = outlineEffect != null;

            if (wasOutlining)
            {
                RemoveOutline();
            }

            objectToOutline = newObj;

            if (wasOutlining)
            {
                AddOutline();
            }
        }

        public void SetInteractionType(InteractionType t)
        {
            interactionType = t;
        }
    }
}
