/*
 * Drives an animated main menu with four entries: each entry slides sideways on hover or arrow-key
 * selection, the whole content panel slides off a screen edge when another menu is opened, and the
 * scene camera glides to a matching pose. Start records each entry's resting anchored position and
 * the camera's starting pose, then wires click and pointer-enter/exit listeners, and every later
 * animation aims at or returns to those recorded values. Menu, entry and camera motions each run
 * as a coroutine whose handle is kept in a field, so a new request stops the running one and
 * restarts from the current position, with a duration scaled by the distance left. The isOpen and
 * transitioning flags are shared by the click handlers, Update and the slide coroutine, and reject
 * input while the panel is moving or away. Canvas scale comes from SettingsManager and is
 * reapplied on each resolution change.
 */
using System.Collections;
using System.Collections.Generic;
using Game.Settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Game.Utilities;

namespace Game.UI
{
    public class MainMenu : Singleton<MainMenu>
    {
        // References
        [Header("References")]
        [SerializeField] protected RectTransform menuContent;
        /// <summary>
        /// Each of the four entry rects needs a Button, an EventTrigger, a child "Text" with a Text
        /// component and a "Text/Fill" Image, because Start, the hover handlers and ResetFills look
        /// these up with no null checks.
        /// </summary>
        [SerializeField] protected RectTransform loadGameRect;
        [SerializeField] protected RectTransform newGameRect;
        [SerializeField] protected RectTransform optionsRect;
        [SerializeField] protected RectTransform quitRect;
        /// <summary>
        /// Moved directly by LerpCamera; pCam fetches its Camera component again on every read.
        /// </summary>
        [SerializeField] protected Transform cam;
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected Text eaText;
        /// <summary>
        /// Evaluated on normalized time 0..1 in SlideMenuContent, so its shape sets the easing of
        /// the panel slide; it is also exposed through pMenuSlideCurve.
        /// </summary>
        [SerializeField] protected AnimationCurve menuSlideCurve;

        // Camera Positions
        [Header("Camera Postions")]
        [SerializeField] protected AnimationCurve camMoveCurve;
        /// <summary>
        /// Target poses for MoveCamera; the distance from the recorded starting camera position to
        /// each one is the length that a full cameraMoveTime covers.
        /// </summary>
        [SerializeField] protected Transform forwardCamTransform;
        [SerializeField] protected Transform rightCamTransform;
        [SerializeField] protected Transform leftCamTransform;

        /// <summary>
        /// Handle of the single running camera lerp; MoveCamera and MoveCameraBack stop it before
        /// starting another, and LerpCamera clears it when it completes.
        /// </summary>
        protected Coroutine cameraMoveCoroutine;

        /// <summary>
        /// Captured in Start together with defaultCamRot; this is the pose that MoveCameraBack
        /// returns to.
        /// </summary>
        protected Vector3 defaultCamPos;

        protected Quaternion defaultCamRot;

        // Audio
        [Header("Audio")]
        [SerializeField] protected AudioSource menuEnterSound;
        [SerializeField] protected AudioSource menuExitSound;

        // Settings
        [Header("Settings")]
        [SerializeField] protected float slideDistance = 50f;
        [SerializeField] protected float slideTime = 0.2f;
        [SerializeField] protected Color defaultTextColour = Color.white;
        [SerializeField] protected Color hoveredTextColour = Color.white;
        /// <summary>
        /// Duration of FillImage and of the wait in delayQuit.
        /// </summary>
        [SerializeField] protected float textFillTime = 0.1f;
        [SerializeField] protected float menuSlideTime = 0.2f;
        [SerializeField] protected float cameraMoveTime = 0.4f;

        // Values
        protected Vector2 loadGame_DefPos = new Vector2(0f, 0f);
        protected Vector2 newGame_DefPos = new Vector2(0f, 0f);
        protected Vector2 options_DefPos = new Vector2(0f, 0f);
        protected Vector2 quit_DefPos = new Vector2(0f, 0f);

        // Coroutines
        protected Coroutine loadGameSlide;
        /// <summary>
        /// One handle per entry, so each entry's slide can be interrupted on its own; SlideEntry
        /// sets the matching field to null when it finishes.
        /// </summary>
        protected Coroutine newGameSlide;
        protected Coroutine optionsSlide;
        protected Coroutine quitSlide;
        protected Coroutine fillCoroutine;
        /// <summary>
        /// Handle of the running panel slide; OpenMenu and CloseMenu stop it so the panel is never
        /// driven by two slides at once.
        /// </summary>
        protected Coroutine transitionCoroutine;

        /// <summary>
        /// Either one of the four entry rects or null; at most one entry is shown offset at a time.
        /// </summary>
        protected RectTransform hoveredEntry;

        /// <summary>
        /// Remembered by CloseMenu so UpdateCanvasScale can re-park a closed panel past the same
        /// edge after the scale changes.
        /// </summary>
        protected Edge currentClosedEdge = Edge.Top;

        /// <summary>
        /// CloseMenu sets this false straight away, but it becomes true only at the end of an
        /// opening slide, so it still reads false while the panel is sliding back in.
        /// </summary>
        public bool isOpen { get; protected set; }

        /// <summary>
        /// True from the start of OpenMenu or CloseMenu until SlideMenuContent finishes; the click
        /// handlers and Update ignore input while it is set.
        /// </summary>
        public bool transitioning { get; protected set; }

        public Camera pCam
        {
            get
            {
                return cam.GetComponent<Camera>();
            }
        }

        /// <summary>
        /// The screen edge the content panel leaves through when the menu closes.
        /// </summary>
        public enum Edge
        {
            Left,
            Right,
            Top
        }

        /// <summary>
        /// Selects which stored camera transform MoveCamera heads for.
        /// </summary>
        public enum CameraPosition
        {
            Left,
            Forward,
            Right
        }

        /// <summary>
        /// The menu begins open and idle, so clicks and keyboard navigation work from the first
        /// frame.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            isOpen = true;
            transitioning = false;
        }

        /// <summary>
        /// The positions and camera pose recorded here become the fixed targets for all later
        /// animation, so hovering before Start has run would slide toward the zero defaults.
        /// </summary>
        protected virtual void Start()
        {
            loadGame_DefPos = loadGameRect.anchoredPosition;
            newGame_DefPos = newGameRect.anchoredPosition;
            options_DefPos = optionsRect.anchoredPosition;
            quit_DefPos = quitRect.anchoredPosition;

            // A click and an Enter keypress on a hovered entry both reach the same handlers, which
            // repeat their own transitioning and isOpen checks.
            loadGameRect.GetComponent<Button>().onClick.AddListener(LoadGameClicked);
            newGameRect.GetComponent<Button>().onClick.AddListener(NewGameClicked);
            optionsRect.GetComponent<Button>().onClick.AddListener(OptionsClicked);
            quitRect.GetComponent<Button>().onClick.AddListener(QuitClicked);

            defaultCamPos = cam.position;
            defaultCamRot = cam.rotation;

            // Applied once now and again on each resolution change; OnDestroy removes the
            // subscription.
            UpdateCanvasScale();

            SettingsManager.Instance.onResolutionChange += UpdateCanvasScale;

            // These change the global RenderSettings and the shared skybox material, not something
            // owned by this menu.
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.skybox.SetFloat("_Exposure", 1.2f);
            RenderSettings.skybox.SetColor("_Tint", new Color32(110, 110, 110, 255));

            eaText.text = "Early Access (" + Application.version + ")";

            AudioListener.volume = 1f;

            // Hover enter and exit are attached in code instead of in the inspector; every lambda
            // captures its own rect, so EntryHovered and EntryUnhovered can tell the entries apart
            // by reference.
            EventTrigger loadGameEventTrigger = loadGameRect.GetComponent<EventTrigger>();
            EventTrigger.Entry loadGame_HoverEntry = new EventTrigger.Entry();
            loadGame_HoverEntry.eventID = EventTriggerType.PointerEnter;
            loadGame_HoverEntry.callback.AddListener((eventData) => { EntryHovered(loadGameRect); });
            loadGameEventTrigger.triggers.Add(loadGame_HoverEntry);

            EventTrigger.Entry loadGame_HoverExit = new EventTrigger.Entry();
            loadGame_HoverExit.eventID = EventTriggerType.PointerExit;
            loadGame_HoverExit.callback.AddListener((eventData) => { EntryUnhovered(loadGameRect); });
            loadGameEventTrigger.triggers.Add(loadGame_HoverExit);

            EventTrigger newGameEventTrigger = newGameRect.GetComponent<EventTrigger>();
            EventTrigger.Entry newGame_HoverEntry = new EventTrigger.Entry();
            newGame_HoverEntry.eventID = EventTriggerType.PointerEnter;
            newGame_HoverEntry.callback.AddListener((eventData) => { EntryHovered(newGameRect); });
            newGameEventTrigger.triggers.Add(newGame_HoverEntry);

            EventTrigger.Entry newGame_HoverExit = new EventTrigger.Entry();
            newGame_HoverExit.eventID = EventTriggerType.PointerExit;
            newGame_HoverExit.callback.AddListener((eventData) => { EntryUnhovered(newGameRect); });
            newGameEventTrigger.triggers.Add(newGame_HoverExit);

            EventTrigger optionsEventTrigger = optionsRect.GetComponent<EventTrigger>();
            EventTrigger.Entry options_HoverEntry = new EventTrigger.Entry();
            options_HoverEntry.eventID = EventTriggerType.PointerEnter;
            options_HoverEntry.callback.AddListener((eventData) => { EntryHovered(optionsRect); });
            optionsEventTrigger.triggers.Add(options_HoverEntry);

            EventTrigger.Entry options_HoverExit = new EventTrigger.Entry();
            options_HoverExit.eventID = EventTriggerType.PointerExit;
            options_HoverExit.callback.AddListener((eventData) => { EntryUnhovered(optionsRect); });
            optionsEventTrigger.triggers.Add(options_HoverExit);

            EventTrigger quitEventTrigger = quitRect.GetComponent<EventTrigger>();
            EventTrigger.Entry quit_HoverEntry = new EventTrigger.Entry();
            quit_HoverEntry.eventID = EventTriggerType.PointerEnter;
            quit_HoverEntry.callback.AddListener((eventData) => { EntryHovered(quitRect); });
            quitEventTrigger.triggers.Add(quit_HoverEntry);

            EventTrigger.Entry quit_HoverExit = new EventTrigger.Entry();
            quit_HoverExit.eventID = EventTriggerType.PointerExit;
            quit_HoverExit.callback.AddListener((eventData) => { EntryUnhovered(quitRect); });
            quitEventTrigger.triggers.Add(quit_HoverExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Unsubscribes only when InstanceExists reports a manager; otherwise it does not touch
            // SettingsManager.Instance at all.
            if (SettingsManager.InstanceExists)
            {
                SettingsManager.Instance.onResolutionChange -= UpdateCanvasScale;
            }
        }

        /// <summary>
        /// Applies the configured canvas scale. Because Screen sizes divided by the scale are
        /// measured in canvas units, a closed panel has to be repositioned whenever the scale
        /// changes.
        /// </summary>
        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = SettingsManager.Instance.canvasScale;

            if (!isOpen)
            {
                if (currentClosedEdge == Edge.Top)
                {
                    // The panel is parked half a screen plus half its own height above centre; for
                    // example, at 1080 px height, scale 1 and content height 400, the y value is
                    // 540 + 200 = 740.
                    Vector2 newPos = new Vector2(
                        0,
                        Screen.height / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.height / 2f);
                    menuContent.anchoredPosition = newPos;
                }
                else if (currentClosedEdge == Edge.Left)
                {
                    Vector2 newPos = new Vector2(
                        -Screen.width / 2f / SettingsManager.Instance.canvasScale - menuContent.rect.width / 2f,
                        0);
                    menuContent.anchoredPosition = newPos;
                }
                else if (currentClosedEdge == Edge.Right)
                {
                    Vector2 newPos = new Vector2(
                        Screen.width / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.width / 2f,
                        0);
                    menuContent.anchoredPosition = newPos;
                }
            }
        }

        protected virtual void Update()
        {
            // Keyboard navigation acts only while the menu is open and idle, and only once an
            // entry is already hovered; with nothing hovered, the arrows and Enter do nothing.
            if (!transitioning && isOpen)
            {
                if (hoveredEntry != null)
                {
                    // If Down and Up are pressed in the same frame, neither branch runs. Moving
                    // past the first or last entry does nothing, since the order is load, new,
                    // options, quit with no wrap-around.
                    if (Input.GetKeyDown(KeyCode.DownArrow) && !Input.GetKeyDown(KeyCode.UpArrow))
                    {
                        if (hoveredEntry == loadGameRect)
                        {
                            EntryUnhovered(loadGameRect);
                            EntryHovered(newGameRect);
                        }
                        else if (hoveredEntry == newGameRect)
                        {
                            EntryUnhovered(newGameRect);
                            EntryHovered(optionsRect);
                        }
                        else if (hoveredEntry == optionsRect)
                        {
                            EntryUnhovered(optionsRect);
                            EntryHovered(quitRect);
                        }
                    }

                    if (Input.GetKeyDown(KeyCode.UpArrow) && !Input.GetKeyDown(KeyCode.DownArrow))
                    {
                        if (hoveredEntry == newGameRect)
                        {
                            EntryUnhovered(newGameRect);
                            EntryHovered(loadGameRect);
                        }
                        else if (hoveredEntry == optionsRect)
                        {
                            EntryUnhovered(optionsRect);
                            EntryHovered(newGameRect);
                        }
                        else if (hoveredEntry == quitRect)
                        {
                            EntryUnhovered(quitRect);
                            EntryHovered(optionsRect);
                        }
                    }

                    // Routes Enter to the same handler as a mouse click on the highlighted entry.
                    if (Input.GetKeyDown(KeyCode.Return))
                    {
                        if (hoveredEntry == loadGameRect)
                        {
                            LoadGameClicked();
                        }
                        else if (hoveredEntry == newGameRect)
                        {
                            NewGameClicked();
                        }
                        else if (hoveredEntry == optionsRect)
                        {
                            OptionsClicked();
                        }
                        else if (hoveredEntry == quitRect)
                        {
                            QuitClicked();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Slides the panel back to the centre from wherever it is and sends the camera home.
        /// isOpen stays false until the slide completes, which keeps the click handlers locked for
        /// the whole slide.
        /// </summary>
        public void OpenMenu(MainMenu.Edge edge)
        {
            if (isOpen)
                return;

            // Stops a running entry slide and empties every fill, so entries come back without
            // leftover highlight fills.
            ResetFills();

            if (transitionCoroutine != null)
                StopCoroutine(transitionCoroutine);

            UpdateCanvasScale();

            transitioning = true;

            if (edge == Edge.Top)
            {
                Vector2 pos = Vector2.zero;
                // Duration is proportional to the distance still to cover. With menuSlideTime 0.2
                // and the panel halfway between its top parking spot and the centre, the result is
                // 0.1 s; a panel already at zero gives 0, and the slide then just snaps.
                float time = menuSlideTime * (
                    Vector2.Distance(menuContent.anchoredPosition, pos) / 
                    (Screen.height / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.height / 2f));
                transitionCoroutine = StartCoroutine(SlideMenuContent(pos, time, true));
            }
            else if (edge == Edge.Left)
            {
                Vector2 pos = Vector2.zero;
                float time = menuSlideTime * (
                    Vector2.Distance(menuContent.anchoredPosition, pos) / 
                    (Screen.height / 2f / SettingsManager.Instance.canvasScale));
                transitionCoroutine = StartCoroutine(SlideMenuContent(pos, time, true));
            }
            else if (edge == Edge.Right)
            {
                Vector2 pos = Vector2.zero;
                float time = menuSlideTime * (
                    Vector2.Distance(menuContent.anchoredPosition, pos) / 
                    (Screen.height / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.width / 2f));
                transitionCoroutine = StartCoroutine(SlideMenuContent(pos, time, true));
            }

            // Clears any hover left over from before the close, so the entry returns to its
            // resting spot and default colour.
            if (hoveredEntry != null)
            {
                EntryUnhovered(hoveredEntry);
            }

            MoveCameraBack();

            // The menu's UI volume setting scales a small base volume; with UIVolume at 100 this
            // gives 0.025, and at 50 it gives 0.0125.
            menuExitSound.volume = 0.025f * SettingsManager.Instance.UIVolume / 100f;
            menuExitSound.Play();
        }

        /// <summary>
        /// Slides the panel off the given edge. isOpen is cleared at once, so a second CloseMenu or
        /// any click is rejected while the panel is leaving.
        /// </summary>
        public void CloseMenu(Edge edge)
        {
            if (!isOpen)
                return;

            isOpen = false;

            if (transitionCoroutine != null)
                StopCoroutine(transitionCoroutine);

            transitioning = true;

            // Recorded before the slide starts, so a resolution change mid-slide re-parks the
            // panel toward the right edge.
            currentClosedEdge = edge;

            if (edge == Edge.Top)
            {
                // The top target matches the spot that UpdateCanvasScale uses, so a closed panel
                // stays put when the scale is reapplied.
                Vector2 pos = new Vector2(
                    0,
                    Screen.height / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.height / 2f);
                float time = menuSlideTime * (
                    Vector2.Distance(menuContent.anchoredPosition, pos) / 
                    (Screen.height / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.height / 2f));
                transitionCoroutine = StartCoroutine(SlideMenuContent(pos, time, false));
            }
            else if (edge == Edge.Left)
            {
                // This target lies a full screen width out, while UpdateCanvasScale parks a
                // left-closed panel just past the screen edge, so a resolution change while closed
                // moves it.
                Vector2 pos = new Vector2(
                    -Screen.width / SettingsManager.Instance.canvasScale,
                    0);
                float time = menuSlideTime * (
                    Vector2.Distance(menuContent.anchoredPosition, pos) / 
                    (Screen.width / 2f / SettingsManager.Instance.canvasScale));
                transitionCoroutine = StartCoroutine(SlideMenuContent(pos, time, false));
            }
            else if (edge == Edge.Right)
            {
                // The right target adds a full screen width plus half the panel width, so it lies
                // farther out than the spot UpdateCanvasScale uses for a right-closed panel.
                Vector2 pos = new Vector2(
                    Screen.width / SettingsManager.Instance.canvasScale + menuContent.rect.width / 2f,
                    0);
                float time = menuSlideTime * (
                    Vector2.Distance(menuContent.anchoredPosition, pos) / 
                    (Screen.width / 2f / SettingsManager.Instance.canvasScale + menuContent.rect.width / 2f));
                transitionCoroutine = StartCoroutine(SlideMenuContent(pos, time, false));
            }

            // Uses a base of 0.05 against the exit sound's 0.025, so with UIVolume 100 the close
            // sound plays at twice the open sound's volume.
            menuEnterSound.volume = 0.05f * SettingsManager.Instance.UIVolume / 100f;
            menuEnterSound.Play();
        }

        /// <summary>
        /// Eases the panel along menuSlideCurve, then commits isOpen and clears the transition
        /// state. If another slide stops this one, the lines after the loop never run, and the
        /// replacing coroutine sets those fields instead.
        /// </summary>
        protected IEnumerator SlideMenuContent(Vector3 newPosition, float time, bool openValue)
        {
            Vector3 startPosition = menuContent.anchoredPosition;

            // The loop ends before i reaches time, so the last frame can fall short of the target;
            // a zero or negative time skips the loop entirely.
            for (float i = 0; i < time; i += Time.deltaTime)
            {
                menuContent.anchoredPosition = Vector2.Lerp(startPosition, newPosition, menuSlideCurve.Evaluate(i / time));
                yield return new WaitForEndOfFrame();
            }

            // The final snap guarantees that the panel lands exactly on target, whatever the frame
            // timing or curve end value.
            menuContent.anchoredPosition = newPosition;

            isOpen = openValue;
            transitionCoroutine = null;
            transitioning = false;
        }

        /// <summary>
        /// Starts a lerp toward one of the three stored poses, replacing any camera move already
        /// running.
        /// </summary>
        protected void MoveCamera(CameraPosition pos)
        {
            if (cameraMoveCoroutine != null)
                StopCoroutine(cameraMoveCoroutine);

            if (pos == CameraPosition.Forward)
            {
                // Scales by the fraction of the home-to-target distance still left; from the
                // starting pose this is a full cameraMoveTime (0.4 s by default), and from halfway
                // it is 0.2 s.
                float time = cameraMoveTime * (
                    Vector3.Distance(cam.position, forwardCamTransform.position) / 
                    Vector3.Distance(defaultCamPos, forwardCamTransform.position));
                cameraMoveCoroutine = 
                    StartCoroutine(LerpCamera(
                        forwardCamTransform.position, 
                        forwardCamTransform.rotation,
                        time));
            }
            else if (pos == CameraPosition.Right)
            {
                float time = cameraMoveTime * (
                    Vector3.Distance(cam.position, rightCamTransform.position) / 
                    Vector3.Distance(defaultCamPos, rightCamTransform.position));
                cameraMoveCoroutine = 
                    StartCoroutine(LerpCamera(
                        rightCamTransform.position, 
                        rightCamTransform.rotation,
                        time));
            }
            else if (pos == CameraPosition.Left)
            {
                float time = cameraMoveTime * (
                    Vector3.Distance(cam.position, leftCamTransform.position) / 
                    Vector3.Distance(defaultCamPos, leftCamTransform.position));
                cameraMoveCoroutine = 
                    StartCoroutine(LerpCamera(
                        leftCamTransform.position, 
                        leftCamTransform.rotation,
                        time));
            }
        }

        protected void MoveCameraBack()
        {
            if (cameraMoveCoroutine != null)
                StopCoroutine(cameraMoveCoroutine);

            // Here the normalizing length is a fixed 10 units, so a camera 10 units from home
            // takes cameraMoveTime and one 5 units away takes half of that.
            float time = cameraMoveTime * (Vector3.Distance(cam.position, defaultCamPos) / 10f);
            cameraMoveCoroutine = 
                StartCoroutine(LerpCamera(
                    defaultCamPos, 
                    defaultCamRot,
                    time));
        }

        /// <summary>
        /// Position and rotation share one curve value each frame, so both arrive together. The
        /// final assignment makes sure the exact pose is reached when the loop stops short.
        /// </summary>
        protected IEnumerator LerpCamera(Vector3 newPosition, Quaternion newRotation, float time)
        {
            Vector3 startPosition = cam.position;
            Quaternion startRotation = cam.rotation;

            for (float i = 0; i < time; i += Time.deltaTime)
            {
                cam.position = Vector3.Lerp(startPosition, newPosition, camMoveCurve.Evaluate(i / time));
                cam.rotation = Quaternion.Lerp(startRotation, newRotation, camMoveCurve.Evaluate(i / time));
                yield return new WaitForEndOfFrame();
            }

            cam.position = newPosition;
            cam.rotation = newRotation;
            cameraMoveCoroutine = null;
        }

        /// <summary>
        /// CloseMenu runs first so isOpen is already false when the other menu opens, which blocks
        /// any repeat click. Each handler pairs a close edge with a camera pose: Top with Forward,
        /// Left with Right, and Right with Left.
        /// </summary>
        public void LoadGameClicked()
        {
            if (transitioning || !isOpen)
                return;

            CloseMenu(Edge.Top);
            LoadGameMenu.Instance.OpenMenu();
            MoveCamera(CameraPosition.Forward);
        }

        public void NewGameClicked()
        {
            if (transitioning || !isOpen)
                return;

            CloseMenu(Edge.Left);
            NewGameMenu.Instance.OpenMenu();
            MoveCamera(CameraPosition.Right);
        }

        public void OptionsClicked()
        {
            if (transitioning || !isOpen)
                return;

            CloseMenu(Edge.Right);
            OptionsMenu.Instance.OpenMenu(true);
            MoveCamera(CameraPosition.Left);
        }

        /// <summary>
        /// Checks only transitioning, so Quit also works while the panel sits closed.
        /// </summary>
        public void QuitClicked()
        {
            if (transitioning)
                return;

            Application.Quit();
        }

        /// <summary>
        /// Quits after waiting textFillTime seconds.
        /// </summary>
        protected IEnumerator delayQuit()
        {
			yield return new WaitForSeconds(textFillTime);
			Application.Quit();
        }

        /// <summary>
        /// Unhovers the previous entry first, then slides this one right by slideDistance and sets
        /// its text to the hover colour at once. A rect that is none of the four leaves nothing
        /// hovered.
        /// </summary>
        public void EntryHovered(RectTransform entry)
        {
            float time = slideTime;
            Vector2 pos = Vector2.zero;

            if (hoveredEntry != null)
            {
                EntryUnhovered(hoveredEntry);
            }

            hoveredEntry = entry;

            if (entry == loadGameRect)
            {
                pos = loadGame_DefPos + new Vector2(slideDistance, 0);

                // The duration shrinks with the distance left: with slideDistance 50 and slideTime
                // 0.2, an entry still at rest takes 0.2 s, while one already 20 units along has 30
                // to go and takes 0.12 s.
                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                loadGameRect.Find("Text").GetComponent<Text>().color = hoveredTextColour;

                if (loadGameSlide != null)
                    StopCoroutine(loadGameSlide);

                loadGameSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else if (entry == newGameRect)
            {
                pos = newGame_DefPos + new Vector2(slideDistance, 0);

                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                newGameRect.Find("Text").GetComponent<Text>().color = hoveredTextColour;

                if (newGameSlide != null)
                    StopCoroutine(newGameSlide);

                newGameSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else if (entry == optionsRect)
            {
                pos = options_DefPos + new Vector2(slideDistance, 0);

                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                optionsRect.Find("Text").GetComponent<Text>().color = hoveredTextColour;

                if (optionsSlide != null)
                    StopCoroutine(optionsSlide);

                optionsSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else if (entry == quitRect)
            {
                pos = quit_DefPos + new Vector2(slideDistance, 0);

                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                quitRect.Find("Text").GetComponent<Text>().color = hoveredTextColour;

                if (quitSlide != null)
                    StopCoroutine(quitSlide);

                quitSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else
            {
                hoveredEntry = null;
            }
        }

        /// <summary>
        /// Slides the entry back to its recorded rest position and restores the default text
        /// colour, with time scaled the same way as a hover.
        /// </summary>
        public void EntryUnhovered(RectTransform entry)
        {
            float time = slideTime;;
            Vector2 pos = Vector2.zero;

            // A pointer exit from an entry that is no longer the hovered one is ignored. This
            // happens after the arrow keys have moved the hover to another entry, and it keeps the
            // exit from undoing the new hover.
            if (entry != hoveredEntry)
                return;

            if (entry == loadGameRect)
            {
                pos = loadGame_DefPos;
                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                loadGameRect.Find("Text").GetComponent<Text>().color = defaultTextColour;

                if (loadGameSlide != null)
                    StopCoroutine(loadGameSlide);
                loadGameSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else if (entry == newGameRect)
            {
                pos = newGame_DefPos;
                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                newGameRect.Find("Text").GetComponent<Text>().color = defaultTextColour;

                if (newGameSlide != null)
                    StopCoroutine(newGameSlide);
                newGameSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else if (entry == optionsRect)
            {
                pos = options_DefPos;
                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                optionsRect.Find("Text").GetComponent<Text>().color = defaultTextColour;

                if (optionsSlide != null)
                    StopCoroutine(optionsSlide);
                optionsSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }
            else if (entry == quitRect)
            {
                pos = quit_DefPos;
                time *= Vector2.Distance(entry.anchoredPosition, pos) / slideDistance;
                quitRect.Find("Text").GetComponent<Text>().color = defaultTextColour;

                if (quitSlide != null)
                    StopCoroutine(quitSlide);
                quitSlide = StartCoroutine(SlideEntry(entry, pos, time));
            }

            if (hoveredEntry == entry)
            {
                hoveredEntry = null;
            }
        }

        /// <summary>
        /// Moves linearly with no curve, snaps to the target at the end, then sets the handle field
        /// of whichever entry it moved to null.
        /// </summary>
        protected IEnumerator SlideEntry(RectTransform rect, Vector2 newPosition, float time)
        {
            Vector2 oldPos = rect.anchoredPosition;

            for (float i = 0; i < time; i += Time.deltaTime)
            {
                rect.anchoredPosition = Vector2.Lerp(oldPos, newPosition, i / time);
                yield return new WaitForEndOfFrame();
            }

            rect.anchoredPosition = newPosition;

            if (rect == loadGameRect)
                loadGameSlide = null;
            else if (rect == newGameRect)
                newGameSlide = null;
            else if (rect == optionsRect)
                optionsSlide = null;
            else if (rect == quitRect)
                quitSlide = null;
        }

        /// <summary>
        /// Raises the image's fillAmount from its current value to 1 over textFillTime, then sets
        /// fillCoroutine to null.
        /// </summary>
        protected IEnumerator FillImage(Image img)
        {
            float startAmount = img.fillAmount;
            float endAmount = 1f;

            for (float i = 0; i < textFillTime; i += Time.deltaTime)
            {
                img.fillAmount = Mathf.Lerp(startAmount, endAmount, i / textFillTime);
                yield return new WaitForEndOfFrame();
            }

            img.fillAmount = endAmount;

            fillCoroutine = null;
        }

        /// <summary>
        /// Stops only the first running entry slide it finds, checking in the order load, new,
        /// options, quit, and then zeroes all four fill images.
        /// </summary>
        public void ResetFills()
        {
            if (loadGameSlide != null)
            {
                StopCoroutine(loadGameSlide);
                loadGameSlide = null;
            }
            else if (newGameSlide != null)
            {
                StopCoroutine(newGameSlide);
                newGameSlide = null;
            }
            else if (optionsSlide != null)
            {
                StopCoroutine(optionsSlide);
                optionsSlide = null;
            }
            else if (quitSlide != null)
            {
                StopCoroutine(quitSlide);
                quitSlide = null;
            }

            loadGameRect.Find("Text/Fill").GetComponent<Image>().fillAmount = 0f;
            newGameRect.Find("Text/Fill").GetComponent<Image>().fillAmount = 0f;
            optionsRect.Find("Text/Fill").GetComponent<Image>().fillAmount = 0f;
            quitRect.Find("Text/Fill").GetComponent<Image>().fillAmount = 0f;
        }
        
        /// <summary>
        /// Read-only access to the panel-slide curve and duration.
        /// </summary>
        public AnimationCurve pMenuSlideCurve => this.menuSlideCurve;
        public float pMenuSlideTime => this.menuSlideTime;
    }
}
