// Stand-in for the DDS middleware's .NET API: the builtin discovery topics, their readers and
// samples, sequences, and the return codes thrown as exceptions.
using System.Collections.Generic;

namespace DDS
{
    public class Retcode_NoData : System.Exception
    {
    }

    public class Retcode_Timeout : System.Exception
    {
    }

    public enum SampleStateKind
    {
        ANY_SAMPLE_STATE = 0xFFFF
    }

    public enum ViewStateKind
    {
        ANY_VIEW_STATE = 0xFFFF
    }

    public enum InstanceStateKind
    {
        ALIVE_INSTANCE_STATE = 1,
        NOT_ALIVE_DISPOSED_INSTANCE_STATE = 2,
        NOT_ALIVE_NO_WRITERS_INSTANCE_STATE = 4,
        ANY_INSTANCE_STATE = 0xFFFF
    }

    public class ResourceLimitsQosPolicy
    {
        public const int LENGTH_UNLIMITED = -1;
    }

    /// <summary>
    /// Equal handles are equal dictionary keys.
    /// </summary>
    public struct InstanceHandle_t
    {
        private readonly long value;

        internal InstanceHandle_t(long value)
        {
            this.value = value;
        }
    }

    public class SampleInfo
    {
        public InstanceHandle_t instance_handle;
        public bool valid_data;
        public InstanceStateKind instance_state;

        public void copy_from(SampleInfo other)
        {
            this.instance_handle = other.instance_handle;
            this.valid_data = other.valid_data;
            this.instance_state = other.instance_state;
        }
    }

    public class Sequence<T>
    {
        internal List<T> items = new List<T>();

        public int length
        {
            get { return this.items.Count; }
        }

        public T get_at(int i)
        {
            return this.items[i];
        }

        /// <summary>
        /// The max argument is ignored here. Only the length is set: default entries are added, or
        /// trailing ones removed. The middleware's sequence also takes max as its maximum.
        /// </summary>
        public void ensure_length(int length, int max)
        {
            while (this.items.Count < length)
            {
                this.items.Add(default(T));
            }
            this.items.RemoveRange(length, this.items.Count - length);
        }

        public void from_array(T[] array)
        {
            this.items = new List<T>(array);
        }
    }

    public class StringSeq : Sequence<string>
    {
    }

    public class ConditionSeq : Sequence<Condition>
    {
    }

    public class SampleInfoSeq : Sequence<SampleInfo>
    {
    }

    public class ParticipantBuiltinTopicData
    {
        /// <summary>
        /// The stand-in's participant samples carry no fields, so there is nothing to copy.
        /// </summary>
        public void copy_from(ParticipantBuiltinTopicData other)
        {
        }
    }

    /// <summary>
    /// What the publication and subscription samples tell of a data writer or data reader.
    /// </summary>
    public class EndpointBuiltinTopicData
    {
        public string topic_name;
        public string type_name;
        public TypeCode type_code;

        /// <summary>
        /// The type code is shared, not cloned: the stand-in's type codes cannot be changed.
        /// </summary>
        public void copy_from(EndpointBuiltinTopicData other)
        {
            this.topic_name = other.topic_name;
            this.type_name = other.type_name;
            this.type_code = other.type_code;
        }
    }

    public class PublicationBuiltinTopicData : EndpointBuiltinTopicData
    {
    }

    public class SubscriptionBuiltinTopicData : EndpointBuiltinTopicData
    {
    }

    public class ParticipantBuiltinTopicDataSeq : Sequence<ParticipantBuiltinTopicData>
    {
    }

    public class PublicationBuiltinTopicDataSeq : Sequence<PublicationBuiltinTopicData>
    {
    }

    public class SubscriptionBuiltinTopicDataSeq : Sequence<SubscriptionBuiltinTopicData>
    {
    }

    public class ParticipantBuiltinTopicDataTypeSupport
    {
        public const string PARTICIPANT_TOPIC_NAME = "DCPSParticipant";
    }

    public class PublicationBuiltinTopicDataTypeSupport
    {
        public const string PUBLICATION_TOPIC_NAME = "DCPSPublication";
    }

    public class SubscriptionBuiltinTopicDataTypeSupport
    {
        public const string SUBSCRIPTION_TOPIC_NAME = "DCPSSubscription";
    }

    /// <summary>
    /// Queues the builtin samples of one kind until they are taken.
    /// </summary>
    public class BuiltinDataReader<T> : DataReader where T : class
    {
        private readonly List<T> samples = new List<T>();
        private readonly List<SampleInfo> infos = new List<SampleInfo>();

        internal BuiltinDataReader() : base(null)
        {
        }

        internal override void write(object data, SampleInfo info)
        {
            T sample = data as T;
            if (sample == null)
            {
                return;
            }
            lock (this.samples)
            {
                this.samples.Add(sample);
                this.infos.Add(info);
            }
            this.statuscondition.wake();
        }

        internal override bool has_data()
        {
            lock (this.samples)
            {
                return this.samples.Count > 0;
            }
        }

        /// <summary>
        /// In this stub, max_samples and the three state masks are ignored. Every queued sample is
        /// appended to the given sequences, after anything already in them. The middleware instead
        /// loans its samples and filters them by those arguments.
        /// </summary>
        public void take(Sequence<T> data_seq, SampleInfoSeq info_seq, int max_samples,
            SampleStateKind sample_states, ViewStateKind view_states,
            InstanceStateKind instance_states)
        {
            lock (this.samples)
            {
                if (this.samples.Count == 0)
                {
                    throw new Retcode_NoData();
                }
                data_seq.items.AddRange(this.samples);
                info_seq.items.AddRange(this.infos);
                this.samples.Clear();
                this.infos.Clear();
            }
        }

        public void return_loan(Sequence<T> data_seq, SampleInfoSeq info_seq)
        {
            data_seq.items.Clear();
            info_seq.items.Clear();
        }
    }

    public class ParticipantBuiltinTopicDataDataReader :
        BuiltinDataReader<ParticipantBuiltinTopicData>
    {
    }

    public class PublicationBuiltinTopicDataDataReader :
        BuiltinDataReader<PublicationBuiltinTopicData>
    {
    }

    public class SubscriptionBuiltinTopicDataDataReader :
        BuiltinDataReader<SubscriptionBuiltinTopicData>
    {
    }
}
