/*
 * Holds one flattened field produced by DynamicTypeDescription: its path name, its kind name, key
 * and unbounded flags, and a filter string that starts out empty.
 */
using System;
using System.Collections.Generic;

namespace DDSUtil.DynamicData
{
    public class FieldDescription
    {
        private String name;
        private String typeName;
        private bool isKey;
        private String filter;
        // indicates if a field is unbounded
        private bool isUnbounded;

        public bool IsKey
        {
            get { return isKey; }
            set { this.isKey = value; }
        }

        public String TypeName
        {
            get { return typeName; }
            set { this.typeName = value; }
        }

        public String Name
        {
            get { return name; }
            set { this.name = value; }
        }

        public String Filter
        {
            get { return filter; }
            set { this.filter = value; }
        }

        public bool IsUnbounded
        {
            get { return isUnbounded; }
            set { this.isUnbounded = value; }
        }

        public FieldDescription(String name, String type, bool key, bool isUnbounded)
        {
            Name = name;
            TypeName = type;
            IsKey = key;
            Filter = "";
            this.isUnbounded = isUnbounded;
        }

        public String[] SplitStructFields()
        {
            return Name.Split('.');
        }

        /// <summary>
        /// Returns each path segment, preceded by its bare name when the segment carries an index
        /// or a length suffix. Example: "pos.a[0][1].b#length" yields pos, a, a[0][1], b, b#length.
        /// </summary>
        public ICollection<String> SplitStructAndArrayFields()
        {
            String[] segments = SplitStructFields();
            LinkedList<String> retVal = new LinkedList<string>();

            foreach (String s in segments)
            {
                String[] parts = s.Split('[');
                if (parts.Length > 1)
                {
                    retVal.AddLast(parts[0]);
                }
                else
                {
                    parts = s.Split('#');
                    if (parts.Length > 1)
                    {
                        retVal.AddLast(parts[0]);
                    }
                }
                retVal.AddLast(s);
            }

            return retVal;
        }

        /// <summary>
        /// Key fields are marked with a trailing asterisk, for example "pos.x : TK_LONG*".
        /// </summary>
        public override String ToString()
        {
            return Name + " : " + TypeName + (IsKey ? "*" : "");
        }
    }
}
