/*
 * Maps a GameDifficultySave to and from the panel's controls. LoadSettingsFromSave writes a save's
 * values into the sliders and toggles, and RetrieveCurrentSettings reads them back into a new
 * save. ResetAllValues, also reached through NormalButtonClicked, puts back the normal values. The
 * craft cost slider is the one control that stores a scaled value: it holds the multiplier divided
 * by craftCostStep, so reading multiplies and loading divides and rounds. The two integer settings
 * are rounded from the slider's float. The panel keeps no state of its own beyond the serialized
 * control references, and every method fails if any of them is left unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using Game.Saving;

namespace Game.UI
{
    /// <summary>
    /// The difficulty panel of the new game and load game menus: one slider or toggle per
    /// GameDifficultySave value. The craft cost slider holds a step (0 to 4 is Free to 200%, a
    /// multiplier of step * 0.5) and the enemy wave slider the frequency index (0 None to 4).
    /// </summary>
    public class DifficultySettingsScreen : MonoBehaviour
    {
        [Header("Player")]
        [SerializeField] protected Slider speedSlider;
        [SerializeField] protected Slider vitalsDrainSlider;
        [SerializeField] protected Slider staminaDrainSlider;
        [SerializeField] protected Slider playerDamageSlider;

        [Header("Crafting and Resources")]
        [SerializeField] protected Slider craftCostSlider;
        [SerializeField] protected Slider resourceAmountSlider;
        [SerializeField] protected Slider oreRegenSlider;
        [SerializeField] protected Slider treeRegenSlider;
        [SerializeField] protected Toggle researchRequiredToggle;

        [Header("Enemies")]
        [SerializeField] protected Slider enemyWaveFrequencySlider;
        [SerializeField] protected Slider enemyWaveSizeSlider;
        [SerializeField] protected Slider maxWanderingEnemiesSlider;
        [SerializeField] protected Slider enemyDamageSlider;
        [SerializeField] protected Slider enemyDamageAgainstObjectsSlider;

        [Header("Defenses")]
        [SerializeField] protected Slider machineAgainstPlayerDamageSlider;
        [SerializeField] protected Slider machineAgainstEnemyDamageSlider;
        [SerializeField] protected Toggle pvpToggle;

        /// <summary>
        /// Size of one craft cost slider step as a multiplier; the slider value times this is the
        /// saved multiplier, so step 3 gives 1.5.
        /// </summary>
        protected const float craftCostStep = 0.5f;

        public void NormalButtonClicked()
        {
            ResetAllValues();
        }

        /// <summary>
        /// Sets every value to the normal difficulty (GameManager's defaults).
        /// </summary>
        public void ResetAllValues()
        {
            speedSlider.value = 1f;
            vitalsDrainSlider.value = 1f;
            staminaDrainSlider.value = 1f;
            playerDamageSlider.value = 1f;

            // 1 / 0.5 puts the slider on step 2, which RetrieveCurrentSettings turns back into a
            // multiplier of 1.0.
            craftCostSlider.value = 1f / craftCostStep;
            resourceAmountSlider.value = 1f;
            oreRegenSlider.value = 0.05f;
            treeRegenSlider.value = 1f;
            researchRequiredToggle.isOn = true;

            // Wave frequency is an index into the 0 to 4 range rather than a multiplier, so 2
            // picks the middle setting instead of scaling anything.
            enemyWaveFrequencySlider.value = 2;
            enemyWaveSizeSlider.value = 1f;
            maxWanderingEnemiesSlider.value = 16;
            enemyDamageSlider.value = 1f;
            enemyDamageAgainstObjectsSlider.value = 1f;

            machineAgainstPlayerDamageSlider.value = 0.5f;
            machineAgainstEnemyDamageSlider.value = 1f;
            pvpToggle.isOn = false;
        }

        public GameDifficultySave RetrieveCurrentSettings()
        {
            // Arguments are matched to the GameDifficultySave constructor by position, in an order
            // that differs from the panel's grouping. Since most of them are floats, a swapped
            // pair would still compile and silently store one setting under another.
            return new GameDifficultySave(
                speedSlider.value,
                vitalsDrainSlider.value,
                staminaDrainSlider.value,
                craftCostSlider.value * craftCostStep,
                Mathf.RoundToInt(enemyWaveFrequencySlider.value),
                enemyWaveSizeSlider.value,
                Mathf.RoundToInt(maxWanderingEnemiesSlider.value),
                resourceAmountSlider.value,
                oreRegenSlider.value,
                treeRegenSlider.value,
                playerDamageSlider.value,
                enemyDamageSlider.value,
                machineAgainstPlayerDamageSlider.value,
                machineAgainstEnemyDamageSlider.value,
                enemyDamageAgainstObjectsSlider.value,
                pvpToggle.isOn,
                researchRequiredToggle.isOn);
        }

        /// <summary>
        /// Assigning Slider.value clamps it to the slider's range, rounds it when whole numbers are
        /// on, and fires onValueChanged listeners. A save holding an out-of-range value is
        /// therefore shown, and later retrieved, as the clamped value.
        /// </summary>
        public void LoadSettingsFromSave(GameDifficultySave _save)
        {
            speedSlider.value = _save.speedMultiplier;
            vitalsDrainSlider.value = _save.vitalsDrainRate;
            staminaDrainSlider.value = _save.staminaDrainRate;
            playerDamageSlider.value = _save.playerDamageMultiplier;

            // Divides back to a step and rounds to the nearest one: 1.0 gives 2, while 1.25 gives
            // 2.5, which Mathf.Round takes to the even 2, so it reads back as 1.0.
            craftCostSlider.value = Mathf.Round(_save.craftingCostMultiplier / craftCostStep);
            resourceAmountSlider.value = _save.resourceAmountMultiplier;
            oreRegenSlider.value = _save.oreRegenRate;
            treeRegenSlider.value = _save.treeRegenRate_NEW;
            researchRequiredToggle.isOn = _save.researchRequired;

            enemyWaveFrequencySlider.value = _save.enemyWaveFrequencyIndex;
            enemyWaveSizeSlider.value = _save.enemyWaveSizeMultiplier;
            maxWanderingEnemiesSlider.value = _save.maxWanderingEnemies;
            enemyDamageSlider.value = _save.enemyDamageMultiplier;
            enemyDamageAgainstObjectsSlider.value = _save.enemyDamageAgainstObjectsMultiplier;

            machineAgainstPlayerDamageSlider.value = _save.machineAgainstPlayerDamageMultiplier;
            machineAgainstEnemyDamageSlider.value = _save.machineAgainstEnemyDamageMultiplier;
            pvpToggle.isOn = _save.pvp;
        }
    }
}
