/*
 * Xunit tests that drive DiscoveryMonitor and DiscoveryScanner against participants made in the
 * same process, each test on its own domain ids so one test's entities stay out of another's
 * results. The tests first create the remote writers, then attach handlers, Start the monitor,
 * wait on SemaphoreSlim counts that the handlers release, and Stop before querying. Parallel runs
 * are turned off for the whole assembly because the tests share the static factory and static
 * LogFile state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DDS;
using DDSUtil.Builtin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DiscoveryTests
{
    /// <summary>
    /// Point has a key member; Text holds an unbounded string (maximum length -1), which the tests
    /// expect to filter out.
    /// </summary>
    public const string Types =
        "<struct name=\"Point\"><member name=\"x\" type=\"long\" key=\"true\"/></struct>" +
        "<struct name=\"Text\"><member name=\"s\" type=\"string\" stringMaxLength=\"-1\"/></struct>";

    /// <summary>
    /// One shared factory singleton creates and deletes every participant in these tests.
    /// </summary>
    static DomainParticipantFactory factory = DomainParticipantFactory.get_instance();

    static DomainParticipant Join(int domainId)
    {
        // Default QoS, no listener and an empty status mask, so nothing here reacts to status
        // changes.
        return factory.create_participant(domainId, new DomainParticipantQos(), null, StatusMask.STATUS_MASK_NONE);
    }

    static void Publish(DomainParticipant participant, string topic, string type)
    {
        // The type code is built from the Types XML under the given type name, and then a writer
        // is put on the new topic so that it can be discovered.
        participant.create_datawriter(participant.create_topic(topic, type, Files.Type(Types, type)));
    }

    static void Await(SemaphoreSlim signal, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each Wait takes one release. A count of 2 therefore needs two separate events, and a
            // missing event fails the test after 20 seconds instead of hanging it.
            Assert.True(signal.Wait(TimeSpan.FromSeconds(20)));
        }
    }

    /// <summary>
    /// A started monitor on a new participant of the domain, with each new topic signalled.
    /// </summary>
    static DiscoveryMonitor Watch(int domainId, TypeLibrary library, SemaphoreSlim topics)
    {
        DiscoveryMonitor monitor = new DiscoveryMonitor(Join(domainId), library);
        // The handler is attached before Start, so events raised from the start are counted.
        monitor.NewTopicDiscovered += delegate { topics.Release(); };
        monitor.Start();
        return monitor;
    }

    [Fact]
    public void MonitorReportsTheTopicsOfAnotherParticipant()
    {
        DomainParticipant other = Join(1);
        Publish(other, "PointTopic", "Point");
        Publish(other, "TextTopic", "Text");
        // A writer whose type has no name fails the batch after the two topics; the thread ends
        // but must let go of the lock that Stop and the queries take.
        other.create_datawriter(other.create_topic("NamelessTopic", null, Files.Type(Types, "Point")));
        SemaphoreSlim topics = new SemaphoreSlim(0);
        // Passing a null library makes the topics come only from discovery.
        DiscoveryMonitor monitor = Watch(1, null, topics);
        Await(topics, 2);
        // Stop runs on a task so that a hang shows up as a failed assertion and doesn't block the
        // run.
        Assert.True(Task.Run(monitor.Stop).Wait(TimeSpan.FromSeconds(20)));

        // The nameless topic's failed batch must not add it to the discovered topics.
        Assert.Equal(new[] { "PointTopic", "TextTopic" },
            monitor.GetAllDiscoveryTopics().Select(t => t.TopicName).OrderBy(n => n));
        // Text's only version has an unbounded string.
        Assert.Equal("PointTopic", Assert.Single(monitor.GetAllDiscoveryTopics(true)).TopicName);
    }

    [Fact]
    public void MonitorTracksTheEntitiesOfAnotherParticipant()
    {
        DomainParticipant other = Join(2);
        Publish(other, "PointTopic", "Point");
        DiscoveryMonitor monitor = new DiscoveryMonitor(Join(2), null);
        SemaphoreSlim seen = new SemaphoreSlim(0), updated = new SemaphoreSlim(0), gone = new SemaphoreSlim(0);
        monitor.NewEntityDiscovered += delegate { seen.Release(); };
        monitor.EntityUpdateReceived += delegate { updated.Release(); };
        monitor.NotAliveEntityDiscovered += delegate { gone.Release(); };
        monitor.Start();
        // Two events are expected here: the remote participant and its one writer.
        Await(seen, 2);

        // A late handler is replayed the participant and its writer.
        int replayed = 0;
        monitor.NewEntityDiscovered += delegate { replayed++; };
        // The replay runs inside the += call itself, since the count is checked right after it
        // with no waiting.
        Assert.Equal(2, replayed);

        // Setting a QoS on the remote participant should produce exactly one update event.
        other.set_qos(new DomainParticipantQos());
        Await(updated, 1);
        factory.delete_participant(other);
        // Deleting the participant should report both it and its writer as not alive.
        Await(gone, 2);
        monitor.Stop();
    }

    [Fact]
    public void FindTopicLooksInXmlAndDiscoveredTypesThenTheLibrary()
    {
        string folder = Files.Folder();
        Files.Write(folder, "types.xml", "<types>" + Types + "</types>");
        Publish(Join(3), "PointTopic", "Point");
        SemaphoreSlim topics = new SemaphoreSlim(0);
        DiscoveryMonitor monitor = Watch(3, new TypeLibrary(folder), topics);
        Await(topics, 1);
        monitor.Stop();

        Assert.Equal("Point", monitor.FindTopic("Point", "Point", "PointTopic", false).TypeName);
        // Text was never published. With true it is built from the XML library, and the false
        // lookup after it returns that same object.
        DiscoveredTopic fromXml = monitor.FindTopic("Text", "Text", "TextTopic", true);
        Assert.Equal("Text", fromXml.TypeName);
        Assert.Same(fromXml, monitor.FindTopic("Text", "Text", "TextTopic", false));
        // A topic built from the library is not listed among the discovered topics.
        Assert.Single(monitor.GetAllDiscoveryTopics());
        // A known type with an unknown topic name still throws, just as an unknown type does.
        Assert.Throws<TopicNotDiscoveredException>(() => monitor.FindTopic("Point", "Point", "OtherTopic", false));
        Assert.Throws<TopicNotDiscoveredException>(() => monitor.FindTopic("Other", "Other", "OtherTopic", false));
    }

    [Fact]
    public void ScannerCollectsTheTopicsOfEachScannedDomain()
    {
        Publish(Join(21), "A", "Point");
        Publish(Join(22), "B", "Text");
        // Domain 23 is never scanned, so topic C must not appear.
        Publish(Join(23), "C", "Point");
        DiscoveryScanner scanner = new DiscoveryScanner("1@localhost\n\n");
        // The list has to be set before Scan so that the found topics are collected into it.
        scanner.DiscoveredTopics = new List<DiscoveredTopic>();
        List<string> reported = new List<string>();
        scanner.TopicDiscovered += delegate(DiscoveredTopic topic)
        {
            // The lock keeps adds to the shared list serialized in case the event is raised from
            // more than one thread.
            lock (reported)
            {
                reported.Add(topic.TopicName);
            }
        };
        scanner.Scan(new[] { 21, 22 }, 1000);

        Assert.Equal(new[] { "A", "B" }, reported.OrderBy(n => n));
        Assert.Equal(new[] { "A", "B" }, scanner.DiscoveredTopics.Select(t => t.TopicName).OrderBy(n => n));
    }
}
