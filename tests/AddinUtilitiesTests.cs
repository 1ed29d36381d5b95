/*
 * Tests AddinUtilities against a fresh integrating-application folder per test. NewFolder builds
 * that folder by copying the two assemblies from the test output folder and optionally writing a
 * manifest and an empty runtime file. Each test instance redirects Console.Out into a StringWriter
 * so RegAll's messages can be compared, and Dispose deinitializes the add-in and restores the
 * console. Log joins every file in a log folder. InFreshDomain observes behaviour before any
 * initialization. Parallel runs are disabled because the console and the static logging state are
 * shared by all tests.
 */
using System;
using System.IO;
using System.Linq;
using SpeechMagic.InterActive.Internal;
using WordDocumentAddin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AddinUtilitiesTests : IDisposable
{
    AddinUtilities m_addin = new AddinUtilities();
    /// <summary>
    /// Captures RegAll's attach and dispose messages; m_stdout is read before the redirect so
    /// Dispose can put the real console back.
    /// </summary>
    StringWriter m_console = new StringWriter();
    TextWriter m_stdout = Console.Out;

    public AddinUtilitiesTests()
    {
        Console.SetOut(m_console);
    }

    public void Dispose()
    {
        // Every test ends here, including those that already called DeInitForClient or only called
        // Init.
        m_addin.DeInitForClient();
        Console.SetOut(m_stdout);
    }

    /// <summary>
    /// An integrating application's folder, one level below a fresh temporary folder.
    /// </summary>
    internal static string NewFolder(bool manifest = true, bool runtime = true)
    {
        // The extra "app" level leaves a parent folder of its own, where the runtime test places
        // msvcr110.dll.
        string folder = Path.Combine(Path.GetTempPath(), "AddinTests-" + Guid.NewGuid().ToString("N"), "app");
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { "SmClientWinApiHooks.dll", "SmIaWordDocument.dll" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
        if (manifest)
            File.WriteAllText(Path.Combine(folder, "WordAddinClient.manifest"), "<assembly manifestVersion=\"1.0\" />");
        if (runtime)
            File.WriteAllText(Path.Combine(folder, "msvcr110.dll"), "");
        return folder;
    }

    internal static string Log(string logFolder)
    {
        // Joining all files keeps the assertions independent of the log file's name.
        return String.Concat(Directory.GetFiles(logFolder).Select(File.ReadAllText));
    }

    /// <summary>
    /// Runs the callback in a new AppDomain, as in a process where nothing has run yet, and
    /// returns what it stored under "result".
    /// </summary>
    internal static object InFreshDomain(string folder, CrossAppDomainDelegate callback)
    {
        // Reusing the current setup lets the new domain load the same assemblies, while its static
        // Logger and SmIaTrace state start unset.
        AppDomain domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("folder", folder);
            domain.DoCallBack(callback);
            // Values cross the domain boundary through SetData and GetData; this is null when the
            // callback stored nothing.
            return domain.GetData("result");
        }
        finally
        {
            // Runs even when the callback throws, so no configured state leaks into later tests.
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Non-isolated Init is expected to log the assembly load and isolated Init the threading
    /// state. Only the isolated case creates an activation context.
    /// </summary>
    [Theory]
    [InlineData(false, "Loading Assembly: SmIaWordDocument.dll")]
    [InlineData(true, "ThreadingState: ")]
    public void InitThenNewDocumentReturnsProxy(bool isolated, string branchLine)
    {
        string folder = NewFolder();
        m_addin.Init(folder, isolated, "");
        object proxy = m_addin.NewDocument("report.docx", "author=me", isolated);

        Assert.Equal("WordDocument(doc: report.docx, metadata: author=me, folder: " + folder + ", isolated: " + isolated + ")", proxy.ToString());
        string log = Log(Path.Combine(folder, "Log"));
        Assert.Contains(branchLine, log);
        Assert.Contains("Runtime loaded: " + Path.Combine(folder, "msvcr110.dll"), log);
        Assert.Equal(isolated, log.Contains("create Activation Context"));
        // After Init, loading an assembly that no folder provides must still fail with
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => System.Reflection.Assembly.Load("NoSuchAssembly, Version=1.0.0.0"));
    }

    [Fact]
    public void InitForClientThenNewDocumentAndDeInit()
    {
        string folder = NewFolder();
        m_addin.InitForClient(folder);
        object proxy = m_addin.NewDocument("report.docx", "author=me", true);
        m_addin.DeInitForClient();

        Assert.Contains("isolated: True", proxy.ToString());
        // By this point RegAll must have been attached once by InitForClient and disposed once by
        // DeInitForClient, with nothing else printed.
        Assert.Equal("RegAll attached" + Environment.NewLine + "RegAll disposed" + Environment.NewLine, m_console.ToString());
        string log = Log(Path.Combine(folder, "Log"));
        // The run of spaces is the padding that aligns the method column of trace lines.
        Assert.Contains("InitForClient                                           create Activation Context", log);
        Assert.Contains("called CreateFactory", log);
        Assert.Contains("DeInitForclient exit", log);
    }

    [Fact]
    public void InitFromSecondFolderIsRefusedUnlessInitializedForClient()
    {
        string first = NewFolder();
        m_addin.Init(first, false, "");
        // A second folder is refused: the proxy still carries the first folder, and the refusal is
        // logged in the first folder's log.
        m_addin.Init(NewFolder(), false, "");
        Assert.Contains("folder: " + first + ",", m_addin.NewDocument("doc", "meta", false).ToString());
        Assert.Contains("Addin cannot be initialized from two different integrating applications", Log(Path.Combine(first, "Log")));

        AddinUtilities client = new AddinUtilities();
        string clientFolder = NewFolder();
        client.InitForClient(clientFolder);
        // After InitForClient, Init from another folder must not log the refusal.
        client.Init(NewFolder(), false, "");
        Assert.DoesNotContain("two different", Log(Path.Combine(clientFolder, "Log")));
    }

    [Fact]
    public void NewDocumentIsolatedWithoutContextReturnsNull()
    {
        string folder = NewFolder();
        m_addin.Init(folder, false, "");
        // Asking for an isolated proxy after a non-isolated Init yields null and the logged hint.
        Assert.Null(m_addin.NewDocument("doc", "meta", true));
        Assert.Contains("No Activation Context loaded. Call Init first.", Log(Path.Combine(folder, "Log")));
    }

    [Fact]
    public void DeInitForClientBeforeInitIsLogged()
    {
        string folder = NewFolder();
        // A fresh domain guarantees no RegHook exists yet; logging is configured directly because
        // no Init runs there.
        InFreshDomain(folder, () =>
        {
            SmIaTrace.ConfigureLogger((string)AppDomain.CurrentDomain.GetData("folder"));
            new AddinUtilities().DeInitForClient();
        });
        Assert.Contains("RegHook not yet initialized", Log(Path.Combine(folder, "Log")));
    }

    [Fact]
    public void MissingManifestFailsInit()
    {
        string folder = NewFolder(manifest: false);
        m_addin.Init(folder, true, "");
        string log = Log(Path.Combine(folder, "Log"));
        // CreateActCtx fails without a manifest file: the exception is logged, no success line
        // appears and an isolated proxy is null.
        Assert.Contains("Exception occured in create activation context", log);
        Assert.DoesNotContain("create Activation Context", log);
        Assert.Null(m_addin.NewDocument("doc", "meta", true));
    }

    [Fact]
    public void RuntimeIsLoadedFromParentFolderOrReportedMissing()
    {
        string folder = NewFolder(runtime: false);
        // The parent folder is the second place searched for the runtime when the application
        // folder has none.
        string parentRuntime = Path.Combine(Path.GetDirectoryName(folder), "msvcr110.dll");
        m_addin.Init(folder, false, "");
        Assert.Contains("Could not find file: " + parentRuntime, Log(Path.Combine(folder, "Log")));
        // Deinitializes so the following Init from the same folder runs again.
        m_addin.DeInitForClient();

        File.WriteAllText(parentRuntime, "");
        m_addin.Init(folder, false, "");
        Assert.Contains("Runtime loaded: " + parentRuntime, Log(Path.Combine(folder, "Log")));
    }
}
