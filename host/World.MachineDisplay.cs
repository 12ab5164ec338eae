// The machine inventory display (what the scene file holds for ObjectInventoryDisplay): its canvas, hidden until a
// machine's inventory is opened, with the panel holding the title, the input, fuel and output groups and the progress
// bar; the fuel group's coal header, liquid fuel gauge and battery readouts; the slot prefab and the gauge's colours.
// (Its output option button, UI/outputOptionButtonPrefab, is linked by the field's name as other UI prefabs are.)
using System.Collections.Generic;
using Game.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        private static void AddMachineDisplay(List<GameObject> roots)
        {
            ObjectInventoryDisplay display = roots.Find(r => r.GetComponent<ObjectInventoryDisplay>() != null).GetComponent<ObjectInventoryDisplay>();
            GameObject canvas = Wiring.Ui(display.transform, "Canvas", typeof(Canvas), typeof(GraphicRaycaster));
            InvSize(canvas.transform, 1920f, 1080f, Vector2.zero);
            Wiring.Set(display, "canvas", canvas.GetComponent<Canvas>());
            display.raycaster = canvas.GetComponent<GraphicRaycaster>();
            InvPanel(display, canvas.transform, "MachinePanel", "mainRect", 900f, 400f, new Vector2(0f, 100f));
            Wiring.Set(display, "titleText", Wiring.Ui(display.mainRect, "Title", typeof(Text)).GetComponent<Text>());
            RectTransform content = Wiring.Ui(display.mainRect, "content").GetComponent<RectTransform>();
            InvSize(content, 370f, 300f, new Vector2(0f, -30f));
            Wiring.Set(display, "content", content);

            // The groups stand side by side across the content's height (the display lifts their bottom above the
            // progress bar); slots are laid out from each group's centre.
            foreach (string group in new[] { "inputsContainer", "fuelContainer", "outputsContainer" })
            {
                RectTransform rect = Wiring.Ui(content, group).GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.sizeDelta = new Vector2(0f, -50f);
                Wiring.Set(display, group, rect);
            }
            RectTransform progress = Wiring.Ui(content, "progressContainer").GetComponent<RectTransform>();
            InvSize(progress, 300f, 30f, new Vector2(0f, -130f));
            Wiring.Set(display, "progressContainer", progress);
            Wiring.Set(display, "progressSlider", Wiring.Ui(progress, "Slider", typeof(Slider)).GetComponent<Slider>());

            Transform fuel = content.Find("fuelContainer");
            Wiring.Set(display, "fuelHeaderText", Wiring.Ui(fuel, "Header", typeof(Text)).GetComponent<Text>());
            Slider liquid = Wiring.Ui(fuel, "LiquidFuel/Slider", typeof(Slider)).GetComponent<Slider>();
            Wiring.Set(liquid, "m_FillRect", Wiring.Ui(liquid.transform, "Fill Area/Fill", typeof(Image)).GetComponent<RectTransform>());
            Wiring.Set(display, "liquidFuelSlider", liquid);
            Wiring.Set(display, "liquidAmountText", Wiring.Ui(fuel, "LiquidFuel/Amount", typeof(Text)).GetComponent<Text>());
            GameObject batteries = Wiring.Ui(fuel, "Batteries");
            List<Image> images = new List<Image>();
            List<Slider> sliders = new List<Slider>();
            for (int i = 0; i < 4; i++)
            {
                images.Add(Wiring.Ui(batteries.transform, "Battery" + i, typeof(Image)).GetComponent<Image>());
                sliders.Add(Wiring.Ui(batteries.transform, "Battery" + i + "/Slider", typeof(Slider)).GetComponent<Slider>());
            }
            Wiring.Set(display, "batteryContainer", batteries);
            Wiring.Set(display, "batteryImages", images);
            Wiring.Set(display, "batterySliders", sliders);

            // An empty tank reads red, a full one green.
            Wiring.Set(display, "liquidFuelSliderColor", new Gradient { colorKeys = new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.green, 1f) } });
            Wiring.Set(display, "slotPrefab", Resources.Load<GameObject>("UI/machineSlotPrefab"));
        }
    }
}
