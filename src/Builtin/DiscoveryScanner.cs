using System.Collections.Generic;
using System.Threading;
using DDS;

namespace DDSUtil.Builtin
{
    public class TopicNotDiscoveredException : System.Exception
    {
        public TopicNotDiscoveredException(string type, string topic) :
            base("Topic " + topic + " (type " + type + ") not discovered")
        {
        }
    }

    /// <summary>
    /// Discover all topics on a network by joining multiple domains
    /// </summary>
    public class DiscoveryScanner
    {
        /// <summary>
        /// This event will be raised whenever a new unique topic is discovered in any of the domains
        /// Essentially, if identical topics are discovered in multiple domains, this event is raised
        /// only once per topic
        /// </summary>
        public TopicDiscoveryEvent TopicDiscovered;

        /// <summary>
        /// Keeps track of all threads spawned per domain discovery
        /// </summary>
        private class ThreadTask
        {
            /// <summary>
            /// domain id where we want to discover. seed this variable in the constructor.
            /// </summary>
            public int domainId;
            /// <summary>
            /// the collection of topics found in this domain (is set upon return from the DiscoveryMonitor
            /// </summary>
            public ICollection<DiscoveredTopic> discoveredTopics;

            /// <summary>
            /// discoveredTopics stays null until the domain's monitor has finished and filled it
            /// in.
            /// </summary>
            public ThreadTask(int id)
            {
                this.domainId = id;
            }
        }

        /// <summary>
        /// The peer hosts used to join a multiple domain scan
        /// </summary>
        private string peerHosts = null;

        /// <summary>
        /// the collection of all topics found in all domains
        /// </summary>
        private ICollection<DiscoveredTopic> result;

        /// <summary>
        /// number of domain discoveries that have not completed yet
        /// </summary>
        private int threads;

        /// <summary>
        /// The collection of all discovered topics. This property can also be
        /// used to seed topics prior to launching a discovery, such that only
        /// missing topics will appear in this collection
        /// </summary>
        public ICollection<DiscoveredTopic> DiscoveredTopics
        {
            get { return result; }
            set { result = value; }
        }

        /// <summary>
        /// Construct a discovery scanner using a list of peer hosts
        /// </summary>
        /// <param name="peerHosts">string containing a list of peer hosts in a format that RTI DDS understands</param>
        /// <example>                
        /// string peerHosts = "1@somepeer.example\n" +
        //                     "1@192.168.0.255\n";
        /// </example>               
        public DiscoveryScanner(string peerHosts)
        {            
            this.peerHosts = peerHosts;
            // Sets the limit for the whole process's ThreadPool, not just this scanner, and does
            // so each time a scanner is constructed.
            ThreadPool.SetMaxThreads(5, 5);
        }

        /// <summary>
        /// Scan each domain on a pool thread for scanTime milliseconds; returns once every domain
        /// has completed. DiscoveredTopics must be set first.
        /// </summary>
        public void Scan(int[] domainIds, int scanTime)
        {
            foreach (int domainId in domainIds)
            {
                ThreadTask task = new ThreadTask(domainId);
                lock (this)
                {
                    threads++;
                }
                ThreadPool.QueueUserWorkItem(delegate { this.ScanDomain(task, scanTime); });
            }
            lock (this)
            {
                while (threads > 0)
                {
                    Monitor.Wait(this);
                }
            }
        }

        /// <summary>
        /// Joins the task's domain with the peer hosts and keeps the topics that a DiscoveryMonitor
        /// finds there in scanTime milliseconds.
        /// </summary>
        private void ScanDomain(ThreadTask task, int scanTime)
        {
            DomainParticipantFactory factory = DomainParticipantFactory.get_instance();
            DomainParticipantQos qos = new DomainParticipantQos();
            factory.get_default_participant_qos(qos);
            // one peer host a line, blank lines skipped
            string[] peers = peerHosts.Split('\n',
                System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            qos.discovery.initial_peers.ensure_length(peers.Length, peers.Length);
            qos.discovery.initial_peers.from_array(peers);

            DomainParticipant participant = factory.create_participant(
                task.domainId, qos, null, StatusMask.STATUS_MASK_NONE);
            DiscoveryMonitor dm = new DiscoveryMonitor(participant, null);
            dm.NewTopicDiscovered += dm_NewTopicDiscovered;
            dm.Start();
            Thread.Sleep(scanTime);
            dm.Stop();
            task.discoveredTopics = dm.GetAllDiscoveryTopics();
            factory.delete_participant(participant);
            DiscoveryCompleted(task);
        }

        /// <summary>
        /// Callback invoked by the DiscoveryMonitor when a new _unique_ topic appears 
        /// This callback chains the event to the TopicDiscovered event of this class
        /// </summary>
        /// <param name="newTopic">the new topic discovered in one of the domains</param>
        private void dm_NewTopicDiscovered(DiscoveredTopic newTopic)
        {
            // The handler is invoked on the calling monitor's thread; an exception from it reaches
            // AddTypeToTable, which logs it.
            if (TopicDiscovered != null)
            {
                TopicDiscovered(newTopic);
            }
        }

        /// <summary>
        /// Thread entry, invoked when the discovery scan for one particular domain has finished.
        /// </summary>
        /// <param name="task"></param>
        private void DiscoveryCompleted(ThreadTask task)
        {
            lock (this)
            {
                // threads and result are changed together under the scanner's lock, because
                // completions for different domains can arrive on different threads. result must
                // be set through DiscoveredTopics first or AddCollection receives null.
                threads--;
                Util.AddCollection<DiscoveredTopic>(this.result, task.discoveredTopics);  // add to results
                Monitor.PulseAll(this);
            }
        }
    }
}
