/*
 * Interfaces for subscribing: a Connection attaches a DDS listener to a topic in a domain using a
 * QoS library and profile, and a DataAdapter turns sample objects into text and keys.
 */
namespace DDSUtil
{
    namespace Subscription
    {
        public interface Connection
        {
            void Subscribe(
                int domain_id,
                string topicName,
                string qosLibrary,
                string qosProfile,
                DDS.DataReaderListener listener);

            void Shutdown();

            bool IsSubscribed();
        }

        public interface DataAdapter
        {
            string toString(object data);

            object key(object data);
        }
    }
}
