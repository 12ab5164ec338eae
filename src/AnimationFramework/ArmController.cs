/*
 * Singleton component that drives a pair of first-person arms: it shows or hides them, plays their
 * clips, shows a wrist canvas with a progress slider, swaps their materials, and passes animation
 * event names on to listeners. Awake records the rest local pose of every bone under the LeftArm
 * and RightArm children, so that PlayAnimation can reset the arms to that pose before a clip
 * starts. Start subscribes to the programming manager's toggle event. When the toggle fires,
 * ProgrammingToggled raises or lowers the arms and opens or closes the programming UI and wrist
 * canvas together.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Game.Programming;
using Game.Utilities;
using Game.InventoryFramework;

namespace Game.AnimationFramework
{
    public class ArmController : Singleton<ArmController>
    {
        [Header("References")]
        [SerializeField] protected Transform rightWristContainer;
        [SerializeField] protected Transform leftWristContainer;

        [SerializeField] protected GameObject rightArm;
        [SerializeField] protected GameObject leftArm;

        [SerializeField] protected Canvas wristCanvas;
        [SerializeField] protected Slider progressSlider;
        [SerializeField] protected RectTransform programmingUIContainer;
        [SerializeField] protected Image sliderFill;
        [SerializeField] protected SkinnedMeshRenderer armMesh_R;
        [SerializeField] protected SkinnedMeshRenderer armMesh_L;
        [SerializeField] protected SkinnedMeshRenderer portMesh;

        [SerializeField] protected Animation animations;

        [Header("White")]
        [SerializeField] protected Material armMat_White;
        [SerializeField] protected Material portMat_White;

        [Header("Black")]
        [SerializeField] protected Material armMat_Black;
        [SerializeField] protected Material portMat_Black;

        [Header("Red")]
        [SerializeField] protected Material armMat_Red;
        [SerializeField] protected Material portMat_Red;

        [Header("Orange")]
        [SerializeField] protected Material armMat_Orange;
        [SerializeField] protected Material portMat_Orange;

        [Header("Yellow")]
        [SerializeField] protected Material armMat_Yellow;
        [SerializeField] protected Material portMat_Yellow;

        [Header("Green")]
        [SerializeField] protected Material armMat_Green;
        [SerializeField] protected Material portMat_Green;

        [Header("Cyan")]
        [SerializeField] protected Material armMat_Cyan;
        [SerializeField] protected Material portMat_Cyan;

        [Header("Blue")]
        [SerializeField] protected Material armMat_Blue;
        [SerializeField] protected Material portMat_Blue;

        [Header("Purple")]
        [SerializeField] protected Material armMat_Purple;
        [SerializeField] protected Material portMat_Purple;

        [Header("Pink")]
        [SerializeField] protected Material armMat_Pink;
        [SerializeField] protected Material portMat_Pink;

        /// <summary>
        /// Every transform found under LeftArm and RightArm in Awake, including those two roots,
        /// since GetComponentsInChildren returns the component on the object itself.
        /// </summary>
        protected List<Transform> bones = new List<Transform>();
        /// <summary>
        /// Rest local position of each bone, keyed by transform, filled once in Awake and read by
        /// RestoreDefaultBoneTransforms.
        /// </summary>
        protected Dictionary<Transform, Vector3> defaultBonePosition = new Dictionary<Transform, Vector3>();
        protected Dictionary<Transform, Quaternion> defaultBoneRotation = new Dictionary<Transform, Quaternion>();


        public Transform pRightWristContainer { get { return rightWristContainer; } }
        public Transform pleftWristContainer { get { return leftWristContainer; } }
        public Animation pAnimations { get { return animations; } }

        /// <summary>
        /// Listeners receive only the event name string passed to TriggerAnimationEvent.
        /// </summary>
        public delegate void ArmAnimationEvent(string eventName);
        public event ArmAnimationEvent onArmAnimEvent;

        //--------------------------------------------------------------
        protected override void Awake()
        {
            // Unity's overloaded bool check is false for a destroyed object, so setup is skipped
            // entirely when this component or its object has been destroyed.
            if (!gameObject || !this) return;

            base.Awake();
            // The arms are activated before the bones are collected, and GetComponentsInChildren
            // without arguments skips inactive objects.
            ShowArms();

            // transform.Find requires direct children named exactly LeftArm and RightArm. If
            // either is missing, Find returns null and this line throws.
            bones = new List<Transform>(transform.Find("LeftArm").GetComponentsInChildren<Transform>());
            bones.AddRange(new List<Transform>(transform.Find("RightArm").GetComponentsInChildren<Transform>()));

            for (int i = 0; i < bones.Count; i++)
            {
                // Dictionary.Add throws on a duplicate key, so the two hierarchies must not share
                // a transform.
                defaultBonePosition.Add(bones[i], bones[i].localPosition);
                defaultBoneRotation.Add(bones[i], bones[i].localRotation);
            }
        }

        //--------------------------------------------------------------
        protected virtual void Start()
        {
            // Subscribing in Start rather than Awake lets other objects finish their Awake first.
            ProgrammingManager.Instance.onProgrammingToggled += ProgrammingToggled;
        }

        //--------------------------------------------------------------
        public void ShowArms()
        {
            rightArm.SetActive(true);
            leftArm.SetActive(true);
        }

        //--------------------------------------------------------------
        public void HideArms()
        {
            rightArm.SetActive(false);
            leftArm.SetActive(false);
        }

        //--------------------------------------------------------------
        public void PlayAnimation(string name , float speed = 1, float start = 0, bool restoreDefaultBoneTransforms = true)
        {
            // The running clip is stopped first so it cannot overwrite the restored pose or blend
            // into the new clip.
            animations.Stop();

            if (restoreDefaultBoneTransforms)
                RestoreDefaultBoneTransforms();

            // The AnimationState indexer returns null for an unknown clip name, so a wrong name
            // throws here. A negative speed plays the clip backwards, and start is normalized time
            // from 0 to 1. For example, speed -1.5 with start 1 plays from the last frame back to
            // the first at one and a half times normal speed.
            animations[name].speed = speed;
            animations[name].normalizedTime = start;
            animations.Play(name);
        }

        //--------------------------------------------------------------
        private void RestoreDefaultBoneTransforms()
        {
            // Reads both dictionaries for every bone in the list. They hold the same keys because
            // Awake fills all three collections together.
            for (int i = 0; i < bones.Count; i++)
            {
                bones[i].localPosition = defaultBonePosition[bones[i]];
                bones[i].localRotation = defaultBoneRotation[bones[i]];
            }
        }

        //--------------------------------------------------------------
        public void EnableWristCanvas()
        {
            wristCanvas.enabled = true;
        }

        //--------------------------------------------------------------
        public void DisableWristCanvas()
        {
            // The slider is cleared before the canvas is hidden, so the next time it is shown it
            // starts from empty.
            progressSlider.value = 0;
            wristCanvas.enabled = false;
        }

        //--------------------------------------------------------------
        public void SetSliderValue(float normalizedValue)
        {
            progressSlider.value = normalizedValue;
        }

        //--------------------------------------------------------------
        public void SetSliderColour(Color32 col)
        {
            sliderFill.color = col;
        }

        //--------------------------------------------------------------
        public void SetArmsColor(int colorIndex)
        {
            // Indices 0 through 9 each pick one matching arm and port material pair. Any other
            // value changes nothing. Both arms always share the same material.
            if (colorIndex == 0)
            {
                armMesh_R.material = armMat_White;
                armMesh_L.material = armMat_White;
                portMesh.material = portMat_White;
            }
            else if (colorIndex == 1)
            {
                armMesh_R.material = armMat_Black;
                armMesh_L.material = armMat_Black;
                portMesh.material = portMat_Black;
            }
            else if (colorIndex == 2)
            {
                armMesh_R.material = armMat_Red;
                armMesh_L.material = armMat_Red;
                portMesh.material = portMat_Red;
            }
            else if (colorIndex == 3)
            {
                armMesh_R.material = armMat_Orange;
                armMesh_L.material = armMat_Orange;
                portMesh.material = portMat_Orange;
            }
            else if (colorIndex == 4)
            {
                armMesh_R.material = armMat_Yellow;
                armMesh_L.material = armMat_Yellow;
                portMesh.material = portMat_Yellow;
            }
            else if (colorIndex == 5)
            {
                armMesh_R.material = armMat_Green;
                armMesh_L.material = armMat_Green;
                portMesh.material = portMat_Green;
            }
            else if (colorIndex == 6)
            {
                armMesh_R.material = armMat_Cyan;
                armMesh_L.material = armMat_Cyan;
                portMesh.material = portMat_Cyan;
            }
            else if (colorIndex == 7)
            {
                armMesh_R.material = armMat_Blue;
                armMesh_L.material = armMat_Blue;
                portMesh.material = portMat_Blue;
            }
            else if (colorIndex == 8)
            {
                armMesh_R.material = armMat_Purple;
                armMesh_L.material = armMat_Purple;
                portMesh.material = portMat_Purple;
            }
            else if (colorIndex == 9)
            {
                armMesh_R.material = armMat_Pink;
                armMesh_L.material = armMat_Pink;
                portMesh.material = portMat_Pink;
            }
        }

        //--------------------------------------------------------------
        public void TriggerAnimationEvent(string eventName)
        {
            // The event is null when nothing is subscribed, so it is only invoked if at least one
            // listener exists.
            if (onArmAnimEvent != null)
                onArmAnimEvent.Invoke(eventName);
        }

        //--------------------------------------------------------------
        public void ProgrammingToggled(bool active)
        {
            if (active)
            {
                ShowArms();
                // ShowArms runs first because the arms may have been hidden. The enable clip plays
                // forwards at speed 1.5 from its first frame.
                PlayAnimation("Arms_ProgrammingMode_Enable" , 1.5f);
                SetSliderValue(0);
                programmingUIContainer.gameObject.SetActive(true);
                EnableWristCanvas();
            }
            else
            {
                // The arms are lowered only when no item is equipped or the equipped item is
                // buildable. Otherwise they keep their current pose. The UI and canvas below are
                // closed in every case.
                if (Inventory.Instance.equippedItem == null || Inventory.Instance.equippedItem.buildable)
                    PlayAnimation("Arms_ProgrammingMode_Enable", -1.5f , 1); // lower the arms

                programmingUIContainer.gameObject.SetActive(false);
                DisableWristCanvas();
            }
                
        }
    }
}
