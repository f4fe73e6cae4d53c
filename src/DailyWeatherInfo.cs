namespace BRARIBEX.WeatherService
{
    using System;

    /// <summary>
    /// <para>The weather data for a specific day.</para>
    /// </summary>
    public sealed class DailyWeatherInfo
    {
        /// <summary>
        /// <para>Gets the DayOfWeek. It also applies to weather condition today
        /// which might be different with tomorrow.</para>
        /// </summary>
        /// <value>The day of week.</value>
        public int DayOfWeek { get; internal set; }

        /// <summary>
        /// <para>Gets the condition.</para>
        /// </summary>
        /// <value>The condition.</value>
        public WeatherCondition Condition { get; internal set; }

        /// <summary>
        /// <para>Gets the forecast high in centigrade.</para>
        /// </summary>
        /// <value>The forecast high C.</value>
        public int HighC { get; internal set; }

        /// <summary>
        /// <para>Gets the forecast high in Fahrenheit.</para>
        /// </summary>
        /// <value>The forecast high F.</value>
        public int HighF { get; internal set; }

        /// <summary>
        /// <para>Gets the forecast low in centigrade.</para>
        /// </summary>
        /// <value>The forecast low C.</value>
        public int LowC { get; internal set; }

        /// <summary>
        /// <para>Gets the forecast low in Fahrenheit.</para>
        /// </summary>
        /// <value>The forecast low F.</value>
        public int LowF { get; internal set; }

        /// <summary>
        /// <para>Gets a value indicating whether this is today's weather.</para>
        /// </summary>
        /// <value><c>true</c> if today's weather; otherwise, <c>false</c>.</value>
        public bool IsToday { get; internal set; }

        /// <summary>
        /// <para>Gets the current temperature in centigrade.</para>
        /// </summary>
        /// <value>The current C.</value>
        public int CurrentC { get; internal set; }

        /// <summary>
        /// <para>Gets the current temperature in Fahrenheit.</para>
        /// </summary>
        /// <value>The current F.</value>
        public int CurrentF { get; internal set; }

        internal DailyWeatherInfo()
        {
        }

        /// <summary>
        /// <para>Determines whether the daily weather information
        /// equals with right hand side.</para>
        /// </summary>
        /// <param name="rhs">The right hand side.</param>
        /// <returns><c>true</c> if daily weather information equals
        /// with right hand side; otherwise, <c>false</c>.</returns>
        public bool InfoEquals(DailyWeatherInfo rhs)
        {
            // A null argument counts as different, so a missing entry marks the forecast as
            // changed.
            if (rhs == null)
            {
                return false;
            }

            // IsToday is left out of the comparison, so entries differing only in that flag count
            // as equal; all other fields are compared in both units.
            return this.DayOfWeek == rhs.DayOfWeek
                && this.Condition == rhs.Condition
                && this.HighC == rhs.HighC
                && this.LowC == rhs.LowC
                && this.HighF == rhs.HighF
                && this.LowF == rhs.LowF
                && this.CurrentC == rhs.CurrentC
                && this.CurrentF == rhs.CurrentF;
        }

        /// <summary>
        /// <para>Serves as a hash function for this type.</para>
        /// </summary>
        /// <returns>The hash value for this instance.</returns>
        public override int GetHashCode()
        {
            // Equality here goes through InfoEquals, not Equals, so the default identity hash
            // still agrees with the default Equals.
            return base.GetHashCode();
        }
    }
}
