/*
 * Runs the service end to end with real Subversion tools in a fresh temp folder. Each test starts
 * with a repositories folder holding a plain folder, a folder with a fake format file, and a real
 * repository. It then commits with svnmucc and waits for the checkout to appear under shadow. The
 * tests host the service in three ways: as a copied executable run with -cl, through the inherited
 * OnStart and OnStop, and through installutil.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Jalvimex.Subversion.ShadowCopy;
using Xunit;

public class Tests : SVNShadowCopyService
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public Tests()
    {
        Directory.CreateDirectory(_folder + "/repositories/plain");
        Directory.CreateDirectory(_folder + "/repositories/broken");
        // The format file makes Poll treat "broken" as a repository, so its failing svnlook is
        // expected to show up as a logged error.
        File.WriteAllText(_folder + "/repositories/broken/format", "x");
        Run("svnadmin", "create " + _folder + "/repositories/repository");
    }

    private void Commit(string text)
    {
        File.WriteAllText(_folder + "/file", text);
        Run("svnmucc", "-m c -U file://" + _folder + "/repositories/repository put " + _folder + "/file file");
    }

    private string ShadowCopy(string expected)
    {
        string path = _folder + "/shadow/repository/file";
        // Checks up to 50 times, 100 ms apart (about five seconds), for the file to hold the
        // expected text. After that it returns the current contents, so the caller's assertion
        // shows the mismatch.
        for (int i = 0; i < 50 && !(File.Exists(path) && File.ReadAllText(path) == expected); i++)
            Thread.Sleep(100);
        return File.ReadAllText(path);
    }

    private static string Run(string fileName, string arguments)
    {
        Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private void Configure(Configuration config)
    {
        config.AppSettings.Settings.Add("RepositoriesPath", _folder + "/repositories");
        config.AppSettings.Settings.Add("ShadowCopyPath", _folder + "/shadow");
        config.AppSettings.Settings.Add("PollSeconds", "1");
        config.Save();
    }

    [Fact]
    public void CommandLineCopiesEachRepository()
    {
        string exe = _folder + "/SVNShadowCopyService.exe";
        File.Copy(typeof(SVNShadowCopyService).Assembly.Location, exe);
        // Started before the configuration is written, so this run is expected to exit with a
        // nonzero code.
        Process failed = Process.Start(exe, "-cl");
        failed.WaitForExit();
        Assert.NotEqual(0, failed.ExitCode);
        Configure(ConfigurationManager.OpenExeConfiguration(exe));
        Commit("one");
        Process process = Process.Start(new ProcessStartInfo(exe, "-cl") { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.Equal("one", ShadowCopy("one"));
        Commit("two");
        Assert.Equal("two", ShadowCopy("two"));
        // Leaves time for the log line that is written after the second checkout finishes, before
        // the process is killed.
        Thread.Sleep(1000);
        process.Kill();
        string output = process.StandardOutput.ReadToEnd();
        // The revision is 2 because the repository has received two commits, "one" and then "two".
        Assert.Contains("repository is at revision 2.", output);
        Assert.Contains("Error ShadowCopier.Copy: The shadow copy of broken failed", output);
        // The plain folder has no format file, so it must not get a shadow copy.
        Assert.False(Directory.Exists(_folder + "/shadow/plain"));
    }

    [Fact]
    public void ServiceCopiesUntilStopped()
    {
        Configure(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
        // RefreshSection makes ConfigurationManager re-read the settings just saved instead of
        // returning cached values.
        ConfigurationManager.RefreshSection("appSettings");
        Commit("one");
        OnStart(new string[0]);
        Assert.Equal("one", ShadowCopy("one"));
        OnStop();
        Commit("two");
        // After OnStop the copy must stay at "one". ShadowCopy waits its full timeout for "two"
        // and then returns the old content.
        Assert.Equal("one", ShadowCopy("two"));
    }

    [Fact]
    public void InstallutilInstallsAndUninstalls()
    {
        string installutil = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "installutil.exe");
        // The bare executable name resolves against the base directory, which Run sets as the
        // working directory. Success is judged by the hook name appearing in installutil's output.
        Assert.Contains("OnAfterInstall", Run(installutil, "SVNShadowCopyService.exe"));
        Assert.Contains("OnAfterUninstall", Run(installutil, "/u SVNShadowCopyService.exe"));
    }
}
