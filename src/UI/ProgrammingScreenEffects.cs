/*
 * Shows a read-out of world and player stats while programming mode is on, and fades its canvas in
 * and out when that mode changes. Start subscribes to the programming manager's toggle event and
 * schedules UpdateEntries four times a second, while Update only samples the frame rate that
 * UpdateEntries later prints. A toggle stops any running fade and starts a new one from the
 * current alpha, so quick toggles don't make the alpha jump. Text is refreshed only while
 * programming mode is on, so hidden entries keep their last values.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Game.Programming;
using Game.EntityFramework;
using Game.Player;
using Game.TimeManagement;
using Game.Utilities;

namespace Game.UI {
public class ProgrammingScreenEffects : Singleton<ProgrammingScreenEffects> {
    public Canvas canvas;
    public CanvasGroup canvasGroup;
    public RectTransform gridRect;
    public GameObject container;

    [Header("Settings")]
    public Color entryColor_Normal;
    public Color entryColor_Red;
    public Color entryColor_Neutral;

    [Header("Environment")]
    public Text objects_in_world;
    public Text links_in_world;
    public Text time;
    public Text hostiles_detected;
    [Header("Self")]
    public Text self_coordinates;
    public Text self_Direction;
    public Text surface_Range;
    public Text vision_Framerate;

    private float fps;
    private Coroutine animationCoroutine;

    protected virtual void Start(){
        Singleton<ProgrammingManager>.Instance.onProgrammingToggled += ProgrammingModeToggled;

        // The first refresh runs after 0.25 s and then repeats every 0.25 s, whether or not the
        // panel is visible.
        InvokeRepeating("UpdateEntries", 0.25f, 0.25f);
    }

    protected virtual void Update(){
        // The frame rate comes from the last frame's unscaled time, so pausing or slowing game
        // time does not change the reading.
        fps = 1.0f / Time.unscaledDeltaTime;
    }

    protected void ProgrammingModeToggled(bool active){
        if(animationCoroutine != null){
            StopCoroutine(animationCoroutine);
        }

        animationCoroutine = StartCoroutine(AnimateShit(active));
    }

    protected void UpdateEntries(){
        if(!Singleton<ProgrammingManager>.Instance.programmingMode){
            return;
        }

        objects_in_world.text = "OBJECTS_IN_WORLD = "+ Singleton<ObjectManager>.Instance.objects.Count;
        links_in_world.text = "LINKS_IN_WORLD = "+ Singleton<LinkManager>.Instance.linkCount;

        time.text = "TIME_OF_DAY = "+ Singleton<TimeManager>.Instance.time;

        // Any enemy within 50 units of the player shows hostiles in red; none shows the neutral
        // colour.
        if(Singleton<PlayerControl>.Instance.GetEnemiesInRange(50.0f).Count > 0){
            hostiles_detected.text = "HOSTILES_DETECTED = TRUE";
            hostiles_detected.color = entryColor_Red;
        } else {
            hostiles_detected.text = "HOSTILES_DETECTED = FALSE";
            hostiles_detected.color = entryColor_Neutral;
        }

        Vector3 position = Singleton<PlayerMovement>.Instance.transform.position;
        // Each axis is rounded to one decimal: 12.345 becomes 123.45, rounds to 123, then becomes
        // 12.3.
        position.x = Mathf.Round(position.x * 10.0f)/10.0f;
        position.y = Mathf.Round(position.y * 10.0f)/10.0f;
        position.z = Mathf.Round(position.z * 10.0f)/10.0f;
        self_coordinates.text = "SELF_COORDINATES = [" + position.x + ", " + position.y + ", " + position.z + "]";

        Vector3 direction = Singleton<PlayerCamera>.Instance.transform.forward;
        // Picks the axis the camera faces most along, with its sign. Ties fall through to the Z
        // branch; e.g. forward (0.6, 0.1, -0.8) is largest on Z and gives -Z.
        string main_dir = "?";
        if(Mathf.Abs(direction.x) > Mathf.Abs(direction.y)
            && Mathf.Abs(direction.x)  > Mathf.Abs(direction.z)){
            if(direction.x > 0){
                main_dir = "+X";
            } else {
                main_dir = "-X";
            }
        } else if(Mathf.Abs(direction.y) > Mathf.Abs(direction.x) 
            && Mathf.Abs(direction.y)  > Mathf.Abs(direction.z)){
            if(direction.y > 0){
                main_dir = "+Y";
            } else {
                main_dir = "-Y";
            }
        } else {
            if(direction.z > 0){
                main_dir = "+Z";
            } else {
                main_dir = "-Z";
            }
        }
        self_Direction.text = "SELF_DIRECTION = " + main_dir;

        float surfaceRange = Singleton<PlayerCamera>.Instance.GetSurfaceRange();
        // A range of zero or less is shown as unknown in the neutral colour.
        if(surfaceRange > 0){
            surface_Range.text = "SURFACE_RANGE = "+ Mathf.Round(surfaceRange*10.0f)/10.0f;
            surface_Range.color = entryColor_Normal;
        } else {
            surface_Range.text = "SURFACE_RANGE = ?";
            surface_Range.color = entryColor_Neutral;
        }

        vision_Framerate.text = "VISION_FRAMERATE = " + Mathf.Round(fps*10.0f)/10.0f;
        // 59 fps and up is normal, 29 up to 59 is neutral and below 29 is red; e.g. 45.3 fps is
        // neutral.
        if(fps >= 59){
            vision_Framerate.color = entryColor_Normal;
        } else {
            if(fps >= 29){
                vision_Framerate.color = entryColor_Neutral;
            } else {
                vision_Framerate.color = entryColor_Red;
            }
        }
    }

    protected IEnumerator AnimateShit(bool active){
        if(active){
            // The canvas takes the HUD canvas scale and is enabled before fading in, so the fade
            // is visible from its first frame.
            canvas.scaleFactor = Singleton<HUDSystem>.Instance.pCanvas.scaleFactor;
            canvas.enabled = true;

            container.gameObject.SetActive(true);
        }

        float startAlpha = canvasGroup.alpha;
        float endAlpha = 1.0f;
        if(!active){
            endAlpha = 0;
        }

        float lerpTime = 0.2f;
        // Fades over 0.2 s from whatever alpha an interrupted earlier fade left. The loop ends
        // before i/lerpTime reaches 1, so the final alpha is set after it.
        for(float i = 0; i < lerpTime; i += Time.deltaTime){
            canvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, i/lerpTime);
            yield return new WaitForEndOfFrame();       
        }
        canvasGroup.alpha = endAlpha;

        if(!active){
            // The canvas and container are switched off only once the fade-out has finished.
            canvas.enabled = false;
            container.gameObject.SetActive(false);
        }
    }
}
}
