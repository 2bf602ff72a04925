/*
 * Runs the Extension through the Host helper against the local Node server, covering settings
 * registration, account checks, station binding, unit conversion, the live feed, the periodic
 * staleness check and shutdown. Tests wait on recorded device updates instead of fixed delays,
 * taking a mark of the update count first so that only updates following an action can match.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

// One test a job, through the extension as the example joins it, against the replacement server.
[Collection("server")]
public class ExtensionTests
{
    /// <summary>
    /// The availability flag as each update carries it.
    /// </summary>
    static bool available(IDictionary<string, object> u) => (bool)u["isAvailable"];
    static long msAgo(double minutes) => DateTimeOffset.UtcNow.AddMinutes(-minutes).ToUnixTimeMilliseconds();

    /// <summary>
    /// Username carries the API key and Password the application key; passing another password
    /// gives a refused login.
    /// </summary>
    static (string, string)[] login(string password = AmbientServer.ApplicationKey) =>
        new[] { ("Username", AmbientServer.ApiKey), ("Password", password) };

    [Fact]
    public void LoadRegistersSettingsAndShowsUnavailableDevice()
    {
        using AmbientServer server = new AmbientServer();
        using Host host = new Host(server);

        // The settings register in this order, and the first update, sent while no account is set,
        // shows the device unavailable.
        Assert.Equal(new[] { "Username", "Password", "Station" }, host.Resources.attributes);
        Assert.False(available(host.Updates[0]));
    }

    [Fact]
    public void AccountIsCheckedAgainstTheApi()
    {
        using AmbientServer server = new AmbientServer();
        using Host host = new Host(server);

        // A missing value is reported under its own key, while a refused login is reported under
        // Username.
        Assert.Equal("Required", host.Apply(("Username", AmbientServer.ApiKey))["Password"]);
        Assert.Equal("Required", host.Apply(("Username", ""), ("Password", "x"))["Username"]);
        Assert.Equal("Invalid Authentication, unable to connect", host.Apply(login("wrong"))["Username"]);

        int mark = host.Count;
        // An empty error map means the account was accepted, after which an available update with
        // the account's temperature is expected.
        Assert.Empty(host.Apply(login()));
        Assert.Equal(68.5, host.WaitFor(mark, available)["temperature"]);
    }

    [Fact]
    public void StationSettingBindsOneStationOrListsThem()
    {
        using AmbientServer server = new AmbientServer();
        using Host host = new Host(server);
        host.Apply(login());
        host.WaitFor(0, available);

        int mark = host.Count;
        // The lower-case "garden" is expected to bind the station listed as Garden.
        host.Apply(("Station", "garden"));
        Assert.Equal(60.1, host.WaitFor(mark, available)["temperature"]);

        host.Apply(("Station", "Nowhere"));
        // An unknown name is refused with the account's station names listed.
        Assert.Equal("Available stations for account Nowhere: Backyard, Garden", host.Apply(("Station", "Nowhere"))["Station"]);
    }

    [Fact]
    public void ReadingsReachTheDeviceConverted()
    {
        using AmbientServer server = new AmbientServer();
        using Host host = new Host(server);
        host.Apply(login());
        IDictionary<string, object> u = host.WaitFor(0, available);

        Assert.Equal(1013.21, (double)u["pressure"], 2);
        Assert.Equal(4.47, (double)u["windSpeed"], 2);
        Assert.Equal(2.54, (double)u["rainToday"], 2);
        Assert.Contains("temp-indoor", (string)u["sensors"]);
    }

    [Fact]
    public void LiveFeedUpdatesAndCreatesStations()
    {
        using AmbientServer server = new AmbientServer();
        using Host host = new Host(server);
        host.Apply(login());
        host.Apply(("Station", "00:0E:C6:99:99:99"));

        // The MAC is not one the account lists; the first report carries the API key, and 5 mph
        // should arrive as about 2.24 m/s.
        host.ReportUntil(server, "macAddress=00:0E:C6:99:99:99&apiKey=" + AmbientServer.ApiKey + "&tempf=55&windspeedmph=5",
            u => available(u) && Math.Abs((double)u["windSpeed"] - 2.24) < 0.01);
        int mark = host.Count;
        // A later report without the API key still updates the same station.
        server.Report("macAddress=00:0E:C6:99:99:99&tempf=57");
        host.WaitFor(mark, u => (double)u["temperature"] == 57);
    }

    [Fact]
    public void CheckMarksSilentStationsAndClearsRain()
    {
        using AmbientServer server = new AmbientServer();
        using Host silent = new Host(server), rainy = new Host(server);
        silent.Apply(login());
        silent.Apply(("Station", "00:0E:C6:99:99:01"));
        rainy.Apply(login());
        rainy.Apply(("Station", "00:0E:C6:99:99:02"));
        int silentMark = silent.Count, rainyMark = rainy.Count;
        string account = "&apiKey=" + AmbientServer.ApiKey;
        // Dated 14.8 and 9.8 minutes ago, both arrive current; within the 45 second waits the
        // first is expected to turn unavailable while keeping its last temperature, and the second
        // to stay available with its rain flag cleared.
        silent.ReportUntil(server, "macAddress=00:0E:C6:99:99:01&tempf=40&dateutc=" + msAgo(14.8) + account, available);
        rainy.ReportUntil(server, "macAddress=00:0E:C6:99:99:02&hourlyrainin=0.2&dateutc=" + msAgo(9.8) + account, u => (bool)u["isRaining"]);

        silent.WaitFor(silentMark, u => !available(u) && (double)u["temperature"] == 40, 45);
        rainy.WaitFor(rainyMark, u => available(u) && !(bool)u["isRaining"], 45);
    }

    [Fact]
    public void DisposeStopsTheLink()
    {
        using AmbientServer server = new AmbientServer();
        // Kept out of a using block because the test disposes it halfway, then checks that a
        // further report adds no update within a second.
        Host host = new Host(server);
        host.Apply(login());
        host.ReportUntil(server, "macAddress=00:0E:C6:20:0F:01&tempf=31", u => (double)u["temperature"] == 31);

        host.Dispose();
        int mark = host.Count;
        server.Report("macAddress=00:0E:C6:20:0F:01&tempf=30");
        Thread.Sleep(1000);
        Assert.Equal(mark, host.Count);
    }
}
