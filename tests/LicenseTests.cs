/*
 * Covers the trace switch driven by a flag file, an interlocking list's current mode and the
 * parsing of the control system's version answer. The flag test captures standard output, where
 * the console class prints, and polls it for the trace lines.
 */
using System.IO;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

/// <summary>
/// Shares the server collection because it starts a server and creates the Extension.
/// </summary>
[Collection("server")]
public class DebugSwitchAndListTests
{
    [Fact]
    public void FlagFileTurnsTheExtensionsTraceOnAndOff()
    {
        string flag = Path.Combine(SOLNOTECLicenseFiles.driverLicenseRoot, "SOLNOTEC.Extension.AmbientWeather");
        StringWriter output = new StringWriter();
        TextWriter console = System.Console.Out;
        TextWriter writer = TextWriter.Synchronized(output);
        string text() { lock (writer) { return output.ToString(); } }      // the writer's methods lock on it
        System.Console.SetOut(writer);
        try
        {
            // Removed first so the trace starts off whatever an earlier run left behind.
            File.Delete(flag);
            using AmbientServer server = new AmbientServer();
            using Host host = new Host(server);
            Assert.False(host.Driver.isTesting);

            // Creating the empty file turns the trace on: the change and an ON line with the
            // version are expected, after which a station apply is traced.
            File.WriteAllText(flag, string.Empty);
            Poll.Until(() => text().Contains("Ambient Weather.debuggingChanged(SOLNOTEC/SDK/AmbientWeather/Extension,True)"));
            Assert.Contains("Ambient Weather 1.0.0.0 - ON", text());
            host.Apply(("Station", "first"));
            Assert.Contains("onStation(), station:first", text());

            // Deleting it turns the trace off again, and a later apply leaves no trace line.
            File.Delete(flag);
            Poll.Until(() => text().Contains("Ambient Weather 1.0.0.0 - OFF"));
            host.Apply(("Station", "second"));
            Assert.DoesNotContain("station:second", text());
        }
        finally
        {
            // Removes the flag and restores the real console even when an assertion fails.
            File.Delete(flag);
            System.Console.SetOut(console);
        }
    }

    [Fact]
    public void InterlockingListKeepsOneCurrentMode()
    {
        using AmbientServer server = new AmbientServer();
        using Host host = new Host(server);
        CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(host.Driver,
            new SOLNOTECListButtonsDevice() { Name = "Modes", coverType = "buttons" }, "Mode", 3);

        // The list starts with no current mode, and each setMode replaces the one before.
        Assert.Equal(string.Empty, list.Current);
        list.setMode("Heat");
        list.setMode("Cool");
        Assert.Equal("Cool", list.Current);
    }
}

public class HomeVersionTests
{
    public HomeVersionTests()
    {
        // The console class answers "version" with this text; xUnit builds a new instance for each
        // test, so every test sees it.
        CrestronConsole.versionAnswer = "CP4 Cntrl Eng [v2.8001.00050 (Jun 2 2025)]";
    }

    [Fact]
    public void VersionIsTheWholeTriple()
    {
        // The whole dotted triple inside the brackets is expected, not only major and minor.
        Assert.Equal("2.8001.00050", SOLNOTECHomeVersion.version());
    }

    [Fact]
    public void AtLeastComparesMajorThenMinor()
    {
        // The major number decides first: 2.8001 is at least 1.9999 though 9999 exceeds 8001, and
        // only with equal majors does the minor count, so 2.8002 fails.
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8001));
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 9999));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 8002));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
    }
}
