/*
 * Tests for type handling: the DiscoveredType table of a DiscoveryMonitor built without a
 * participant or library, TypeLibrary loading a folder that has nested includes, and
 * DynamicTypeDescription flattening a type into field names. Type codes come from XML through
 * Files.Type, which builds them the way TypeLibrary does.
 */
using System;
using System.IO;
using System.Linq;
using DDS;
using DDSUtil;
using DDSUtil.Builtin;
using DDSUtil.DynamicData;
using Xunit;
using TypeCode = DDS.TypeCode;

public class TypeTests
{
    [Fact]
    public void DiscoveredTypeKeepsEachVersionOnceAndItsFirstActiveTypeCode()
    {
        TypeCode point = Files.Type(DiscoveryTests.Types, "Point");
        // Same type name as Point, but with a different member list, so it is a second version of
        // the type.
        TypeCode longer = Files.Type("<struct name=\"Point\"><member name=\"x\" type=\"long\"/>" +
            "<member name=\"y\" type=\"long\"/></struct>", "Point");
        // Null participant and library: AddTypeToTable must work without either of them.
        DiscoveryMonitor monitor = new DiscoveryMonitor(null, null);
        DiscoveredType type = monitor.AddTypeToTable(point, "Point", "PointTopic", false).DiscoveredType;
        // A known topic only adds its type code.
        Assert.Null(monitor.AddTypeToTable(longer, "Point", "PointTopic", false));
        // A clone equal to Point is not stored again, so there are only two versions.
        type.AddTypeCode(TypeCodeFactory.instance.clone_tc(point));
        Assert.Equal(2, type.GetAvailableTypeCodes().Count);

        type.UpdateActiveTypeCodeWithTypeCodeName("Point");
        // The active code chosen by name stays in place, because SetActiveTypeCode does not
        // replace it with the longer version.
        type.SetActiveTypeCode(longer);
        Assert.True(type.GetActiveTypeCode().equal(point));
        // An unknown type code name throws a plain Exception.
        Assert.Throws<Exception>(() => type.UpdateActiveTypeCodeWithTypeCodeName("Other"));
        Assert.Throws<TopicNotDiscoveredException>(() => type.GetDiscoveredTopic("OtherTopic"));
    }

    [Fact]
    public void TypeLibraryLoadsTopLevelTypesThroughNestedIncludes()
    {
        string folder = Files.Folder();
        Files.Write(folder, "a.xml", "<types><include file=\"sub/common.xml\"/>" +
            "<struct name=\"Top\"><member name=\"inner\" type=\"nonBasic\" nonBasicTypeName=\"Inner\"/></struct>" +
            "<struct name=\"Open\"><member name=\"s\" type=\"string\" stringMaxLength=\"-1\"/></struct>" +
            "<union name=\"Twice\"><discriminator type=\"long\"/>" +
            "<case><caseDiscriminator value=\"1\"/><member name=\"a\" type=\"long\"/></case></union></types>");
        Files.Write(folder, "b.xml", "<types><struct name=\"Twice\"><member name=\"b\" type=\"long\"/></struct></types>");
        // The included file's own includes resolve against its folder.
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // base.xml is included as a bare name, so it must resolve inside sub and not in the top
        // folder.
        Files.Write(folder, "sub/common.xml", "<types><include file=\"base.xml\"/><struct name=\"Inner\" topLevel=\"false\">" +
            "<member name=\"b\" type=\"nonBasic\" nonBasicTypeName=\"Base\"/></struct></types>");
        Files.Write(folder, "sub/base.xml", "<types><typedef name=\"Base\" type=\"short\"/></types>");
        string log = Path.Combine(Files.Folder(), "log.txt");
        // Errors are logged during the load so the log can be checked for parse failures.
        LogFile.Init(log, LogFile.VERBOSITY_ERROR, true);
        TypeLibrary library = new TypeLibrary(folder);
        LogFile.Close();
        LogFile.Verbosity = LogFile.VERBOSITY_NONE;

        Assert.DoesNotContain("Cannot parse", File.ReadAllText(log));
        // Inner is marked as not top level and Base is only a typedef, so neither is listed.
        // Twice, defined in two files, appears only once.
        Assert.Equal(new[] { "Open", "Top", "Twice" }, library.getAllTypes().Keys.OrderBy(n => n));
        Assert.True(library.getAllTypes()["Open"].IsUnboundedType);
        Assert.False(library.getAllTypes()["Top"].IsUnboundedType);
        // Top's member is the Inner struct, whose member is the alias Base, which shows that the
        // include chain was resolved.
        Assert.Equal(TCKind.TK_ALIAS, library.FindTypeCode("Top").member_type(0).member_type(0).kind());
        Assert.Null(library.FindTypeCode("Inner"));
        // The kept Twice comes from whichever of a.xml and b.xml the folder listing returns first.
        string first = Directory.GetFiles(folder, "*.xml").First(f => f.EndsWith("a.xml") || f.EndsWith("b.xml"));
        Assert.Equal(first, library.getAllTypes()["Twice"].File);
    }

    [Fact]
    public void FieldListFlattensKeysNestingSequencesArraysAndUnions()
    {
        TypeCode sample = Files.Type(
            "<struct name=\"Inner\"><member name=\"a\" type=\"short\"/></struct>" +
            "<union name=\"Choice\"><discriminator type=\"long\"/>" +
            "<case><caseDiscriminator value=\"1\"/><member name=\"i\" type=\"long\"/></case>" +
            "<case><caseDiscriminator value=\"2\"/><member name=\"s\" type=\"string\" stringMaxLength=\"8\"/></case></union>" +
            "<struct name=\"Sample\">" +
            "<member name=\"id\" type=\"long\" key=\"true\"/>" +
            "<member name=\"inner\" type=\"nonBasic\" nonBasicTypeName=\"Inner\" key=\"true\"/>" +
            "<member name=\"seq\" type=\"octet\" sequenceMaxLength=\"2\"/>" +
            "<member name=\"open\" type=\"float\" sequenceMaxLength=\"-1\"/>" +
            "<member name=\"arr\" type=\"double\" arrayDimensions=\"2\"/>" +
            "<member name=\"u\" type=\"nonBasic\" nonBasicTypeName=\"Choice\"/></struct>", "Sample");
        DynamicTypeDescription description = new DynamicTypeDescription(sample);

        // Key fields end in "*". A bounded sequence gives a #length field plus one entry per bound
        // slot (2 here), an unbounded one gives a single {unbounded} entry, arrays list every
        // element, and the union lists _d followed by each case.
        Assert.Equal(new[]
        {
            "id : TK_LONG*", "inner.a : TK_SHORT*",
            "seq#length : TK_LONG", "seq[0] : TK_OCTET", "seq[1] : TK_OCTET",
            "open#length : TK_LONG", "open.{unbounded} : TK_FLOAT",
            "arr[0] : TK_DOUBLE", "arr[1] : TK_DOUBLE",
            "u._d : TK_LONG", "u.i : TK_LONG", "u.s : TK_STRING"
        }, description.GetFieldNames().Select(f => f.ToString()));
        // Only the unbounded sequence's fields are flagged, while the bounded sequence and the
        // union are not.
        Assert.Equal(new[] { "open#length", "open.{unbounded}" },
            description.GetFieldNames().Where(f => f.IsUnbounded).Select(f => f.Name));
        Assert.True(description.HasUnboundedMember());
        // Each "." and "[" cut adds a prefix: "a[0].b#length" gives a, a[0], b and b#length.
        Assert.Equal(new[] { "a", "a[0]", "b", "b#length" },
            new FieldDescription("a[0].b#length", "TK_LONG", false, false).SplitStructAndArrayFields());
    }
}
