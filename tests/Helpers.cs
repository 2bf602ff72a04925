/*
 * Poll retries a condition until a deadline, AmbientServer runs the local Node server as a child
 * process and sends reports to it, and Host plays the driver host, creating the Extension and
 * recording each device update it hands back. Host writes the Extension's FillIns file pointing at
 * the server before creating the driver, which is why tests that use it run in one collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.AmbientWeather;
using Xunit;

// Tests that start servers or create the extension run one at a time: they share its FillIns file.
[CollectionDefinition("server")]
public class ServerCollection { }

public static class Poll
{
    public static void Until(Func<bool> condition, int seconds = 10)
    {
        // The condition is checked before the deadline each time, so it runs at least once, and it
        // is retried every 100 ms; once the deadline passes the assertion fails with "timed out".
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(100))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }
}

// The replacement Ambient Weather server, started on a free port of 127.0.0.1.
public sealed class AmbientServer : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries to the folder that holds AmbientWeather.slnx.
    /// </summary>
    public static readonly string Root = FindRoot();
    public const string ApiKey = "demo-api-key", ApplicationKey = "demo-application-key";
    readonly Process process_;
    public int Port { get; }
    public string Url => "http://127.0.0.1:" + Port + "/";

    public AmbientServer(string accountsJson = null, int port = 0)
    {
        string accounts = Path.Combine(Root, "stubs", "ambient-weather", "accounts.json");
        // Custom account data goes to a temporary file that replaces the usual accounts.json.
        if (accountsJson != null) { accounts = Path.GetTempFileName(); File.WriteAllText(accounts, accountsJson); }
        // A port of 0 is passed on to the script, and the port actually used is read back from its
        // output.
        process_ = Process.Start(new ProcessStartInfo("node", new[] { Path.Combine(Root, "stubs", "ambient-weather", "server.js"), accounts, port.ToString() })
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        Port = new Uri(process_.StandardOutput.ReadLine().Split(' ').Last()).Port;
    }

    public void Report(string query)
    {
        using HttpClient client = new HttpClient();
        // A GET to /report with the query as given; a non-success status throws and fails the
        // test.
        client.GetAsync(Url + "report?" + query).Result.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // Kill the process only while it runs, then wait for it to end before the next test starts
        // another.
        if (!process_.HasExited) { process_.Kill(); }
        process_.WaitForExit();
    }

    static string FindRoot()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "AmbientWeather.slnx"))) { folder = Path.GetDirectoryName(folder); }
        return folder;
    }
}

// Does the host's part as the example does, recording what each update hands the host.
public sealed class Host : IDisposable
{
    public readonly DriverImplementationResources Resources = new DriverImplementationResources();
    public readonly List<IDictionary<string, object>> Updates = new List<IDictionary<string, object>>();
    public readonly Extension Driver;

    public Host(AmbientServer server)
    {
        string fillIns = Path.Combine(Path.GetDirectoryName(typeof(Extension).Assembly.Location), "SOLNOTEC.Extension.AmbientWeather.json");
        // Url and SocketUrl both point at the test server.
        File.WriteAllText(fillIns, "{\"API\": {\"Url\": \"" + server.Url + "\", \"SocketUrl\": \"" + server.Url + "\"}}");
        // Updates may arrive on other threads, so the list is touched only under its lock; the
        // handler is set before the Extension is created because creating it already sends the
        // first update.
        Resources.onDeviceUpdate = (name, values) => { lock (Updates) { Updates.Add(values); } };
        Driver = new Extension(new DriverControllerCreationArgs(), Resources);
    }

    public IDictionary<string, string> Apply(params (string key, string value)[] settings)
    {
        // Each pair becomes a DriverEntityValue and all go in one PropertyValueChanged call; the
        // returned map holds an error text for each refused key.
        Dictionary<string, DriverEntityValue?> values = settings.ToDictionary(s => s.key, s => (DriverEntityValue?)new DriverEntityValue(s.value));
        return Resources.applyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.PropertyValueChanged, string.Empty, values).errors;
    }

    public int Count { get { lock (Updates) { return Updates.Count; } } }

    IDictionary<string, object> find(int from, Func<IDictionary<string, object>, bool> match)
    {
        // Skipping the first from entries limits the search to updates after a mark.
        lock (Updates) { return Updates.Skip(from).FirstOrDefault(match); }
    }

    // the first update from index from on that matches, or a failure after the given seconds
    public IDictionary<string, object> WaitFor(int from, Func<IDictionary<string, object>, bool> match, int seconds = 10)
    {
        IDictionary<string, object> found = null;
        Poll.Until(() => (found = find(from, match)) != null, seconds);
        return found;
    }

    // reports until an update matches, since the live link subscribes a moment after the apply
    public void ReportUntil(AmbientServer server, string query, Func<IDictionary<string, object>, bool> match)
    {
        int mark = Count;
        // One report every half second for up to 20 seconds, each followed by a check of the
        // updates since the mark.
        Poll.Until(() => { server.Report(query); Thread.Sleep(500); return find(mark, match) != null; }, 20);
    }

    public void Dispose() => Driver.Dispose();
}
