/*
 * Opens the setup window when there are no arguments. Otherwise it validates or installs the
 * folder given after --target, reporting through the exit code: 0 success, 2 bad arguments, 3
 * invalid folder, 4 install error.
 */
namespace DradaLor;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            return RunCommandLine(args);
        }

        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new SetupForm());
        return 0;
    }

    private static int RunCommandLine(string[] args)
    {
        var target = ArgumentValue(args, "--target");
        if (string.IsNullOrWhiteSpace(target))
        {
            Console.Error.WriteLine("A target path is required.");
            return 2;
        }

        var validation = InstallerEngine.ValidateProScore(target);
        // --validate is checked first, so it wins over --install when both are given, and it needs
        // no license flag.
        if (args.Contains("--validate", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine(validation.Message);
            return validation.IsValid ? 0 : 3;
        }

        if (!args.Contains("--install", StringComparer.OrdinalIgnoreCase) || !args.Contains("--accept-license", StringComparer.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Installation requires --install and --accept-license.");
            return 2;
        }

        if (!validation.IsValid)
        {
            Console.Error.WriteLine(validation.Message);
            return 3;
        }

        try
        {
            // Install validates again. A valid result always carries a non-null root.
            Console.WriteLine(InstallerEngine.Install(validation.ProScoreRoot!).Message);
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 4;
        }
    }

    /// <summary>
    /// Returns the argument after the first case-insensitive match of name, or null when the name
    /// is absent or last. For ["--target"] alone it returns null, and the run exits with 2.
    /// </summary>
    private static string? ArgumentValue(string[] args, string name)
    {
        var index = Array.FindIndex(args, value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
