/*
 * Placeable base for function objects that lays out a chain of step models and places each entity
 * block on its step. LateUpdate calls UpdateEntityBlocks, which creates any missing step lazily
 * and positions each step at the end of the previous step's arm. Fold and Unfold set isFolded and
 * animate every arm's rotation and Y scale over 0.25 seconds, which in turn moves the steps in the
 * following frames. The saved data extends the base fields with isFolded, and loading a folded
 * save calls Fold.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using TMPro;
using Photon.Pun;
using Game.Utilities;
using Game.EntityFramework;
using Game.Programming;
using Game.Saving;

namespace Game.ObjectScripts
{
    public class Function_Base : PlaceableObject
    {
        // Public variables
        public bool isFolded { get; protected set; }
        
        // Private variables
        private List<GameObject> steps = new List<GameObject>();
        private List<Transform> stepPositions = new List<Transform>();
        private List<Transform> stepArms = new List<Transform>();
        
        // Objects and components
        [Header("Common function stuff")]
        [SerializeField] protected TextMeshProUGUI functionName;
        [SerializeField] protected GameObject commonFunction_Step_Prefab;

        /// <summary>
        /// Transforms placed onto the steps; this class reads it and never adds to it.
        /// </summary>
        protected List<Transform> entityBlocks = new List<Transform>();

        protected override void Awake()
        {
            base.Awake();

            isFolded = false;
        }

        protected virtual void LateUpdate()
        {
            UpdateEntityBlocks();
        }

        protected override void SetupFunctionality()
        {
            base.SetupFunctionality();

            functionName.text = entityName;
        }

        // Updates the position of steps + the block's parents
        protected void UpdateEntityBlocks()
        {
            for(int i = 0; i < entityBlocks.Count; i++)
            {
                // A step is created only when none exists yet at this index, so each index gets
                // exactly one step model.
                if(steps.Count <= i)
                {
                    GameObject step = Instantiate(commonFunction_Step_Prefab, transform);
                    // The z offset of 0.24 × i is only the starting spot; for i > 0 it is replaced
                    // below by the chained position.
                    step.transform.localPosition = new Vector3(0, 0, 0.24f * i);
                    if(i == entityBlocks.Count - 1)
                    {
                        // The step created as the final one at that moment has its arms hidden.
                        step.transform.Find("commonfunction_step/Arms").gameObject.SetActive(false);
                    }
                    steps.Add(step);
                    stepPositions.Add(step.transform.Find("Position"));
                    stepArms.Add(step.transform.Find("commonfunction_step/Arms"));
                }
                if(i > 0)
                {
                    // Each step hangs 0.24 units back along the previous arm's up axis, scaled by
                    // that arm's Y scale. When folded, the scale is 0.7, so the gap becomes 0.168.
                    steps[i].transform.position = stepArms[i - 1].transform.position - stepArms[i - 1].up * 0.24f * stepArms[i - 1].localScale.y;
                }
                entityBlocks[i].transform.position = stepPositions[i].position;
                entityBlocks[i].transform.rotation = stepPositions[i].rotation;
            }
        }

        // Folds the function's steps together
        public void Fold()
        {
            isFolded = true;
            // Folding turns the arms to -180 degrees and shrinks their Y scale to 0.7.
            StartCoroutine(LerpStepArms(-180, 0.7f));
        }

        // Brings the steps back out of their folded configuration
        public void Unfold()
        {
            isFolded = false;
            // Unfolding returns the arms to -90 degrees at full scale 1.
            StartCoroutine(LerpStepArms(-90, 1));
        }

        // Lerps step arms between starting position and ending position (used for folding steps)
        protected IEnumerator LerpStepArms(float angle, float scale)
        { 
            // All arms start from the first arm's pose, so this waits until at least one step
            // exists before folding or unfolding.
            while (stepArms.Count == 0)
            {
                yield return null;
            }
            // Every arm is interpolated from the first arm's pose, so all arms move in step.
            float startScale = stepArms[0].localScale.y;
            Quaternion startRot = stepArms[0].localRotation; 
            Quaternion endRot = Quaternion.Euler(angle, 0, 0);
            float lerpTime = 0.25f;
            // Progress is elapsed time divided by 0.25 seconds; 0.1 seconds in, the arms are 40%
            // of the way.
            for (float i = 0; i < lerpTime; i += Time.deltaTime)
            {
                for(int j = 0; j < stepArms.Count; j++)
                {
                    stepArms[j].localRotation = Quaternion.Lerp(startRot, endRot, i / lerpTime);
                    stepArms[j].localScale = new Vector3(stepArms[j].localScale.x, Mathf.Lerp(startScale, scale, i / lerpTime), stepArms[j].localScale.z);
                }
                yield return new WaitForEndOfFrame();
            }
            // The loop stops just short of t = 1, so the end pose is set exactly here.
            for(int i = 0; i < stepArms.Count; i++)
            {
                stepArms[i].localRotation = endRot;
                stepArms[i].localScale = new Vector3(stepArms[i].localScale.x, scale, stepArms[i].localScale.z);
            }
        }

        // Saves the object
        public override void GenerateSaveFiles()
        {
            base.GenerateSaveFiles();

            // With no rigidbody, the saved velocities are zero.
            Vector3 vel = Vector3.zero;
            Vector3 angVel = Vector3.zero;
            if(rb != null)
            {
                vel = rb.velocity;
                angVel = rb.angularVelocity;
            }
            Function_Base_Save saveData = new Function_Base_Save(entityName, GUID.ToString(), objectType, 
                prefabAssetPath, transform.position, 
                transform.rotation, vel, angVel, currentHealth / maxHealth * 100, isFolded);
            saveString = JsonUtility.ToJson(saveData, true);
        }

        // Loads from save data
        public override void Load(string loadedString, string pathToObjectFolder)
        {
            base.Load(loadedString, pathToObjectFolder);
            Function_Base_Save saveData = null;
            try
            {
                saveData = JsonUtility.FromJson<Function_Base_Save>(loadedString);
            }
            catch (System.ArgumentException e)
            {
                Debug.LogWarning("PlaceableObject Load: Save file invalid. Object won't be loaded");
                return;
            }
            // Only the folded state needs action on load, since isFolded already starts false from
            // Awake.
            if (saveData.isFolded)
            {
                Fold();
            }
        }
    }
}
