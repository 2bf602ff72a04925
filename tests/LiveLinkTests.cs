/*
 * Tests how the live link handles failure by linking a client to local servers. A refusing socket
 * server must end retries and mark stations unavailable, and a closed server must be retried and
 * rejoined on the same port. Client callbacks fill the shared lists below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

// The live link's error paths, through the client the extension links.
[Collection("server")]
public class LiveLinkTests
{
    /// <summary>
    /// Every read and write of these lists takes a lock, because both the client callbacks and the
    /// test's polling reach them.
    /// </summary>
    readonly List<string> console_ = new List<string>(), errors_ = new List<string>();
    readonly List<bool> availability_ = new List<bool>();

    /// <summary>
    /// REST calls go to apiUrl and the socket to socketUrl, so one test can pair a working server
    /// with a refusing one.
    /// </summary>
    SOLNOTECAmbientWeather link(string apiUrl, string socketUrl)
    {
        SOLNOTECAmbientWeather api = new SOLNOTECAmbientWeather()
        {
            apiUrl = apiUrl, socketUrl = socketUrl, apiKey = AmbientServer.ApiKey, applicationKey = AmbientServer.ApplicationKey
        };
        api.setConsole(text => { lock (console_) { console_.Add(text); } });
        api.onError = text => { lock (errors_) { errors_.Add(text); } };
        api.onUpdate = device => { lock (availability_) { availability_.Add(device.isAvailable); } };
        Assert.True(api.Link());
        return api;
    }

    bool traced(string text) { lock (console_) { return console_.Any(l => l.Contains(text)); } }

    [Theory]
    [InlineData("{\"applicationKeys\": [], \"apiKeys\": {}}", "live link refused - 401")]
    [InlineData("{\"applicationKeys\": [\"demo-application-key\"], \"apiKeys\": {}}", "did not accept the API key")]
    public void RefusedLinkStopsRetryingAndMarksStationsUnavailable(string refusingAccounts, string error)
    {
        using AmbientServer server = new AmbientServer(), refusing = new AmbientServer(refusingAccounts);
        using SOLNOTECAmbientWeather api = link(server.Url, refusing.Url);

        Poll.Until(() => { lock (errors_) { return errors_.Any(e => e.Contains(error)); } });
        Assert.All(api.stations, s => Assert.False(s.isAvailable));
        Assert.Contains(false, availability_);
        // Once the refusal is seen, a second with no "next attempt" trace shows that no retry was
        // scheduled.
        Thread.Sleep(1000);
        Assert.False(api.isPushing || api.isOnline || traced("next attempt"));
    }

    [Fact]
    public void ClosedLinkReopens()
    {
        using AmbientServer server = new AmbientServer();
        int port = server.Port;
        using SOLNOTECAmbientWeather api = link(server.Url, server.Url);
        Poll.Until(() => api.isPushing);

        server.Dispose();
        Poll.Until(() => traced("next attempt in 15s"));
        using AmbientServer again = new AmbientServer(null, port);
        // The wait passes 25 to Poll.Until because the retry is traced as due only after 15s.
        Poll.Until(() => api.isPushing, 25);
    }
}
