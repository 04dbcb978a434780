using System.Diagnostics;

namespace TallaVik.Tests;

// Runs the built updater as a process, as the service does (004 PackageInstaller).
public class UpdaterTests
{
    private static int RunUpdater(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TallaVik.Updater.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void NoArgumentsIsAUsageError()
    {
        Assert.Equal(1, RunUpdater());
    }

    // 1 with the Windows package manager; 2 where it can't be created (this Linux machine).
    [Theory]
    [InlineData("repair")]
    [InlineData("add", "file:///a.msix")]
    [InlineData("remove")]
    public void BadCommandsFail(params string[] args)
    {
        Assert.NotEqual(0, RunUpdater(args));
    }
}
