// Stand-in for the DDS middleware's .NET API: participants, topics, data writers and data readers.
// Participants created in this process on the same domain id discover each other through their
// builtin readers; there is no network, and the peers given in the QoS are kept, not contacted.
using System.Collections.Generic;
using System.Threading;

namespace DDS
{
    public class DomainParticipantListener
    {
    }

    public class DataReaderListener
    {
    }

    public class DiscoveryQosPolicy
    {
        public StringSeq initial_peers = new StringSeq();
    }

    public class DomainParticipantQos
    {
        public DiscoveryQosPolicy discovery = new DiscoveryQosPolicy();
    }

    /// <summary>
    /// Anything the other participants of a domain hear of, under a handle unique in the process.
    /// </summary>
    public class Entity
    {
        private static long lastHandle;

        internal readonly InstanceHandle_t handle;
        internal readonly object builtin_data;

        internal Entity(object builtinData)
        {
            this.handle = new InstanceHandle_t(Interlocked.Increment(ref lastHandle));
            this.builtin_data = builtinData;
        }
    }

    public class Topic
    {
        internal readonly string topic_name;
        internal readonly string type_name;
        internal readonly TypeCode type_code;

        internal Topic(string topicName, string typeName, TypeCode typeCode)
        {
            this.topic_name = topicName;
            this.type_name = typeName;
            this.type_code = typeCode;
        }
    }

    public class DataWriter : Entity
    {
        internal DataWriter(PublicationBuiltinTopicData data) : base(data)
        {
        }
    }

    public class DataReader : Entity
    {
        private readonly StatusCondition condition;

        internal DataReader(object builtinData) : base(builtinData)
        {
            this.condition = new StatusCondition(this);
        }

        public StatusCondition statuscondition
        {
            get { return this.condition; }
        }

        /// <summary>
        /// Readers from create_datareader ignore every write and never have data, so no user
        /// samples pass between participants in this stub. The middleware delivers the samples of
        /// matching writers.
        /// </summary>
        internal virtual void write(object data, SampleInfo info)
        {
        }

        internal virtual bool has_data()
        {
            return false;
        }
    }

    public class Subscriber
    {
        private readonly Dictionary<string, DataReader> readers = new Dictionary<string, DataReader>();

        internal Subscriber()
        {
            this.readers.Add(ParticipantBuiltinTopicDataTypeSupport.PARTICIPANT_TOPIC_NAME,
                new ParticipantBuiltinTopicDataDataReader());
            this.readers.Add(PublicationBuiltinTopicDataTypeSupport.PUBLICATION_TOPIC_NAME,
                new PublicationBuiltinTopicDataDataReader());
            this.readers.Add(SubscriptionBuiltinTopicDataTypeSupport.SUBSCRIPTION_TOPIC_NAME,
                new SubscriptionBuiltinTopicDataDataReader());
        }

        public DataReader lookup_datareader(string topic_name)
        {
            DataReader reader;
            this.readers.TryGetValue(topic_name, out reader);
            return reader;
        }

        /// <summary>
        /// Hands a builtin sample to the reader of its kind.
        /// </summary>
        internal void deliver(object data, SampleInfo info)
        {
            foreach (DataReader reader in this.readers.Values)
            {
                reader.write(data, info);
            }
        }
    }

    public class DomainParticipant : Entity
    {
        internal readonly int domain_id;
        internal DomainParticipantQos qos;
        /// <summary>
        /// Its data writers and data readers, guarded by the factory's lock.
        /// </summary>
        internal readonly List<Entity> entities = new List<Entity>();
        private readonly Subscriber subscriber = new Subscriber();

        internal DomainParticipant(int domainId, DomainParticipantQos qos) :
            base(new ParticipantBuiltinTopicData())
        {
            this.domain_id = domainId;
            this.qos = qos;
        }

        public Subscriber builtin_subscriber
        {
            get { return this.subscriber; }
        }

        /// <summary>
        /// Nothing is registered or checked here: any type name is accepted, and the type code
        /// travels with the topic. The middleware requires the type to be registered under
        /// type_name first.
        /// </summary>
        public Topic create_topic(string topic_name, string type_name, TypeCode type_code)
        {
            return new Topic(topic_name, type_name, type_code);
        }

        public DataWriter create_datawriter(Topic topic)
        {
            PublicationBuiltinTopicData data = new PublicationBuiltinTopicData();
            this.describe(data, topic);
            DataWriter writer = new DataWriter(data);
            this.announce(writer);
            return writer;
        }

        public DataReader create_datareader(Topic topic)
        {
            SubscriptionBuiltinTopicData data = new SubscriptionBuiltinTopicData();
            this.describe(data, topic);
            DataReader reader = new DataReader(data);
            this.announce(reader);
            return reader;
        }

        public void set_qos(DomainParticipantQos qos)
        {
            this.qos = qos;
            DomainParticipantFactory.get_instance().tell(this, this,
                InstanceStateKind.ALIVE_INSTANCE_STATE);
        }

        private void describe(EndpointBuiltinTopicData data, Topic topic)
        {
            data.topic_name = topic.topic_name;
            data.type_name = topic.type_name;
            data.type_code = TypeCodeFactory.instance.clone_tc(topic.type_code);
        }

        private void announce(Entity entity)
        {
            DomainParticipantFactory factory = DomainParticipantFactory.get_instance();
            lock (factory)
            {
                this.entities.Add(entity);
                factory.tell(this, entity, InstanceStateKind.ALIVE_INSTANCE_STATE);
            }
        }

        /// <summary>
        /// Queues a builtin sample about an entity of another participant.
        /// </summary>
        internal void hear(Entity entity, InstanceStateKind state)
        {
            SampleInfo info = new SampleInfo();
            info.instance_handle = entity.handle;
            info.instance_state = state;
            info.valid_data = state == InstanceStateKind.ALIVE_INSTANCE_STATE;
            this.subscriber.deliver(entity.builtin_data, info);
        }
    }

    public class DomainParticipantFactory
    {
        private static readonly DomainParticipantFactory factory = new DomainParticipantFactory();

        /// <summary>
        /// The participants of each domain id, guarded by the factory's lock.
        /// </summary>
        private readonly Dictionary<int, List<DomainParticipant>> domains =
            new Dictionary<int, List<DomainParticipant>>();

        public static DomainParticipantFactory get_instance()
        {
            return factory;
        }

        public void get_default_participant_qos(DomainParticipantQos qos)
        {
            qos.discovery = new DiscoveryQosPolicy();
        }

        /// <summary>
        /// Discovery here is immediate and in-process. The new participant's builtin readers get
        /// the existing participants and endpoints before this returns. The middleware discovers
        /// asynchronously over the network.
        /// </summary>
        public DomainParticipant create_participant(int domainId, DomainParticipantQos qos,
            DomainParticipantListener listener, StatusMask mask)
        {
            DomainParticipant participant = new DomainParticipant(domainId, qos);
            lock (this)
            {
                List<DomainParticipant> others;
                if (!this.domains.TryGetValue(domainId, out others))
                {
                    others = new List<DomainParticipant>();
                    this.domains.Add(domainId, others);
                }
                foreach (DomainParticipant other in others)
                {
                    participant.hear(other, InstanceStateKind.ALIVE_INSTANCE_STATE);
                    foreach (Entity entity in other.entities)
                    {
                        participant.hear(entity, InstanceStateKind.ALIVE_INSTANCE_STATE);
                    }
                    other.hear(participant, InstanceStateKind.ALIVE_INSTANCE_STATE);
                }
                others.Add(participant);
            }
            return participant;
        }

        /// <summary>
        /// This stub deletes a participant that still owns writers and readers, and announces each
        /// as disposed. The middleware refuses with a precondition error until its contained
        /// entities are deleted.
        /// </summary>
        public void delete_participant(DomainParticipant participant)
        {
            lock (this)
            {
                this.domains[participant.domain_id].Remove(participant);
                this.tell(participant, participant,
                    InstanceStateKind.NOT_ALIVE_DISPOSED_INSTANCE_STATE);
                foreach (Entity entity in participant.entities)
                {
                    this.tell(participant, entity,
                        InstanceStateKind.NOT_ALIVE_DISPOSED_INSTANCE_STATE);
                }
            }
        }

        /// <summary>
        /// Tells every other participant of the owner's domain about one of the owner's entities.
        /// </summary>
        internal void tell(DomainParticipant owner, Entity entity, InstanceStateKind state)
        {
            lock (this)
            {
                foreach (DomainParticipant other in this.domains[owner.domain_id])
                {
                    if (other != owner)
                    {
                        other.hear(entity, state);
                    }
                }
            }
        }
    }
}
