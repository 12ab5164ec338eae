// The world's natural resources (a small and a large tree, iron, copper, lithium and coal ore patches, a crystal, a bush,
// a potato plant, sandy ground, an oil and a water source) in the natural resource manager's containers, the ambient
// sounds, and the research screen's group boxes (what the scene file holds for them).
using System.Collections.Generic;
using Game.NaturalResources;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        private static readonly string[] ResearchGroupNames =
        {
            "Intermediate Weapons", "Advanced Weapons", "Intermediate Machines", "Power Control", "Solar Power",
            "Advanced Electronics", "Item Movers", "Chemical Machines", "Petrol-Powered Machines I", "Petrol-Powered Machines II",
            "Electric Machines I", "Electric Machines II", "Special Sensors", "Special Lights", "Intermediate Defenses",
            "Advanced Defenses", "Epic Defenses", "Electricity Defenses", "Steel Building Materials", "Special Doors",
            "Steel Beams", "Multi-level Building",
        };

        static partial void AddNature(List<GameObject> roots)
        {
            NaturalResourceManager manager = roots.Find(r => r.GetComponent<NaturalResourceManager>() != null).GetComponent<NaturalResourceManager>();
            GameObject nature = new GameObject("NaturalResources");
            roots.Add(nature);
            Transform ores = Wiring.Make("Ores", nature.transform).transform;
            Transform crops = Wiring.Make("Crops", nature.transform).transform;
            Transform harvestables = Wiring.Make("Harvestables", nature.transform).transform;
            Wiring.Set(manager, "naturalResourceContainer", ores);
            Wiring.Set(manager, "agriculturalNaturalResourceContainer", crops);
            Wiring.Set(manager, "harvestableResourceContainer", harvestables);

            // One of each along a row north of the spawn points, each 1.5 units north of a standing point (x, 1, 30).
            Place("World/Tree", "Tree_01", ores, new Vector3(10f, 0f, 31.5f)).transform.localScale = Vector3.one * 0.5f;
            // West of the row, a tree large enough for the tutorial's 4 wood (its drop map has four pieces).
            Place("World/Tree", "Tree_02", ores, new Vector3(0f, 0f, 31.5f)).transform.localScale = Vector3.one * 1.25f;
            NaturalResource ore = Place("World/IronOre", "IronOre_01", ores, new Vector3(20f, 0f, 31.5f)).GetComponent<NaturalResource>();
            ore.replicateNeighbours = true;
            ore.neighbourResources.Add(Place("World/IronOre", "IronOre_02", ores, new Vector3(20f, 0f, 33f)).GetComponent<NaturalResource>());
            Place("World/Crystal", "Crystal_01", ores, new Vector3(30f, 0f, 31.5f));
            Place("World/CopperOre", "CopperOre_01", ores, new Vector3(70f, 0f, 31.5f));
            Place("World/LithiumOre", "LithiumOre_01", ores, new Vector3(80f, 0f, 31.5f));
            Place("World/Coal", "Coal_01", ores, new Vector3(90f, 0f, 31.5f));
            // The liquid sources: a pool of oil and one of water, their tops just above the ground (tag and layer as the
            // pumpjack, water pump and liquid extractor look for them).
            Place("World/OilSource", "OilSource", nature.transform, new Vector3(100f, 0f, 33f));
            Place("World/WaterSource", "WaterSource", nature.transform, new Vector3(110f, 0f, 33f));
            Place("World/Bush", "Bush_01", harvestables, new Vector3(40f, 0f, 31.5f));
            Place("World/Potato", "Potato_01", crops, new Vector3(50f, 0f, 31.5f));
            GameObject sand = Wiring.Make("SandyGround", nature.transform, typeof(TerrainCollider));
            sand.transform.position = new Vector3(55f, 0.01f, 25f);
            Wiring.Set(sand.GetComponent<TerrainCollider>(), "m_Size", new Vector3(10f, 0f, 10f));
            // The wasteland's sounds: a wind loop playing from the start (as its source plays on awake), its volume following
            // the ambience setting, and the distant sounds now and then.
            Place("World/Ambience", "Ambience", nature.transform, Vector3.zero).GetComponent<AudioSource>().Play();
            Place("World/DistantSounds", "DistantSounds", nature.transform, Vector3.zero);

            // The research screen: its canvas with a raycaster, its panels and a box for each research group (in rows of six).
            ResearchInterface research = roots.Find(r => r.GetComponent<ResearchInterface>() != null).GetComponent<ResearchInterface>();
            GameObject canvas = Wiring.Make("canvas", research.transform, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            canvas.GetComponent<Canvas>().enabled = false;
            Wiring.Set(research, "canvas", canvas.GetComponent<Canvas>());
            foreach (string panel in new[] { "detailMenu", "detailMenu_UnlocksContainer", "detailMenu_ClickToBegin", "detailMenu_Unlocked", "detailMenu_MissingPrereqs", "detailMenu_Researching", "researchIndicatorContainer", "researchIndicatorSpinner" })
            {
                Wiring.Set(research, panel, Wiring.Ui(canvas.transform, panel).GetComponent<RectTransform>());
            }
            GameObject confirmation = Wiring.Ui(canvas.transform, "cancelConfirmationScreen");
            Wiring.OnClick(Wiring.Ui(confirmation.transform, "ResearchNevermindButton", typeof(Button)).GetComponent<Button>(), research, "NevermindClicked");
            Wiring.OnClick(Wiring.Ui(confirmation.transform, "ResearchConfirmButton", typeof(Button)).GetComponent<Button>(), research, "ConfirmClicked");
            confirmation.SetActive(false);
            Wiring.Set(research, "cancelConfirmationScreen", confirmation);
            List<RectTransform> boxes = (List<RectTransform>)Wiring.Get(research, "researchGroupBoxes");
            for (int i = 0; i < ResearchGroupNames.Length; i++)
            {
                string groupName = ResearchGroupNames[i];
                GameObject box = Wiring.Make("Research_" + groupName.Replace(" ", "").Replace("-", ""), canvas.transform, typeof(RectTransform), typeof(Image), typeof(Button), typeof(ResearchGroupUIDesignator));
                RectTransform rect = box.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(80f, 80f);
                rect.anchoredPosition = new Vector2(150f + i % 6 * 100f, 150f + i / 6 * 100f);
                ResearchGroupUIDesignator designator = box.GetComponent<ResearchGroupUIDesignator>();
                designator.linkedResearchGroupName = groupName;
                box.GetComponent<Button>().onClick.AddListener(designator.Clicked);
                Wiring.Make("Image", box.transform, typeof(RectTransform), typeof(Image));
                Wiring.Make("Blocker", box.transform, typeof(RectTransform));
                boxes.Add(rect);
            }
        }

        private static GameObject Place(string prefab, string name, Transform container, Vector3 position)
        {
            GameObject go = Object.Instantiate(Resources.Load<GameObject>(prefab), position, Quaternion.identity, container);
            go.name = name;
            return go;
        }
    }
}
