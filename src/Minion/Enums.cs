namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Represents the property to update on a minion.
    /// </summary>
    public enum UpdatableMinionProperty
    {
        /// <summary>
        /// The minion's grains.
        /// </summary>
        Grains,

        /// <summary>
        /// The minion's state.
        /// </summary>
        State,

        /// <summary>
        /// The minion's packages.
        /// </summary>
        Packages,

        /// <summary>
        /// The minion's feeds.
        /// </summary>
        Feeds,

        /// <summary>
        /// The minion's system API status.
        /// </summary>
        Sysapi,

        /// <summary>
        /// The minion's status.
        /// </summary>
        Status
    }

    /// <summary>
    /// Represents the options when updating minion properties.
    /// </summary>
    public enum PropertiesUpdateOption
    {
        /// <summary>
        /// Update existing properties with provided values, and add new properties.
        /// </summary>
        Update,

        /// <summary>
        /// Replace all properties with the provided set.
        /// </summary>
        Override
    }
}
