using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds player/'s scene for a test and finds the committed fixtures.</summary>
public static class TestSupport
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Stage.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static string Data(string name) => Path.Combine(RepoRoot, "tests", "data", name);

    /// <summary>Runs each line through the stage, as player/ does with its input.</summary>
    public static void Run(this Stage stage, params string[] lines)
    {
        foreach (var line in lines) stage.Run(line);
    }
}

/// <summary>Captures what the scene prints (Debug.Log, and so the NativeAPI callbacks) while it lives.</summary>
public sealed class Output : IDisposable
{
    readonly StringWriter writer = new StringWriter();
    readonly TextWriter previous = Console.Out;

    public Output() { Console.SetOut(writer); }

    public string[] Lines => writer.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

    public IEnumerable<string> Starting(string prefix) => Lines.Where(l => l.StartsWith(prefix));

    public void Clear() => writer.GetStringBuilder().Clear();

    public void Dispose() => Console.SetOut(previous);
}
