/*
 * Tests SmIaTrace's logging: where lines go after ConfigureLogger and SetLoggingPath, which levels
 * SetLogLevel enables, the column layout of written lines, and that nothing is written before
 * configuration. Each instance gets its own folder from NewFolder. Dispose resets module "Test" to
 * Information and clears the logging path so each test starts from the same levels and location.
 */
using System;
using System.IO;
using SpeechMagic.InterActive.Internal;
using Xunit;

public class SmIaTraceTests : IDisposable
{
    string m_folder = AddinUtilitiesTests.NewFolder();

    public void Dispose()
    {
        SmIaTrace.SetLogLevel("Test", SmIaErrorLevel.Information);
        SmIaTrace.SetLoggingPath(null, null);
    }

    [Fact]
    public void ConfigureLoggerThenSetLoggingPathMovesLines()
    {
        SmIaTrace.ConfigureLogger(m_folder);
        // ConfigureLogger puts the log in a "Log" subfolder of the given folder.
        Assert.Equal(Path.Combine(m_folder, "Log"), SmIaTrace.GetLogFilePath());
        SmIaTrace.Write("Test", "Method", "first", SmIaErrorLevel.Information);

        string other = Path.Combine(m_folder, "Other");
        Directory.CreateDirectory(other);
        // Redirects later lines to other/preSpeechMagic.log; lines already written stay in the
        // first file.
        SmIaTrace.SetLoggingPath(other, "pre");
        SmIaTrace.Write("Test", "Method", "second", SmIaErrorLevel.Information);

        Assert.Equal(other, SmIaTrace.GetLogFilePath());
        Assert.Contains("first", AddinUtilitiesTests.Log(Path.Combine(m_folder, "Log")));
        string moved = File.ReadAllText(Path.Combine(other, "preSpeechMagic.log"));
        Assert.Contains("second", moved);
        Assert.DoesNotContain("first", moved);
    }

    /// <summary>
    /// Per the rows, None enables nothing, Lethal only Error, Error also Warning, and Warning also
    /// Information.
    /// </summary>
    [Theory]
    [InlineData(SmIaErrorLevel.None, false, false, false)]
    [InlineData(SmIaErrorLevel.Lethal, false, false, true)]
    [InlineData(SmIaErrorLevel.Error, false, true, true)]
    [InlineData(SmIaErrorLevel.Warning, true, true, true)]
    public void SetLogLevelEnablesTheLevelsBelowItsName(SmIaErrorLevel level, bool information, bool warning, bool error)
    {
        SmIaTrace.ConfigureLogger(m_folder);
        SmIaTrace.SetLogLevel("Test", level);
        Assert.Equal(information, SmIaTrace.IsEnabled("Test", SmIaErrorLevel.Information));
        Assert.Equal(warning, SmIaTrace.IsEnabled("Test", SmIaErrorLevel.Warning));
        Assert.Equal(error, SmIaTrace.IsEnabled("Test", SmIaErrorLevel.Error));
        Assert.False(SmIaTrace.IsEnabled("Test", SmIaErrorLevel.None));
    }

    [Fact]
    public void WriteSendsAlignedTruncatedLinesAtEnabledLevels()
    {
        // Both names exceed their column widths, so both are truncated.
        string module = new string('m', 40);
        string method = new string('f', 60);
        SmIaTrace.ConfigureLogger(m_folder);
        SmIaTrace.SetLogLevel(module, SmIaErrorLevel.Error);
        foreach (SmIaErrorLevel level in new[] { SmIaErrorLevel.Information, SmIaErrorLevel.Warning, SmIaErrorLevel.Error, SmIaErrorLevel.Fatal, SmIaErrorLevel.Lethal })
            SmIaTrace.Write(module, method, "text", level);

        string log = AddinUtilitiesTests.Log(SmIaTrace.GetLogFilePath());
        // The module is cut to 27 characters plus "..." and the method to 52 plus "...". Each
        // column is followed by one space, and the level name is padded to 11 characters.
        string columns = " " + new string('m', 27) + "... " + new string('f', 52) + "... text";
        // With the module set to Error, Information lines are dropped.
        Assert.DoesNotContain("Information", log);
        Assert.Contains("WARN  SpeechMagic." + module + " - Warning    " + columns, log);
        // Error, Fatal and Lethal all reach log4net at ERROR under the logger name "SpeechMagic."
        // plus the module.
        Assert.Contains("ERROR SpeechMagic." + module + " - Error      " + columns, log);
        Assert.Contains("ERROR SpeechMagic." + module + " - Fatal      " + columns, log);
        Assert.Contains("ERROR SpeechMagic." + module + " - Lethal     " + columns, log);
    }

    [Fact]
    public void NothingIsWrittenBeforeConfiguration()
    {
        // In a fresh domain Logger has no configuration path, so IsEnabled reports false and the
        // "before" line is discarded.
        object enabled = AddinUtilitiesTests.InFreshDomain(m_folder, () =>
        {
            AppDomain.CurrentDomain.SetData("result", SmIaTrace.IsEnabled("Test", SmIaErrorLevel.Information));
            SmIaTrace.Write("Test", "Method", "before", SmIaErrorLevel.Information);
            SmIaTrace.ConfigureLogger((string)AppDomain.CurrentDomain.GetData("folder"));
            SmIaTrace.Write("Test", "Method", "after", SmIaErrorLevel.Information);
        });
        Assert.Equal(false, enabled);
        string log = AddinUtilitiesTests.Log(Path.Combine(m_folder, "Log"));
        Assert.Contains("after", log);
        Assert.DoesNotContain("before", log);
    }
}
