namespace DDSUtil.Builtin
{
    /// <summary> 
    /// Local representation of a topic discovered by the DiscoveryMonitor
    /// </summary> 
    public class DiscoveredTopic
    {
        // <summary name="topicName"> 
        // The string holding the name of the topic discovered 
        // </summary> 
        private string topicName;

        /// <summary>
        /// Back-reference to the owning type, so TypeName follows whatever name that type holds.
        /// </summary>
        private DiscoveredType discoveredType;

        // <summary name=""> 
        // Getters 
        // </summary> 
        public string TopicName
        {
            get
            {
                return this.topicName;
            }
        }

        public string TypeName
        {
            get
            {
                return discoveredType.TypeName;
            }
        }

        public DiscoveredType DiscoveredType
        {
            get
            {
                return discoveredType;
            }
        }

        /// <summary>
        /// Internal so topics are only created through DiscoveredType.AddTopic, which keeps every
        /// topic registered in its type's table.
        /// </summary>
        internal DiscoveredTopic(string topicName, DiscoveredType discoveredType)
        {
            this.discoveredType = discoveredType;
            this.topicName = topicName;
        }

        public override string ToString()
        {
            return this.TopicName;
        }
    }
}
