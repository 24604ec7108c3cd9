/*
 * Tests for the static LogFile, IniFile, the Util collection helpers and the Test program's entry
 * point. LogFile keeps its settings in static state, so the log test sets Verbosity back to NONE
 * after Close to keep other tests quiet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DDSUtil;
using Xunit;

public class HelperTests
{
    [Fact]
    public void LogFileFiltersLevelsNamesCallersAndCuts()
    {
        string path = Path.Combine(Files.Folder(), "log.txt");
        // Threshold WARNING: ERROR lines pass and INFO lines are dropped.
        LogFile.Init(path, LogFile.VERBOSITY_WARNING, true);
        LogFile.WriteLine("kept", LogFile.VERBOSITY_ERROR);
        LogFile.WriteLine("dropped", LogFile.VERBOSITY_INFO);
        // At this level cut keeps the last n characters ("abcdef", 3 gives "def") and pads shorter
        // text to n with spaces.
        Assert.Equal("def", LogFile.cut("abcdef", 3));
        Assert.Equal("A.b  ", LogFile.cut("A.b", 5));
        LogFile.Verbosity = LogFile.VERBOSITY_DEBUG;
        // At DEBUG cut returns its input unchanged, and it does the same after verbosity is set to
        // NONE below.
        Assert.Equal("abcdef", LogFile.cut("abcdef", 3));
        LogFile.WriteLine("traced", LogFile.VERBOSITY_DEBUG);
        LogFile.WriteException("failed", new InvalidOperationException());
        LogFile.Close();
        LogFile.Verbosity = LogFile.VERBOSITY_NONE;
        Assert.Equal("abcdef", LogFile.cut("abcdef", 3));

        string[] lines = File.ReadAllLines(path);
        Assert.StartsWith("ERR   [", lines[0]);
        Assert.EndsWith("] kept", lines[0]);
        Assert.StartsWith("DEBUG [", lines[1]);
        // Debug lines carry the calling method's name, which here is this test.
        Assert.EndsWith(" -> HelperTests.LogFileFiltersLevelsNamesCallersAndCuts) traced", lines[1]);
        Assert.EndsWith("] failed", lines[2]);
    }

    [Fact]
    public void IniFileReadsBackWhatItWrote()
    {
        IniFile ini = new IniFile(Path.Combine(Files.Folder(), "settings.ini"));
        ini.IniWriteValue("Display", "Width", "640");
        ini.IniWriteValue("Network", "Host", "localhost");
        ini.IniWriteValue("Display", "Height", "480");
        // Section and key are matched without regard to case: 800 replaces 640, and the stored key
        // takes the new spelling "width".
        ini.IniWriteValue("display", "width", "800");

        Assert.Equal("800", ini.IniReadValue("Display", "Width"));
        Assert.Equal("480", ini.IniReadValue("Display", "Height"));
        Assert.Equal("localhost", ini.IniReadValue("Network", "Host"));
        // A missing key reads back as an empty string.
        Assert.Equal("", ini.IniReadValue("Network", "Port"));
        // Sections keep the order in which they were first written, and later keys are appended
        // inside their own section.
        Assert.Equal(new[] { "[Display]", "width=800", "Height=480", "[Network]", "Host=localhost" },
            File.ReadAllLines(ini.path));
    }

    [Fact]
    public void CollectionHelpersPrintNestedCollectionsAndKeepDuplicates()
    {
        // Nested collections are printed recursively, and each element is followed by ", ".
        Assert.Equal("[ 1, [ 2, 3, ], ]", Util.CollectionToString(new List<object> { 1, new List<int> { 2, 3 } }));
        List<int> dest = new List<int> { 1 };
        Util.AddCollection<int>(dest, new List<int> { 1, 2 });
        Assert.Equal(new[] { 1, 1, 2 }, dest);
    }

    [Fact]
    public void TestProgramRuns()
    {
        // Passes as long as Main of the assembly named Test returns without throwing when given no
        // arguments.
        Assembly.Load("Test").EntryPoint.Invoke(null, new object[] { new string[0] });
    }
}
