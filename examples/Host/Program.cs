/*
 * Host example: does the integrating application's part. It lays out a folder as the add-in
 * expects it (the two stand-in assemblies, the manifest and a placeholder C++ runtime), creates
 * the add-in, initializes it, asks for one document proxy, deinitializes it and prints the log.
 */
using System;
using System.IO;
using SpeechMagic.InterActive.Internal;
using WordDocumentAddin;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3 || Array.IndexOf(new[] { "client", "init", "init-isolated" }, args[0]) < 0)
        {
            Console.Error.WriteLine("usage: Host.exe client|init|init-isolated DOCUMENT METADATA [NEWDOCUMENT-ISOLATED]");
            return 2;
        }

        string here = AppDomain.CurrentDomain.BaseDirectory;
        string folder = Path.Combine(Path.GetTempPath(), "WordAddinHost-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { "SmClientWinApiHooks.dll", "SmIaWordDocument.dll", "WordAddinClient.manifest" })
            File.Copy(Path.Combine(here, file), Path.Combine(folder, file));
        File.WriteAllText(Path.Combine(folder, "msvcr110.dll"), "placeholder for the C++ runtime");

        AddinUtilities addin = new AddinUtilities();
        if (args[0] == "client")
            addin.InitForClient(folder);
        else
            addin.Init(folder, args[0] == "init-isolated", "");

        bool isolated = args.Length > 3 ? bool.Parse(args[3]) : args[0] != "init";
        object proxy = addin.NewDocument(args[1], args[2], isolated);
        Console.WriteLine("proxy: " + (proxy ?? "null"));
        addin.DeInitForClient();

        foreach (string log in Directory.GetFiles(SmIaTrace.GetLogFilePath()))
        {
            Console.WriteLine("log " + log + ":");
            Console.Write(File.ReadAllText(log));
        }
        return 0;
    }
}
