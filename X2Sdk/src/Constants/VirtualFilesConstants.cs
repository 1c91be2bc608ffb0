namespace X2Sdk.Constants
{
    /// <summary>
    /// Paths are absolute within the device's virtual file system. PanelLayoutAllVirtualFileName
    /// holds a {0} placeholder, so it must be passed through string.Format with one argument before
    /// use.
    /// </summary>
    public class VirtualFilesConstants
    {
        /// <summary>
        /// VirtualFile for Measurement Events
        /// </summary>
        public const string MeasurementEventVirtualFileName = @"/measurement/measurement.xml";

        /// <summary>
        /// VirtualFile for Panel Layout
        /// </summary>
        internal const string PanelLayoutAllVirtualFileName = @"/layouts/{0}/All.xml";

        /// <summary>
        /// VirtualFile for ProbeState
        /// </summary>
        public const string ProbeStateVirtualFileName = @"/probestate/probestate.xml";

        /// <summary>
        /// VirtualFile for Identity
        /// </summary>
        internal const string IdentityFileName = @"/meta/BaseUnit/identity.xml";

        /// <summary>
        /// VirtualFile for firmware
        /// </summary>
        internal const string FirmwareFileName = @"/meta/BaseUnit/firmware.xml";
    }
}
