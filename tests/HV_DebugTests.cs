/*
 * Tests HV_Debug's log file: each test writes through a new log into its own temp file, then reads
 * the lines back. The tests check that existing content is kept, that level filtering works, the
 * time-stamp format, indentation between START and END messages, and how changing the level
 * behaves.
 */
using System;
using System.IO;
using HyperV_Mon;
using Xunit;

public class HV_DebugTests : IDisposable
{
    /// <summary>
    /// A fresh name for each test instance keeps the tests from sharing a file, and Dispose deletes
    /// it.
    /// </summary>
    readonly string file = Path.Combine(Path.GetTempPath(), "HyperV_Mon_" + Guid.NewGuid().ToString("N") + ".log");

    public void Dispose() { File.Delete(file); }

    // Each line is "<time stamp>.<milliseconds> ; <indentation><message>".
    string[] Messages()
    {
        string[] lines = File.ReadAllLines(file);
        for (int i = 0; i < lines.Length; i++)
            lines[i] = lines[i].Substring(lines[i].IndexOf(" ; ") + 3);
        return lines;
    }

    [Fact]
    public void WritesTimeStampedMessagesAtOrBelowTheLevel()
    {
        File.WriteAllText(file, "earlier" + Environment.NewLine);
        HV_Debug log = new HV_Debug(file, 0);
        log.WrtMsg(0, "shown");
        // Level 1 is above the log's level 0, so it is dropped.
        log.WrtMsg(1, "hidden");
        log.Close();

        string[] lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.Equal("earlier", lines[0]);
        string line = lines[1];
        Assert.EndsWith(" ; shown", line);
        string stamp = line.Substring(0, line.IndexOf(" ; "));
        Assert.Matches(@"\.\d{3}$", stamp);
        // Drops the ".mmm" milliseconds so that Parse sees only the stamp.
        DateTime written = DateTime.Parse(stamp.Substring(0, stamp.Length - 4));
        Assert.True(Math.Abs((DateTime.Now - written).TotalMinutes) < 1);
    }

    [Fact]
    public void IndentsAfterStartAndReturnsAfterEnd()
    {
        HV_Debug log = new HV_Debug(file, 5);
        log.WrtMsg(5, "Poll START");
        log.WrtMsg(5, "inside");
        log.WrtMsg(5, "Poll END");
        log.WrtMsg(5, "after");

        Assert.Equal(new[] { "", "=========================   START OF SESSION =====================",
                             "Poll START", "  inside", "Poll END", "after" }, Messages());
    }

    [Fact]
    public void ChangeDebugLevelAppliesWritesBannerAndResetsIndentation()
    {
        HV_Debug log = new HV_Debug(file, 1);
        log.WrtMsg(1, "Poll START");
        log.WrtMsg(5, "too detailed");
        log.ChangeDebugLevel(5);
        log.WrtMsg(5, "detailed");
        // Setting an unchanged level writes no second banner.
        log.ChangeDebugLevel(5);

        // "detailed" is not indented even though the earlier START was never closed.
        Assert.Equal(new[] { "", "=========================   START OF SESSION =====================",
                             "Poll START", "---- NEW DEBUG LEVEL SET = 5 ----", "detailed" }, Messages());
    }
}
