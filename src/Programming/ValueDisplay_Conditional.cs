/*
 * Shows a true/false variable as a sliding toggle. The knob sits at x = 20 for true and at -20 for
 * false, and a coroutine moves it between them. SetVar binds the variable and snaps the knob
 * without animation. Update keeps the button disabled while a priority link controls the value. A
 * click flips the value and replicates it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.UI;
using Game.Utilities;

namespace Game.Programming
{
    public class ValueDisplay_Conditional : MonoBehaviour
    {
        protected MVariable_Conditional var;

        [Header("References")]
        [SerializeField] protected RectTransform buttonRect;
        [SerializeField] protected Button button;
        [SerializeField] protected Text valueText;

        [Header("Settings")]
        public float displayHeight = 200;

        private Coroutine lerpCoroutine;

        public void SetVar(MVariable_Conditional _var)
        {
            var = _var;

            var.onValueChanged += RefreshDisplayedValue;

            if (Singleton<VariableDisplay>.Instance.shownVar == var)
            {
                Singleton<VariableDisplay>.Instance.SetDisplayHeight(displayHeight, true);
            }

            RefreshDisplayedValue(0);
            UpdateInteractability();
        }

        protected virtual void Update()
        {
            UpdateInteractability();
        }

        /// <summary>
        /// This parameterless overload exists so the method can subscribe to onValueChanged. It
        /// uses the default slide time.
        /// </summary>
        protected void RefreshDisplayedValue() { RefreshDisplayedValue(0.075f); }

        public void RefreshDisplayedValue(float lerpTime = 0.075f)
        {
            if (valueText == null) 
            { 
                var.onValueChanged -= RefreshDisplayedValue; 
                return;
            }
            
            valueText.text = var.GetFriendlyValue();
            
            // Any running slide is stopped first, so two coroutines never fight over the knob
            // position.
            if(lerpCoroutine != null) { StopCoroutine(lerpCoroutine); lerpCoroutine = null; }
            if (var.pValue) { lerpCoroutine = StartCoroutine(LerpButtonRect(20, lerpTime)); }
            else { lerpCoroutine = StartCoroutine(LerpButtonRect(-20, lerpTime)); }
        }

        protected IEnumerator LerpButtonRect(float endX, float lerpTime)
        {
            float startX = buttonRect.anchoredPosition.x;

            // The duration scales with distance over the full 40-unit travel. A full move from -20
            // to 20 keeps 0.075 s and a half move takes half as long. A knob already at its target
            // gets 0, so the loop is skipped.
            lerpTime *= Mathf.Abs(endX - startX) / 40;

            for (float i = 0; i < lerpTime; i += Time.deltaTime)
            {
                buttonRect.anchoredPosition = new Vector2(Mathf.Lerp(startX, endX, i / lerpTime), buttonRect.anchoredPosition.y);
                yield return new WaitForEndOfFrame();
            }

            // Snaps exactly to the target, because the loop stops before i reaches lerpTime.
            buttonRect.anchoredPosition = new Vector2(endX, buttonRect.anchoredPosition.y);
            lerpCoroutine = null;
        }

        /// <summary>
        /// Ignored while a priority link controls the variable. Otherwise the value is inverted,
        /// set with replication, and replicated again.
        /// </summary>
        public void Clicked()
        {
            if (var.IsControlledByLink())
            {
                if (var.linkHasPriority) { return; }
            }

            var.SetValue(!var.pValue, true);
            var.ReplicateValue();
        }

        protected virtual void UpdateInteractability()
        {
            if (var.IsControlledByLink())
            {
                if (var.linkHasPriority) 
                {
                    button.interactable = false;
                    return;
                }
            }
            button.interactable = true;
        }
    }
}
