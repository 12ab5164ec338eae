namespace Game.Health
{
    /// <summary>
    /// An interface of methods that make anything that is healthBearing
    /// </summary>
    public interface IDamageable
    {
        #region Properties
        /// <summary>
        /// Property for the maximum health of something
        /// </summary>
        public float maxHealth { get; set; }
        /// <summary>
        /// Property for the current health of a damageable
        /// </summary>
        public float health { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// A method for when something takes a certain amount of damage
        /// can be redifined for custom behavior
        /// </summary>
        /// <param name="amount">An amount of health to be removed</param>
        public void Damage(float amount);
        /// <summary>
        /// set the health of the object
        /// </summary>
        /// <param name="amount"></param>
        public void SetHealth(float amount);
        /// <summary>
        /// Method for when something has no more health
        /// </summary>
        public void OnNoHealth();
        #endregion
    }
}
