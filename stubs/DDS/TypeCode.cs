// Stand-in for the DDS middleware's .NET API: type codes, and the factory that clones them and
// builds them from XML type files (the plain format described in the project's design notes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace DDS
{
    public enum TCKind
    {
        TK_NULL, TK_SHORT, TK_LONG, TK_USHORT, TK_ULONG, TK_FLOAT, TK_DOUBLE, TK_BOOLEAN, TK_CHAR,
        TK_OCTET, TK_STRUCT, TK_UNION, TK_ENUM, TK_STRING, TK_SEQUENCE, TK_ARRAY, TK_ALIAS,
        TK_LONGLONG, TK_ULONGLONG, TK_LONGDOUBLE, TK_WCHAR, TK_WSTRING, TK_VALUE, TK_SPARSE
    }

    /// <summary>
    /// Describes a type; Equals and GetHashCode follow equal, which compares the structure.
    /// </summary>
    public class TypeCode
    {
        public static readonly TypeCode TC_NULL = new TypeCode(TCKind.TK_NULL, null);

        /// <summary>
        /// A member keeps only a name, a type and a key flag. The middleware's type codes also
        /// report union case labels, enumerator ordinals and value-type member visibility, which
        /// this stub cannot give.
        /// </summary>
        private class Member
        {
            internal string name;
            internal TypeCode type;
            internal bool key;
        }

        private readonly TCKind tc_kind;
        private readonly string tc_name;
        private readonly List<Member> members = new List<Member>();
        internal TypeCode content;
        internal uint bound;
        internal uint[] dimensions = new uint[0];
        internal TypeCode base_type;
        internal TypeCode discriminator;

        internal TypeCode(TCKind kind, string name)
        {
            this.tc_kind = kind;
            this.tc_name = name;
        }

        internal void add_member(string name, TypeCode type, bool key)
        {
            Member member = new Member();
            member.name = name;
            member.type = type;
            member.key = key;
            this.members.Add(member);
        }

        public TCKind kind()
        {
            return this.tc_kind;
        }

        public string name()
        {
            return this.tc_name;
        }

        public uint member_count()
        {
            return (uint)this.members.Count;
        }

        public string member_name(uint index)
        {
            return this.members[(int)index].name;
        }

        public TypeCode member_type(uint index)
        {
            return this.members[(int)index].type;
        }

        public bool is_member_key(uint index)
        {
            return this.members[(int)index].key;
        }

        public TypeCode content_type()
        {
            return this.content;
        }

        public uint length()
        {
            return this.bound;
        }

        public uint array_dimension_count()
        {
            return (uint)this.dimensions.Length;
        }

        public uint array_dimension(uint index)
        {
            return this.dimensions[index];
        }

        public TypeCode concrete_base_type()
        {
            return this.base_type;
        }

        public TypeCode discriminator_type()
        {
            return this.discriminator;
        }

        public bool equal(TypeCode other)
        {
            if (other == null || this.tc_kind != other.tc_kind || this.tc_name != other.tc_name ||
                this.bound != other.bound || this.members.Count != other.members.Count ||
                !same(this.content, other.content) || !same(this.base_type, other.base_type) ||
                !same(this.discriminator, other.discriminator) ||
                !this.dimensions.SequenceEqual(other.dimensions))
            {
                return false;
            }
            for (int i = 0; i < this.members.Count; i++)
            {
                Member mine = this.members[i];
                Member theirs = other.members[i];
                if (mine.name != theirs.name || mine.key != theirs.key || !same(mine.type, theirs.type))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool same(TypeCode a, TypeCode b)
        {
            return a == null ? b == null : a.equal(b);
        }

        public override bool Equals(object obj)
        {
            return this.equal(obj as TypeCode);
        }

        public override int GetHashCode()
        {
            return ((int)this.tc_kind * 31 + this.members.Count) * 31 +
                (this.tc_name == null ? 0 : this.tc_name.GetHashCode());
        }

        /// <summary>
        /// A deep copy, equal to this one.
        /// </summary>
        internal static TypeCode clone(TypeCode tc)
        {
            if (tc == null)
            {
                return null;
            }
            TypeCode copy = new TypeCode(tc.tc_kind, tc.tc_name);
            foreach (Member member in tc.members)
            {
                copy.add_member(member.name, clone(member.type), member.key);
            }
            copy.content = clone(tc.content);
            copy.bound = tc.bound;
            copy.dimensions = (uint[])tc.dimensions.Clone();
            copy.base_type = clone(tc.base_type);
            copy.discriminator = clone(tc.discriminator);
            return copy;
        }
    }

    public class TypeCodeFactory
    {
        private static readonly TypeCodeFactory factory = new TypeCodeFactory();

        public static TypeCodeFactory instance
        {
            get { return factory; }
        }

        public TypeCode clone_tc(TypeCode tc)
        {
            return TypeCode.clone(tc);
        }

        /// <summary>
        /// Builds the named type, or returns null when the file cannot be read or the type, or a
        /// type it uses, is not found.
        /// </summary>
        public TypeCode create_tc_from_xml_file(string file, string name, StringSeq include_paths,
            int unbounded_string_max, int unbounded_sequence_max)
        {
            try
            {
                return new XmlTypeReader(file, include_paths, unbounded_string_max,
                    unbounded_sequence_max).find(name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Builds type codes from one XML file and the files it includes, looked up in that order.
    /// </summary>
    internal class XmlTypeReader
    {
        private static readonly Dictionary<string, TCKind> basicKinds = new Dictionary<string, TCKind>
        {
            { "boolean", TCKind.TK_BOOLEAN }, { "char", TCKind.TK_CHAR }, { "wchar", TCKind.TK_WCHAR },
            { "octet", TCKind.TK_OCTET }, { "short", TCKind.TK_SHORT },
            { "unsignedShort", TCKind.TK_USHORT }, { "long", TCKind.TK_LONG },
            { "unsignedLong", TCKind.TK_ULONG }, { "longLong", TCKind.TK_LONGLONG },
            { "unsignedLongLong", TCKind.TK_ULONGLONG }, { "float", TCKind.TK_FLOAT },
            { "double", TCKind.TK_DOUBLE }, { "longDouble", TCKind.TK_LONGDOUBLE }
        };

        private readonly List<XmlDocument> documents = new List<XmlDocument>();
        private readonly List<string> includePaths = new List<string>();
        private readonly Dictionary<string, TypeCode> built = new Dictionary<string, TypeCode>();
        private readonly int stringMax;
        private readonly int sequenceMax;

        internal XmlTypeReader(string file, StringSeq includePaths, int stringMax, int sequenceMax)
        {
            if (includePaths != null)
            {
                this.includePaths.AddRange(includePaths.items);
            }
            this.stringMax = stringMax;
            this.sequenceMax = sequenceMax;
            this.load(Path.GetFullPath(file), new HashSet<string>());
        }

        private void load(string file, HashSet<string> loaded)
        {
            if (!loaded.Add(file))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file);
            this.documents.Add(doc);
            foreach (XmlElement include in doc.GetElementsByTagName("include"))
            {
                string included = this.locate(Path.GetDirectoryName(file), include.GetAttribute("file"));
                if (included != null)
                {
                    this.load(included, loaded);
                }
            }
        }

        /// <summary>
        /// An included name is tried against the including file's folder, then each include path.
        /// </summary>
        private string locate(string folder, string name)
        {
            List<string> folders = new List<string>();
            folders.Add(folder);
            folders.AddRange(this.includePaths);
            foreach (string candidate in folders)
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(Path.Combine(candidate, name)))
                {
                    return Path.GetFullPath(Path.Combine(candidate, name));
                }
            }
            return null;
        }

        internal TypeCode find(string name)
        {
            TypeCode tc;
            if (this.built.TryGetValue(name, out tc))
            {
                return tc;
            }
            foreach (XmlDocument doc in this.documents)
            {
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null && element.GetAttribute("name") == name)
                    {
                        tc = this.build(element);
                        this.built[name] = tc;
                        return tc;
                    }
                }
            }
            throw new KeyNotFoundException("type not found: " + name);
        }

        private TypeCode build(XmlElement element)
        {
            string name = element.GetAttribute("name");
            TypeCode tc;
            switch (element.Name)
            {
                case "typedef":
                    tc = new TypeCode(TCKind.TK_ALIAS, name);
                    tc.content = this.memberType(element);
                    return tc;
                case "enum":
                    tc = new TypeCode(TCKind.TK_ENUM, name);
                    foreach (XmlElement enumerator in element.GetElementsByTagName("enumerator"))
                    {
                        tc.add_member(enumerator.GetAttribute("name"), null, false);
                    }
                    return tc;
                case "union":
                    tc = new TypeCode(TCKind.TK_UNION, name);
                    tc.discriminator = this.memberType(
                        (XmlElement)element.GetElementsByTagName("discriminator")[0]);
                    break;
                case "valuetype":
                    tc = new TypeCode(TCKind.TK_VALUE, name);
                    if (element.HasAttribute("baseType"))
                    {
                        tc.base_type = this.find(element.GetAttribute("baseType"));
                    }
                    break;
                case "struct":
                    tc = new TypeCode(TCKind.TK_STRUCT, name);
                    break;
                default:
                    throw new NotSupportedException(element.Name);
            }
            foreach (XmlElement member in element.GetElementsByTagName("member"))
            {
                tc.add_member(member.GetAttribute("name"), this.memberType(member),
                    member.GetAttribute("key") == "true");
            }
            return tc;
        }

        /// <summary>
        /// The type that a member's or typedef's attributes give: a basic or named type, made a
        /// sequence by sequenceMaxLength, then an array by arrayDimensions.
        /// </summary>
        private TypeCode memberType(XmlElement element)
        {
            string type = element.GetAttribute("type");
            TypeCode tc;
            if (type == "nonBasic")
            {
                tc = this.find(element.GetAttribute("nonBasicTypeName"));
            }
            else if (type == "string" || type == "wstring")
            {
                tc = new TypeCode(type == "string" ? TCKind.TK_STRING : TCKind.TK_WSTRING, null);
                tc.bound = bound(element, "stringMaxLength", 255, this.stringMax);
            }
            else
            {
                tc = new TypeCode(basicKinds[type], null);
            }
            if (element.HasAttribute("sequenceMaxLength"))
            {
                TypeCode sequence = new TypeCode(TCKind.TK_SEQUENCE, null);
                sequence.content = tc;
                sequence.bound = bound(element, "sequenceMaxLength", 0, this.sequenceMax);
                tc = sequence;
            }
            if (element.HasAttribute("arrayDimensions"))
            {
                TypeCode array = new TypeCode(TCKind.TK_ARRAY, null);
                array.content = tc;
                array.dimensions = Array.ConvertAll(element.GetAttribute("arrayDimensions").Split(','),
                    dimension => uint.Parse(dimension.Trim()));
                tc = array;
            }
            return tc;
        }

        private static uint bound(XmlElement element, string attribute, int fallback, int unbounded)
        {
            int value = element.HasAttribute(attribute) ? int.Parse(element.GetAttribute(attribute)) : fallback;
            return (uint)(value == -1 ? unbounded : value);
        }
    }
}
