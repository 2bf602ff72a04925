/*
 * Keeps a cached list of weather stations for one API key current from two sources: a rate-limited
 * HTTP read of the device list in Link, and a Socket.IO push link. Both sources feed the same
 * cpDevice routine, which creates or updates stations and raises onAdd or onUpdate. Every cut of
 * the live link bumps a generation number held under stations_lock_, and each socket callback
 * carries the generation it was opened with, so events from a replaced or disposed link are
 * dropped. A periodic check marks silent stations unavailable, clears stale rain and recycles a
 * silent link, while closed links reopen after a delay that doubles up to a cap. Refused keys stop
 * all retrying until Link runs again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    //===========================================================================
    // Crestron driver for Ambient Weather stations.
    //
    // The station list is read from the API server; the live link (Socket.IO)
    // keeps the readings current.
    //   - rain is reported only until RainQuiet minutes of dry weather
    //   - a station with no packet for OfflineMinutes is considered offline; its
    //     values are kept, only availability changes
    //===========================================================================
    public class SOLNOTECAmbientWeather : SOLNOTECBaseActions
    {
        public const string cApi = "https://rt.ambientweather.net/";            // API server
        public const string cSocket = "https://rt2.ambientweather.net/";        // socket.io server
        public const int cTimeout = 15;                                         // http timeout, seconds
        public const int cRainQuiet = 10;                                       // dry minutes before rain is cleared
        public const int cOfflineMinutes = 15;                                  // silent minutes before offline
        /// <summary>
        /// cpCheck compares this against the minutes since the last event of any kind on the link,
        /// so one silent station on an account with other active stations does not recycle the
        /// link.
        /// </summary>
        public const int cSilentMinutes = 15;                                   // silent minutes before the link is recycled
        public const int cRetryFirst = 15;                                      // seconds, first reconnect delay
        /// <summary>
        /// With cRetryFirst at 15 the reconnect delays run 15, 30, 60, 120, 240 and 480 seconds,
        /// then stay at 600.
        /// </summary>
        public const int cRetryMax = 10 * 60;                                   // seconds, reconnect delay cap
        /// <summary>
        /// The check runs only at this period, so offline marking and rain clearing can land up to
        /// this many seconds past their minute limits.
        /// </summary>
        public const int cCheckSeconds = 30;                                    // availability / silence check period

        //-----------------------------------------------------------------------
        //
        //-----------------------------------------------------------------------
        private string apiKey_ = string.Empty;                                                      // api key (device list, live push)
        /// <summary>
        /// Link compares this against the key in force at the last refresh, so changing it and
        /// calling Link again drops the cached stations.
        /// </summary>
        public string apiKey { get { return apiKey_; } set { apiKey_ = value; } }

        private string applicationKey_ = string.Empty;                                              // application key (live push)
        public string applicationKey { get { return applicationKey_; } set { applicationKey_ = value; } }

        private string apiUrl_ = cApi;                                                              // api server url
        public string apiUrl { get { return apiUrl_; } set { apiUrl_ = value; } }

        private string socketUrl_ = cSocket;                                                        // socket server url
        public string socketUrl { get { return socketUrl_; } set { socketUrl_ = value; } }

        /// <summary>
        /// False before the first Link, and after cpSocketRelease has set socketIO_ to null.
        /// </summary>
        public bool isPushing { get { return socketIO_?.isReady ?? false; } }                       // true while the socket link is established
        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while pushes add
        /// stations; the station objects in it are the live ones, not copies.
        /// </summary>
        public List<AmbientStation> stations { get { lock (stations_lock_) { return stations_.ToList(); } } }   // discovered stations

        /// <summary>
        /// Also guards link_, socketIO_, retry_timer_, timer_ and last_key_, so generation checks
        /// and socket swaps are decided together.
        /// </summary>
        private readonly object stations_lock_ = new object();                                      // guards stations_
        private readonly List<AmbientStation> stations_ = new List<AmbientStation>();               // discovered stations

        /// <summary>
        /// Starts one minute in the past so the first cpAPI call does not wait.
        /// </summary>
        private DateTime api_busy_ = DateTime.UtcNow.AddMinutes(-1);                                // time of the last api call
        private readonly object api_lock_ = new object();                                           // guards api_busy_

        /// <summary>
        /// Reset to cRetryFirst by Link and by an authorization event; cpSocketRestart uses the
        /// current value, then doubles it.
        /// </summary>
        private int retry_delay_ = cRetryFirst;                                                     // seconds, reconnect delay in use

        private string last_key_;                                                                   // api key in force during the last refresh
        private SOLNOTECSocketIO socketIO_;                                                            // live socket (active link)
        private SOLNOTECTimer timer_;                                                                  // availability / silence check timer
        private SOLNOTECTimer retry_timer_;                                                            // reconnect attempt timer
        /// <summary>
        /// Kept as ticks in a long so Interlocked can read and write it whole from socket callbacks
        /// and the check timer; zero until the first cpData call.
        /// </summary>
        private long data_ticks_ = 0;                                                               // utc ticks of the last live packet (interlocked)
        /// <summary>
        /// Incremented by every cpSocketRelease; callbacks carrying an older value are ignored.
        /// </summary>
        private int link_ = 0;                                                                      // link generation (guarded by stations_lock_)
        /// <summary>
        /// Set by cpLinkRefused and cleared only at the start of Link; while it is set,
        /// cpSocketOpen and cpSocketRestart do nothing.
        /// </summary>
        private volatile bool refused_ = false;                                                     // the server refused the keys; stop retrying
        private volatile bool releasing_ = false;                                                   // dispose has started; stop scheduling

        //-----------------------------------------------------------------------
        //
        //-----------------------------------------------------------------------
        public SOLNOTECAmbientWeather()
        {
        }

        //-----------------------------------------------------------------------
        // this just names the class
        //-----------------------------------------------------------------------
        public override string ToString()
        {
            return string.Format("Ambient Weather (stations={0})", stations.Count);
        }

        //-----------------------------------------------------------------------
        //
        //-----------------------------------------------------------------------
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.setConsole");

            // keep sub-devices reporting through the same callback
            if (socketIO_ != null)
            {
                socketIO_.onConsole = console;
            }

            foreach (var station in stations)
            {
                station.onConsole = console;
            }
        }

        //-----------------------------------------------------------------------
        // null = no answer from the server or unknown, false = keys refused.
        //-----------------------------------------------------------------------
        public bool? checkLogin(string apiKey, string applicationKey)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.checkLogin");

            string response;
            int status;
            // Uses an 8-second timeout rather than cTimeout. No answer gives null, 401 gives
            // false, any other non-2xx gives null (including a 429 still left after cpAPI's
            // retry), and 2xx gives true.
            if (!cpAPI(apiKey, applicationKey, 8, out response, out status))
            {
                return null;                                                            //we cannot tell
            }

            if (status == 401)
            {
                return false;
            }
            if ((status < 200) || (status >= 300))
            {
                return null;
            }
            return true;
        }

        //-----------------------------------------------------------------------
        // one GET against the api server, rate limited to one call per second.
        // returns false when the server did not answer.
        //-----------------------------------------------------------------------
        private bool cpAPI(string apiKey, string applicationKey, int timeout, out string response, out int status)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpAPI");
            response = string.Empty;
            status = 0;

            // Holding the lock across the sleep and the request serialises all callers, so
            // concurrent checkLogin and Link calls queue here one behind another.
            lock (api_lock_)                                                            // space the calls one second apart
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // The 1100 ms spacing counts from the end of the previous call: if that call
                    // finished 300 ms ago, remaining is 800 and the thread sleeps 800 ms. The
                    // Math.Min cap keeps a backwards clock step from causing a longer sleep.
                    var remaining = 1100 - (int)(DateTime.UtcNow - api_busy_).TotalMilliseconds;
                    if (remaining > 0)
                    {
                        Thread.Sleep(Math.Min(remaining, 1100));
                    }

                    using (var http = new SOLNOTECHttp(false, true))
                    {
                        http.onConsole = onConsole;
                        http.onException = onException;
                        http.Link(apiUrl, timeout, "Ambient Weather");
                        // Both keys go escaped into the query string, and a null key is sent as an
                        // empty value. A null body becomes the empty string, so callers never see
                        // null.
                        response = http.getString(
                            "v1/devices?apiKey=" + Uri.EscapeDataString(apiKey ?? string.Empty) +
                            "&applicationKey=" + Uri.EscapeDataString(applicationKey ?? string.Empty),
                            1) ?? string.Empty;
                        // Stamped after the request returns, whether or not it was answered, so
                        // the spacing also follows a failed call.
                        api_busy_ = DateTime.UtcNow;

                        // With no answer, status stays 0 and the method returns false at once,
                        // without the second attempt.
                        if (!http.Answered)
                        {
                            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpAPI - " + http.NoAnswerReason);
                            return false;                                               //no answer - the server may be down
                        }

                        status = http.Status;
                    }

                    onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpAPI - HTTP {0} {1}", status, response));

                    // Only a 429 goes round again, and the second pass waits the full spacing
                    // because api_busy_ was just set. A second 429 leaves the loop and returns
                    // true with status 429, which callers treat as a non-2xx answer.
                    if (status != 429)
                    {
                        return true;                                                    //answered
                    }                                                                   //over the rate limit - one more try
                }

                return true;
            }
        }

        //-----------------------------------------------------------------------
        // refresh the stations from the API server.
        // returns true when the device list could be read.
        //-----------------------------------------------------------------------
        public bool Link()
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.Link");
            // Once Dispose has begun, nothing is refreshed and onBegin is not raised.
            if (releasing_) { return false; }

            onBegin?.Invoke();

            var result = false;
            try
            {
                // Cutting the live link first gives this refresh a new generation, so events from
                // the old socket and any pending reconnect are discarded while the list is read.
                var generation = cpSocketRelease();

                lock (stations_lock_)
                {
                    // With the same key the cache survives, so known stations are updated rather
                    // than added again; a new key clears it, so the old account's stations
                    // disappear.
                    if (apiKey != last_key_) { stations_.Clear(); }
                    last_key_ = apiKey;
                }

                refused_ = false;                                                       //a new api key is worth one more try
                // The reconnect backoff also starts over for the new link.
                retry_delay_ = cRetryFirst;
                isLinked = true;

                // Because this check comes after refused_ is reset, cpLinkRefused can set it
                // again, so a missing key blocks the socket and its retries just as a refused key
                // does.
                if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(applicationKey))
                {
                    cpLinkRefused("Ambient Weather needs both the API key and the application key");    //both keys are required
                    onEnd?.Invoke();
                    return false;
                }

                string response;
                int status;
                var answered = cpAPI(apiKey, applicationKey, cTimeout, out response, out status);

                // The HTTP call can block for seconds. If Dispose or another Link ran in the
                // meantime, the generation has moved on and this answer is dropped.
                if (!cpLinkGeneration(generation)) { onEnd?.Invoke(); return false; }

                if (answered)
                {
                    if (status == 401)
                    {
                        cpLinkRefused("Ambient Weather refused the API key\r\n  " + cpLinkText(response) + " - check the API key");
                        onEnd?.Invoke();
                        return false;
                    }
                    // result becomes true for any 2xx answer, even when the body then proves
                    // unreadable or empty; those cases only raise onError.
                    if ((status >= 200) && (status < 300))
                    {
                        result = true;

                        JArray devices = null;
                        try { devices = JArray.Parse(response); } catch { }             //unreadable body - treated below as empty

                        // A null or unparsable list yields no devices, and entries that are not
                        // JSON objects are skipped.
                        foreach (var device in (devices?.OfType<JObject>()) ?? Enumerable.Empty<JObject>())
                        {
                            cpDevice(device, AmbientJson.obj(device[AmbientKeys.lastData]));    //the list carries each station's last data
                        }

                        if (devices == null)
                        {
                            onError?.Invoke("Ambient Weather device list not understood\r\n  " + cpLinkText(response) + " - check the API key");
                        }
                        else
                        {
                            if (devices.Count == 0) { onError?.Invoke("Ambient Weather has no stations for this API key"); }
                        }
                    }
                    else
                    {
                        onError?.Invoke(string.Format("Ambient Weather device list HTTP {0}\r\n  {1}", status, cpLinkText(response)));
                    }
                }
                else
                {
                    onError?.Invoke("Ambient Weather device list did not answer - stations are updated by the live link");
                }

                // Here isOnline reflects only the device-list read; the authorization and data
                // events set it true later.
                isOnline = result;
                lock (stations_lock_)
                {
                    // The timer is created only once across refreshes, and never by a Link that
                    // races with Dispose, because releasing_ is tested under the same lock Dispose
                    // sets it under.
                    if ((timer_ == null) && !releasing_)
                    {
                        timer_ = new SOLNOTECTimer(cpCheck, cCheckSeconds, true, false);      //availability / silence check
                        timer_.onException = onException;
                    }
                }

                // The live link opens even when the list read failed, so stations can still be
                // created from pushed data. cpSocketOpen returns without opening if the generation
                // has moved on or the keys were refused.
                cpSocketOpen(generation);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.Link", ex);
            }

            onEnd?.Invoke();
            return result;
        }

        //-----------------------------------------------------------------------
        // the readable part of an API answer
        //-----------------------------------------------------------------------
        private string cpLinkText(string body)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpLinkText");
            try
            {
                // Only a body that parses as a JSON object yields its error field; any other body,
                // a JSON array included, throws and falls through to the cut below.
                return AmbientJson.text(JObject.Parse(body ?? string.Empty)[AmbientKeys.error]);    //the error field of a json body
            }
            catch
            {
                // Example: a 200-character HTML page is logged as its first 80 characters, while a
                // body of 80 characters or fewer is kept whole.
                return ((body ?? string.Empty).Length <= 80 ? (body ?? string.Empty) : body.Substring(0, 80));    //a plain body, cut for the log
            }
        }

        //-----------------------------------------------------------------------
        // the server will not let this link through at all - retrying helps nothing
        //-----------------------------------------------------------------------
        private void cpLinkRefused(string reason)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpLinkRefused " + reason);
            // refused_ is set before the release, so a reconnect timer firing in between finds it
            // set and does not reopen.
            refused_ = true;
            isOnline = false;
            // Releasing bumps the generation, so callbacks still queued from the refused socket
            // are ignored.
            cpSocketRelease();
            // Every station is marked unavailable, each change raising onUpdate; the cached
            // readings stay.
            cpDown(false);
            onError?.Invoke(reason);

            onInvalidToken?.Invoke();                                                   //give the owner the chance to react
        }

        //-----------------------------------------------------------------------
        // open a new live link for the given generation
        //-----------------------------------------------------------------------
        private void cpSocketOpen(int generation)
        {
            onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketOpen ({0})", generation));

            SOLNOTECSocketIO previous;
            SOLNOTECSocketIO client;
            lock (stations_lock_)
            {
                if (generation != link_ || releasing_ || refused_) { return; }          //this link is over or the driver is stopping

                previous = socketIO_;
                // The client is placed in socketIO_ inside the lock, so a concurrent
                // cpSocketRelease always takes and disposes it.
                client = new SOLNOTECSocketIO();
                client.engineIO = 4;
                client.onConsole = onConsole;
                client.onException = onException;
                // Each callback captures this generation, so events from this socket are checked
                // against link_ before they touch shared state.
                client.onReady = () => cpSocketReady(generation, client);
                client.onEvent = (name, args) => cpSocketEvent(generation, name, args);
                client.onRefused = text => cpSocketRefused(generation, text);
                client.onClosed = reason => cpSocketRestart(generation, reason);
                socketIO_ = client;
            }

            // Restarting the silence clock here gives the new socket a full cSilentMinutes before
            // cpCheck recycles it again.
            cpData();                                                                   //restart the silence clock

            // A previous socket is still present when the retry timer reopens, since a closed
            // socket is never released. It is disposed outside the lock, with onClosed cleared
            // first so that its closing does not schedule another reconnect.
            if (previous != null)
            {
                previous.onClosed = null;
                previous.Dispose();
            }

            // Trimming the trailing slash leaves exactly one slash before the query. Only the
            // application key goes into the URL; the API key is sent later in the subscribe
            // message.
            var url = socketUrl.TrimEnd('/') + "/?api=1&applicationKey=" + Uri.EscapeDataString(applicationKey ?? string.Empty);
            client.Link(url, string.Empty);
            client.Open();
        }

        //-----------------------------------------------------------------------
        // cut the live link and cancel a pending reconnect.
        // returns the new link generation.
        //-----------------------------------------------------------------------
        private int cpSocketRelease()
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketRelease");

            SOLNOTECSocketIO socket;
            SOLNOTECTimer retry;
            int generation;
            lock (stations_lock_)
            {
                // The generation is bumped before anything is disposed, so callbacks fired during
                // disposal already fail cpLinkGeneration.
                generation = ++link_;
                socket = socketIO_;
                retry = retry_timer_;
                socketIO_ = null;
                retry_timer_ = null;
            }

            // Disposal runs after the lock is released, so stations_lock_ is not held while the
            // socket and timer shut down.
            retry?.Dispose();
            if (socket != null)
            {
                // Clearing onClosed keeps this intended close from reaching cpSocketRestart.
                socket.onClosed = null;
            }
            socket?.Dispose();

            return generation;
        }

        //-----------------------------------------------------------------------
        // note that a live packet came in
        //-----------------------------------------------------------------------
        private void cpData()
        {
            // Interlocked keeps the 64-bit write whole on 32-bit platforms, where the check timer
            // may read the value at the same time.
            Interlocked.Exchange(ref data_ticks_, DateTime.UtcNow.Ticks);
        }

        //-----------------------------------------------------------------------
        // minutes since the last live packet
        //-----------------------------------------------------------------------
        private double cpSilentMinutes()
        {
            // Before the first cpData the ticks are zero, which reads as a silence of about two
            // thousand years. cpCheck only looks while a socket exists, and cpSocketOpen stamps
            // the clock right after creating one.
            return (DateTime.UtcNow - new DateTime(Interlocked.Read(ref data_ticks_), DateTimeKind.Utc)).TotalMinutes;
        }

        //-----------------------------------------------------------------------
        // true when the event belongs to the link still in force
        //-----------------------------------------------------------------------
        private bool cpLinkGeneration(int generation)
        {
            onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpLinkGeneration ({0})", generation));
            lock (stations_lock_)
            {
                // Both conditions must hold: a changed link_ means a newer link replaced this one,
                // and releasing_ means Dispose has started even if the generation has not moved
                // yet.
                return (generation == link_) && !releasing_;
            }
        }

        //-----------------------------------------------------------------------
        // socket opened - ask for the live feed with the api key
        //-----------------------------------------------------------------------
        private void cpSocketReady(int generation, SOLNOTECSocketIO client)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketReady");
            if (!cpLinkGeneration(generation)) { return; }

            cpData();                                                                   //restart the silence clock

            // The subscribe message carries the API key in an apiKeys array; cpSocketEvent handles
            // the authorization event that lists the subscribed keys.
            var subscribe = new JObject();
            subscribe.Add(AmbientKeys.apiKeys, new JArray() { apiKey });

            // A failed Emit is only logged. If no events follow, the silence check recycles the
            // link cSilentMinutes later.
            if (!client.Emit(AmbientKeys.subscribe, new object[] { subscribe }))
            {
                onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketReady - subscribe was not sent");
            }
        }

        //-----------------------------------------------------------------------
        // deal with data pushed by the server
        //-----------------------------------------------------------------------
        private void cpSocketEvent(int generation, string name, JArray args)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketEvent " + name);
            if (!cpLinkGeneration(generation)) { return; }

            // Every event of this generation counts as traffic for the silence check, whatever its
            // name.
            cpData();                                                                   //restart the silence clock

            // Only the first argument is read, and only when it is a JSON object; any other event
            // returns here.
            var message = AmbientJson.obj((args != null) ? args.FirstOrDefault() : null);
            if (message == null) { return; }

            try
            {
                if (name == AmbientKeys.subscribed)                                     //subscribed to
                {
                    var invalidKeys = message[AmbientKeys.invalidApiKeys] as JArray;

                    if ((invalidKeys?.Select(AmbientJson.text)?.Where(v => (v != string.Empty)).ToList() ?? new List<string>()).Contains(apiKey))
                    {
                        cpLinkRefused("Ambient Weather did not accept the API key for the live link");    //the server turned the api key down
                        return;
                    }

                    retry_delay_ = cRetryFirst;                                         //the link is good
                    isOnline = true;

                    var devices = message[AmbientKeys.devices] as JArray;               //last data is included here
                    foreach (var device in (devices?.OfType<JObject>()) ?? Enumerable.Empty<JObject>())
                    {
                        cpDevice(device, AmbientJson.obj(device[AmbientKeys.lastData]));
                    }
                }
                else if (name == AmbientKeys.data)                                      //new data
                {
                    isOnline = true;

                    var macAddress = AmbientJson.text(message[AmbientKeys.macAddress]);     //the packet names its station
                    if (macAddress == string.Empty) { return; }

                    var target = new JObject();                                         //cpDevice reads the mac address from here
                    target.Add(AmbientKeys.macAddress, macAddress);

                    // The whole packet goes in as data, so a pushed reading updates the station
                    // just as the device list's lastData does, and a packet for an unknown mac
                    // address creates the station.
                    cpDevice(target, message);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketEvent " + name, ex);
            }
        }

        //-----------------------------------------------------------------------
        // the socket was refused - when the keys are wrong, retrying changes nothing
        //-----------------------------------------------------------------------
        private void cpSocketRefused(int generation, string reason)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketRefused " + (reason ?? string.Empty));
            if (!cpLinkGeneration(generation)) { return; }
            // Only a reason containing one of these two markers ends retrying through
            // cpLinkRefused; any other refusal changes nothing here.
            if (((reason ?? string.Empty).Contains("401")) || ((reason ?? string.Empty).Contains("expect-ct")))
            {
                cpLinkRefused("Ambient Weather live link refused - " + reason + " - check the API key");    //the connection itself is refused
            }
        }

        //-----------------------------------------------------------------------
        // the link came down - try again after the reconnect delay, which
        // doubles each time up to cRetryMax
        //-----------------------------------------------------------------------
        private void cpSocketRestart(int generation, string reason)
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketRestart " + (reason ?? string.Empty));
            int seconds;
            lock (stations_lock_)
            {
                if (generation != link_ || releasing_ || refused_) { return; }          //this link is over or the driver is stopping

                // The delay in force is used and the doubled one is stored for next time: two
                // closes in a row wait 15 seconds, then 30.
                seconds = retry_delay_;
                retry_delay_ = Math.Min(cRetryMax, retry_delay_ * 2);                   //back off to the cap

                // Any earlier pending retry is replaced, so at most one reconnect is pending at a
                // time.
                retry_timer_?.Dispose();
                // The timer reopens with the same generation, so a Link or release in the meantime
                // turns the attempt into a no-op in cpSocketOpen.
                retry_timer_ = new SOLNOTECTimer(() => cpSocketOpen(generation), seconds, false, false);    //one shot
                retry_timer_.onException = onException;
            }

            onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpSocketRestart - next attempt in {0}s", seconds));
        }

        //-----------------------------------------------------------------------
        // read one device from an API answer or a socket message.
        // info = the device entry (mac address and info)
        // data = the most recent weather packet
        //-----------------------------------------------------------------------
        private void cpDevice(JObject info, JObject data)
        {
            onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpDevice {0}", info?[AmbientKeys.macAddress]));

            // An entry without a mac address is ignored.
            var macAddress = AmbientJson.text(info?[AmbientKeys.macAddress]);
            if (macAddress == string.Empty) { return; }

            AmbientStation station;
            var added = false;
            lock (stations_lock_)
            {
                station = stations_.FirstOrDefault(s => s.MAC == macAddress);    //missing stations are created here, so stations added later appear too
                if (station == null)
                {
                    station = new AmbientStation(macAddress);
                    station.onConsole = onConsole;
                    station.onException = onException;
                    stations_.Add(station);
                    added = true;
                }
            }

            string text;
            // Each station is locked on its own rather than under stations_lock_, so cpCheck and
            // updates to the same station are serialised without blocking the whole list.
            lock (station)
            {
                // The text form before and after is compared to decide whether anything changed; a
                // change that leaves ToString the same raises no onUpdate.
                text = station.ToString();                                              //previous state
                station.UpdateLocation(AmbientJson.obj(info?[AmbientKeys.info]));        //names and device mode
                if (data != null) { station.UpdateData(data); }                             //weather readings
            }

            try
            {
                // Events run outside both locks. A new station raises only onAdd, even though its
                // data was applied, and a handler's exception is reported instead of being passed
                // up to the socket or the refresh.
                if (added)
                {
                    onAdd?.Invoke(station);
                }
                else if (station.ToString() != text)
                {
                    onUpdate?.Invoke(station);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpDevice event " + macAddress, ex);
            }
        }

        //-----------------------------------------------------------------------
        // availability / silence check - runs every cCheckSeconds
        //-----------------------------------------------------------------------
        private void cpCheck()
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpCheck");
            if (releasing_) { return; }

            var now = DateTime.UtcNow;

            // Runs over the copy returned by stations, so a station added during a check is seen
            // at the next period.
            foreach (var station in stations)
            {
                var changed = false;

                lock (station)
                {
                    if (station.isAvailable)
                    {
                        // With cOfflineMinutes at 15, a last packet 14.8 minutes ago leaves the
                        // station available, and one 15.3 minutes ago marks it unavailable.
                        if ((now - station.lastObservation).TotalMinutes >= cOfflineMinutes)
                        {
                            station.isAvailable = false;
                            changed = true;
                        }
                    }

                    if (station.isRaining)
                    {
                        // Rain is cleared once cRainQuiet minutes have passed since lastRainTime; a
                        // check 10.3 minutes after the last rain clears it.
                        if ((now - station.lastRainTime).TotalMinutes >= cRainQuiet)
                        {
                            station.isRaining = false;
                            changed = true;
                        }
                    }
                }

                // onUpdate is raised once per station, even when both flags changed.
                if (changed)
                {
                    onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.check - '{0}' available={1} raining={2}", station.ID, station.isAvailable, station.isRaining));

                    try
                    {
                        onUpdate?.Invoke(station);
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.check event " + station.ID, ex);
                    }
                }
            }

            // socketIO_ is null after a refusal or Dispose, so a refused link is not recycled
            // here.
            if ((socketIO_ != null) && (cpSilentMinutes() >= cSilentMinutes))
            {
                onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpCheck - no live data for {0} minutes, recycling the link", cSilentMinutes));
                // The release also cancels any pending retry, and the reopen uses the new
                // generation, so late events from the old socket are dropped.
                cpSocketOpen(cpSocketRelease());                                        //no packet for too long - the socket is unlikely to retry on its own
            }
        }

        //-----------------------------------------------------------------------
        // connection lost or refused - set availability (station cache is kept)
        //-----------------------------------------------------------------------
        private void cpDown(bool value)
        {
            onConsole?.Invoke(string.Format("SOLNOTEC.Devices.SOLNOTECAmbientWeather.cpDown {0}", value));

            // Only stations whose flag differs are touched, so a repeated call raises no repeated
            // onUpdate; cpLinkRefused calls this with false.
            foreach (var station in stations.Where(s => s.isAvailable != value))
            {
                station.isAvailable = value;

                try
                {
                    onUpdate?.Invoke(station);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.down event " + station.ID, ex);
                }
            }
        }

        //-----------------------------------------------------------------------
        // stop
        //-----------------------------------------------------------------------
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.Devices.SOLNOTECAmbientWeather.Dispose");
            SOLNOTECTimer timer;
            lock (stations_lock_)
            {
                // releasing_ is set under the same lock Link uses to create the timer, so no new
                // timer can appear after this point.
                releasing_ = true;
                timer = timer_;
                timer_ = null;
            }

            // The release bumps the generation and cancels any retry, so late socket callbacks and
            // retry timers do nothing.
            cpSocketRelease();

            // The check timer is disposed last; a cpCheck that starts after releasing_ was set
            // returns at once.
            timer?.Dispose();
        }
    }
}
