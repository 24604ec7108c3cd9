using System.Threading;
using DDS;
using DDSUtil.Builtin;
using DDSUtil.DynamicData;

namespace Discovery
{
    /// <summary>
    /// Loads the type library named on the command line, plays another application of domain 0
    /// that publishes each of its types, and prints what a DiscoveryMonitor on a second participant
    /// discovers: each topic with its type name and fields.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TypeLibrary library = new TypeLibrary(args[0]);
            DomainParticipantFactory factory = DomainParticipantFactory.get_instance();
            DomainParticipantQos qos = new DomainParticipantQos();
            factory.get_default_participant_qos(qos);

            DomainParticipant application = factory.create_participant(0, qos, null, StatusMask.STATUS_MASK_NONE);
            foreach (string typeName in library.getAllTypes().Keys)
            {
                Topic topic = application.create_topic(typeName + "Topic", typeName, library.FindTypeCode(typeName));
                application.create_datawriter(topic);
            }

            CountdownEvent remaining = new CountdownEvent(library.getAllTypes().Count);
            DomainParticipant participant = factory.create_participant(0, qos, null, StatusMask.STATUS_MASK_NONE);
            DiscoveryMonitor monitor = new DiscoveryMonitor(participant, library);
            monitor.NewTopicDiscovered += delegate(DiscoveredTopic topic)
            {
                System.Console.WriteLine(topic.TopicName + " (type " + topic.TypeName + ")");
                foreach (TypeCode typeCode in topic.DiscoveredType.GetAvailableTypeCodes())
                {
                    foreach (FieldDescription field in new DynamicTypeDescription(typeCode).GetFieldNames())
                    {
                        System.Console.WriteLine("    " + field);
                    }
                }
                remaining.Signal();
            };
            monitor.Start();
            remaining.Wait(10000);
            monitor.Stop();
            factory.delete_participant(participant);
            factory.delete_participant(application);
        }
    }
}
