// Stand-in for the DDS middleware's .NET API: conditions and the waitset that blocks on them. A
// condition that becomes triggered wakes the waitsets it is attached to at once.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DDS
{
    [Flags]
    public enum StatusMask : uint
    {
        STATUS_MASK_NONE = 0,
        DATA_AVAILABLE_STATUS = 0x400,
        STATUS_MASK_ALL = 0xFFFFFFFF
    }

    public struct Duration_t
    {
        public int sec;
        public uint nanosec;
    }

    public abstract class Condition
    {
        private readonly List<WaitSet> waitSets = new List<WaitSet>();

        internal abstract bool triggered();

        internal void attach(WaitSet waitSet)
        {
            lock (this.waitSets)
            {
                this.waitSets.Add(waitSet);
            }
        }

        internal void wake()
        {
            WaitSet[] attached;
            lock (this.waitSets)
            {
                attached = this.waitSets.ToArray();
            }
            foreach (WaitSet waitSet in attached)
            {
                waitSet.wake();
            }
        }
    }

    /// <summary>
    /// Triggered while its reader holds samples and data available is among the enabled statuses.
    /// </summary>
    public class StatusCondition : Condition
    {
        private readonly DataReader reader;
        private StatusMask statuses = StatusMask.STATUS_MASK_ALL;

        internal StatusCondition(DataReader reader)
        {
            this.reader = reader;
        }

        public StatusMask enabled_statuses
        {
            get { return this.statuses; }
            set
            {
                this.statuses = value;
                this.wake();
            }
        }

        public Entity entity
        {
            get { return this.reader; }
        }

        /// <summary>
        /// Only the data available status is checked here, and it stays set while any sample is
        /// queued. The middleware's status condition also triggers on its other enabled statuses,
        /// and it clears data available once the data is read or taken.
        /// </summary>
        internal override bool triggered()
        {
            return (this.statuses & StatusMask.DATA_AVAILABLE_STATUS) != 0 && this.reader.has_data();
        }
    }

    public class GuardCondition : Condition
    {
        private bool value;

        public bool trigger_value
        {
            get { return this.value; }
            set
            {
                this.value = value;
                this.wake();
            }
        }

        internal override bool triggered()
        {
            return this.value;
        }
    }

    public class WaitSet
    {
        private readonly List<Condition> conditions = new List<Condition>();

        public void attach_condition(Condition condition)
        {
            lock (this)
            {
                this.conditions.Add(condition);
            }
            condition.attach(this);
        }

        internal void wake()
        {
            lock (this)
            {
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Returns the triggered conditions in active_conditions, or throws Retcode_Timeout when
        /// none is triggered before the timeout.
        /// </summary>
        public void wait(ConditionSeq active_conditions, Duration_t timeout)
        {
            DateTime end = DateTime.UtcNow +
                TimeSpan.FromSeconds(timeout.sec + timeout.nanosec / 1e9);
            lock (this)
            {
                while (true)
                {
                    active_conditions.items.Clear();
                    foreach (Condition condition in this.conditions)
                    {
                        if (condition.triggered())
                        {
                            active_conditions.items.Add(condition);
                        }
                    }
                    if (active_conditions.length > 0)
                    {
                        return;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new Retcode_Timeout();
                    }
                    Monitor.Wait(this, left);
                }
            }
        }
    }
}
