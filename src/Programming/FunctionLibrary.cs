/*
 * Builds and runs the in-world palette of programming functions shown beside the computer being
 * edited. Awake creates one category button and one empty container per entry in categories, and
 * Start puts a model of each function from the five per-category lists into the container for its
 * category. Clicking a button changes which container is visible and which button is highlighted.
 * Clicking a model starts a drag: a copy follows the mouse over the computer grid, and each
 * LateUpdate outlines the cells it would cover in yellow or red. Releasing the mouse, or leaving
 * edit mode, ends the drag and, if the cells are free, asks ProgrammingManager to place the
 * function with a new GUID.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Game.Player;
using EPOOutline;
using Game.Interaction;
using Game.GUIDSystem;
using Game.Utilities;

namespace Game.Programming
{
    /// <summary>
    /// Other code reaches this class through Instance, and SetupFunctionModelInteraction also reads
    /// category colours back through Instance.
    /// </summary>
    public class FunctionLibrary : Singleton<FunctionLibrary>
    {
        [Header("References")]
        [SerializeField] protected GameObject container;
        /// <summary>
        /// Parent of the generated category buttons, which are laid out in a row in its local
        /// space.
        /// </summary>
        [SerializeField] protected Transform buttonContainer;
        /// <summary>
        /// Only its up axis is used, to lift the dragged copy off the point under the mouse.
        /// </summary>
        public Transform projectionObject;

        [Header("Prefabs")]
        [SerializeField] protected GameObject button_Prefab;

        /// <summary>
        /// One button at a time carries the selected material; selectedRend tracks which one.
        /// </summary>
        [SerializeField] protected Material buttonMat_Unselected;
        [SerializeField] protected Material buttonMat_Selected;

        /// <summary>
        /// Filled in categories order, so categories.IndexOf(name) gives the index of that
        /// category's button.
        /// </summary>
        protected List<MeshRenderer> buttonRends = new List<MeshRenderer>();

        /// <summary>
        /// Drag state: both fields are set by FunctionDragStart and cleared by EndDrag, and a null
        /// draggedModel means no drag is in progress.
        /// </summary>
        protected GameObject draggedModel;
        protected VirtualObject draggedVirtualObject;

        [Header("Settings")]
        public List<string> categories = new List<string>();

        /// <summary>
        /// Parallel to categories: the colour at index i belongs to categories[i].
        /// </summary>
        public List<Color32> category_Colors = new List<Color32>();
        public string activeCategory { get; protected set; }

        [Header("Functions")]
        public List<VirtualObject> logic_Functions = new List<VirtualObject>();

        public List<VirtualObject> timing_Functions = new List<VirtualObject>();
        public List<VirtualObject> math_Functions = new List<VirtualObject>();
        public List<VirtualObject> comparison_Functions = new List<VirtualObject>();
        public List<VirtualObject> conversion_Functions = new List<VirtualObject>();

        /// <summary>
        /// Filled in Awake with one container per category, keyed by the category string.
        /// </summary>
        public Dictionary<string, Transform> categoryToContainer = new Dictionary<string, Transform>();
        /// <summary>
        /// Maps each library function to its palette model; a VirtualObject listed twice across the
        /// lists would make Add throw.
        /// </summary>
        public Dictionary<VirtualObject, GameObject> functionToModel = new Dictionary<VirtualObject, GameObject>();
        private MeshRenderer selectedRend;

        #region Default methods

        /// <summary>
        /// Needs at least one category, because the first one becomes active and its button starts
        /// highlighted. Buttons must exist before buttonRends[0] is read. Containers are built here
        /// so that Start can place models into them.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            activeCategory = categories[0];
            GenerateButtons();
            GenerateCategoryContainers();
            selectedRend = buttonRends[0];
            selectedRend.material = buttonMat_Selected;
        }

        /// <summary>
        /// Models go into the containers made in Awake; UpdateActiveContainer then hides every
        /// container except the active one.
        /// </summary>
        protected virtual void Start()
        {
            GenerateFunctionModels();
            UpdateActiveContainer();
        }

        /// <summary>
        /// Ends a drag when the left mouse button is no longer held or editing stops, so a drag
        /// cannot outlive the edit session.
        /// </summary>
        protected virtual void Update()
        {
            if (draggedModel != null)
            {
                if (!Input.GetMouseButton(0))
                {
                    EndDrag();
                }
                else if (!ProgrammingManager.Instance.editingComputer)
                {
                    EndDrag();
                }
            }
        }

        /// <summary>
        /// While editing, the palette snaps each frame to the computer's functionLibraryPosition
        /// and the drag preview is refreshed; otherwise the whole palette is hidden.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (ProgrammingManager.Instance.editingComputer)
            {
                transform.position = ProgrammingManager.Instance.computer.functionLibraryPosition.position;
                transform.rotation = ProgrammingManager.Instance.computer.functionLibraryPosition.rotation;
                container.gameObject.SetActive(true);
                UpdateDragging();
            }
            else
            {
                container.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The footprint is 6 columns wide and entityOrder.Count + 1 rows tall, running right and
        /// downward from the hovered cell. For example, hovered (2,10) with two entities checks x
        /// 2..7 and y 10, 9, 8, which is 18 cells. The position fails on the (-1,-1) no-hover value
        /// or on any cell that is out of bounds or occupied.
        /// </summary>
        protected bool IsDraggedFunctionPositionValid()
        {
            if (ProgrammingManager.Instance.hoveredGridCoordinates == new Vector2(-1, -1)) return false;
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < draggedVirtualObject.entityOrder.Count + 1; y++)
                {
                    Vector2 coordinates = ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -y);
                    // Bounds are tested first, so gridOccupied is only indexed with coordinates
                    // inside the grid.
                    if (!ProgrammingManager.Instance.computer.AreCoordinatesInBound(coordinates))
                    {
                        return false;
                    }
                    else if (ProgrammingManager.Instance.computer.gridOccupied[coordinates])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the same footprint as IsDraggedFunctionPositionValid and outlines every cell in a
        /// single colour: yellow when the whole footprint is free, red otherwise.
        /// </summary>
        protected void UpdateDragging()
        {
            if (draggedModel != null)
            {
                // Offsets the copy slightly along projectionObject.up from the point under the
                // mouse.
                draggedModel.transform.position = ProgrammingManager.Instance.currentMousePosition + projectionObject.up * 0.031f; //lowkey magic number
                if (ProgrammingManager.Instance.hoveredGridCoordinates != new Vector2(-1, -1))
                {
                    // Validity is computed once per frame, so every cell in the footprint gets the
                    // same colour.
                    bool valid = IsDraggedFunctionPositionValid();
                    for (int x = 0; x < 6; x++)
                    {
                        for (int y = 0; y < draggedVirtualObject.entityOrder.Count + 1; y++)
                        {
                            Vector2 coordinates = ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -y);
                            if (valid)
                            {
                                ProgrammingManager.Instance.TryOutlineGrid(ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -y), Color.yellow);
                            }
                            else
                            {
                                ProgrammingManager.Instance.TryOutlineGrid(ProgrammingManager.Instance.hoveredGridCoordinates + new Vector2(x, -y), Color.red);
                            }
                        }
                    }
                }
            }
        }

        #endregion Default methods

        #region Activating and generating assets

        /// <summary>
        /// Shows only the container whose key equals activeCategory; if activeCategory matches no
        /// category, every container is hidden.
        /// </summary>
        protected void UpdateActiveContainer()
        {
            for (int i = 0; i < categories.Count; i++)
            {
                if (activeCategory == categories[i]) categoryToContainer[categories[i]].gameObject.SetActive(true);
                else categoryToContainer[categories[i]].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Each button gets a title, a category colour for its outline and text, a label, and a
        /// click listener. Buttons are spaced 0.0195 apart along negative local x, so the third
        /// button (i = 2) sits at x = -0.039.
        /// </summary>
        protected void GenerateButtons()
        {
            for (int i = 0; i < categories.Count; i++)
            {
                Transform newButton = Instantiate(button_Prefab, buttonContainer).transform;
                newButton.GetComponent<InteractableObject>().SetActionTitle("view " + categories[i] + " functions");
                newButton.GetComponent<InteractableObject>().outlineColor = GetCategoryColor(categories[i]);
                newButton.GetComponent<InteractableObject>().canHold = true;
                // The loop body copies the category into a fresh local so each lambda keeps its
                // own category; capturing i would read the final loop value at click time.
                string thisCat = categories[i];
                newButton.GetComponent<InteractableObject>().interactStartFunction.AddListener(() => CategoryButtonClicked(thisCat));
                newButton.Find("Text").GetComponent<TextMeshPro>().text = categories[i];
                newButton.Find("Text").GetComponent<TextMeshPro>().color = GetCategoryColor(categories[i]);
                newButton.localPosition = new Vector3(-0.0195f * i, 0, 0);
                buttonRends.Add(newButton.GetComponent<MeshRenderer>());
            }
        }

        /// <summary>
        /// Every container sits at the same local position and rotation under container; they
        /// overlap, and UpdateActiveContainer keeps only one visible.
        /// </summary>
        protected void GenerateCategoryContainers()
        {
            for (int i = 0; i < categories.Count; i++)
            {
                Transform newCategory = new GameObject(categories[i] + "_Container").transform;
                newCategory.SetParent(container.transform);
                newCategory.localEulerAngles = Vector3.zero;
                newCategory.localPosition = new Vector3(0, 0, -0.1f);
                categoryToContainer.Add(categories[i], newCategory);
            }
        }

        /// <summary>
        /// For each category list, initialises the function, builds its model inside that
        /// category's container, stacks it 0.1 further along negative local z per index, rotates
        /// it, scales it to 0.7, hooks up click-to-drag, and records it in functionToModel. For
        /// example, the fourth math function (i = 3) sits at z = -0.3.
        /// </summary>
        protected void GenerateFunctionModels()
        {
            float functionModelScale = 0.7f;
            for (int i = 0; i < logic_Functions.Count; i++)
            {
                logic_Functions[i].SetupFunctionality(false);
                GameObject newModel = logic_Functions[i].GenerateModel(categoryToContainer["Logic"].transform, false);
                newModel.transform.localPosition = new Vector3(0, 0, i * -0.1f);
                newModel.transform.localEulerAngles = new Vector3(0, 180, 90);
                newModel.transform.localScale = new Vector3(functionModelScale, functionModelScale, functionModelScale);

                VirtualObject virtObj = logic_Functions[i];
                SetupFunctionModelInteraction(newModel, virtObj);

                functionToModel.Add(logic_Functions[i], newModel);
            }

            for (int i = 0; i < timing_Functions.Count; i++)
            {
                timing_Functions[i].SetupFunctionality(false);
                GameObject newModel = timing_Functions[i].GenerateModel(categoryToContainer["Timing"].transform, false);
                newModel.transform.localPosition = new Vector3(0, 0, i * -0.1f);
                newModel.transform.localEulerAngles = new Vector3(0, 180, 90);
                newModel.transform.localScale = new Vector3(functionModelScale, functionModelScale, functionModelScale);

                VirtualObject virtObj = timing_Functions[i];
                SetupFunctionModelInteraction(newModel, virtObj);

                functionToModel.Add(timing_Functions[i], newModel);
            }

            for (int i = 0; i < math_Functions.Count; i++)
            {
                math_Functions[i].SetupFunctionality(false);
                GameObject newModel = math_Functions[i].GenerateModel(categoryToContainer["Math"].transform, false);
                newModel.transform.localPosition = new Vector3(0, 0, i * -0.1f);
                newModel.transform.localEulerAngles = new Vector3(0, 180, 90);
                newModel.transform.localScale = new Vector3(functionModelScale, functionModelScale, functionModelScale);

                VirtualObject virtObj = math_Functions[i];
                SetupFunctionModelInteraction(newModel, virtObj);

                functionToModel.Add(math_Functions[i], newModel);
            }

            for (int i = 0; i < comparison_Functions.Count; i++)
            {
                comparison_Functions[i].SetupFunctionality(false);
                GameObject newModel = comparison_Functions[i].GenerateModel(categoryToContainer["Comparison"].transform, false);
                newModel.transform.localPosition = new Vector3(0, 0, i * -0.1f);
                newModel.transform.localEulerAngles = new Vector3(0, 180, 90);
                newModel.transform.localScale = new Vector3(functionModelScale, functionModelScale, functionModelScale);

                VirtualObject virtObj = comparison_Functions[i];
                SetupFunctionModelInteraction(newModel, virtObj);

                functionToModel.Add(comparison_Functions[i], newModel);
            }

            for (int i = 0; i < conversion_Functions.Count; i++)
            {
                conversion_Functions[i].SetupFunctionality(false);
                GameObject newModel = conversion_Functions[i].GenerateModel(categoryToContainer["Conversion"].transform, false);
                newModel.transform.localPosition = new Vector3(0, 0, i * -0.1f);
                newModel.transform.localEulerAngles = new Vector3(0, 180, 90);
                newModel.transform.localScale = new Vector3(functionModelScale, functionModelScale, functionModelScale);

                VirtualObject virtObj = conversion_Functions[i];
                SetupFunctionModelInteraction(newModel, virtObj);

                functionToModel.Add(conversion_Functions[i], newModel);
            }
        }

        /// <summary>
        /// Expects the model to have an InteractableObject_SeveralOutlines, a
        /// Container/virtualobject_head child, and Container/Segments children that each hold a
        /// virtualobject_segment. The outline covers the head and every segment. The added box
        /// collider grows by 0.02 per segment plus one, and its centre shifts down by half the
        /// segment stack: three segments give a height of 0.08 and a centre y of -0.03.
        /// </summary>
        private void SetupFunctionModelInteraction(GameObject model, VirtualObject virtObj)
        {
            InteractableObject_SeveralOutlines inter = model.GetComponent<InteractableObject_SeveralOutlines>();
            List<GameObject> segmentItems = new List<GameObject>();
            for (int i = 0; i < model.transform.Find("Container/Segments").childCount; i++)
            {
                segmentItems.Add(model.transform.Find("Container/Segments").GetChild(i).Find("virtualobject_segment").gameObject);
            }

            BoxCollider col = inter.gameObject.AddComponent<BoxCollider>();
            col.size = new Vector3(0.02f, 0.02f * (segmentItems.Count + 1), 0.12f);
            col.center = new Vector3(0, -0.02f * segmentItems.Count / 2, 0.05f);

            inter.objectsToOutline.Add(model.transform.Find("Container/virtualobject_head").gameObject);
            inter.objectsToOutline.AddRange(segmentItems);
            inter.SetInteractionType(InteractionType.Click);
            inter.overrideFullText = true;
            // virtObj.objectCategory must be one of categories, or GetCategoryColor's index lookup
            // fails.
            inter.outlineColor = FunctionLibrary.Instance.GetCategoryColor(virtObj.objectCategory);
            inter.SetActionTitle("Click and drag");
            inter.interactStartFunction.AddListener(() => FunctionDragStart(virtObj));
        }

        /// <summary>
        /// Looks up the colour at the category's index in categories; an unknown category gives
        /// index -1, and the list indexer throws.
        /// </summary>
        public Color32 GetCategoryColor(string category)
        {
            return category_Colors[categories.IndexOf(category)];
        }

        #endregion Activating and generating assets

        #region Button and input interactions

        /// <summary>
        /// The previous button is reset to the unselected material before selectedRend moves to the
        /// clicked button's renderer.
        /// </summary>
        public void CategoryButtonClicked(string category)
        {
            activeCategory = category;
            selectedRend.material = buttonMat_Unselected;
            selectedRend = buttonRends[categories.IndexOf(category)];
            selectedRend.material = buttonMat_Selected;
            UpdateActiveContainer();
        }

        /// <summary>
        /// The copy is parented to the library at scale 1, while palette models are shown at 0.7.
        /// Its interaction component and outlines are destroyed so the copy cannot be clicked or
        /// outlined. The original is hidden until EndDrag shows it again, which leaves a gap in the
        /// palette during the drag.
        /// </summary>
        public void FunctionDragStart(VirtualObject func)
        {
            draggedVirtualObject = func;
            //create new copy of virtual object model
            draggedModel = Instantiate(functionToModel[func], transform);
            draggedModel.transform.localScale = new Vector3(1, 1, 1);
            Destroy(draggedModel.GetComponent<InteractableObject_SeveralOutlines>());
            foreach (Outlinable outline in draggedModel.GetComponentsInChildren<Outlinable>())
            {
                Destroy(outline);
            }
            functionToModel[func].gameObject.SetActive(false);
        }

        protected void EndDrag()
        {
            // Runs before draggedVirtualObject is cleared below, because the lookup needs it.
            functionToModel[draggedVirtualObject].gameObject.SetActive(true);
            // Validity is checked again against the cell hovered at release. On success, the
            // function template is handed to ProgrammingManager with the hovered cell and a
            // freshly generated GUID.
            if (IsDraggedFunctionPositionValid())
            {
                ProgrammingManager.Instance.CreateVirtualObject(ProgrammingManager.Instance.computer, draggedVirtualObject, ProgrammingManager.Instance.hoveredGridCoordinates, GUIDManager.Instance.GenerateUniqueGUID(), true);
            }
            Destroy(draggedModel.gameObject);
            draggedModel = null;
            draggedVirtualObject = null;
            // Refreshes the grid outlines once the drag state is cleared.
            ProgrammingManager.Instance.UpdateGridOutlines();
        }

        #endregion Button and input interactions

        /// <summary>
        /// Compares each function's runtime type name, not its objectName. Lists are searched in
        /// the order logic, timing, math, comparison, conversion; the first match wins, and null is
        /// returned if nothing matches.
        /// </summary>
        public VirtualObject GetVirtualObjectByName(string scriptName)
        {
            List<VirtualObject> funcs = new List<VirtualObject>();
            funcs.AddRange(logic_Functions);
            funcs.AddRange(timing_Functions);
            funcs.AddRange(math_Functions);
            funcs.AddRange(comparison_Functions);
            funcs.AddRange(conversion_Functions);
            for (int i = 0; i < funcs.Count; i++)
            {
                if (funcs[i].GetType().Name == scriptName)
                {
                    return funcs[i];
                }
            }
            return null;
        }
    }
}
