/*
 * Flattens a DDS type code into a list of leaf fields named by access path, such as "pos.x",
 * "a[0][1]", "list#length", "u._d" for a union discriminator, or "s.{unbounded}" for the single
 * placeholder of an unbounded sequence. The argument-less GetFieldNames builds this list once,
 * depth first in member order, and caches it; HasUnboundedMember and TypeLibrary read the cached
 * list. The recursive GetFieldNames walks structs, unions, value types and aliases, while
 * AddSequenceMembers expands sequence and array elements by index and hands each element back to
 * GetFieldNames. Key flags are worked out on the way down and ANDed with the parent's.
 */
using System;
using System.Collections.Generic;

using DDS;
using DDSUtil;
using TypeCode = DDS.TypeCode;

namespace DDSUtil.DynamicData
{
    public class DynamicTypeDescription
    {
        private TypeCode typeCode;
        /// <summary>
        /// Null until first requested; after that, every caller gets the same list instance.
        /// </summary>
        private LinkedList<FieldDescription> members;

        public DynamicTypeDescription(TypeCode tc)
        {
            this.typeCode = tc;
        }
        
        public LinkedList<FieldDescription> GetFieldNames()
        {
            if (members == null)
            {
                members = new LinkedList<FieldDescription>();
                // The empty parent marks the top level, where no dot is prefixed. Starting with
                // parentIsKey true lets top-level key members keep their key flag.
                GetFieldNames(this.typeCode, members, "", true);
            }

            return members;
        }

        protected void GetFieldNames(TypeCode tc, LinkedList<FieldDescription> members, String parent, bool parentIsKey)
        {
            TCKind tcKind = tc.kind();

            // Aliases are unwrapped first, so an alias member is named after the member itself,
            // with the aliased type's fields beneath it.
            while (tcKind == TCKind.TK_ALIAS)
            {
                tc = tc.content_type();
                tcKind = tc.kind();
            }

            if (tcKind == TCKind.TK_STRUCT || tcKind == TCKind.TK_UNION || tcKind == TCKind.TK_VALUE ||
                tcKind == TCKind.TK_SPARSE || tcKind == TCKind.TK_SEQUENCE || tcKind == TCKind.TK_ARRAY)
            {
                if (tcKind == TCKind.TK_VALUE)
                {
                    // A value type's base fields come first and share the same parent, so
                    // inherited members appear as direct members.
                    TypeCode baseTc = tc.concrete_base_type();
                    if (baseTc != null)
                    {
                        GetFieldNames(baseTc, members, parent, parentIsKey);
                    }
                }

                if (tcKind == TCKind.TK_UNION)
                {
                    TypeCode switchTc = tc.discriminator_type();
                    if (switchTc != null)
                    {
                        // The discriminator is named "_d" under the union's path, for example
                        // "shape._d", and is never a key.
                        String swParent = parent + ("".Equals(parent) ? "" : ".") + "_d";
                        GetFieldNames(switchTc, members, swParent, false);
                    }
                }

                // Reached when the type itself is a collection, such as the element of a nested
                // sequence. Its entries hang directly off the parent name, for example
                // "m[0]#length" and "m[0][1]".
                if (tcKind == TCKind.TK_SEQUENCE || tcKind == TCKind.TK_ARRAY)
                {
                    if (tcKind == TCKind.TK_SEQUENCE)
                    {
                        members.AddLast(new FieldDescription(parent + "#length", TCKind.TK_LONG.ToString(), parentIsKey, false));
                    }
                    AddSequenceMembers(parent, tc, members, parentIsKey, 0);
                    return;
                }

                uint count = tc.member_count();
                // True here means every member inherits the parent's key status. That holds only
                // inside a nested non-union type where no member is marked key; at the top level,
                // in a union, or when some member is marked, only marked members count. Example: a
                // key member pos of type Point {x, y} with no marked keys gives key fields pos.x
                // and pos.y. If Point marks only x, only pos.x is a key.
                bool hasExplicitKeys = true;

                if (!"".Equals(parent) && tcKind != TCKind.TK_UNION)
                {
                    for (uint i = 0; i < count; ++i)
                    {
                        if (tc.is_member_key(i))
                        {
                            hasExplicitKeys = false;
                            break;
                        }
                    }
                }
                else
                {
                    hasExplicitKeys = false;
                }

                for (uint i = 0; i < count; ++i)
                {
                    TypeCode member_tc = tc.member_type(i);

                    String member_name = tc.member_name(i);
                    String combined_name = parent + ("".Equals(parent) ? "" : ".") + member_name;
                    // Union members are never keys, whatever their flags say.
                    bool member_is_key = ((tcKind != TCKind.TK_UNION) && (hasExplicitKeys || tc.is_member_key(i)));

                    TCKind member_kind = member_tc.kind();

                    if (member_kind == TCKind.TK_ALIAS)
                    {
                        GetFieldNames(member_tc, members,
                                combined_name, member_is_key && parentIsKey);
                        continue;
                    }

                    if (member_kind == TCKind.TK_STRUCT ||
                        member_kind == TCKind.TK_VALUE  ||
                        member_kind == TCKind.TK_SPARSE)
                    {
                        GetFieldNames(member_tc, members,
                                combined_name, member_is_key && parentIsKey);
                        continue;
                    }

                    if (member_kind == TCKind.TK_UNION)
                    {
                        // A union member's fields are never keys, even under a key parent.
                        GetFieldNames(member_tc, members,
                                combined_name, false);
                        continue;
                    }

                    if (member_kind == TCKind.TK_SEQUENCE)
                    {
                        // The length entry is joined without a dot, for example "list#length", and
                        // typed as TK_LONG.
                        FieldDescription fd = new FieldDescription(combined_name + "#length", TCKind.TK_LONG.ToString(),
                                member_is_key && parentIsKey, false);
                        members.AddLast(fd);
                        AddSequenceMembers(combined_name, member_tc, members,
                            member_is_key && parentIsKey, 0);
                        // An unbounded sequence adds only its placeholder element, so its
                        // "#length" entry is flagged too; a bounded one's is not.
                        if (member_tc.length() == Int32.MaxValue) {
                            fd.IsUnbounded = true;
                        }
                        continue;
                    }

                    if (member_kind == TCKind.TK_ARRAY) { 
                        // Arrays get no length entry, only the entries for each element index.
                        AddSequenceMembers(combined_name, member_tc, members,
                            member_is_key && parentIsKey, 0);
                        continue;
                    }

                    if (member_kind == TCKind.TK_STRING || member_kind == TCKind.TK_WSTRING)
                    {
                        // A string counts as unbounded when its length reaches Int32.MaxValue.
                        members.AddLast(new FieldDescription(combined_name, member_kind.ToString(),
                                member_is_key && parentIsKey, member_tc.length() >= Int32.MaxValue));
                    }
                    else
                    {
                        members.AddLast(new FieldDescription(combined_name, member_kind.ToString(),
                                member_is_key && parentIsKey, false));
                    }
                }
            }
            else if (tcKind == TCKind.TK_STRING || tcKind == TCKind.TK_WSTRING)
            {
                members.AddLast(new FieldDescription(parent, tc.kind().ToString(), parentIsKey, tc.length() >= Int32.MaxValue));
            }
            else
            {
                members.AddLast(new FieldDescription(parent, tc.kind().ToString(), parentIsKey, false));
            }
        }

        /// <summary>
        /// Expands the sequence or array called name into per-index entries. For arrays, dim
        /// selects the dimension being expanded: the method recurses to the next dimension until it
        /// reaches the last, then describes each element with GetFieldNames. Example: an int[2][3]
        /// array "a" gives a[0][0] through a[1][2], six entries in all. A sequence bounded at 3
        /// gives s[0] to s[2].
        /// </summary>
        private void AddSequenceMembers(String name, TypeCode memberTc, LinkedList<FieldDescription> members, bool isKey, uint dim)
        {
            uint ub, dims;
            TypeCode tc = memberTc.content_type();
            TCKind tc_kind = tc.kind();

            if (memberTc.kind() == TCKind.TK_ARRAY)
            {
                ub = memberTc.array_dimension(dim);
                dims = memberTc.array_dimension_count();
            }
            else
            {
                ub = memberTc.length();
                // An unbounded sequence is not expanded. A single non-key placeholder, typed with
                // the element kind, stands in for all its elements.
                if (ub == Int32.MaxValue)
                {
                    String combined_name = name + ".{unbounded}";
                    members.AddLast(new FieldDescription(combined_name, tc_kind.ToString(), false, true));
                    return;
                }
                // Sequences are one-dimensional, so dim stays 0 for them.
                dims = 1;
            }

            for (uint i = 0; i < ub; i++)
            {
                String combined_name = name + "[" + i + "]";

                if (dim < dims - 1)
                {
                    AddSequenceMembers(combined_name, memberTc, members, isKey, dim+1);
                }
                else
                {
                    GetFieldNames(tc, members, combined_name, isKey);
                }
            }
        }

        /// <summary>
        /// Reads the cached list, so the first call may be the one that builds it.
        /// </summary>
        public bool HasUnboundedMember()
        {
            LinkedList<FieldDescription> fields = GetFieldNames();

            foreach (FieldDescription f in fields)
            {
                if (f.IsUnbounded)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
