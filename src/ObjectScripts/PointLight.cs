/*
 * Drives a point light whose on state, colour and brightness come from programmable variables.
 * Every LateUpdate these are applied to the Unity Light and to the bulb's emissive material.
 * Brightness is clamped to 5 through 100 percent and scales range, intensity and emission. Every
 * quarter second the light object is disabled when the camera is beyond rangeDelta times the LOD
 * bias. lastColor, lastBrightness and isBlack record the last material state so unchanged frames
 * skip the material work.
 */
using System;
using UnityEngine;
using Photon.Pun;
using Game.Utilities;
using Game.Player;
using Game.EntityFramework;
using Game.Networking;
using Game.Programming;
using Game.ColorTools;

namespace Game.ObjectScripts
{
    [System.Serializable]
    public class PointLight : PlaceableObject
    {
        [Header("Light")]
        [SerializeField] protected MeshRenderer lightRenderer;
        [SerializeField] protected Light lightSource;
        [SerializeField] protected float maxRange = 10f;
        [SerializeField] protected float maxIntensity = 1.8f;
        [SerializeField] protected float maxEmission = 6f;
        [SerializeField] public float rangeDelta = 10f;
        //props
        protected float lastBrightness = -1f;
        /// <summary>
        /// lastBrightness starts at -1, which no percentage equals, so the first lit frame always
        /// writes the material.
        /// </summary>
        protected Color lastColor = Color.black;
        /// <summary>
        /// True once the dark unlit material has been applied, and cleared when a lit state is
        /// written.
        /// </summary>
        protected bool isBlack;
        //vars
        protected MVariable_Conditional isOn;
        protected MVariable_Color color;
        protected MVariable_Percentage brightness;

        protected override void SetupFunctionality ()
        {
            base.SetupFunctionality ();

            //variables
            isOn = new MVariable_Conditional ();
            isOn.SetupVariable ("Is on?", "Is the light currently on?", this, false, true, false);
            color = new MVariable_Color ();
            color.SetupVariable ("Color", "The color of the light.", this, MColor.White, true, false);
            brightness = new MVariable_Percentage ();
            brightness.SetupVariable ("Brightness", "The brightness of the light expressed as a percentage.", this, 75f, true, false);

            // Visibility is polled four times a second from setup onward.
            InvokeRepeating ("UpdateVisibility", 0f, 0.25f);
        }
        protected virtual void LateUpdate ()
        {
            UpdateLight ();
            UpdateLightMaterial ();
        }
        protected virtual void UpdateVisibility ()
        {
            // With rangeDelta 10 and an LOD bias of 2, the light stays active within 20 units of
            // the camera.
            if (Vector3.Distance (transform.position, Singleton<PlayerCamera>.Instance.transform.position) < rangeDelta * QualitySettings.lodBias) {
                lightSource.gameObject.SetActive (true);
            }
            else {
                lightSource.gameObject.SetActive (false);
            }
        }
        private void UpdateLight ()
        {
            Color32 color32 = Singleton<ColorManager>.Instance.GetColor32 (color.pValue);
            lightSource.color = color32;

            float _brightness = brightness.GetValue ();
            // Brightness 75 gives a factor of 0.75, so range 7.5 and intensity 1.35 with the
            // defaults. Brightness 0 still gives a factor of 0.05.
            lightSource.range = Mathf.Clamp (_brightness / 100, 0.05f, 1f) * maxRange;
            lightSource.intensity = Mathf.Clamp (_brightness / 100, 0.05f, 1f) * maxIntensity;
            UpdateLightMaterial ();

            if (isOn.GetValue ()) {
                lightSource.enabled = true;
            }
            else {
                lightSource.enabled = false;
            }
        }
        private void UpdateLightMaterial ()
        {
            if (isOn.GetValue ()) {
                Color32 color32 = Singleton<ColorManager>.Instance.GetColor32 (color.pValue);

                // Skips the work when neither colour nor brightness changed since the last lit
                // write.
                if (color32 == lastColor && lastBrightness == brightness.pValue && !isBlack) {
                    return;
                }

                // Each channel is scaled and truncated, so (255, 128, 0) at 50 percent becomes
                // (127, 64, 0).
                float multi = Mathf.Clamp (brightness.GetValue () / 100, 0.05f, 1f);
                Color32 col = new Color32 (
                    (byte)((float)color32.r * multi),
                    (byte)((float)color32.g * multi),
                    (byte)((float)color32.b * multi),
                    255);
                lightRenderer.material.color = col;
                // Emission strength is maxEmission times the factor, held between 2 and
                // maxEmission. At 50 percent that is 3, and at 10 percent 0.6 rises to 2.
                lightRenderer.material.SetColor ("_EmissionColor", (Color)col * Mathf.Clamp (maxEmission * multi, 2f, maxEmission));
                lightRenderer.material.EnableKeyword ("_EMISSION");

                lastColor = color32;
                lastBrightness = brightness.pValue;
                isBlack = false;
            }
            else {
                if (isBlack) {
                    return;
                }

                // Unlit, the bulb turns dark grey and emits nothing. isBlack then prevents
                // rewriting it each frame.
                lightRenderer.material.color = new Color32 (20, 20, 20, 255);
                lightRenderer.material.SetColor ("_EmissionColor", new Color (0f, 0f, 0f, 1f));
                lightRenderer.material.DisableKeyword ("_EMISSION");

                isBlack = true;
            }
        }
    }
}
