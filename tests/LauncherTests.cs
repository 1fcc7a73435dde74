/*
 * Starts the built launcher under mono from a fresh temporary folder and checks its two outcomes:
 * it runs the app script and exits 0, or it shows a message box, which the test closes with
 * xdotool, and exits 1. Process waits are bounded so that a stuck launcher fails the test rather
 * than hanging it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests;

/// <summary>Runs the built launcher under mono in a temporary folder laid out with the stand-ins.</summary>
public class LauncherTests
{
    /// <summary>
    /// Must match the launcher's box title, because xdotool finds the window by this name.
    /// </summary>
    const string Title = "Coleta NFS-e Nacional";

    [Fact]
    public void Launch_StartsTheAppWithTheQuotedScriptInItsFolder_AndExitsZero()
    {
        // The space in the folder name makes the test fail unless the launcher quotes the script
        // path.
        string folder = LayOut("with space");

        Assert.Equal(0, Run("mono", Path.Combine(folder, "ColetaNFSeNacionalLauncher.exe")).ExitCode());

        string record = Path.Combine(folder, "started.txt");
        // Polls for up to 100 × 100 ms = 10 s, since the started app may write its record after
        // the launcher exits.
        for (int i = 0; i < 100 && !File.Exists(record); i++)
            Thread.Sleep(100);
        // The record holds two lines, the script path and the working folder the app saw.
        Assert.Equal([Path.Combine(folder, "nfse_desktop_app.py"), folder], File.ReadAllLines(record));
    }

    [Theory]
    [InlineData("parts missing")]
    [InlineData("start fails")]
    public void ErrorPaths_ShowABoxThatReturnCloses_AndExitOne(string error)
    {
        string folder = LayOut("error");
        // One case removes the script; the other strips the execute bit from the interpreter so
        // that starting it fails.
        if (error == "parts missing")
            File.Delete(Path.Combine(folder, "nfse_desktop_app.py"));
        else
            Run("chmod", "-x", Path.Combine(folder, ".venv", "Scripts", "pythonw.exe")).ExitCode();

        using Process launcher = Run("mono", Path.Combine(folder, "ColetaNFSeNacionalLauncher.exe"));
        // Xvfb has no window manager, so the box is closed by a key sent to its window.
        using Process search = Run("timeout", "30", "xdotool", "search", "--sync", "--name", Title);
        // ReadLine blocks until --sync finds the window, or until timeout kills the search after
        // 30 s and null becomes "", which fails the next assert.
        string window = search.StandardOutput.ReadLine() ?? "";
        Assert.NotEqual("", window);
        Run("xdotool", "key", "--window", window, "Return").ExitCode();

        Assert.Equal(1, launcher.ExitCode());
        Assert.False(File.Exists(Path.Combine(folder, "started.txt")));
    }

    static string LayOut(string prefix, [CallerFilePath] string source = "")
    {
        // CallerFilePath is this source file, so two levels up is the repository root.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(source))!;
        // The name of the folder above the test's framework folder, e.g. "Release", so the
        // launcher is taken from the same build configuration.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        string folder = Directory.CreateTempSubdirectory(prefix).FullName;
        File.Copy(Path.Combine(root, "src", "ColetaNFSeNacionalLauncher", "bin", configuration, "net48", "ColetaNFSeNacionalLauncher.exe"),
            Path.Combine(folder, "ColetaNFSeNacionalLauncher.exe"));
        // Copying "dir/." brings the folder's contents, hidden entries such as .venv included,
        // rather than the folder itself.
        Run("cp", "-r", Path.Combine(root, "stubs", "launcher") + "/.", folder).ExitCode();
        return folder;
    }

    static Process Run(string file, params string[] arguments)
    {
        // A working directory of "/" means the launcher cannot rely on the current directory being
        // its own folder; stdout is redirected so that xdotool's window id can be read.
        var startInfo = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, WorkingDirectory = "/" };
        return Process.Start(startInfo)!;
    }
}

static class ProcessExtensions
{
    /// <summary>Waits at most a minute, so a box nobody closes fails the test instead of hanging it.</summary>
    public static int ExitCode(this Process process)
    {
        Assert.True(process.WaitForExit(60_000), "still running after a minute");
        return process.ExitCode;
    }
}
