/*
 * Drives the new-game panel, which slides in from off-screen right when opened and back out when
 * closed, handing control back to the main menu. Creating a game fades the menu music and writes a
 * save-info and a difficulty-settings JSON file into a fresh, uniquely named folder under the
 * saves path. It then shows the loading screens and asks the save manager to load that folder.
 * isOpen, isOpening and isClosing track the slide, and openCloseCoroutine keeps a single slide
 * running. Update ties the music volume to the settings until the fade begins, and shows the
 * blocker for players who are not host or single-player.
 */
using Game.Audio;
using Game.Saving;
using Game.Settings;
using Photon.Pun;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public class NewGameMenu : Utilities.Singleton<NewGameMenu>
    {
        /// <summary>
        /// True only once an opening slide has finished; cleared at the start of a close.
        /// </summary>
        protected bool isOpen;

        [Header("References")]
        [SerializeField] protected Canvas canvas;

        [SerializeField] protected RectTransform menuContent;

        [SerializeField] protected InputField saveNameInputField;

        [SerializeField] protected Button createGameButton;

        [SerializeField] protected AudioSource music;

        [SerializeField] protected RectTransform advancedDifficultyArrow;
        [SerializeField] protected GameObject advancedDifficultyContainer;
        [SerializeField] protected Text advancedDifficultyText;
        [SerializeField] protected DifficultySettingsScreen difficultyManager;
        /// <summary>
        /// Update shows this whenever the lobby reports the player is not host or single-player.
        /// </summary>
        [SerializeField] protected GameObject lobbyBlocker;

        /// <summary>
        /// The running slide; it is stopped before a new one starts so two slides never fight over
        /// menuContent's position.
        /// </summary>
        protected Coroutine openCloseCoroutine;
        protected bool isOpening;
        protected bool isClosing;
        /// <summary>
        /// Set when the music fade begins; from then on Update stops resetting the music volume.
        /// </summary>
        protected bool loading;
        /// <summary>
        /// Set only by the top-level CopyAll call once its whole copy has finished.
        /// </summary>
        protected bool copyCompleted;
        /// <summary>
        /// Set on the first accepted create click; later clicks return early.
        /// </summary>
        protected bool entryClicked;

        protected override void Awake()
        {
            base.Awake();
        }

        protected virtual void Start()
        {
            // Parks the panel off-screen to the right: half the screen width in canvas units plus
            // half the panel width, e.g. 1920 px at scale 1.5 with an 800-wide panel gives 640 +
            // 400 = 1040.
            menuContent.anchoredPosition = new Vector2(((Screen.width / 2f) / Settings.SettingsManager.Instance.canvasScale) + menuContent.rect.width / 2, 0);
            createGameButton.onClick.AddListener(CreateClicked);
            SettingsManager.Instance.onResolutionChange += UpdateCanvasScale;
            // Selects the normal difficulty preset as the starting choice.
            difficultyManager.NormalButtonClicked();
            UpdateCanvasScale();
            menuContent.anchoredPosition = new Vector2(((Screen.width / (2f * Settings.SettingsManager.Instance.canvasScale)) + menuContent.rect.width / 2), 0);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The settings manager may already be gone during teardown, so the handler is removed
            // only while it still exists.
            if (Settings.SettingsManager.InstanceExists)
                Settings.SettingsManager.Instance.onResolutionChange -= UpdateCanvasScale;
        }

        /// <summary>
        /// Applies the current canvas scale and, while the panel is not open, re-parks it
        /// off-screen so the hidden position matches the new screen size.
        /// </summary>
        protected void UpdateCanvasScale()
        {
            canvas.scaleFactor = Settings.SettingsManager.Instance.canvasScale;
            if (!isOpen)
                menuContent.anchoredPosition = new Vector2(((Screen.width / (2f * Settings.SettingsManager.Instance.canvasScale)) + menuContent.rect.width / 2), 0);
        }

        protected virtual void Update()
        {
            // Escape closes the panel both when it is fully open and while it is still sliding in.
            if ((Input.GetKeyDown(KeyCode.Escape) && isOpen) || (Input.GetKeyDown(KeyCode.Escape) && isOpening))
            {
                CloseMenu();
            }
            if (!loading)
            {
                // Music volume follows the settings, e.g. a musicVolume of 50 gives 0.06 * 50 /
                // 100 = 0.03.
                music.volume = 0.06f * Settings.SettingsManager.Instance.musicVolume / 100;
            }

            if (Lobby.Instance.isHostOrSingleplayer)
            {
                lobbyBlocker.gameObject.SetActive(false);
            }
            else
            {
                lobbyBlocker.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Ignored when already open; otherwise it cancels any slide in progress, including a
        /// close, and slides the panel to the centre from wherever it currently is.
        /// </summary>
        public void OpenMenu()
        {
            if (isOpen)
                return;

            if (openCloseCoroutine != null)
                StopCoroutine(openCloseCoroutine);

            UpdateCanvasScale();
            isOpening = true;
            openCloseCoroutine = StartCoroutine(SlideContentToPosition(Vector2.zero, true));
        }

        /// <summary>
        /// Works while open or still opening. isOpen drops at once so create clicks are refused and
        /// OpenMenu can interrupt the slide-out, and the main menu opens from its left edge while
        /// this panel slides out to the right.
        /// </summary>
        public void CloseMenu()
        {
            if (!isOpen && !isOpening)
                return;

            if (openCloseCoroutine != null)
                StopCoroutine(openCloseCoroutine);

            isClosing = true;
            isOpen = false;
            openCloseCoroutine = StartCoroutine(SlideContentToPosition(new Vector2((Screen.width / 2f) / Settings.SettingsManager.Instance.canvasScale
                + menuContent.rect.width / 2, 0), false));
            MainMenu.Instance.OpenMenu(MainMenu.Edge.Left);
        }

        /// <summary>
        /// Duration scales with distance: covering half the screen height plus half the panel
        /// height takes pMenuSlideTime, so 300 of 600 units at 0.5 s takes 0.25 s. A slide
        /// interrupted midway therefore keeps the same speed.
        /// </summary>
        protected IEnumerator SlideContentToPosition(Vector2 newPosition, bool openValue)
        {
            Vector2 startPosition = menuContent.anchoredPosition;
            float slideTime = MainMenu.Instance.pMenuSlideTime;
            float distance = Vector2.Distance(menuContent.anchoredPosition, newPosition);
            float slideDistance = (Screen.height / 2f) / SettingsManager.Instance.canvasScale + menuContent.rect.height / 2;
            float time = slideTime * (distance / slideDistance);

            for (float i = 0; i < time; i += Time.deltaTime)
            {
                // Progress i / time is shaped by the main menu's slide curve before interpolating.
                menuContent.anchoredPosition = Vector2.Lerp(startPosition, newPosition, MainMenu.Instance.pMenuSlideCurve.Evaluate(i / time));
                yield return new WaitForEndOfFrame();
            }
            // Snaps to the exact target, because the loop stops before reaching time, then records
            // the final open state and frees the coroutine slot. With zero distance the loop never
            // runs and this applies at once.
            menuContent.anchoredPosition = newPosition;
            isOpen = openValue;
            isOpening = false;
            isClosing = false;
            openCloseCoroutine = null;
        }

        /// <summary>
        /// Replaces an empty name in the field with the default "New Save"; any other text is
        /// written back unchanged.
        /// </summary>
        public void SaveNameSubmitted()
        {
            string originalText = saveNameInputField.text;
            string text = originalText;

            if (text == string.Empty)
            {
                text = "New Save";
            }

            saveNameInputField.text = text;
        }

        /// <summary>
        /// Runs only when the panel is fully open and no create has been accepted yet. While Photon
        /// is connected it also requires the save manager's master connection; without it, it logs
        /// a warning and does nothing.
        /// </summary>
        public void CreateClicked()
        {
            if (!isOpen)
                return;

            if (entryClicked)
            {
                return;
            }
            if (!SaveManager.Instance.connectedToMaster && PhotonNetwork.IsConnected)
            {
                Debug.LogWarning("Not connected to master!");
                return;
            }

            entryClicked = true;

            // The fade runs alongside the file writes and the load that follow.
            StartCoroutine(FadeOutMusic());
            string saveName = saveNameInputField.text;

            if (saveName == string.Empty)
            {
                saveName = "New Save";
            }

            float versionToWrite = Saving.SaveManager.Instance.GetVersion();
            // The save info gets the name, two identical timestamps from the current time, fixed
            // starting values, a random integer from 0 to 9 and the save manager's version.
            string saveInfoString = JsonUtility.ToJson(new GameSave(saveName, 0, 0, System.DateTime.Now.ToString("G"), System.DateTime.Now.ToString("G"), 955, 0, 0, true, Random.Range(0, 10), 0, false, versionToWrite), true);
            string gameSettingsString = JsonUtility.ToJson(difficultyManager.RetrieveCurrentSettings(), true);
            string folderName = saveName;
            // Characters the file system rejects become '-', so "a/b" becomes the folder "a-b".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                folderName = folderName.Replace(c, '-');
            }

            string uniqueFolderName = folderName;
            int duplicateIncrement = 1;
            // Appends _1, _2 and so on until the name is free: with "Save" and "Save_1" present,
            // the folder becomes "Save_2".
            while (Directory.Exists(System.IO.Path.Combine(SaveManager.Instance.pGameSavesFolderPath, uniqueFolderName)))
            {
                uniqueFolderName = folderName + "_" + duplicateIncrement;
                duplicateIncrement += 1;
            }
            folderName = uniqueFolderName;

            string saveFolderPath = System.IO.Path.Combine(SaveManager.Instance.pGameSavesFolderPath, folderName);
            Directory.CreateDirectory(saveFolderPath);

            string saveInfoFilePath = System.IO.Path.Combine(saveFolderPath, "saveinfo" + SaveManager.Instance.pSaveFileExtension);
            try
            {
                // A failed write is only logged, and creation still goes on to load the folder.
                // Exceptions other than IOException are not caught here.
                File.WriteAllText(saveInfoFilePath, saveInfoString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }

            string gameSettingsFilePath = System.IO.Path.Combine(saveFolderPath, "gamesettings" + SaveManager.Instance.pSaveFileExtension);
            try
            {
                File.WriteAllText(gameSettingsFilePath, gameSettingsString);
            }
            catch (IOException)
            {
                Debug.LogWarning("Error saving text file: System.IO.IOException");
            }

            // Loading screens are shown before the load is requested.
            LoadingScreen.Instance.Show();
            Lobby.Instance.ShowAllLoadingScreens();
            FinalizeNewGame(saveFolderPath);
        }

        /// <summary>
        /// Asks the save manager to load the new folder in the current lobby. Holding C in a
        /// development build sets the multiplayer debug flag passed along.
        /// </summary>
        protected void FinalizeNewGame(string saveFolderPath)
        {
            DirectoryInfo saveDirInfo = new DirectoryInfo(saveFolderPath);
            bool multiplayerDebugOn = false;
            if (Input.GetKey(KeyCode.C) && Debug.isDebugBuild)
            {
                multiplayerDebugOn = true;
            }
            SaveManager.Instance.LoadSave(saveFolderPath, false, Lobby.Instance.pCurrent_lobbyID, multiplayerDebugOn);
        }

        /// <summary>
        /// Recursively copies source into target as a coroutine, overwriting existing files and
        /// waiting one frame per copied file. Each subdirectory copy is awaited before the next
        /// begins. Only the call made with topLevel true sets copyCompleted, after the whole tree
        /// is done.
        /// </summary>
        public IEnumerator CopyAll(DirectoryInfo source, DirectoryInfo target, bool topLevel)
        {
            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // Mathf.Max keeps the Substring index from going negative on names shorter than
                // five characters, e.g. "a.b" is compared whole.
                if (fi.Name.Substring(Mathf.Max(0, fi.Name.Length - 5)) == ".meta") //Don't copy meta files
                {

                }
                else
                {
                    fi.CopyTo(System.IO.Path.Combine(target.FullName, fi.Name), true);
                    yield return new WaitForEndOfFrame();
                }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                yield return StartCoroutine(CopyAll(diSourceSubDir, nextTargetSubDir, false));
            }

            if (topLevel)
            {
                copyCompleted = true;
            }
        }

        /// <summary>
        /// Sets loading first so Update stops overriding the volume, then lowers it linearly to
        /// zero over one second and stops the source.
        /// </summary>
        protected IEnumerator FadeOutMusic()
        {
            loading = true;
            float startVolume = music.volume;
            float endVolume = 0;

            for (float i = 0; i < 1f; i += Time.deltaTime)
            {
                music.volume = Mathf.Lerp(startVolume, endVolume, i / 1f);
                yield return new WaitForEndOfFrame();
            }
            music.Stop();
        }

        /// <summary>
        /// Toggles the advanced difficulty panel, turning the arrow to 180 degrees when shown and
        /// 90 when hidden, and swaps the label to match.
        /// </summary>
        public void AdvancedSettingsClicked()
        {
            if (advancedDifficultyContainer.activeSelf)
            {
                advancedDifficultyContainer.SetActive(false);
                advancedDifficultyArrow.localEulerAngles = new Vector3(0, 0, 90);
                advancedDifficultyText.text = "Show Advanced Difficulty Settings";
            }
            else
            {
                advancedDifficultyContainer.SetActive(true);
                advancedDifficultyArrow.localEulerAngles = new Vector3(0, 0, 180);
                advancedDifficultyText.text = "Hide Advanced Difficulty Settings";
            }
        }
    }
}
