/*
 * Shows a sliding menu that lists saved games found on disk, sorted by when they were last played,
 * and lets the player load, delete or edit the difficulty settings of each save. Start reads every
 * save folder into loadedGameSaves and gameSaveToFolderPath, then builds one UI entry per save.
 * Entries and saves are mapped both ways, so button callbacks that receive only an entry
 * RectTransform can find the save and its folder. Opening and closing share one slide coroutine
 * tracked by three flags. Update sends Escape to whichever dialog is active: delete confirmation
 * first, then the settings editor, and otherwise it closes the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Game.Settings;
using Game.Utilities;
using Game.Saving;
using Photon.Pun;

namespace Game.UI
{
    public class LoadGameMenu : Singleton<LoadGameMenu>
    {
        /// <summary>
        /// True only once the opening slide has finished; CloseMenu clears it at once, before the
        /// closing slide starts.
        /// </summary>
        protected bool isOpen;

        #region REFERENCES
        [Header("References")]
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected RectTransform menuContent;
        [SerializeField] protected RectTransform entryContainer;
        [SerializeField] protected Scrollbar scrollBar;
        [SerializeField] protected RectTransform deleteConfirmDisplay;
        [SerializeField] protected Text noSaves;
        [SerializeField] protected AudioSource music;
        [SerializeField] protected DifficultySettingsScreen difficultySettingsScreen;
        [SerializeField] protected GameObject settingsContainer;
        [SerializeField] protected GameObject lobbyBlocker;
        #endregion

        #region PREFABS
        [Header("Prefabs")]
        [SerializeField] protected GameObject saveEntryPrefab;
        #endregion

        #region SAVE DISCOVERY
        /// <summary>
        /// Order of this list is the display order, because RepositionSaveEntry places each entry
        /// by its index here.
        /// </summary>
        protected List<GameSave> loadedGameSaves = new List<GameSave>();
        /// <summary>
        /// Folder each save was read from, used to find its thumbnail, load it, delete it, and read
        /// or write its gamesettings file.
        /// </summary>
        protected Dictionary<GameSave, string> gameSaveToFolderPath = new Dictionary<GameSave, string>();
        #endregion

        #region RECT REFERENCES
        /// <summary>
        /// Count of live entries, which ResizeContainer turns into the scrollable height.
        /// </summary>
        protected List<RectTransform> entryRects = new List<RectTransform>();
        /// <summary>
        /// Kept in step with saveRectToClass; CreateSaveEntry and RemoveSaveEntry always update
        /// both together.
        /// </summary>
        protected Dictionary<GameSave, RectTransform> saveClassToRect = new Dictionary<GameSave, RectTransform>();
        protected Dictionary<RectTransform, GameSave> saveRectToClass = new Dictionary<RectTransform, GameSave>();
        #endregion

        #region OPEN / CLOSE
        /// <summary>
        /// Handle of the running slide, so a new open or close can stop it before starting another.
        /// </summary>
        protected Coroutine openCloseCoroutine;
        protected bool isOpening;
        protected bool isClosing;
        #endregion

        #region DELETE
        /// <summary>
        /// While set, entry clicks and wheel scrolling are ignored and Escape or Delete resolve the
        /// pending deletion.
        /// </summary>
        protected bool deletePending;
        protected GameSave saveToDelete;
        #endregion

        #region CHANGING SETTINGS
        protected bool changingSettings;
        protected GameSave saveToChange;
        #endregion

        #region LOADING
        /// <summary>
        /// Set when the fade-out starts so Update stops overwriting the fading volume with the
        /// settings volume.
        /// </summary>
        protected bool loading;
        #endregion

        #region UNITY CALLS
        protected override void Awake()
		{
            base.Awake();
		}

        /// <summary>
        /// Applies the settings canvas scale and, while closed, parks the menu just below the
        /// screen. Example: Screen.height 1080 and scale 2 give -1080/4 = -270, and a 400-unit-tall
        /// menu is moved a further 200 down, to -470.
        /// </summary>
        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = Singleton<SettingsManager>.Instance.canvasScale;
            if (!isOpen)
            {
                menuContent.anchoredPosition = 
                    new Vector2(0, -Screen.height / (Singleton<SettingsManager>.Instance.canvasScale * 2) - menuContent.rect.height / 2);
            }
        }
        protected virtual void Update()
		{
            #region INPUT
            // Escape also works while the menu is still sliding open, but not while it is closing.
            if ((Input.GetKeyDown(KeyCode.Escape) && isOpen) || (Input.GetKeyDown(KeyCode.Escape) && isOpening))
            {
                if (deletePending)
                {
                    CancelDelete();
                }
                else if(changingSettings)
                {
                    CancelSettingsChange();
                }
                else
                {
                    CloseMenu();
                }
            }

            if (isOpen && deletePending && Input.GetKeyDown(KeyCode.Delete))
			{
                ConfirmDelete();
			}

            // Scrolling is applied only while the pointer is over the entry container and no
            // dialog is open.
            if(Mathf.Abs(Input.mouseScrollDelta.y) > 0 && IsMouseHoveringSidePanel() && !deletePending && !changingSettings)
            {
                // Each wheel step moves the list 30 units, so one step up (delta 1) lowers
                // anchoredPosition.y by 30.
                entryContainer.anchoredPosition =
                    new Vector2(entryContainer.anchoredPosition.x, entryContainer.anchoredPosition.y - Input.mouseScrollDelta.y * 30.0f);
            }
            #endregion

            #region MUSIC
            if (!loading)
            {
                // A music volume setting of 100 gives 0.05, and 50 gives 0.025.
                music.volume = 0.05f * Singleton<SettingsManager>.Instance.musicVolume / 100;
            }
            #endregion

            #region MULTIPLAYER
            // Runs every frame, so the blocker follows changes in the lobby role for as long as
            // the menu exists.
            if (Singleton<Lobby>.Instance.isHostOrSingleplayer)
            {
                lobbyBlocker.gameObject.SetActive(false);
            }
            else
            {
                lobbyBlocker.gameObject.SetActive(true);
            }
            #endregion
        }
        protected virtual void Start()
		{
            menuContent.anchoredPosition = new Vector2(0, -Screen.height / 2f / Singleton<SettingsManager>.Instance.canvasScale - menuContent.rect.height / 2);
            // Saves must be loaded before entries are built, because CreateSaveEntry needs each
            // save's folder path and list index.
            LoadGameSaves();
            CreateSaveEntries();
            UpdateCanvasScale();
            // Matched by the unsubscribe in OnDestroy.
            Singleton<SettingsManager>.Instance.onResolutionChange += UpdateCanvasScale;
            menuContent.anchoredPosition = new Vector2(0, -Screen.height / 2f / Singleton<SettingsManager>.Instance.canvasScale - menuContent.rect.height / 2);
        }
        protected override void OnDestroy()
		{
            base.OnDestroy();
            // Skips unsubscribing when no SettingsManager instance exists.
            if (Singleton<SettingsManager>.InstanceExists)
            {
                Singleton<SettingsManager>.Instance.onResolutionChange -= UpdateCanvasScale;
            }
        }
        #endregion

        #region OPEN / CLOSE
        /// <summary>
        /// Stopping the running slide, including a closing one, lets the menu reverse from wherever
        /// it currently is.
        /// </summary>
        public void OpenMenu()
        {
            if (isOpen)
            {
                return;
            }

            if (openCloseCoroutine != null)
            {
                StopCoroutine(openCloseCoroutine);
            }

            UpdateCanvasScale();
            isOpening = true;
            openCloseCoroutine = StartCoroutine(SlideContentToPosition(Vector2.zero, true));
        }
        /// <summary>
        /// Allowed while the menu is still opening; it also tells MainMenu to open from its top
        /// edge.
        /// </summary>
        public void CloseMenu()
        {
            if (!isOpen && !isOpening)
            {
                return;
            }

            if (openCloseCoroutine != null)
            {
                StopCoroutine(openCloseCoroutine);
            }
            isClosing = true;
            isOpen = false;
            openCloseCoroutine = StartCoroutine(SlideContentToPosition(new Vector2(0, -Screen.height / 2f / Singleton<SettingsManager>.Instance.canvasScale - menuContent.rect.height / 2), false));
            Singleton<MainMenu>.Instance.OpenMenu(MainMenu.Edge.Top);
        }
        /// <summary>
        /// Duration is pMenuSlideTime scaled by the share of the full off-screen travel still to
        /// cover. Example: with a slide time of 0.5 and the menu halfway there, the slide takes
        /// 0.25 seconds. The flags are reset only when the slide completes; if StopCoroutine
        /// interrupts it, the next OpenMenu or CloseMenu sets them instead.
        /// </summary>
        protected IEnumerator SlideContentToPosition(Vector2 newPosition, bool openValue)
        {
            Vector2 startPosition = menuContent.anchoredPosition;
            // When the menu is already at the target, time is 0, the loop is skipped and the
            // position is simply snapped.
            float time = Singleton<MainMenu>.Instance.pMenuSlideTime * (Vector2.Distance(menuContent.anchoredPosition, newPosition) / ((Screen.height / 2.0f / Singleton<SettingsManager>.Instance.canvasScale) + menuContent.rect.height / 2.0f));
            for (float t = 0; t < time; t += Time.deltaTime)
            {
                menuContent.anchoredPosition =
                    Vector2.Lerp(startPosition, newPosition, Singleton<MainMenu>.Instance.pMenuSlideCurve.Evaluate(t / time));
                yield return new WaitForEndOfFrame();
            }
            // Snaps exactly to the target, because the final loop step stops short of t equal to
            // time.
            menuContent.anchoredPosition = newPosition;
            isOpen = openValue;
            isOpening = false;
            isClosing = false;
            openCloseCoroutine = null;
        }
        #endregion

        #region SAVE CREATION / REMOVAL
        /// <summary>
        /// Each subfolder with a saveinfo file is parsed as a GameSave; folders without one, saves
        /// that fail to parse, null results and a creationVersion below 1231 are skipped without
        /// logging.
        /// </summary>
        protected void LoadGameSaves()
        {
            loadedGameSaves.Clear();
            gameSaveToFolderPath.Clear();

            string[] gameSaveFolderPaths = Directory.GetDirectories(Singleton<SaveManager>.Instance.pGameSavesFolderPath);
            foreach (string gameSaveFolderPath in gameSaveFolderPaths)
            {
                string saveInfoFilePath = Path.Combine(gameSaveFolderPath, "saveinfo" + Singleton<SaveManager>.Instance.pSaveFileExtension);
                if (File.Exists(saveInfoFilePath))
                {
                    string saveInfoFileContents = File.ReadAllText(saveInfoFilePath);
                    GameSave gameSave = null;
                    try
                    {
                        gameSave = JsonUtility.FromJson<GameSave>(saveInfoFileContents);
                    }
                    catch
                    {
                        continue;
                    }
                    
                    if (gameSave == null || gameSave.creationVersion < 1231)
                    {
                        continue;
                    }
                    loadedGameSaves.Add(gameSave);
                    gameSaveToFolderPath.Add(gameSave, gameSaveFolderPath);
                }
            }

            #region SORT SAVES BY LAST DATE PLAYED
            // Saves with a parseable lastPlayedDate come first, newest first; those without one
            // follow in folder order. Example: A played yesterday, B today and C with no date are
            // listed as B, A, C.
            List<GameSave> saveListWithDates = new List<GameSave>();
            List<GameSave> saveListWithoutDates = new List<GameSave>();
            for (int i = 0; i < loadedGameSaves.Count; i++)
            {
                DateTime dateTime;
                if (DateTime.TryParse(loadedGameSaves[i].lastPlayedDate, out dateTime))
                {
                    saveListWithDates.Add(loadedGameSaves[i]);
                }
                else
                {
                    saveListWithoutDates.Add(loadedGameSaves[i]);
                }
            }
            // OrderByDescending is a stable sort, so saves with equal dates keep their folder
            // order.
            saveListWithDates = saveListWithDates.OrderByDescending(s => DateTime.Parse(s.lastPlayedDate)).ToList();
            loadedGameSaves.Clear();
            loadedGameSaves.AddRange(saveListWithDates);
            loadedGameSaves.AddRange(saveListWithoutDates);
            #endregion

            if (loadedGameSaves.Count == 0)
            {
                noSaves.enabled = true;
            }
            else
            {
                noSaves.enabled = false;
            }
        }
        #endregion

        #region SAVE ENTRY CREATION / REMOVAL
        /// <summary>
        /// Old entries are removed first, because adding the same save again to the entry
        /// dictionaries would throw.
        /// </summary>
        protected void CreateSaveEntries()
        {
            RemoveSaveEntries();
            for (int i = 0; i < loadedGameSaves.Count; i++)
            {
                CreateSaveEntry(loadedGameSaves[i]);
            }
            ResizeContainer();
        }
        /// <summary>
        /// The prefab must have children named SaveName, Thumbnail, Thumbnail/ThumbnailMissing,
        /// DeleteButton, SettingsButton and Day, and the save must already be in loadedGameSaves
        /// and gameSaveToFolderPath.
        /// </summary>
        protected void CreateSaveEntry(GameSave save)
        {
            if(save == null)
			{
                return;
			}

            GameObject newGameObject = Instantiate(saveEntryPrefab, entryContainer);
            RectTransform newRect = newGameObject.GetComponent<RectTransform>();
            newRect.Find("SaveName").GetComponent<Text>().text = save.saveName;
            string thumbnailPath = Path.Combine(gameSaveToFolderPath[save], "thumbnail.jpg");
            if (File.Exists(thumbnailPath))
            {
                byte[] thumbnailData = File.ReadAllBytes(thumbnailPath);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to match the
                // decoded image.
                Texture2D tex = new Texture2D(2, 2);
                tex.LoadImage(thumbnailData);
                if (tex != null)
                {
                    // The sprite covers the whole texture, with its pivot at the bottom-left and
                    // 100 pixels per unit.
                    Sprite sp = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.zero, 100.0f);
                    if(sp != null)
                    {
                        newRect.Find("Thumbnail").GetComponent<Image>().sprite = sp;
                        newRect.Find("Thumbnail/ThumbnailMissing").gameObject.SetActive(false);
                    }
                }
            }
            // Each listener captures its own newRect, and the handlers find the save through
            // saveRectToClass.
            newRect.gameObject.GetComponent<Button>().onClick.AddListener(() => { EntryClicked(newRect);  });
            newRect.Find("DeleteButton").GetComponent<Button>().onClick.AddListener(() => { EntryDeleteClicked(newRect);  });
            newRect.Find("SettingsButton").GetComponent<Button>().onClick.AddListener(() => { SettingsButtonClicked(newRect); });
            // elapsedDays counts from zero, so 0 is shown as "Day 1".
            newRect.Find("Day").GetComponent<Text>().text = "Day " + (save.elapsedDays + 1);
            entryRects.Add(newRect);
            saveRectToClass.Add(newRect, save);
            saveClassToRect.Add(save, newRect);
            RepositionSaveEntry(save);
        }
        protected void RemoveSaveEntries()
        {
            for (int i = 0; i < loadedGameSaves.Count; i++)
            {
                RemoveSaveEntry(loadedGameSaves[i]);
            }
        }
        /// <summary>
        /// Removes only the UI entry and its two map records; the caller must also drop the save
        /// from loadedGameSaves.
        /// </summary>
        protected void RemoveSaveEntry(GameSave save)
        {
            if (save == null)
            {
                return;
            }
            if (!saveClassToRect.ContainsKey(save))
            {
                return;
            }
            RectTransform saveRect = saveClassToRect[save];
            entryRects.Remove(saveRect);
            saveRectToClass.Remove(saveRect);
            saveClassToRect.Remove(save);
            Destroy(saveRect.gameObject);

            ResizeContainer();
        }
        protected void RepositionSaveEntry(GameSave save)
        {
            if (!saveClassToRect.ContainsKey(save))
            {
                return;
            }
            RectTransform saveRect = saveClassToRect[save];
            // Row i is centred at -(h*i + h/2). Example: with a row height of 100, index 2 is
            // placed at -250.
            saveRect.anchoredPosition = new Vector2(saveRect.anchoredPosition.x, -(saveRect.sizeDelta.y * loadedGameSaves.IndexOf(save)) - (saveRect.sizeDelta.y / 2));
        }
        /// <summary>
        /// Sizes the container at 100 units per entry. Offsets are zeroed first so rect.height is
        /// the height of the visible area, and the earlier top offset is kept so the scroll
        /// position is preserved. Example: 8 entries need 800, so with a 600-unit area and a top
        /// offset of 0, offsetMin.y becomes -200.
        /// </summary>
        protected void ResizeContainer()
        {
            float height = 100.0f * entryRects.Count;
            float initialOffsetMax = entryContainer.offsetMax.y;

            entryContainer.offsetMin = new Vector2(entryContainer.offsetMin.x, 0);
            entryContainer.offsetMax = new Vector2(entryContainer.offsetMax.x, 0);

            if (height > entryContainer.rect.height)
			{
                entryContainer.offsetMin = new Vector2(entryContainer.offsetMin.x, -Mathf.Abs(height - entryContainer.rect.height) + initialOffsetMax);
                entryContainer.offsetMax = new Vector2(entryContainer.offsetMax.x, initialOffsetMax);
            }
            else
			{
                entryContainer.offsetMin = new Vector2(entryContainer.offsetMin.x, initialOffsetMax);
                entryContainer.offsetMax = new Vector2(entryContainer.offsetMax.x, initialOffsetMax);
            }

            // When all entries fit, the scrollbar is reset to value 1.
            if (height < entryContainer.rect.height)
            {
                scrollBar.value = 1;
            }
        }
        #endregion

        #region ENTRY CLICKS
        /// <summary>
        /// Ignores the click for an unknown entry, during a pending deletion, while a load is
        /// already running, or when Photon is connected but not to the master server; offline play
        /// passes this check.
        /// </summary>
        public void EntryClicked(RectTransform entry)
        {
            if (!saveRectToClass.ContainsKey(entry))
            {
                return;
            }
            if (deletePending)
            {
                return;
            }
            if (Singleton<SaveManager>.Instance.isLoading)
            {
                return;
            }
            if (!Singleton<SaveManager>.Instance.connectedToMaster && PhotonNetwork.IsConnected)
            {
                Debug.LogWarning("Not connected to master!");
                return;
            }
            StartCoroutine(FadeOutMusic());
            Singleton<LoadingScreen>.Instance.Show();

            Singleton<Lobby>.Instance.ShowAllLoadingScreens();

            bool isSandboxMode = false;
            // Holding C in a debug build loads the save in sandbox mode.
            if(Input.GetKey(KeyCode.C) && Debug.isDebugBuild) { isSandboxMode = true; }

            // Loads from the save's folder, passing the current lobby ID so the lobby can join the
            // load.
            Singleton<SaveManager>.Instance.LoadSave(gameSaveToFolderPath[saveRectToClass[entry]], true, Singleton<Lobby>.Instance.pCurrent_lobbyID, isSandboxMode);
        }
        /// <summary>
        /// Opens the confirmation dialog only; the folder is deleted later, by ConfirmDelete.
        /// </summary>
        public void EntryDeleteClicked(RectTransform entry)
        {
            if (deletePending)
            {
                return;
            }
            if (!saveRectToClass.ContainsKey(entry))
            {
                return;
            }
            deleteConfirmDisplay.gameObject.SetActive(true);
            deleteConfirmDisplay.Find("Background/Subtitle").GetComponent<Text>().text = "Deleting '" + saveRectToClass[entry].saveName + "'";
            saveToDelete = saveRectToClass[entry];
            deletePending = true;
        }
        #endregion

        #region MOUSE CHECKS
        /// <summary>
        /// Raycasts through this canvas's GraphicRaycaster and returns true only when the entry
        /// container itself is hit, so the container needs its own raycast-target graphic.
        /// </summary>
        protected bool IsMouseHoveringSidePanel()
        {
            PointerEventData pointerData = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };
            List<RaycastResult> results = new List<RaycastResult>();
            canvas.gameObject.GetComponent<GraphicRaycaster>().Raycast(pointerData, results);
            bool isHoveringSidePanel = false;
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].gameObject.transform == entryContainer)
                {
                    isHoveringSidePanel = true;
                    break;
                }
            }
            return isHoveringSidePanel;
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Deletes the whole save folder recursively. On an IOException the dialog closes and the
        /// entry stays; on success the entry is removed and the remaining entries are reordered.
        /// </summary>
        public void ConfirmDelete()
        {
            if (!deletePending)
            {
                return;
            }

            if(saveToDelete == null)
            {
                deleteConfirmDisplay.gameObject.SetActive(false);
                saveToDelete = null;
                deletePending = false;
                return;
            }

            DirectoryInfo deletedPath = new DirectoryInfo(gameSaveToFolderPath[saveToDelete]);
			if (deletedPath != null)
			{
				try
				{
					deletedPath.Delete(true);
				}
				catch(IOException)
				{
					Debug.LogWarning("Failed to delete save: IOException.");
                    deleteConfirmDisplay.gameObject.SetActive(false);
                    saveToDelete = null;
                    deletePending = false;
                    return;
                }
			}
			RemoveSaveEntry(saveToDelete);
            loadedGameSaves.Remove(saveToDelete);
            // Removing a save shifts the indices of later saves. Example: deleting index 1 of 3
            // moves the former index 2 up to row 1.
            for (int i = 0; i < entryRects.Count; i++)
            {
                RepositionSaveEntry(saveRectToClass[entryRects[i]]);
            }
            deleteConfirmDisplay.gameObject.SetActive(false);
            saveToDelete = null;
            deletePending = false;

            // The list can only shrink here, so this only ever turns the empty-list label on.
            if (loadedGameSaves.Count == 0)
            {
                noSaves.enabled = true;
            }
        }
        public void CancelDelete()
        {
            if (!deletePending)
            {
                return;
            }
            deleteConfirmDisplay.gameObject.SetActive(false);
            saveToDelete = null;
            deletePending = false;
        }
        #endregion

        #region MUSIC FADING
        /// <summary>
        /// Fades the volume linearly to zero over one second, then stops playback.
        /// </summary>
        protected IEnumerator FadeOutMusic()
        {
            loading = true;
            float finalVolume = 0.0f;
            const float time = 1.0f;
            float startingVolume = music.volume;
            for (float t = 0; t < time; t += Time.deltaTime)
            {
                music.volume = Mathf.Lerp(startingVolume, finalVolume, t / time);
                yield return new WaitForEndOfFrame();
            }
            music.Stop();
        }
        #endregion

        #region CHANGING SETTINGS
        /// <summary>
        /// Reads the save's gamesettings file. If the file is missing or cannot be parsed, it uses
        /// the settings currently shown on the difficulty screen and writes them to the folder. It
        /// then resets the screen, loads the values into it and shows the editor.
        /// </summary>
        public void SettingsButtonClicked(RectTransform entry)
        {
            if (!saveRectToClass.ContainsKey(entry))
            {
                return;
            }
            if (changingSettings)
            {
                return;
            }
            changingSettings = true;
            saveToChange = saveRectToClass[entry];

            string fileLocation = Path.Combine(gameSaveToFolderPath[saveToChange], "gamesettings" + Singleton<SaveManager>.Instance.pSaveFileExtension);
            GameDifficultySave loadedDifficultySettings = null;
            if (File.Exists(fileLocation))
            {
                var file = File.ReadAllText(fileLocation);
                try
                {
                    loadedDifficultySettings = JsonUtility.FromJson<GameDifficultySave>(file);
                }
                catch (ArgumentException)
                {
                    // JsonUtility raises ArgumentException for malformed JSON; other read errors
                    // are not caught here.
                    Debug.LogWarning("SaveManager FinalizeLoad: Unable to load gamesettings.txt file.");
                }
            }
            if(loadedDifficultySettings == null)
            {
                loadedDifficultySettings = difficultySettingsScreen.RetrieveCurrentSettings();
                string json = JsonUtility.ToJson(loadedDifficultySettings, true);
                string path = Path.Combine(gameSaveToFolderPath[saveToChange], "gamesettings" + Singleton<SaveManager>.Instance.pSaveFileExtension);
                try
                {
                    File.WriteAllText(@path, json);
                }
                catch (IOException)
                {
                    Debug.LogWarning("Error saving text file: System.IO.IOException");
                }
            }
            // A tree regeneration rate of 0 is replaced by 1 before it is shown.
            if(loadedDifficultySettings.treeRegenRate_NEW == 0)
            {
                loadedDifficultySettings.treeRegenRate_NEW = 1;
            }
            difficultySettingsScreen.ResetAllValues();
            // Never null at this point, because the block above fills it with the current
            // settings.
            if (loadedDifficultySettings != null)
            {
                difficultySettingsScreen.LoadSettingsFromSave(loadedDifficultySettings);
            }

            settingsContainer.gameObject.SetActive(true);
        }
        /// <summary>
        /// Discards edits; the file keeps whatever SettingsButtonClicked found or wrote.
        /// </summary>
        public void CancelSettingsChange()
        {
            changingSettings = false;
            saveToChange = null;
            settingsContainer.gameObject.SetActive(false);
        }
        /// <summary>
        /// Writes the screen's current values as indented JSON over the save's gamesettings file.
        /// The editor closes even after an IOException, so edits that fail to save are lost.
        /// </summary>
        public void SubmitSettingsChange()
        {
            if (!changingSettings || saveToChange == null)
            {
                return;
            }
            string json = JsonUtility.ToJson(difficultySettingsScreen.RetrieveCurrentSettings(), true);
            string path = Path.Combine(gameSaveToFolderPath[saveToChange], "gamesettings" + Singleton<SaveManager>.Instance.pSaveFileExtension);
            try
            {
                File.WriteAllText(@path, json);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }
            changingSettings = false;
            saveToChange = null;
            settingsContainer.gameObject.SetActive(false);
        }
        #endregion
    }
}
