using System.IO;
using DDS;

/// <summary>
/// Test folders, files and type codes built from XML text.
/// </summary>
static class Files
{
    public static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Write(string folder, string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The named type of the given type elements, built as TypeLibrary builds it.
    /// </summary>
    public static TypeCode Type(string elements, string name)
    {
        string file = Write(Folder(), "types.xml", "<types>" + elements + "</types>");
        return TypeCodeFactory.instance.create_tc_from_xml_file(file, name, null, int.MaxValue, int.MaxValue);
    }
}
