using System.Diagnostics;
using Photoport.Headless;

// The app tests share one program and the idle wait reads the process's CPU use, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Photoport.Tests;

/// <summary>
/// The program, started once for the test run through the headless host as the README's start runs
/// it, on a data folder of its own. Pickers and action sheets take their answers from
/// <see cref="Answers"/>; what the bridge prints lands in <see cref="Said"/>.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("photoport-test-").FullName;
    public Queue<string> Answers { get; } = new();
    public List<string> Said { get; } = new();
    public HeadlessHost Host { get; }
    public Commands Commands { get; }
    /// <summary>What the window showed right after the start.</summary>
    public string StartScreen { get; }

    public AppFixture()
    {
        Host = HeadlessHost.Start(Path.Combine(Root, "home"), ask: _ => Answers.Count > 0 ? Answers.Dequeue() : "");
        Host.Bridge.Say = s => { lock (Said) Said.Add(s); };
        Commands = new Commands(Host);
        StartScreen = Run("screen");
    }

    public string Run(string command) => Commands.Run(command);

    /// <summary>A new empty folder under the test root.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    // A second program, started as the README starts it, in a scratch working folder with a data
    // folder of its own; flag is the screenshot flag file's text, files are handed over at launch.
    public static string StartProgram(string commands, string? flag = null, params string[] files)
    {
        var dir = Directory.CreateTempSubdirectory("photoport-fresh-").FullName;
        try
        {
            if (flag != null) File.WriteAllText(Path.Combine(dir, @"C:\caps\shotmode.flag"), flag);
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
                Environment = { ["XDG_DATA_HOME"] = dir },
            };
            psi.ArgumentList.Add(typeof(HeadlessHost).Assembly.Location);
            foreach (var f in files) psi.ArgumentList.Add(f);
            using var p = Process.Start(psi)!;
            p.StandardInput.Write(commands.Replace('|', '\n') + "\nquit\n");
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
        finally { Directory.Delete(dir, true); }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
