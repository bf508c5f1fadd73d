/*
 * Supplies every test with a fresh copy of stubs/ProScore5 in a unique temp folder and with a way
 * to run the program's entry point with console output captured. Parallel runs are off because Run
 * swaps the process-wide Console writers and one test writes to the user's registry.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DradaLor.Tests;

/// <summary>
/// Copies the stand-in installation from stubs/ and runs the program's entry point as a user would.
/// </summary>
internal static class StandIn
{
    public static string Copy()
    {
        var source = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "stubs")))
        {
            // BaseDirectory ends with a separator, and GetDirectoryName of "C:\a\b\" returns
            // "C:\a\b" itself, so trimming first is what moves the search up one level.
            source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        source = Path.Combine(source, "stubs", "ProScore5");
        var target = Path.Combine(Path.GetTempPath(), "dradalor-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // A file at source + "\Server\nxServer.exe" maps to target + "\Server\nxServer.exe";
            // only files are copied, so empty folders are not recreated.
            var destination = target + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }

        return target;
    }

    public static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var (standardOutput, standardError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // Both streams share one writer, so Output mixes standard output and error and is
            // trimmed; the entry point must take string[] and return int.
            return ((int)typeof(Program).Assembly.EntryPoint!.Invoke(null, new object[] { args })!, output.ToString().Trim());
        }
        finally
        {
            Console.SetOut(standardOutput);
            Console.SetError(standardError);
        }
    }
}
