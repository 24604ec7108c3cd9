using System.Collections.Generic;
using DDSUtil.DynamicData;
using DDS;

namespace DDSUtil.Builtin
{
    /// <summary> 
    /// Local representation of a Data Type discovered by the DiscoveryMonitor <p>
    /// Keeps a table of the discovered Topics (<see cref="DiscoveredTopic"/>) that use
    /// this type. <p>
    /// More than one type-codes can be associated with the same type. 
    /// </summary> 
    public class DiscoveredType
    {
        /// <summary> 
        /// table for the discovered topics 
        /// </summary> 
        private Dictionary<string, DiscoveredTopic> discoveredTopics;
        /// <summary>
        /// Every distinct type code seen for this type, from any topic; duplicates are skipped
        /// using List.Contains.
        /// </summary>
        private List<TypeCode> typeCodes;
        private string typeName;
        private TypeCode activeTypeCode;

        public string TypeName
        {
            get
            {
                return this.typeName;
            }
        }

        /// <summary> 
        /// constructor of this class 
        /// </summary> 
        internal DiscoveredType(string name)
        {
            this.discoveredTopics = new Dictionary<string, DiscoveredTopic>();
            this.typeCodes = new List<TypeCode>();
            this.activeTypeCode = null;
            this.typeName = name;
        }

        /// <summary> 
        /// Add topic to the local table. If this is the first time the topic is 
        /// discovered, a new DiscoveredTopic is created and returned. The type-code 
        /// is cloned and stored in the local collection of supported type-codes for 
        /// the type. If the topic was already discovered, only the cloned type-code 
        /// is stored and null is returned.
        /// </summary> 
        internal DiscoveredTopic AddTopic(string topic, TypeCode tc)
        {
            DiscoveredTopic discoveredTopic = null;
            if (discoveredTopics.ContainsKey(topic))
            {
                // For a topic already known, the clone is only added to the type codes and null is
                // returned; a null clone, as for new topics, is not stored.
                TypeCode clonedTypeCode = TypeCodeFactory.instance.clone_tc(tc);
                if (clonedTypeCode != null)
                {
                    AddTypeCode(clonedTypeCode);
                }
            }
            else
            {
                try {
                    if (tc == null) {
                        LogFile.WriteLine("Received NULL type code for topic " + topic, 
                            DiscoveryDebugLevel.SEVERE_WARNING);
                        throw new System.Exception("Received NULL typecode");
                    }
                    TypeCode clonedTypeCode = TypeCodeFactory.instance.clone_tc(tc);
                    if (clonedTypeCode == null) {
                        LogFile.WriteLine("Cloning type code for topic " + topic + " failed", 
                            DiscoveryDebugLevel.SEVERE_WARNING);
                        throw new System.Exception("clone_tc returned NULL");
                    }
                    LogFile.WriteLine("type code cloned: member count=" + 
                        clonedTypeCode.member_count(), DiscoveryDebugLevel.MONITORING_INFORMATION);

                    discoveredTopic = new DiscoveredTopic(topic, this);
                    // The topic is registered only after the type code has been validated and
                    // cloned, so a failure leaves no topic without a type code.
                    discoveredTopics.Add(topic, discoveredTopic);
                    AddTypeCode(clonedTypeCode);
                }
                catch (System.Exception e) 
                {
                    LogFile.WriteLine("Discovery: could not get typecode for " + topic + ":" + e,
                        DiscoveryDebugLevel.SEVERE_WARNING);
                    return null;
                }
            }
            return discoveredTopic;
        }

        /// <summary>
        /// Returns true when no type codes are stored, since the loop never runs.
        /// </summary>
        public bool AllVersionsUnbounded()
        {
            bool allUnbounded = true;
            
            foreach (TypeCode typeCode in typeCodes)
            {
                DynamicTypeDescription description = new DynamicTypeDescription(typeCode);
                if (!description.HasUnboundedMember())
                {
                    allUnbounded = false;
                    break;
                }
            }
            return allUnbounded;
        }

        public void AddTypeCode(TypeCode typeCode)
        {
            // Contains compares using TypeCode's Equals; whether two clones of the same type count
            // as equal depends on that implementation.
            if (!typeCodes.Contains(typeCode))
            {
                typeCodes.Add(typeCode);
            }
        }

        public ICollection<TypeCode> GetAvailableTypeCodes()
        {
            // Returns the live list, not a copy; changes by the caller affect this type.
            return typeCodes;
        }

        public TypeCode GetActiveTypeCode()
        {
            return activeTypeCode;
        }

        public void SetActiveTypeCode(TypeCode typeCode)
        {
            // The active type code can only be set once. Later attempts with a different code are
            // logged and ignored rather than thrown, and an equal code is silently accepted.
            if (activeTypeCode == null)
            {
                activeTypeCode = typeCode;
            }
            else if (!activeTypeCode.equal(typeCode))
            {
                LogFile.WriteLine("Attempting to change active typecode for type " +
                    typeName, DiscoveryDebugLevel.SEVERE_WARNING);
            }
        }

        public void UpdateActiveTypeCodeWithTypeCodeName(string typeCodeName)
        {
            foreach (TypeCode typeCode in this.typeCodes)
            {
                // The first type code with a matching name wins when several versions share a
                // name.
                if (typeCode.name().Equals(typeCodeName))
                {
                    SetActiveTypeCode(typeCode);
                    return;
                }
            }
            throw new System.Exception("Non-existent type-code used in updating " +
                "the active type-code for type " + this.TypeName);
        }

        public DiscoveredTopic GetDiscoveredTopic(string topic)
        {
            DiscoveredTopic discoveredTopic = null;
            if (discoveredTopics.TryGetValue(topic, out discoveredTopic))
            {
                return discoveredTopic;
            }
            // Thrown instead of returning null so FindTopic callers see a single failure path for
            // unknown topics.
            throw new TopicNotDiscoveredException(TypeName, topic);            
        }
        

        /// <summary> 
        ///  Returns the contents of the data type table for the logging facilities 
        /// </summary> 
        public override string ToString()
        {
            return this.TypeName + ": " + Util.CollectionToString(discoveredTopics);
        }

        internal ICollection<DiscoveredTopic> GetAllTopics()
        {
            // Live view of the dictionary's values; callers enumerating it while discovery adds
            // topics risk an exception unless they hold the monitor's lock.
            return discoveredTopics.Values;
        }
    } // end of DiscoveredType 
}
