using System.Collections.Generic;
using System.Threading;
using DDSUtil.DynamicData;
using DDS;

namespace DDSUtil.Builtin
{
    /// <summary> 
    /// Monitors the builtin publication, subscription and participant topics and keeps
    /// track of the discovered types, topics and instances
    /// </summary> 
    public class DiscoveryMonitor
    {
        // <summary name="discoveredTypes"> 
        // discoveredTypes table holds the discovered types using types name as the key 
        // </summary> 
        private Dictionary<string, DiscoveredType> discoveredTypes;

        // <summary name="xmlTypes"> 
        // xmlTypes holds the types created from XML using types name as the key 
        // </summary> 
        private Dictionary<string, DiscoveredType> xmlTypes;

        // <summary name="instanceTable"> 
        // instanceTable holds the instances that are already discovered 
        // all other builtin readers share this table 
        // </summary> 
        private Dictionary<InstanceHandle_t, Pair<object, SampleInfo>> instanceTable;

        // <summary name="OtherFieldDeclarations"> 
        // these are the entities and the thread used by the discovery monitoring 
        // </summary> 
        private DomainParticipant participant;
        /// <summary>
        /// TypeLibrary used only by FindTypeCode lookups in FindTopic when a type has not been
        /// discovered and the caller asks to fall back to XML definitions.
        /// </summary>
        private TypeLibrary typeLibrary;
        private PublicationBuiltinTopicDataDataReader pubBuiltinReader;
        private SubscriptionBuiltinTopicDataDataReader subBuiltinReader;
        private ParticipantBuiltinTopicDataDataReader partBuiltinReader;
        private WaitSet waitSet;
        /// <summary>
        /// Guard condition attached to the waitset so Stop can wake the loop from a blocked wait
        /// without waiting for the timeout.
        /// </summary>
        private GuardCondition forceExitGuardCondition;
        private Thread thread;
        private bool keepLooping;
        /// <summary>
        /// Held by the monitor thread while it processes samples and by FindTopic and
        /// GetAllDiscoveryTopics, so the type tables are never read while the thread is updating
        /// them.
        /// </summary>
        private object threadAwakeLock;

        // <summary name="NewTopicDiscoveredEventsRelatedDeclarations"> 
        // these are event notifiers that can be attached by applications/utilities that 
        // want to be notified of occurences of these events. For instance, the UI subscribes 
        // to the new topic event so it can list that new topic in the GUI 
        // </summary> 
        public event TopicDiscoveryEvent NewTopicDiscovered;
        /// <summary>
        /// Backing delegate for NewEntityDiscovered; kept separate so the public add accessor can
        /// replay existing instances to each new subscriber.
        /// </summary>
        event EntityDiscoveryEvent newEntityDiscovered;

        // <summary> 
        // Notify existing instances upon new subscription for this event 
        // </summary> 
        public event EntityDiscoveryEvent NewEntityDiscovered
        {
            add
            {
                // Make sure that there are no dispose of instances while we notify 
                // existing instances 
                lock (instanceTable)
                {
                    // Subscribing and replaying happen under the instanceTable lock, so no
                    // instance is added or removed between the two steps; the new handler sees
                    // every known instance exactly once, either in the replay or later from
                    // UpdateInstanceTable.
                    this.newEntityDiscovered += value;
                    NotifyExistingInstances(value);
                }
            }
            remove
            {
                // Removal takes no lock, so a handler may still be invoked once by a notification
                // already in progress on the monitor thread.
                this.newEntityDiscovered -= value;
            }
        }
        public event EntityDiscoveryEvent EntityUpdateReceived;
        public event EntityDiscoveryEvent NotAliveEntityDiscovered;

        /// <summary> 
        ///  This is the constructor of the DiscoveryMonitor  
        /// </summary> 
        public DiscoveryMonitor(DomainParticipant participant, TypeLibrary typeLibrary)
        {
            this.participant = participant;
            this.typeLibrary = typeLibrary;
            this.discoveredTypes = new Dictionary<string, DiscoveredType>();
            this.xmlTypes = new Dictionary<string, DiscoveredType>();
            this.threadAwakeLock = new object();
            this.instanceTable =
                    new Dictionary<InstanceHandle_t, Pair<object, SampleInfo>>();
        }

        /// <summary> 
        ///  This method starts the monitoring of DCPS_PUBLICATION, 
        ///  DCPS_SUBSCRIPTION, and DCPS_PARTICIPANT 
        /// </summary> 
        public void Start()
        {
            // The builtin readers are looked up rather than created, so they must already exist on
            // the participant's builtin subscriber; a missing reader yields null and the
            // statuscondition access below fails.
            Subscriber builtinSubscriber = participant.builtin_subscriber;
            // <comment attributes="SampleSubscriberCode"> 
            // get the builtin reader for DCPSPublication, DCPSSubscriptiona, and DCPSParticipant 
            // </comment> 
            this.pubBuiltinReader = (DDS.PublicationBuiltinTopicDataDataReader)
                builtinSubscriber.lookup_datareader
                (
                    DDS.PublicationBuiltinTopicDataTypeSupport.
                    PUBLICATION_TOPIC_NAME
                );

            this.subBuiltinReader = (DDS.SubscriptionBuiltinTopicDataDataReader)
                builtinSubscriber.lookup_datareader
                (
                    DDS.SubscriptionBuiltinTopicDataTypeSupport.
                    SUBSCRIPTION_TOPIC_NAME
                );

            this.partBuiltinReader = (DDS.ParticipantBuiltinTopicDataDataReader)
                builtinSubscriber.lookup_datareader
                (
                    DDS.ParticipantBuiltinTopicDataTypeSupport.PARTICIPANT_TOPIC_NAME
                );

            // <comment attributes="SampleSubscriberCode"> 
            // create a waitset and attach the guard condition used to stop the thread 
            // </comment> 
            this.waitSet = new WaitSet();
            this.forceExitGuardCondition = new GuardCondition();
            // The guard condition is attached first; when it is triggered it appears in the active
            // conditions and ends processing of that batch.
            this.waitSet.attach_condition(this.forceExitGuardCondition);

            // <comment attributes="driver"> 
            // attach a status condition for all readers to this waitset 
            // </comment> 
            StatusCondition pubStatusCondition = this.pubBuiltinReader.statuscondition;
            // Only data available is enabled: the loop takes data and resets no other status, so
            // another enabled status would keep the waitset triggered. ReadNewData still tolerates
            // an empty take through Retcode_NoData.
            pubStatusCondition.enabled_statuses = StatusMask.DATA_AVAILABLE_STATUS;
            this.waitSet.attach_condition(pubStatusCondition);
            StatusCondition subStatusCondition = this.subBuiltinReader.statuscondition;
            subStatusCondition.enabled_statuses = StatusMask.DATA_AVAILABLE_STATUS;
            this.waitSet.attach_condition(subStatusCondition);
            StatusCondition partStatusCondition = this.partBuiltinReader.statuscondition;
            partStatusCondition.enabled_statuses = StatusMask.DATA_AVAILABLE_STATUS;
            this.waitSet.attach_condition(partStatusCondition);

            // Set before the thread starts so the loop does not see a false value and exit
            // straight away.
            this.keepLooping = true;
            this.thread = new Thread(new ThreadStart(this.Loop));
            this.thread.Name = "DiscoveryMonitor";
            this.thread.Start();
            LogFile.WriteLine("DiscoveryMonitor Started",
                    DiscoveryDebugLevel.IMPORTANT_INFORMATION);
        }
        public void Stop()
        {
            if (this.thread != null)
            {
                lock (this.threadAwakeLock)
                {
                    // Cleared under threadAwakeLock, which the loop holds between waits, so the
                    // flag change cannot land while a batch is being processed and the loop checks
                    // it right after releasing and retaking the lock.
                    this.keepLooping = false;
                    // Wakes the loop if it is blocked in waitSet.wait; otherwise it could stay
                    // blocked for up to the 200 second timeout before seeing keepLooping.
                    this.forceExitGuardCondition.trigger_value = true;
                    System.Threading.Monitor.PulseAll(this.threadAwakeLock);
                }
                // Joined outside the lock because the loop has to reacquire threadAwakeLock to
                // finish; joining while holding it would deadlock.
                this.thread.Join();
                // Fields are cleared only after Join, so the loop thread never sees a null waitset
                // or reader; Start can then be called again to build new ones.
                this.thread = null;
                this.forceExitGuardCondition = null;
                this.waitSet = null;
                this.pubBuiltinReader = null;
                this.subBuiltinReader = null;
                this.partBuiltinReader = null;
                LogFile.WriteLine("DiscoveryMonitor stopped",
                        DiscoveryDebugLevel.IMPORTANT_INFORMATION);
            }
        }

        /// <summary> 
        /// main loop that waits on the waitset and reads the new data of the 
        /// builtin readers until the monitor is stopped 
        /// </summary> 
        protected void Loop()
        {
            try
            {
                ConditionSeq condSeq = new ConditionSeq();
                Duration_t waitTime = new Duration_t();
                // 200 second timeout; a timeout raises Retcode_Timeout, which is caught inside the
                // loop, and the wait starts again.
                waitTime.sec = 200;
                waitTime.nanosec = 0;

                // The first wait happens outside the lock, so FindTopic and other callers are not
                // blocked while the thread is idle; a timeout leaves condSeq empty and the loop
                // waits again.
                try
                {
                    this.waitSet.wait(condSeq, waitTime);
                }
                catch (Retcode_Timeout)
                {
                }

                // The lock is held while the returned conditions are processed, which keeps the
                // type tables consistent for readers that take the same lock.
                System.Threading.Monitor.Enter(this.threadAwakeLock);

                while (this.keepLooping)
                {
                    try
                    {
                        for (int i = 0; i < condSeq.length; ++i)
                        {
                            Condition cond = condSeq.get_at(i);
                            if (cond is StatusCondition)
                            {
                                DataReader reader = (DataReader)((StatusCondition)cond).entity;
                                this.ReadNewData(reader);
                            }
                            else if (cond == forceExitGuardCondition)
                            {
                                // Stops processing the rest of this batch; the loop itself ends
                                // only when keepLooping has been cleared by Stop.
                                break;
                            }
                        }
                        // Released before waiting so Stop and the query methods can take the lock
                        // while the thread is blocked.
                        System.Threading.Monitor.Exit(this.threadAwakeLock);
                        this.waitSet.wait(condSeq, waitTime);
                        System.Threading.Monitor.Enter(this.threadAwakeLock);
                    }
                    catch (Retcode_Timeout)
                    {
                        // Retcode_Timeout comes from the wait, which runs after Exit, so the lock
                        // is retaken here to keep the Enter/Exit pairing balanced for the next
                        // iteration or for the final Exit.
                        System.Threading.Monitor.Enter(this.threadAwakeLock);
                    }
                }
                System.Threading.Monitor.Exit(this.threadAwakeLock);
            }
            catch (System.Exception ex)
            {
                // Any other exception ends the thread after logging it; monitoring stops until
                // Stop and Start are called again. The lock is released, so they and the queries
                // do not block.
                if (System.Threading.Monitor.IsEntered(this.threadAwakeLock))
                {
                    System.Threading.Monitor.Exit(this.threadAwakeLock);
                }
                LogFile.WriteException("Critical EXCEPTION in DiscoveryMonitor thread: ", ex);
            }
        }

        /// <summary>
        /// Looks up a topic, trying XML-defined types first and then discovered ones. If the type
        /// is unknown and createFromXmlIfFound is set, the type code named typeCodeName is loaded
        /// from the TypeLibrary and registered as an XML type. Otherwise
        /// TopicNotDiscoveredException is thrown, also when the type is known but the topic is not.
        /// </summary>
        public DiscoveredTopic FindTopic(string type, string typeCodeName, string topic,
            bool createFromXmlIfFound)
        {
            // Takes the monitor thread's lock so the tables are not changed by discovery during
            // the lookup.
            lock (threadAwakeLock)
            {
                DiscoveredType dt = null;
                if (xmlTypes.TryGetValue(type, out dt))
                {
                    return dt.GetDiscoveredTopic(topic);
                }
                else if (discoveredTypes.TryGetValue(type, out dt))
                {
                    return dt.GetDiscoveredTopic(topic);
                }
                else {
                    if (createFromXmlIfFound)
                    {
                        TypeCode typeCode = typeLibrary.FindTypeCode(typeCodeName);
                        // Can return null when the library has no such type code or cloning fails,
                        // so callers must handle a null result as well as the exception.
                        return AddTypeToTable(typeCode, type, topic, true);               
                    }
                    else {
                        throw new TopicNotDiscoveredException(type, topic);
                    }
                }
            } 
        }

        /// <summary> 
        /// unread data is available in one of the readers 
        /// </summary> 
        private void ReadNewData(DataReader reader) 
        {
            // Readers are matched by reference to the ones saved in Start; a reader not matching
            // any of them is ignored.
            if (this.partBuiltinReader == reader)
            {
                LogFile.WriteLine("participant builtin data available", 
                        DiscoveryDebugLevel.MONITORING_INFORMATION);

                ParticipantBuiltinTopicDataSeq dataSeq = new ParticipantBuiltinTopicDataSeq();
                SampleInfoSeq infoSeq = new SampleInfoSeq();
                try
                {
                    // take, not read, removes the samples from the reader cache, so each sample is
                    // processed only once. Instance tracking relies on instanceTable rather than
                    // on reader state.
                    this.partBuiltinReader.take(
                        dataSeq,
                        infoSeq,
                        ResourceLimitsQosPolicy.LENGTH_UNLIMITED,
                        SampleStateKind.ANY_SAMPLE_STATE,
                        ViewStateKind.ANY_VIEW_STATE,
                        InstanceStateKind.ANY_INSTANCE_STATE);
                    for (int i = 0; i < dataSeq.length; ++i)
                    {
                        // Participant samples only feed the instance table; participants carry no
                        // type or topic to record. The sample is copied, as its SampleInfo is,
                        // because the original belongs to the loaned sequence.
                        ParticipantBuiltinTopicData data = new ParticipantBuiltinTopicData();
                        data.copy_from(dataSeq.get_at(i));
                        this.UpdateInstanceTable(data, infoSeq.get_at(i));
                    }
                    // The loan is returned only on success; an exception thrown by take other than
                    // NoData propagates to the Loop handler.
                    this.partBuiltinReader.return_loan(dataSeq, infoSeq);
                }
                catch (Retcode_NoData)
                {
                }
            }
            else if (this.pubBuiltinReader == reader) 
            {
                LogFile.WriteLine("publication builtin data available",
                        DiscoveryDebugLevel.MONITORING_INFORMATION);

                PublicationBuiltinTopicDataSeq dataSeq = new
                        PublicationBuiltinTopicDataSeq();

                SampleInfoSeq infoSeq = new SampleInfoSeq();
                try
                {
                    this.pubBuiltinReader.take(
                        dataSeq,
                        infoSeq,
                        ResourceLimitsQosPolicy.LENGTH_UNLIMITED,
                        SampleStateKind.ANY_SAMPLE_STATE,
                        ViewStateKind.ANY_VIEW_STATE,
                        InstanceStateKind.ANY_INSTANCE_STATE);

                    for (int i = 0; i < dataSeq.length; ++i)
                    {
                        // Copied out of the loaned sequence, which is returned after the batch.
                        PublicationBuiltinTopicData data = new PublicationBuiltinTopicData();
                        data.copy_from(dataSeq.get_at(i));
                        SampleInfo info = infoSeq.get_at(i);

                        this.UpdateInstanceTable(data, info);
                        // Samples without valid data, such as dispose or unregister notifications,
                        // still update the instance table but carry no topic or type to record.
                        if (info.valid_data)
                        {
                            this.UpdateTypeTable(data);
                        }
                    }
                    this.pubBuiltinReader.return_loan(dataSeq, infoSeq);
                }
                catch (DDS.Retcode_NoData)
                {
                }
            }
            else if (this.subBuiltinReader == reader)
            {
                LogFile.WriteLine("subscription builtin data available",
                        DiscoveryDebugLevel.MONITORING_INFORMATION);

                SubscriptionBuiltinTopicDataSeq dataSeq = new
                    SubscriptionBuiltinTopicDataSeq();
                SampleInfoSeq infoSeq = new SampleInfoSeq();
                try
                {
                    this.subBuiltinReader.take(
                        dataSeq,
                        infoSeq,
                        ResourceLimitsQosPolicy.LENGTH_UNLIMITED,
                        SampleStateKind.ANY_SAMPLE_STATE,
                        ViewStateKind.ANY_VIEW_STATE,
                        InstanceStateKind.ANY_INSTANCE_STATE);
                    for (int i = 0; i < dataSeq.length; ++i)
                    {
                        SubscriptionBuiltinTopicData data = new SubscriptionBuiltinTopicData();
                        data.copy_from(dataSeq.get_at(i));
                        SampleInfo info = infoSeq.get_at(i);
                        this.UpdateInstanceTable(data, info);

                        if (info.valid_data)
                        {
                            this.UpdateTypeTable(data);
                        }
                    }
                    this.subBuiltinReader.return_loan(dataSeq, infoSeq);
                }
                catch (Retcode_NoData)
                {
                }
            }
        }

        /// <summary>
        /// Records the type and topic from a publication or subscription sample. A missing or
        /// TC_NULL type code is reduced to null, in which case AddTypeToTable records nothing.
        /// </summary>
        private void UpdateTypeTable(object data) 
        {
            TypeCode typeCode = null;
            string type = null;
            string topic = null;

            if (data is PublicationBuiltinTopicData) 
            {
                PublicationBuiltinTopicData pData = (PublicationBuiltinTopicData)data;
                typeCode = pData.type_code;
                type = pData.type_name;
                topic = pData.topic_name;
                LogFile.WriteLine("Discovered publication (Topic= " + topic + ", Type=" +
                    type + ")", DiscoveryDebugLevel.MONITORING_INFORMATION); 
            } 
            else if (data is SubscriptionBuiltinTopicData) 
            {                
                SubscriptionBuiltinTopicData sData = (SubscriptionBuiltinTopicData)data;
                typeCode = sData.type_code;
                type = sData.type_name;
                topic = sData.topic_name;
                LogFile.WriteLine("Discovered subscription (Topic= " + topic + ", Type=" +
                    type + ")", DiscoveryDebugLevel.MONITORING_INFORMATION); 
            } 
            try
            {
                // The equal call is inside try because type_code may be null when the remote side
                // did not send one; the resulting exception is logged the same way as TC_NULL.
                if (typeCode.equal(TypeCode.TC_NULL))
                {
                    LogFile.WriteLine("Discovery: TC_NULL typecode for topic: " + topic +
                            " type: " + type, DiscoveryDebugLevel.SEVERE_WARNING);
                    typeCode = null;
                } 
            }
            catch (System.Exception) 
            {
                LogFile.WriteLine("Discovery: cannot get typecode for topic: " + topic +
                    " type: " + type, DiscoveryDebugLevel.SEVERE_WARNING);
                typeCode = null;
            }
            AddTypeToTable(typeCode, type, topic, false);
        }
        /// <summary>
        /// Adds a topic under its type in either the XML or the discovered table, creating the type
        /// entry on first use. NewTopicDiscovered is raised only for discovered, not XML, topics
        /// and only when the topic is new, since AddTopic returns null for known topics.
        /// </summary>
        public DiscoveredTopic AddTypeToTable(TypeCode typeCode, string type,
                string topic, bool xml)
        {
            if (typeCode != null)
            {
                Dictionary<string, DiscoveredType> table = xml ? xmlTypes : discoveredTypes;
                DiscoveredType dt = null;
                if (!table.TryGetValue(type, out dt))
                {
                    dt = new DiscoveredType(type);
                    table.Add(type, dt);
                }
                DiscoveredTopic dtopic = dt.AddTopic(topic, typeCode);
                if (!xml && dtopic != null && NewTopicDiscovered != null)
                {
                    try
                    {
                        // A handler exception is logged and swallowed so one faulty listener
                        // cannot stop the monitor thread.
                        NewTopicDiscovered(dtopic);
                    }
                    catch (System.Exception e)
                    {
                        LogFile.WriteException("Unexpected exception was thrown: ", e);
                    }
                }
                return dtopic;
            }
            else 
            {
                return null;
            }
        }

        /// <summary> 
        /// update the table which stores the instances that are already known 
        /// </summary> 
        private void UpdateInstanceTable(object data, SampleInfo info)
        {
            try
            {
                try 
                {
                    lock (instanceTable)
                    {
                        // The SampleInfo is copied because the original belongs to the loaned
                        // sequence, which is returned after the batch.
                        SampleInfo infocopy = new SampleInfo();
                        infocopy.copy_from(info);
                        instanceTable.Add(infocopy.instance_handle,
                            new Pair<object, SampleInfo>(data, infocopy));
                    }
                    LogFile.WriteLine("New Instance Received ", 
                            DiscoveryDebugLevel.MONITORING_INFORMATION);
                    // Called outside the lock, so a subscriber added concurrently through
                    // NewEntityDiscovered may see this instance twice: once in its replay and once
                    // here.
                    if (newEntityDiscovered != null)
                    {
                        try
                        {
                            newEntityDiscovered(data, info);
                        }
                        catch (System.Exception e)
                        {
                            LogFile.WriteException("Unexpected exception was thrown ", e);
                        }
                    }
                }
                catch (System.ArgumentException)
                {
                    if (info.instance_state ==
                            InstanceStateKind.NOT_ALIVE_DISPOSED_INSTANCE_STATE ||
                        info.instance_state == 
                            InstanceStateKind.NOT_ALIVE_NO_WRITERS_INSTANCE_STATE)
                    {
                        lock (instanceTable)
                        {
                            // Listeners are notified before removal and while still holding the
                            // lock, so the replay in NotifyExistingInstances cannot run between
                            // the two steps.
                            if (NotAliveEntityDiscovered != null)
                            {
                                try
                                {
                                    NotAliveEntityDiscovered(data, info);
                                }
                                catch (System.Exception ex)
                                {
                                    LogFile.WriteException("Unexpected exception was thrown ", ex);
                                }
                            }
                            // Removing the handle means a later sample for it is treated as a new
                            // instance again.
                            instanceTable.Remove(info.instance_handle);
                        }
                        LogFile.WriteLine("Not Alive instance received",
                                DiscoveryDebugLevel.MONITORING_INFORMATION);
                    }
                    else if (EntityUpdateReceived != null)
                    {
                        try
                        {
                            EntityUpdateReceived(data, info);
                        }
                        catch (System.Exception e)
                        {
                            LogFile.WriteException("Unexpected exception was thrown ", e);
                        }
                        LogFile.WriteLine("Repeated instance received ",
                                DiscoveryDebugLevel.MONITORING_INFORMATION);
                    }
                }
            }
            catch (System.Exception exception)
            {
                LogFile.WriteException("Exception: ", exception);
            }
        }   

        /// <summary> 
        /// notify the application about the instances that were already in the table 
        /// in order to make sure that there are no others threads that are modifying 
        /// the structure while we are noyifying, the monitoring portion is locked 
        /// out 
        /// </summary> 
        private void NotifyExistingInstances(EntityDiscoveryEvent dataAvailableDelegate)
        {
            foreach(KeyValuePair<InstanceHandle_t, Pair<object, SampleInfo>>
                pair in this.instanceTable)
            {
                dataAvailableDelegate(pair.Value.First, pair.Value.Second);
            }
        }

        /// <summary> 
        /// Get the collection of all topics that have been discovered 
        /// There is no order in which the collection is returned. That needs to 
        /// be taken care of by the calling function. 
        /// </summary> 
        public ICollection<DiscoveredTopic> GetAllDiscoveryTopics()
        {
            lock (this.threadAwakeLock)
            {
                LinkedList<DiscoveredTopic> allDiscoveredTopics = 
                    new LinkedList<DiscoveredTopic>();
                foreach (DiscoveredType type in this.discoveredTypes.Values)
                {
                    Util.AddCollection<DiscoveredTopic>(allDiscoveredTopics,
                            type.GetAllTopics());
                }
                return allDiscoveredTopics;
            }
        }

        /// <summary>
        /// With filterUnbounded set, types whose every known type code has an unbounded member are
        /// left out; a type that has at least one bounded version is kept. XML types are never
        /// included.
        /// </summary>
        public ICollection<DiscoveredTopic> GetAllDiscoveryTopics(bool filterUnbounded)
        {
            lock (this.threadAwakeLock)
            {
                LinkedList<DiscoveredTopic> allDiscoveredTopics = 
                    new LinkedList<DiscoveredTopic>();
                foreach (DiscoveredType type in this.discoveredTypes.Values)
                {
                    if (!filterUnbounded || !type.AllVersionsUnbounded())
                    {
                        Util.AddCollection<DiscoveredTopic>(allDiscoveredTopics,
                            type.GetAllTopics());
                    }
                }
                return allDiscoveredTopics;
            }
        }
    }
}
