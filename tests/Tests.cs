/*
 * Holds two xUnit classes. ProgramTests runs Install.exe and Uninstall.exe under mono with HOME
 * set to a fresh temp folder, so special folders and the registry resolve inside it. Before an
 * uninstall, Arrange seeds an installed state there. CompactPayloadTests call
 * CompactPayload.Extract directly to check that it refuses an existing destination and cleans up
 * after a failed hash check.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Starts the built programs as a user does, each with a home folder of its own, on the display that
// xvfb-run gives, and clicks their dialogs' buttons with xdotool. One class, so they never run at once.
public class ProgramTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
    readonly string target, key, app;
    readonly string[] shortcuts;
    Process running;

    public ProgramTests()
    {
        // With HOME redirected, Mono resolves LocalApplicationData to .local/share, so this is the
        // path that Install and Uninstall compute.
        target = Path.Combine(home, ".local", "share", "Programs", "PddMerchantCenter");
        // Mono keeps CurrentUser registry keys as folders under HOME, so the uninstall key is
        // checked as this directory, in lower case as spelled here.
        key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "pddmerchantcenter");
        app = Path.Combine(target, "app");
        shortcuts = new[] { Path.Combine(home, "Desktop", "爆品雷达.lnk"), Path.Combine(home, "Desktop", "拼多多商家数据处理中心.lnk") };
        Directory.CreateDirectory(home);
    }

    public void Dispose()
    {
        // Kills the copied sleep if a test left it running, such as after "No" or a failed
        // assertion, before its folder is deleted.
        if (running != null && !running.HasExited) running.Kill();
        Directory.Delete(home, true);
    }

    static void Start(string file, string arguments)
    {
        // A helper that runs past 60 seconds or exits non-zero fails the test, including an
        // xdotool search cut off by timeout.
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) { Assert.True(process.WaitForExit(60000)); Assert.Equal(0, process.ExitCode); }
    }

    void Run(string program, params string[] buttons)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)) { UseShellExecute = false, WorkingDirectory = home };
        info.EnvironmentVariables["HOME"] = home;
        using (Process process = Process.Start(info))
        {
            // Each button is handled in turn: --sync waits for a visible window titled exactly as
            // the text, anchored by ^ and $, then clicks 10,10 inside it.
            foreach (string button in buttons) Start("timeout", "30 xdotool search --sync --onlyvisible --name ^" + button + "$ mousemove --window %1 10 10 click 1");
            // Failing this means a dialog was left open or the program hung.
            Assert.True(process.WaitForExit(30000));
        }
    }

    void Arrange()
    {
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(key);
        Directory.CreateDirectory(Path.GetDirectoryName(shortcuts[0]));
        foreach (string shortcut in shortcuts) File.WriteAllText(shortcut, "");
        // Copies /bin/sleep into the target folder and runs it for 600 seconds, so a process whose
        // image lies inside the target is alive when Uninstall scans processes.
        Start("cp", "/bin/sleep " + app);
        running = Process.Start(app, "600");
    }

    [Fact]
    public void InstallUnpacksThePayloadIntoTheFolderThatUninstallRemoves()
    {
        Run("Install.exe", "OK");
        Assert.True(File.Exists(Path.Combine(target, "placeholder.txt")));
        Assert.True(File.Exists(Path.Combine(target, "7-Zip-LICENSE.txt")));
        // Success must also leave no sibling folder matching *.payload-* next to the target.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(target), "*.payload-*"));
    }

    [Fact]
    public void UninstallStopsTheAppAndRemovesItsFolderShortcutsAndKey()
    {
        Arrange();
        // "Yes" answers the confirmation and "OK" dismisses the completion message.
        Run("Uninstall.exe", "Yes", "OK");
        // The sleep exiting shows that the uninstaller's process scan matched and killed it.
        Assert.True(running.WaitForExit(5000));
        Assert.False(Directory.Exists(target));
        Assert.False(Directory.Exists(key));
        foreach (string shortcut in shortcuts) Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void UninstallAnsweredNoLeavesEverything()
    {
        Arrange();
        // Answering "No" makes Main return before anything is touched.
        Run("Uninstall.exe", "No");
        Assert.False(running.HasExited);
        Assert.True(File.Exists(app));
        Assert.True(Directory.Exists(key));
        foreach (string shortcut in shortcuts) Assert.True(File.Exists(shortcut));
    }
}

// Through the installer's own CompactPayload and embedded resources.
public class CompactPayloadTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own destination, which
    /// Dispose removes.
    /// </summary>
    readonly string destination = Path.Combine(Path.GetTempPath(), "payload-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(destination)) Directory.Delete(destination, true);
    }

    [Fact]
    public void AnExistingDestinationIsRefusedAndLeftAsItWas()
    {
        string earlier = Path.Combine(destination, "earlier.txt");
        Directory.CreateDirectory(destination);
        File.WriteAllText(earlier, "earlier");
        Exception error = Assert.Throws<Exception>(() => CompactPayload.Extract(destination, "", null));
        Assert.Equal("目标目录已存在，请选择新的测试目录。", error.Message);
        // The earlier file must be the only entry, with its content unchanged, so the refusal
        // comes before anything is written.
        Assert.Equal(new[] { earlier }, Directory.GetFileSystemEntries(destination));
        Assert.Equal("earlier", File.ReadAllText(earlier));
    }

    [Fact]
    public void AWrongHashFailsTheCheckAndLeavesNoFolder()
    {
        Exception error = Assert.Throws<Exception>(() => CompactPayload.Extract(destination, new string('0', 64), null));
        Assert.Equal("安装文件校验失败，请从官网下载完整文件。", error.Message);
        Assert.False(Directory.Exists(destination));
        // After a failed check, neither the destination nor a temp folder named after it with a
        // .payload- suffix may remain.
        Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(destination) + ".payload-*"));
    }
}
