/*
 * Tests a WinForms upgrade window loaded by reflection from another assembly by laying its config
 * and script files at fixed paths, then calling its private static readers and its private
 * UpgradeWorker handler and checking the messages and errors that come back. Test parallelization
 * is off because every test writes the same two files and inspects the same temp folder pattern.
 * The constructor and Dispose delete both files, so each test starts and ends without them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the program's private members by reflection. Under Mono, CommonApplicationData is /usr/share and
// ProgramFiles is empty, so agent.ps1 is read under the working folder. Each test removes the files it lays.
public sealed class AgentUpgradeWindowTests : IDisposable
{
    /// <summary>
    /// Resolved once for every test; every private member is then looked up on this type by name.
    /// </summary>
    static readonly Type Window = Assembly.Load("AgentUpgradeWindow").GetType("AgentUpgradeWindow");
    static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvlelixMonitor", "agent.json");
    static readonly string ScriptPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvlelixMonitor", "agent.ps1");
    static readonly string ParentUrl = "https://localhost:" + (Environment.GetEnvironmentVariable("PARENT_PORT") ?? "8443");

    public AgentUpgradeWindowTests() { Dispose(); }
    public void Dispose() { File.Delete(ConfigPath); File.Delete(ScriptPath); }

    static void Lay(string path, byte[] bytes) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, bytes); }
    static void Lay(string path, string text) { Lay(path, System.Text.Encoding.UTF8.GetBytes(text)); }
    /// <summary>
    /// The JSON is built by concatenation with no escaping, so url and token must hold no quotes or
    /// backslashes; the script line makes tests expect version v2.14.3.
    /// </summary>
    static void LayAgent(string url, string token) { Lay(ConfigPath, "{\"parent_url\":\"" + url + "\",\"agent_token\":\"" + token + "\"}"); Lay(ScriptPath, "$agentVersion = '2.14.3'\n"); }

    static object CallStatic(string name)
    {
        // Invoke wraps whatever the method throws in TargetInvocationException; rethrowing the
        // inner exception lets Assert.Throws match InvalidOperationException directly.
        try { return Window.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>
    /// Tests take this snapshot before and after a run, and equal results show the worker removed
    /// any work folder it made.
    /// </summary>
    static string[] WorkFolders() { return Directory.GetDirectories(Path.GetTempPath(), "EvlelixMonitorUpgrade-*"); }

    // Runs UpgradeWorker through a BackgroundWorker with progress on, as the window does, pumping messages until it ends.
    static (List<string> progress, Exception error) RunUpgradeWorker()
    {
        // Passing true allows a non-public parameterless constructor to be used.
        using (var window = (Form)Activator.CreateInstance(Window, true))
        {
            var progress = new List<string>(); Exception error = null; var done = false;
            var bg = new BackgroundWorker { WorkerReportsProgress = true };
            // Binds the private instance handler to this window so it runs on the worker thread
            // with the window as its target.
            bg.DoWork += (DoWorkEventHandler)Delegate.CreateDelegate(typeof(DoWorkEventHandler), window, "UpgradeWorker");
            // The lock guards the list against concurrent adds while progress reports arrive.
            bg.ProgressChanged += (s, e) => { lock (progress) progress.Add(Convert.ToString(e.UserState)); };
            // e.Error carries the exception UpgradeWorker threw, or null if it returned normally.
            bg.RunWorkerCompleted += (s, e) => { error = e.Error; done = true; };
            bg.RunWorkerAsync();
            var until = DateTime.UtcNow.AddSeconds(60);
            // Pumping messages lets posted progress and completion callbacks run on this thread;
            // after 60 seconds the loop gives up and the assert fails.
            while (!done && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done, "UpgradeWorker did not finish");
            return (progress, error);
        }
    }

    [Fact]
    public void Start_ShowsReadyTextWithEnabledUpgradeButtonBesideClose()
    {
        using (var window = (Form)Activator.CreateInstance(Window, true))
        {
            window.Show(); Application.DoEvents();
            // Single() also asserts the window holds exactly one TextBox.
            Assert.Equal("Ready to verify and install the latest signed agent.", window.Controls.OfType<TextBox>().Single().Text);
            var buttons = window.Controls.OfType<Button>().ToList();
            Assert.True(buttons.Single(b => b.Text == "Upgrade agent").Enabled);
            Assert.Contains(buttons, b => b.Text == "Close");
        }
    }

    [Fact]
    public void UpgradeAgent_AgainstStandInParent_ShowsVersionAndDownloadThenRefusesTheReleaseKey()
    {
        LayAgent(ParentUrl, "stand-in-token");
        var before = WorkFolders();
        var (progress, error) = RunUpgradeWorker();
        Assert.Contains("Current installed agent version: v2.14.3", progress);
        Assert.Contains("Downloading the signed upgrade instructions...", progress);
        // The null-conditional access turns a run that succeeded into an assertion failure instead
        // of a NullReferenceException.
        Assert.Equal("Parent release signing key fingerprint mismatch. Nothing was changed.", error?.Message);
        // Equal arrays show the work folder is removed even when the run fails.
        Assert.Equal(before, WorkFolders());
    }

    [Theory]
    [InlineData("http://localhost:8443", "token")]
    [InlineData("https://localhost:8443", "")]
    public void UpgradeWorker_InvalidConfig_FailsBeforeDownloadingAndRemovesWorkFolder(string url, string token)
    {
        // One case uses an http scheme and the other an empty token; both must be rejected before
        // any download starts.
        LayAgent(url, token);
        var before = WorkFolders();
        var (progress, error) = RunUpgradeWorker();
        Assert.Equal("The installed agent configuration is invalid.", error?.Message);
        Assert.DoesNotContain("Downloading the signed upgrade instructions...", progress);
        Assert.Equal(before, WorkFolders());
    }

    [Theory]
    [InlineData("ReadConfig", "agent is not installed on this server.")]
    [InlineData("ReadInstalledAgentVersion", "script was not found.")]
    public void MissingAgentFile_SaysSo(string reader, string message)
    {
        // No files are laid, and the constructor deleted both, so each reader meets a missing
        // file; only the message tail is checked.
        Assert.EndsWith(message, Assert.Throws<InvalidOperationException>(() => CallStatic(reader)).Message);
    }

    [Fact]
    public void ReadConfig_ByteOrderMark_IsReadAndMissingMemberStaysNull()
    {
        // Three bytes are prefixed to JSON that omits agent_token.
        Lay(ConfigPath, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.UTF8.GetBytes("{\"parent_url\":\"https://parent.example\"}")).ToArray());
        var config = CallStatic("ReadConfig");
        Assert.Equal("https://parent.example", config.GetType().GetProperty("parent_url").GetValue(config));
        // An absent member stays null instead of becoming an empty string.
        Assert.Null(config.GetType().GetProperty("agent_token").GetValue(config));
    }

    [Fact]
    public void ReadInstalledAgentVersion_TakesFirstLineAnchoredAssignment()
    {
        // The indented first line is not anchored at the line start, and of the two anchored lines
        // the earlier, 2.14.3, wins over 3.0.0.
        Lay(ScriptPath, "  $agentVersion = '9.9.9'\n$agentVersion = '2.14.3'\n$agentVersion = '3.0.0'\n");
        Assert.Equal("2.14.3", CallStatic("ReadInstalledAgentVersion"));
    }

    [Fact]
    public void ReadInstalledAgentVersion_NotThreeNumericParts_CannotBeRead()
    {
        // A version with only two numeric parts is rejected.
        Lay(ScriptPath, "$agentVersion = '2.14'\n");
        Assert.Equal("Could not read the installed Windows agent version.", Assert.Throws<InvalidOperationException>(() => CallStatic("ReadInstalledAgentVersion")).Message);
    }
}
