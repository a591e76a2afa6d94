namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    /// <summary>
    /// Container for Salt files configurator
    /// </summary>
    public interface ISaltConfigurator
    {
        /// <summary>
        /// Writes salt configuration files found in DefaultFiles directory which will be passed to salt-key.exe.
        /// </summary>
        void WriteSaltAuthSettings();
    }
}
