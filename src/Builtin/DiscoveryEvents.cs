/*
 * Callback types for discovery: entity data with its DDS sample info, or a discovered topic.
 */
namespace DDSUtil
{
    namespace Builtin
    {
        public delegate void EntityDiscoveryEvent(
            object data,
            DDS.SampleInfo info);

        public delegate void TopicDiscoveryEvent(
            DiscoveredTopic newTopic);
    }
}
