/*
 * Builds an in-memory catalog of DDS type codes from the .xml files found directly in one folder.
 * For each file, the constructor first walks its include elements recursively and collects the
 * folders those includes live in. It then passes the file, each struct or union name and that
 * folder set to the DDS TypeCodeFactory. Each resulting type code is stored by name, together with
 * its source file and a flag, worked out through DynamicTypeDescription, that says whether any
 * field is unbounded. Lookups go through FindTypeCode or the live dictionary returned by
 * getAllTypes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using DDS;
using TypeCode = DDS.TypeCode;

namespace DDSUtil.Builtin
{
    public class TypeLibrary
    {
        /// <summary>
        /// Keyed by type name. The first file that defines a name keeps it; later definitions of
        /// that name are only logged.
        /// </summary>
        private Dictionary<String, LoadedType> typeCollection;
        private String typeLibraryFolder;

        public TypeLibrary(String typeLibraryFolder)
        {
            this.typeLibraryFolder = typeLibraryFolder;
            // initialize type Collection
            typeCollection = new Dictionary<string, LoadedType>();
            // load
            if (Directory.Exists(typeLibraryFolder))
            {
                // Files are handled in the order GetFiles returns them, and that order decides
                // which definition of a repeated name wins.
                String[] fileNames = Directory.GetFiles(typeLibraryFolder, "*.xml");
                foreach (String file in fileNames)
                {
                    // Each top-level file starts with an empty visited set. Include cycles are cut
                    // within one file, but an include shared by several files is parsed again for
                    // each of them.
                    HashSet<String> includes = ParseIncludes(typeLibraryFolder, file, new HashSet<String>());
                    ParseTopLevelTypes(file, includes);
                }                
            }
            else
            {
                // With no folder, the library stays empty rather than throwing.
                LogFile.WriteLine("Type library directory not found: " + typeLibraryFolder, LogFile.VERBOSITY_ERROR);
            }
        }

        private void ParseTopLevelTypes(String xmlFile, HashSet<string> includes)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps XmlDocument from fetching external resources such as DTDs
            // while loading.
            doc.XmlResolver = null;
            // This load is not wrapped the way the one in ParseIncludes is, so a file that fails
            // to parse throws out of the constructor.
            doc.Load(xmlFile);
            // GetElementsByTagName matches at any depth, so nested struct and union elements are
            // tried too. All structs of a file are registered before its unions.
            XmlNodeList structs = doc.GetElementsByTagName("struct");

            foreach (XmlNode node in structs)
            {
                ProcessTypeNode(node, xmlFile, includes);
            }

            XmlNodeList unions = doc.GetElementsByTagName("union");

            foreach (XmlNode node in unions)
            {
                ProcessTypeNode(node, xmlFile, includes);
            }
        }

        private void ProcessTypeNode(XmlNode typeNode, String xmlFile, HashSet<String> includes)
        {
            TypeCodeFactory factory = TypeCodeFactory.instance;
            // A type element without a name attribute makes this line throw.
            String tcName = typeNode.Attributes["name"].Value;
            LogFile.WriteLine("Parsing XML type: " + tcName, LogFile.VERBOSITY_INFO);
            // check if the type is a top level type
            XmlNode topLevel = typeNode.Attributes["topLevel"];
            // Only an explicit topLevel of "0" or "false" discards the type; a missing attribute
            // or any other value keeps it.
            if (topLevel != null && (topLevel.Value.Equals("0") || topLevel.Value=="false"))
            {
                LogFile.WriteLine("Discarding XML type: " + tcName, LogFile.VERBOSITY_DEBUG);
                return;
            }

            // Stays null when there are no includes, so the factory then receives null rather than
            // an empty list.
            StringSeq includeSeq = null;
            if (includes.Count > 0)
            {
                String[] includeArray = new String[includes.Count];
                includes.CopyTo(includeArray);
                includeSeq = new StringSeq();
                // The sequence is sized to the set's count before from_array copies the folder
                // names in.
                includeSeq.ensure_length(includes.Count, includes.Count);
                includeSeq.from_array(includeArray);
            }
            // Both limits are Int32.MaxValue, the same length that DynamicTypeDescription treats
            // as unbounded for strings and sequences.
            TypeCode tc = factory.create_tc_from_xml_file(xmlFile, tcName, includeSeq, Int32.MaxValue, Int32.MaxValue);
            if (tc != null)
            {
                // Check if it is bounded or not
                DynamicData.DynamicTypeDescription desc = new DynamicData.DynamicTypeDescription(tc);
                bool unboundedType = false;

                // The scan stops at the first field flagged unbounded. The type is still stored
                // below, just with its flag set.
                foreach (DynamicData.FieldDescription f in desc.GetFieldNames())
                {
                    if (f.IsUnbounded)
                    {
                        LogFile.WriteLine("Cannot add XML type: " + tcName + "; type is unbounded", LogFile.VERBOSITY_WARNING);
                        unboundedType = true;
                        break;
                    }
                }

                if (!typeCollection.ContainsKey(tcName))
                {
                    typeCollection.Add(tcName, new LoadedType(tc, xmlFile, unboundedType));
                }
                else
                {
                    LogFile.WriteLine("Will not overwrite already existing XML type: " + tcName, LogFile.VERBOSITY_WARNING);
                }
            }
            else
            {
                LogFile.WriteLine("Cannot parse XML type: " + tcName, LogFile.VERBOSITY_WARNING);
            }
        }

        /// <summary>
        /// Returns folders, not files: for each include in xmlFile, and recursively in the files it
        /// includes, the folder of the included file is added. currentPath is the folder that
        /// relative includes are joined to. processedFiles is shared through the recursion and
        /// holds the include paths already visited.
        /// </summary>
        private HashSet<String> ParseIncludes(String currentPath, String xmlFile, HashSet<String> processedFiles)
        {
            HashSet<String> includes = new HashSet<String>();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(xmlFile);
            }
            catch (Exception ex)
            {
                LogFile.WriteException("Cannot parse the included XML: " + xmlFile, ex);
                // An unreadable include adds no folders, but it does not stop the caller.
                return includes;
            }

            XmlNodeList includeNodes = doc.GetElementsByTagName("include");

            foreach (XmlNode node in includeNodes)
            {
                // Include elements without a file attribute yield null and are skipped.
                String includePath = ProcessIncludeNode(node);

                if (includePath != null)
                {
                    String resolvedPath;

                    // This checks if the file is relative or absolute
                    if (!Path.IsPathRooted(includePath))
                    {
                        // A relative include is joined to the including file's folder with the
                        // platform's separator, and its own folder resolves its nested includes.
                        includePath = Path.Combine(currentPath, includePath);
                        resolvedPath = Path.GetDirectoryName(includePath);
                    }
                    else
                    {
                        // A rooted path is split by this pattern, which expects a drive letter.
                        // Its first group, the part up to the last separator before the .xml name,
                        // becomes the folder.
                        Regex regex = new Regex(@"([a-zA-Z]:[\\|\/][\\\S|*\S| |\/\S]*[\\|\/])([\S ]*.xml)");
                        Match match = regex.Match(includePath);
                        resolvedPath = match.Groups[1].Value;
                    }

                    includes.Add(resolvedPath);

                    // The visited check compares paths as written after joining, so a cycle stops
                    // here, but one file reached through two different spellings is parsed twice.
                    if (!processedFiles.Contains(includePath))
                    {
                        processedFiles.Add(includePath);
                        // Folders found deeper are merged in, so the caller sees one flat set for
                        // the whole include tree.
                        includes.UnionWith(ParseIncludes(resolvedPath, includePath, processedFiles));
                    }
                }
            }

            return includes;
        }

        private String ProcessIncludeNode(XmlNode includeNode)
        {
            String retval = null;

            foreach (XmlAttribute att in includeNode.Attributes)
            {
                if (att.Name.Equals("file"))
                {
                    retval = att.Value;
                    break;
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by the caller affect later
        /// lookups.
        /// </summary>
        public IDictionary<String, LoadedType> getAllTypes()
        {
            return typeCollection;
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public TypeCode FindTypeCode(String typeCodeName)
        {
            LoadedType lt = null;

            if (typeCollection.TryGetValue(typeCodeName, out lt))
            {
                return lt.TypeCode;
            }

            return null;
        }

        /// <summary>
        /// Read-only record of one loaded type: its code, the file it came from and whether any of
        /// its fields was found unbounded.
        /// </summary>
        public class LoadedType
        {
            private TypeCode typeCode;
            private String originFile;
            private bool unboundedType;

            public TypeCode TypeCode
            {
                get { return typeCode; }
            }

            public String File
            {
                get { return originFile; }
            }

            public bool IsUnboundedType
            {
                get { return unboundedType; }
            }

            public LoadedType(TypeCode typeCodeIn, String originFileIn, bool unboundedTypeIn)
            {
                typeCode = typeCodeIn;
                originFile = originFileIn;
                unboundedType = unboundedTypeIn;
            }
        }
    }
}
