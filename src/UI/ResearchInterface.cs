/*
 * Drives the research screen. Opening it freezes player movement and frees the cursor. Each frame
 * it raycasts the UI under the pointer to find the hovered research group box and shows a detail
 * panel beside it. Handlers for the research manager's started and completed events keep a
 * spinning indicator on the box being researched and refresh the box colours. Clicking a box
 * starts research at once; if another research is running, it first waits for a confirm or cancel
 * choice on a confirmation screen. Interact-key flags keep one key press from both opening and
 * closing the screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Game.Player;
using Game.Audio;
using Game.Research;
using Game.EntityFramework;
using Game.Settings;
using Game.Utilities;

namespace Game.UI {
public class ResearchInterface : Singleton<ResearchInterface> {
    [Header("References")]
    [SerializeField] protected Canvas canvas;
    [SerializeField] protected RectTransform detailMenu;
    [SerializeField] protected Text detailMenu_GroupName, detailMenu_BlueAmount, detailMenu_OrangeAmount, detailMenu_PurpleAmount;
    [SerializeField] protected RectTransform detailMenu_UnlocksContainer;
    [SerializeField] protected RectTransform detailMenu_ClickToBegin, detailMenu_Unlocked, detailMenu_MissingPrereqs, detailMenu_Researching;
    [SerializeField] protected RectTransform researchIndicatorContainer, researchIndicatorSpinner;
    [SerializeField] protected GameObject cancelConfirmationScreen;
    [SerializeField] protected AudioClip startResearchSound;

    [Header("Prefabs")]
    [SerializeField] protected GameObject unlockEntryPrefab;

    [SerializeField] protected List<RectTransform> researchGroupBoxes = new List<RectTransform>();
    /// <summary>
    /// Boxes the hover raycast may report; filled from researchGroupBoxes in Awake.
    /// </summary>
    protected List<RectTransform> hoverableElements = new List<RectTransform>();
    /// <summary>
    /// Hovered boxes from this frame's raycast, in raycast order; rebuilt each Update.
    /// </summary>
    protected List<RectTransform> hoverStack = new List<RectTransform>();

    /// <summary>
    /// Set once the interact key has been released after opening; only then can a new interact
    /// press close the screen.
    /// </summary>
    protected bool interactReleased;
    /// <summary>
    /// Set when the interact key closes the screen and cleared in LateUpdate, so an Open call later
    /// in the same frame is ignored.
    /// </summary>
    protected bool justClosed;

    private PointerEventData pointerEventData;
    private EventSystem eventSystem;
    private GraphicRaycaster raycaster;

    protected ResearchGroup currentlyHoveredResearch;

    /// <summary>
    /// Box of the research that is currently running, or null; the spinner is placed on it.
    /// </summary>
    [HideInInspector] public RectTransform activeResearchBox;

    public bool isOpen { get; protected set; }
    public RectTransform firstHoveredElement {
        get { if(hoverStack.Count > 0){return hoverStack[0];} return null; }
    }

    protected override void Awake(){
        base.Awake();
        isOpen = false;

        raycaster = canvas.gameObject.GetComponent<GraphicRaycaster>();
        eventSystem = EventSystem.current;

        hoverableElements.AddRange(researchGroupBoxes);
    }

    protected virtual void Start(){
        Singleton<ResearchManager>.Instance.onNewResearchStarted += SetActiveResearch;
        Singleton<ResearchManager>.Instance.onResearchCompleted += ResearchComplete;
    }

    protected virtual void Update(){
        if(Input.GetKeyDown(KeyCode.Escape) && isOpen){
            Singleton<PauseMenu>.Instance.anyMenuJustClosed = true;
            Close();
        }

        if(Input.GetKeyUp(Singleton<SettingsManager>.Instance.pKey_Interact) && isOpen){
            if(!interactReleased){
                interactReleased = true;
            }
        }

        // Interact closes the screen only after the key has been released once since opening, and
        // only while the chat system's pIsTyping is false.
        if(Input.GetKeyDown(Singleton<SettingsManager>.Instance.pKey_Interact) && isOpen && !Singleton<ChatSystem>.Instance.pIsTyping && interactReleased){
            justClosed = true;
            Close();
        }

        // The spinner follows the active box each frame and turns 200 degrees per second
        // clockwise.
        if(isOpen && activeResearchBox != null){
            researchIndicatorContainer.position = activeResearchBox.position;
            researchIndicatorContainer.gameObject.SetActive(true);
            researchIndicatorSpinner.Rotate(Vector3.forward * -200.0f * Time.deltaTime);
        } else {
            researchIndicatorContainer.gameObject.SetActive(false);
        }

        // Hover must be refreshed before UpdateHovering reads firstHoveredElement, or the detail
        // menu would lag a frame behind.
        RefreshHoverStack();

        UpdateHovering();
    }

    protected void UpdateHovering(){
        if(firstHoveredElement != null && researchGroupBoxes.Contains(firstHoveredElement) && !cancelConfirmationScreen.gameObject.activeSelf){
            // The panel is built once when hovering begins, and it is reset when the pointer
            // leaves all boxes or the confirmation screen is showing.
            if(currentlyHoveredResearch == null){
                string groupName = firstHoveredElement.GetComponent<ResearchGroupUIDesignator>().linkedResearchGroupName;
                ResearchGroup newGroup = Singleton<ResearchManager>.Instance.GetResearchGroup(groupName);
                currentlyHoveredResearch = newGroup;
                SetupDetailMenu(newGroup, firstHoveredElement);
            }
        } else {
            currentlyHoveredResearch = null;
            detailMenu.gameObject.SetActive(false);
        }
    }

    protected void SetupDetailMenu(ResearchGroup group, RectTransform groupBox){
        detailMenu_GroupName.text = group.groupName;
        detailMenu_BlueAmount.text = group.blueAmount.ToString();
        detailMenu_OrangeAmount.text = group.orangeAmount.ToString();
        detailMenu_PurpleAmount.text = group.purpleAmount.ToString();

        detailMenu_Unlocked.gameObject.SetActive(false);
        detailMenu_ClickToBegin.gameObject.SetActive(false);
        detailMenu_MissingPrereqs.gameObject.SetActive(false);
        detailMenu_Researching.gameObject.SetActive(false);

        // Status priority: unlocked, then being researched (this box is the active one), then
        // ready to start, else missing prerequisites.
        if(group.isUnlocked){
            detailMenu_Unlocked.gameObject.SetActive(true);
        } else {
            if(activeResearchBox == groupBox){
                detailMenu_Researching.gameObject.SetActive(true);
            } else {
                if(group.PrereqsMet()){
                    detailMenu_ClickToBegin.gameObject.SetActive(true);
                } else {
                    detailMenu_MissingPrereqs.gameObject.SetActive(true);
                }
            }
        }

        // Destroy is deferred to the end of the frame, so childCount stays fixed while this loop
        // walks the old entries.
        for(int i = 0; i < detailMenu_UnlocksContainer.childCount; i++){
            Destroy(detailMenu_UnlocksContainer.GetChild(i).gameObject);
        }

        for(int i = 0; i < group.constituentItems.Count; i++){
            RectTransform newEntry = Instantiate(unlockEntryPrefab, detailMenu_UnlocksContainer).GetComponent<RectTransform>();

            CraftableObject itemObj = FetchObject(group.constituentItems[i]);
            newEntry.Find("Text").GetComponent<Text>().text = itemObj.pEntityName;
            newEntry.Find("Icon").GetComponent<Image>().sprite = itemObj.pObjectIcon;

            // Stacks entries downward by their own height: entry i sits at y = -height * i.
            newEntry.anchoredPosition = new Vector3(newEntry.anchoredPosition.x, -newEntry.sizeDelta.y * i, 0.0f);
        }
        
        detailMenu.gameObject.SetActive(true);
        // Height is 118 units plus one entry height per unlock; e.g. 3 unlocks with 30-unit
        // entries give 208.
        detailMenu.sizeDelta = new Vector2(detailMenu.sizeDelta.x, 118.0f + group.constituentItems.Count * unlockEntryPrefab.GetComponent<RectTransform>().sizeDelta.y);
        detailMenu.position = groupBox.position;

        float xOffset = groupBox.rect.width * canvas.scaleFactor * 0.5f;
        // Moves the panel right by half its own width, half the box width and 3 more, all scaled
        // by the canvas. It also moves down by half its height, then up by half the box width.
        // E.g. at scale 1 with a box width of 100 and a 200x208 panel: x = box.x + 153 and y =
        // box.y - 54.
        detailMenu.position = new Vector3(detailMenu.position.x + (detailMenu.rect.width/2.0f * canvas.scaleFactor + xOffset + 3), detailMenu.position.y - (detailMenu.rect.height/2.0f * canvas.scaleFactor) + xOffset, 0.0f);
    }

    protected CraftableObject FetchObject(string assetPath){
        return Resources.Load<GameObject>(assetPath).GetComponent<CraftableObject>();
    }

    protected void RefreshHoverStack(){
        // Raycasts only this canvas's graphics at the mouse position and keeps the hits whose
        // RectTransform is a hoverable box.
        pointerEventData = new PointerEventData(eventSystem);
        pointerEventData.position = Input.mousePosition;

        List<RaycastResult> results = new List<RaycastResult>();
        raycaster.Raycast(pointerEventData, results);

        List<RectTransform> newStack = new List<RectTransform>();
        for(int i = 0; i < results.Count; i++){
            if(hoverableElements.Contains(results[i].gameObject.GetComponent<RectTransform>())){
                newStack.Add(results[i].gameObject.GetComponent<RectTransform>());
            }
        }

        hoverStack = newStack;
    }

    protected virtual void LateUpdate(){
        justClosed = false;
    }

    public void Open(){
        // Ignored while already open, or on the frame the interact key closed the screen.
        if(isOpen || justClosed){return;}
        
        // The interact press that opened the screen must be released before it can close it.
        interactReleased = false;

        isOpen = true;
        
        Singleton<PlayerMovement>.Instance.canMove = false;
        Singleton<PlayerMovement>.Instance.canJump = false;
        Singleton<PlayerCamera>.Instance.canLook = false;
        Singleton<HUDSystem>.Instance.pCrosshairIsActive = false;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        
        canvas.scaleFactor = Singleton<SettingsManager>.Instance.canvasScale;
        canvas.enabled = true;

        RefreshBoxAppearances();
    }

    public void Close(){
        if(!isOpen){return;}

        currentlyHoveredResearch = null;

        Singleton<PlayerMovement>.Instance.canMove = true;
        Singleton<PlayerMovement>.Instance.canJump = true;
        Singleton<PlayerCamera>.Instance.canLook = true;
        Singleton<HUDSystem>.Instance.pCrosshairIsActive = true;

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        isOpen = false;
        canvas.enabled = false;
        // Also ends any pending confirmation wait as a cancel, which hides the confirmation screen
        // without starting research.
        nevermindClicked = true;
    }

    public void RefreshBoxAppearances(){
        for(int i = 0; i < researchGroupBoxes.Count; i++){
            // Unlocked groups are shown dark and can't be clicked. Locked groups are shown light
            // and can be clicked, with the blocker overlay shown while their prerequisites are
            // unmet.
            if(Singleton<ResearchManager>.Instance.GetResearchGroup(researchGroupBoxes[i].GetComponent<ResearchGroupUIDesignator>().linkedResearchGroupName).isUnlocked){
                researchGroupBoxes[i].GetComponent<Button>().interactable = false;
                researchGroupBoxes[i].Find("Image").GetComponent<Image>().color = new Color32(60, 68, 80, 255);
                researchGroupBoxes[i].Find("Blocker").gameObject.SetActive(false);
            } else {
                researchGroupBoxes[i].GetComponent<Button>().interactable = true;
                researchGroupBoxes[i].Find("Image").GetComponent<Image>().color = new Color32(225, 225, 230, 255);
                if(Singleton<ResearchManager>.Instance.GetResearchGroup(researchGroupBoxes[i].GetComponent<ResearchGroupUIDesignator>().linkedResearchGroupName).PrereqsMet()){
                    researchGroupBoxes[i].Find("Blocker").gameObject.SetActive(false);
                } else {
                    researchGroupBoxes[i].Find("Blocker").gameObject.SetActive(true);
                }
            }
        }
    }

    public RectTransform GetResearchBox(string researchName){
        for(int i = 0; i < researchGroupBoxes.Count; i++){
            if(researchGroupBoxes[i].GetComponent<ResearchGroupUIDesignator>().linkedResearchGroupName == researchName){
                return researchGroupBoxes[i];
            }
        }
        // Null when no box is linked to that name.
        return null;
    }

    protected void SetActiveResearch(string researchName){
        // Runs when the research manager reports new research. Plays a short scale-in on the
        // indicator and rebuilds an open detail panel so its status changes to researching.
        activeResearchBox = GetResearchBox(researchName);
        StartCoroutine(ScaleResearchIndicator());

        if(detailMenu.gameObject.activeSelf){
            SetupDetailMenu(Singleton<ResearchManager>.Instance.GetResearchGroup(researchName), activeResearchBox);
        }
    }

    protected void ResearchComplete(){
        // Clearing the box hides the spinner in Update, and the box appearances are redrawn for
        // the new unlock state.
        activeResearchBox = null;

        RefreshBoxAppearances();
    }

    protected IEnumerator ScaleResearchIndicator(){
        float scaleTime = 0.2f;
        float startScale = 0.8f;
        float endScale = 1.0f;
        // Scales from 0.8 to 1 over 0.2 s; the loop stops short of 1, so the last line snaps to
        // full size.
        for(float i = 0; i < scaleTime; i += Time.deltaTime){
            researchIndicatorContainer.localScale = new Vector3(Mathf.Lerp(startScale, endScale, i/scaleTime), Mathf.Lerp(startScale, endScale, i/scaleTime), 1.0f);
            yield return new WaitForEndOfFrame();
        }
        researchIndicatorContainer.localScale = new Vector3(1.0f, 1.0f, 1.0f);
    }

    bool nevermindClicked;
    bool confirmClicked;
    public void NevermindClicked(){
        nevermindClicked = true;
    }
    public void ConfirmClicked(){
        confirmClicked = true;
    }
    public void ResearchBoxClicked(string researchName){
        // Clicking the research that is already running does nothing.
        if(Singleton<ResearchManager>.Instance.GetResearchGroup(researchName) == Singleton<ResearchManager>.Instance.pActiveResearchGroup){return;}

        ResearchGroup selectedGroup = Singleton<ResearchManager>.Instance.GetResearchGroup(researchName);
        // A click on a group with unmet prerequisites is ignored.
        if(selectedGroup.PrereqsMet()){
            // Replacing running research needs confirmation; otherwise research starts
            // immediately.
            if(Singleton<ResearchManager>.Instance.pActiveResearchGroup != null){
                StartCoroutine(WaitForConfirmation(selectedGroup));
            } else {
                Singleton<AudioManager>.Instance.PlayUISound(startResearchSound, 1.15f, 0.1f);
                Singleton<ResearchManager>.Instance.StartActiveResearch(selectedGroup);
            }
        }
    }

    protected IEnumerator WaitForConfirmation(ResearchGroup newGroup){
        // Both flags are reset before the screen shows, so a stale click cannot end this wait.
        // Close sets nevermindClicked, so closing also ends the wait as a cancel.
        nevermindClicked = false;
        confirmClicked = false;
        cancelConfirmationScreen.gameObject.SetActive(true);
        yield return new WaitUntil(() => nevermindClicked == true || confirmClicked == true);
        if(confirmClicked){
            Singleton<AudioManager>.Instance.PlayUISound(startResearchSound, 1.15f, 0.125f);
            Singleton<ResearchManager>.Instance.StartActiveResearch(newGroup);
        }
        cancelConfirmationScreen.gameObject.SetActive(false);
    }
}
}
