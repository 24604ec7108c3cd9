namespace DDSUtil.Builtin
{
    /// <summary>
    /// The LogFile levels that the discovery classes log at.
    /// </summary>
    public class DiscoveryDebugLevel
    {
        public const int SEVERE_WARNING = LogFile.VERBOSITY_WARNING;
        public const int IMPORTANT_INFORMATION = LogFile.VERBOSITY_INFO;
        public const int MONITORING_INFORMATION = LogFile.VERBOSITY_DEBUG;
    }
}
