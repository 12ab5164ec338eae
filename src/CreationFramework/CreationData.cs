/*
 * Holds one saved creation's metadata and the part list it is built from, and builds and refreshes
 * that creation's entry in the creation menu. The constructor stores the fields and at once
 * tallies the part paths into per-path counts and a list of unique paths ordered by count.
 * CreateUI must run once before any other update method. It instantiates the entry, wires its
 * Deploy, Remove and Upload buttons, lays out one row per unique part, and fills the path-to-row
 * map that the fulfillment colouring reads. The menu's local and downloaded lists decide the
 * entry's vertical slot and its visibility.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Game.EntityFramework;
using Game.Saving;
using Game.InventoryFramework;
using Photon.Pun;

namespace Game.CreationFramework
{
    public class CreationData
    {
        public string creationName;
        public string creatorSteamID;
        public string dateOfCreation;
        public Sprite thumbnail;
        public string creationFilePath;
        public RectTransform creationEntry;
        public bool hasBeenUploaded;
        public bool downloadedCreation;
        public float creationVersion;

        /// <summary>
        /// Raw part paths, one element per placed part, so a repeated path means several copies of
        /// that part; the constructor keeps the caller's list itself rather than a copy.
        /// </summary>
        protected List<string> constituentObjects = new List<string>();
        /// <summary>
        /// Each loadable path once, ordered by how often it appears in the raw list.
        /// </summary>
        public List<string> sortedUniqueConstituentObjects = new List<string>();
        public Dictionary<string, int> constituentObjectsAmount = new Dictionary<string, int>();
        /// <summary>
        /// Filled by CreateUI with one row per unique path; UpdateConstituentObjectsFulfillment
        /// looks rows up here, so it must not run before CreateUI.
        /// </summary>
        protected Dictionary<string, RectTransform> constituentObjectPathToRect = new Dictionary<string, RectTransform>();

        public CreationData(string _blueprintName, string _creatorSteamID, string _dateOfCreation, Sprite _thumbnail, string _blueprintFilePath, bool _hasBeenUploaded, List<string> _constituentObjects, bool _downloadedCreation, float _creationVersion)
        {
            creationName = _blueprintName;
            creatorSteamID = _creatorSteamID;
            dateOfCreation = _dateOfCreation;
            thumbnail = _thumbnail;
            creationFilePath = _blueprintFilePath;
            hasBeenUploaded = _hasBeenUploaded;
            constituentObjects = _constituentObjects;
            downloadedCreation = _downloadedCreation;
            creationVersion = _creationVersion;

            CalculateConstituentObjectStuff();
        }

        /// <summary>
        /// Paths that Resources.Load cannot resolve are logged and skipped, so they get neither a
        /// count nor a row. For input a, b, a the counts are a:2 and b:1, and the order is a, b.
        /// OrderByDescending is stable, so paths with equal counts keep their first-seen order.
        /// </summary>
        protected void CalculateConstituentObjectStuff()
        {
            for (int i = 0; i < constituentObjects.Count; i++)
            {
                if (Resources.Load(constituentObjects[i]) == null)
                {
                    Debug.LogWarning("Creation object not found at: " + constituentObjects[i]);
                    continue;
                }

                if (!constituentObjectsAmount.ContainsKey(constituentObjects[i]))
                {
                    constituentObjectsAmount.Add(constituentObjects[i], 1);
                    sortedUniqueConstituentObjects.Add(constituentObjects[i]);
                }
                else
                    constituentObjectsAmount[constituentObjects[i]] += 1;
            }

            sortedUniqueConstituentObjects = sortedUniqueConstituentObjects.OrderByDescending(x => constituentObjectsAmount[x]).ToList();
        }

        /// <summary>
        /// Call once per instance: rows are registered with Dictionary.Add, which throws on a path
        /// already present.
        /// </summary>
        public void CreateUI()
        {
            Transform parent = CreationMenu.Instance.pCreationEntryContainer;
            if (downloadedCreation)
                parent = CreationMenu.Instance.pSteamCreationEntryContainer;
            creationEntry = GameObject.Instantiate(CreationMenu.Instance.creationEntryPrefab, parent).GetComponent<RectTransform>();
            creationEntry.Find("CreationName").GetComponent<UnityEngine.UI.Text>().text = creationName;
            creationEntry.Find("ThumbnailContainer/Thumbnail").GetComponent<UnityEngine.UI.Image>().sprite = thumbnail;

            // Deploy is wired only on the master client and only for a compatible version. Every
            // other case shows the Unavailable overlay with a reason, hides the icon and adds no
            // click listener.
            if (PhotonNetwork.IsMasterClient)
            {
                if (IsCompatible())
                {
                    creationEntry.Find("Outline/Deploy/Unavailable").gameObject.SetActive(false);
                    creationEntry.Find("Outline/Deploy/Icon").gameObject.SetActive(true);
                    creationEntry.Find("Outline/Deploy").GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { CreationMenu.Instance.LoadCreation(creationFilePath); });
                }
                else
                {
                    creationEntry.Find("Outline/Deploy/Unavailable").gameObject.SetActive(true);
                    creationEntry.Find("Outline/Deploy/Unavailable/Reason").GetComponent<UnityEngine.UI.Text>().text = "Created with incompatible game version";
                    creationEntry.Find("Outline/Deploy/Icon").gameObject.SetActive(false);
                }
            }
            else
            {
                creationEntry.Find("Outline/Deploy/Unavailable").gameObject.SetActive(true);
                creationEntry.Find("Outline/Deploy/Unavailable/Reason").GetComponent<UnityEngine.UI.Text>().text = "Only the host can use creations";
                creationEntry.Find("Outline/Deploy/Icon").gameObject.SetActive(false);
            }

            creationEntry.Find("Outline/Remove").GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { CreationMenu.Instance.RemoveCreation(this); });

            RectTransform constituentObjectsContainer = creationEntry.Find("Objects/ScrollView/Content").GetComponent<RectTransform>();

            // Downloaded creations hide the Upload button. Local ones get a listener and the
            // current uploaded state. They also get an x position of 280 plus the name text's
            // preferred width, so the button follows the end of the name.
            if (downloadedCreation)
            {
                creationEntry.Find("Upload").gameObject.SetActive(false);
            }
            else
            {
                creationEntry.Find("Upload").GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => { CreationMenu.Instance.ShowUploadDisplay(this); });
                UpdateUploadDisplay();
                creationEntry.Find("Upload").GetComponent<RectTransform>().anchoredPosition = new Vector2(280 + creationEntry.Find("CreationName").GetComponent<UnityEngine.UI.Text>().preferredWidth, creationEntry.Find("Upload").GetComponent<RectTransform>().anchoredPosition.y);
            }

            for (int i = 0; i < sortedUniqueConstituentObjects.Count; i++)
            {
                RectTransform newObj = GameObject.Instantiate(CreationMenu.Instance.constituentObjectEntryPrefab, constituentObjectsContainer).GetComponent<RectTransform>();
                newObj.Find("Background/Text").GetComponent<UnityEngine.UI.Text>().text = constituentObjectsAmount[sortedUniqueConstituentObjects[i]] + "x " + EntityFramework.ObjectManager.Instance.GetObjectName(sortedUniqueConstituentObjects[i]);
                newObj.Find("Background/Icon").GetComponent<UnityEngine.UI.Image>().sprite = EntityFramework.ObjectManager.Instance.GetObjectIcon(sortedUniqueConstituentObjects[i]);

                // Rows fill two columns: even indices take the left half of the container, odd
                // indices the right half.
                if(i % 2 == 0)
                {
                    newObj.anchorMin = new Vector2(0, newObj.anchorMin.y);
                    newObj.anchorMax = new Vector2(0.5f, newObj.anchorMax.y);
                }
                else
                {
                    newObj.anchorMin = new Vector2(0.5f, newObj.anchorMin.y);
                    newObj.anchorMax = new Vector2(1, newObj.anchorMax.y);
                }

                // Each pair shares one row, rows are 20 units apart, and the first row starts at
                // -10. Indices 0 and 1 sit at y -10, 2 and 3 at -30, and 4 at -50.
                newObj.anchoredPosition = new Vector2(newObj.anchoredPosition.x, -10 - (20 * (i / 2)));

                // A zero left offset and a -5 right offset leave a five-unit gap at the right of
                // each column cell.
                newObj.offsetMin = new Vector2(0, newObj.offsetMin.y);
                newObj.offsetMax = new Vector2(-5, newObj.offsetMax.y);

                constituentObjectPathToRect.Add(sortedUniqueConstituentObjects[i], newObj);
            }

            // Both branches give the number of rows, ceil(count / 2), times 20, with a floor of
            // 60. Five parts give 3 rows and a height of 60, eight parts give 80, and no parts
            // give 60.
            if (sortedUniqueConstituentObjects.Count % 2 == 0)
                constituentObjectsContainer.sizeDelta = new Vector2(constituentObjectsContainer.sizeDelta.x, Mathf.Clamp((int)((float)sortedUniqueConstituentObjects.Count / 2f) * 20f, 60, Mathf.Infinity));
            else
                constituentObjectsContainer.sizeDelta = new Vector2(constituentObjectsContainer.sizeDelta.x, Mathf.Clamp((int)((float)(sortedUniqueConstituentObjects.Count + 1) / 2f) * 20f, 60, Mathf.Infinity));
            // Scrolls the part list back to its top after the content is resized.
            constituentObjectsContainer.parent.GetComponent<UnityEngine.UI.ScrollRect>().verticalNormalizedPosition = 1;

            // These refreshes run last because they read the entry and the rows created above.
            UpdateUI();
            UpdateConstituentObjectsFulfillment();
            UpdateVisibility();
        }

        /// <summary>
        /// A version of 1231 splits creations into two groups, and a creation loads only when it is
        /// on the same side as SaveManager.GetVersion(). A creation at 1200 is refused when the
        /// game reports 1231 or more, and one at 1231 is refused when the game reports less.
        /// </summary>
        protected bool IsCompatible()
        {
            if (creationVersion < 1231)
            {
                if(SaveManager.Instance.GetVersion() >= 1231)
                    return false;
                return true;
            }
            else
            {
                if (SaveManager.Instance.GetVersion() >= 1231)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Changing the flag also refreshes the button, so the entry from CreateUI must already
        /// exist.
        /// </summary>
        public void SetHasBeenUploaded(bool _hasBeenUploaded)
        {
            hasBeenUploaded = _hasBeenUploaded;
            UpdateUploadDisplay();
        }

        /// <summary>
        /// An uploaded entry gets a disabled button labelled Uploaded; otherwise the button is
        /// clickable and labelled Upload. For a downloaded entry the button is hidden, but its
        /// state is still set here.
        /// </summary>
        public void UpdateUploadDisplay()
        {
            if(hasBeenUploaded)
            {
                creationEntry.Find("Upload").GetComponent<UnityEngine.UI.Button>().interactable = false;
                creationEntry.Find("Upload/Text").GetComponent<UnityEngine.UI.Text>().text = "Uploaded";
            }
            else
            {
                creationEntry.Find("Upload").GetComponent<UnityEngine.UI.Button>().interactable = true;
                creationEntry.Find("Upload/Text").GetComponent<UnityEngine.UI.Text>().text = "Upload";
            }
        }

        /// <summary>
        /// Destroys only the menu object; the data held by this instance stays as it was.
        /// </summary>
        public void DestroyUI()
        {
            Debug.Log("Destroying UI");
            GameObject.Destroy(creationEntry.gameObject);
        }

        /// <summary>
        /// Entries stack 103 units apart by this instance's index in the menu's matching list, so
        /// this must run again whenever that list changes. Index 2 gives y -206. IndexOf returns -1
        /// when this instance is absent, which places the entry at +103.
        /// </summary>
        public void UpdateUI()
        {
            if(downloadedCreation)
                creationEntry.anchoredPosition = new Vector2(creationEntry.anchoredPosition.x, -103f * CreationMenu.Instance.steamCreationDatas.IndexOf(this));
            else
                creationEntry.anchoredPosition = new Vector2(creationEntry.anchoredPosition.x, -103f * CreationMenu.Instance.localCreationDatas.IndexOf(this));
        }

        /// <summary>
        /// A row's text turns green when the inventory holds at least the needed count of that
        /// part, or when the craft cost multiplier is zero, which counts as free. Otherwise it
        /// turns red.
        /// </summary>
        public void UpdateConstituentObjectsFulfillment()
        {
            for (int i = 0; i < sortedUniqueConstituentObjects.Count; i++)
            {
                if (Inventory.Instance.GetAmountOfObject(sortedUniqueConstituentObjects[i]) >= constituentObjectsAmount[sortedUniqueConstituentObjects[i]] || GameManager.Instance.itemCraftCost_Multiplier == 0)
                    constituentObjectPathToRect[sortedUniqueConstituentObjects[i]].Find("Background/Text").GetComponent<UnityEngine.UI.Text>().color = new Color32(112, 214, 94, 255);
                else
                    constituentObjectPathToRect[sortedUniqueConstituentObjects[i]].Find("Background/Text").GetComponent<UnityEngine.UI.Text>().color = new Color32(210, 80, 80, 255);
            }
        }

        /// <summary>
        /// Hides the entry when it lies wholly outside the visible band, with a three-unit margin.
        /// That is the case when its lower edge, position.y minus its height scaled by the canvas
        /// scale, is above the top marker, or when position.y is below the bottom marker. This
        /// treats position.y as the entry's top edge.
        /// </summary>
        public void UpdateVisibility()
        {
            RectTransform top = downloadedCreation ? CreationMenu.Instance.steamContainer_Top : CreationMenu.Instance.localContainer_Top;
            RectTransform bottom = downloadedCreation ? CreationMenu.Instance.steamContainer_Bottom : CreationMenu.Instance.localContainer_Bottom;
            if(creationEntry.position.y - (creationEntry.sizeDelta.y * Settings.SettingsManager.Instance.canvasScale) > top.position.y + 3 || creationEntry.position.y < bottom.position.y - 3)
                creationEntry.gameObject.SetActive(false);
            else
                creationEntry.gameObject.SetActive(true);
        }
    }
}
