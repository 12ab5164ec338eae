/*
 * Runs a two-option radial menu that the player drives by holding the left mouse button and moving
 * the cursor left or right of screen center. OpenMenu sets the labels, which options are enabled
 * and their callbacks, frees the cursor and freezes camera look. LateUpdate then tracks the choice
 * each frame and closes the menu as soon as the button is released. Closing fires the callback of
 * the chosen option, if there is one, and restores the locked cursor and camera look.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.Player;
using Game.Programming;
using Game.Utilities;

namespace Game.UI {
public class RadialMenu : Singleton<RadialMenu> {
    [Header("References")]
    [SerializeField] protected Canvas canvas;
    [SerializeField] protected RectTransform option1, option2, indicator;

    protected System.Action option1_callback;
    protected System.Action option2_callback;
    protected bool option1_active;
    protected bool option2_active;
    /// <summary>
    /// Latches once the cursor has moved more than 5 pixels sideways, so small jitter at open does
    /// not pick an option, while a later return near center still keeps the indicator live.
    /// </summary>
    protected bool initial_move;

    public bool isOpen { get; protected set; }
    /// <summary>
    /// -1 means nothing is chosen; 0 and 1 are the left and right options.
    /// </summary>
    public int selectedOption { get; protected set; }

    protected override void Awake(){
        base.Awake();
        isOpen = false;
        selectedOption = -1;
    }

    protected virtual void LateUpdate(){
        
        if(isOpen){
            // If the button is not held when the menu first updates, the menu closes at once with
            // no selection.
            if(!Input.GetMouseButton(0)){CloseMenu();}
        }

        if(isOpen){
            Vector2 mouseOffset = GetMouseOffset();
            if(Mathf.Abs(mouseOffset.x) > 5.0f || initial_move){
                initial_move = true;
                
                indicator.up = mouseOffset.normalized;
                indicator.gameObject.SetActive(true);
                
                selectedOption = -1;
                // The left half selects option 0 and the right half option 1, but only if that
                // option is enabled; pointing at a disabled option leaves -1, so release does
                // nothing.
                if(mouseOffset.x < 0.0f){
                    if(option1_active){
                        selectedOption = 0;
                    }
                } else {
                    if(option2_active){
                        selectedOption = 1;
                    }
                }
            } else {
                indicator.gameObject.SetActive(false);
            }

            HighlightSelectedOption();
        }
    }

    protected void HighlightSelectedOption(){
        if(selectedOption == 0){
            option1.localScale = new Vector3(1.25f, 1.25f, 1.0f);
            option2.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        } else if(selectedOption == 1){
            option1.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            option2.localScale = new Vector3(1.25f, 1.25f, 1.0f);
        } else {
            option1.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            option2.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        }
    }

    protected Vector2 GetMouseOffset(){
        Vector2 center = new Vector2(Screen.width/2.0f, Screen.height/2.0f);
        // Offset in screen pixels from screen center; e.g. the mouse at (900, 540) on a 1920x1080
        // screen gives (-60, 0), which selects the left option.
        return (Vector2)Input.mousePosition - center;
    }

    public void OpenMenu(string opt1, string opt2, bool opt1_active, bool opt2_active, 
        System.Action opt1_callback, System.Action opt2_callback){

        option1.GetComponent<Text>().text = opt1;
        option2.GetComponent<Text>().text = opt2;

        this.option1_active = opt1_active;
        this.option2_active = opt2_active;

        this.option1_callback = opt1_callback;
        this.option2_callback = opt2_callback;

        if(opt1_active){
            option1.GetComponent<Text>().color = new Color32(255, 255, 255, 255);
        } else {
            // Disabled options are drawn at alpha 75 of 255.
            option1.GetComponent<Text>().color = new Color32(255, 255, 255, 75);
        }
        if(opt2_active){
            option2.GetComponent<Text>().color = new Color32(255, 255, 255, 255);
        } else {
            option2.GetComponent<Text>().color = new Color32(255, 255, 255, 75);
        }

        selectedOption = -1;
        initial_move = false;

        Singleton<PlayerCamera>.Instance.canLook = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        
        canvas.scaleFactor = Singleton<HUDSystem>.Instance.pCanvas.scaleFactor;
        canvas.enabled = true;
        isOpen = true;
    }

    protected void CloseMenu(){
        if(selectedOption == 0){
            if(option1_callback != null){
                option1_callback();
            }
        } else if(selectedOption == 1){
            if(option2_callback != null){
                option2_callback();
            }
        }

        // Callbacks are cleared after use so a later close cannot fire them again.
        option1_callback = null;
        option2_callback = null;

        Singleton<PlayerCamera>.Instance.canLook = true;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        canvas.enabled = false;
        isOpen = false;
    }
}
}
