/*
 * Bridges a weather-station cloud account to the controller's weather device. The base extension
 * calls ApplyConfigurationItems, which reads the username, password and station attributes into
 * onValues. onValues checks the credentials once per distinct login with a throwaway client, then
 * links the long-lived api client on a thread-pool thread. The api client's add and update
 * callbacks arrive in onDevice, which binds the first station matching the configured name or ID
 * and copies its readings onto the base device. tStation, tDevice, tLogin and tLinked carry that
 * state between calls, and apiSyncRoot keeps Dispose and onAPI from racing over the api field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.SDK.AmbientWeather
{
    public class Extension : SOLNOTEC.SDK.Host.CPLLCSDKExtension
    {
        private SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather sdkDevice = null;

        /// <summary>
        /// Long-lived client created lazily by onAPI and reused across credential changes; it is
        /// only replaced with null, inside apiSyncRoot, by Dispose.
        /// </summary>
        private SOLNOTEC.Devices.SOLNOTECAmbientWeather api = null;
        /// <summary>
        /// Set under apiSyncRoot in Dispose so onAPI cannot create or relink a client afterwards;
        /// onDevice also reads it without the lock to drop late callbacks.
        /// </summary>
        private volatile bool isDisposed = false;
        private readonly object apiSyncRoot = new object();

        private string baseUrl = ExtensionText.apiUrl;
        private string socketUrl = ExtensionText.socketUrl;
        /// <summary>
        /// Station name or ID the installer asked for; empty accepts whichever station reports
        /// first.
        /// </summary>
        private string tStation = String.Empty;
        /// <summary>
        /// ID of the station currently bound to the device, or empty while none is bound; it is
        /// guarded by locking the base device.
        /// </summary>
        private string tDevice = String.Empty;
        /// <summary>
        /// Username whose station list is current; a change to a different non-empty username
        /// invalidates the bound device.
        /// </summary>
        private string tUsername = String.Empty;
        /// <summary>
        /// Login the api client was last linked with, so unchanged credentials do not relink; it is
        /// written from the configuration path and cleared from api callbacks.
        /// </summary>
        private volatile string tLinked = String.Empty;
        /// <summary>
        /// Last login that checkLogin confirmed as valid, which skips a repeat network check for
        /// the same credentials.
        /// </summary>
        private volatile string tLogin = String.Empty;

        /// <summary>
        /// Constructor order matters: callbacks and addAttributes are assigned before
        /// establishAttributes, which receives ApplyConfigurationItems, and Link comes last.
        /// Failures are logged through onException and not rethrown, so the extension still loads.
        /// </summary>
        public Extension(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources) : base(args, resources, eAsDevice(), eAsSettings(), ExtensionText.driverName)
        {
            try
            {
                onConsole?.Invoke(string.Format(ExtensionText.ctorLog, ExtensionText.driverName, isTesting));
                SOLNOTEC.Support.FillIns fillIns = new SOLNOTEC.Support.FillIns(System.Reflection.Assembly.GetExecutingAssembly(), ExtensionText.fillInsName);
                // Fill-in parameters can override both endpoints; the field defaults are passed
                // again as the fallback argument.
                baseUrl = fillIns.getParameter(ExtensionText.apiUrlKey, ExtensionText.apiUrl);
                socketUrl = fillIns.getParameter(ExtensionText.socketUrlKey, ExtensionText.socketUrl);
                sdkDevice = new SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather(this, _baseDevice());
                sdkDevice.onConsole = toConsole;
                sdkDevice.onException = onException;
                sdkDevice.addAttributes = eAttributes;
                useWrapper(sdkDevice, false);
                sdkDevice.establishAttributes(ApplyConfigurationItems);
                sdkDevice.establishProperties();
                sdkDevice.Link();
            }
            catch(Exception e)
            {
                onException(ExtensionText.ctorWhere, e);
            }
        }

        /// <summary>
        /// The base Device is the instance built by eAsDevice, so this cast gives the
        /// weather-specific view that onStation, onDevices and onDevice lock and update.
        /// </summary>
        private SOLNOTEC.BaseClass.SOLNOTECWeatherDevice _baseDevice()
        {
            return (SOLNOTEC.BaseClass.SOLNOTECWeatherDevice)Device;
        }

        /// <summary>
        /// The api field is detached under the lock and the client is disposed outside it, so a
        /// concurrent onAPI either sees isDisposed or finishes before the detach.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(ExtensionText.disposeLog);
            SOLNOTEC.Devices.SOLNOTECAmbientWeather hAPI;
            lock (apiSyncRoot)
            {
                isDisposed = true;
                hAPI = api;
                api = null;
            }
            if (hAPI != null) hAPI.Dispose();
            sdkDevice?.Dispose();
            base.Dispose();
        }

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke(string.Format(ExtensionText.debuggingChangedLog, ExtensionText.driverName, on));
            api?.setConsole(on ? toConsole : null);
        }

        /// <summary>
        /// Static because its result is passed to the base constructor before the instance exists;
        /// it describes an unavailable placeholder station with an empty ID and every capability
        /// enabled.
        /// </summary>
        private static SOLNOTEC.BaseClass.SOLNOTECBaseDevice eAsDevice()
        {
            return new SOLNOTEC.Devices.AmbientStation(String.Empty)
            {
                Name = ExtensionText.driverName,
                URL = ExtensionText.dashboardUrl,
                isAvailable = false,
                hasTemperature = true,
                hasHumidity = true,
                hasPressure = true,
                isStationPressure = true,
                hasWind = true,
                hasRain = true,
                hasUV = true,
                hasSolarRadiation = true,
                hasLightning = true
            };
        }

        /// <summary>
        /// Also static for the base constructor call; these are fixed settings shared by every
        /// instance.
        /// </summary>
        private static SOLNOTEC.SDK.Host.CPLLCSDKDeviceSettings eAsSettings()
        {
            return new SOLNOTEC.SDK.Host.CPLLCSDKDeviceSettings
            {
                isExtension = true,
                licenseKey = ExtensionText.co,
                isDevice = true,
                hasActions = true,
                hasEvents = true,
                ui = ExtensionText.ui,
                uiTitle = ExtensionText.ui,
                iconOpen = ExtensionText.icon,
                iconClose = ExtensionText.icon,
                promptScreen = true,
                promptPin = true,
                promptTileOnly = true,
                promptClick = false,
                promptFields = false,
                promptAuto = false,
                promptFeedback = false,
                promptPolling = false,
                promptIcons = false,
                defClick = false,
                defFeedback = false,
                defHome = false,
                defRoom = true,
                defTileOnly = false
            };
        }

        /// <summary>
        /// Registers the username, password and station string attributes, each with an empty
        /// default; it runs through sdkDevice.addAttributes during establishAttributes.
        /// </summary>
        private void eAttributes()
        {
            onConsole?.Invoke(ExtensionText.eAttributesLog);
            DataDrivenSet.addString(ExtensionText.usernameKey, ExtensionText.usernameLabel, ExtensionText.usernameHelp, String.Empty, false, false);
            DataDrivenSet.addString(ExtensionText.passwordKey, ExtensionText.passwordLabel, ExtensionText.passwordHelp, String.Empty, false, false);
            DataDrivenSet.addString(ExtensionText.stationKey, ExtensionText.stationLabel, ExtensionText.stationHelp, String.Empty, false, false);
        }

        /// <summary>
        /// Returns errors collected in eDict; onValues adds entries keyed by attribute name when a
        /// field is missing, the login fails or the station is unresolved.
        /// </summary>
        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format(ExtensionText.applyLog, ExtensionText.driverName, action, stepId));
                // That configuration page is skipped entirely and reports no errors.
                if (stepId == ExtensionText.skippedStep) return null;
                base.ApplyConfigurationItems(action, stepId, values);
                // An empty eDict after the base call means no errors were recorded, and only then
                // are the credentials processed.
                bool noErrors = eDict.Count == 0;
                // PropertyValueChanged marks an interactive edit; only then are missing fields and
                // station hints reported back into eDict.
                bool isConfigure = action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.PropertyValueChanged;
                if (noErrors)
                {      //The values are available during initialization, the first time this method is called and we can read them directly from DataDrivenSet
                    sdkDevice.RetrieveAttributes();
                    onValues(isConfigure);
                    applyWrapper(false);
                    onConsole?.Invoke(string.Format(ExtensionText.appliedLog, ExtensionText.driverName, eDict.Count));
                }
            }
            catch (Exception e)
            {
                onException(ExtensionText.applyWhere, e);
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Each step returns early once there is nothing more to do, so a call with unchanged
        /// credentials and station costs only string comparisons.
        /// </summary>
        private void onValues(bool isConfigure)
        {
            onConsole?.Invoke(string.Format(ExtensionText.onValuesLog, ExtensionText.driverName, isConfigure));
            string username = (DataDrivenSet.getString(ExtensionText.usernameKey) ?? "").Trim();
            string password = (DataDrivenSet.getString(ExtensionText.passwordKey) ?? "").Trim();
            string station = (DataDrivenSet.getString(ExtensionText.stationKey) ?? "").Trim();
            // Runs before the credential checks so a new station choice rebinds even when the
            // credentials are missing.
            if (station != tStation) onStation(station);
            if (isConfigure) onDevices(station);
            if (username == String.Empty || password == String.Empty)
            {
                // Reports only one field: a missing username takes precedence over a missing
                // password.
                if (isConfigure) eDict[username == String.Empty ? ExtensionText.usernameKey : ExtensionText.passwordKey] = ExtensionText.requiredError;
                return;
            }
            // Example: username "a" and password "b" give "a:b", which is compared against tLogin
            // and tLinked as a single value.
            string login = username + ExtensionText.loginSeparator + password;
            if (login != tLogin)
            {
                // A separate short-lived client does the check, so the long-lived api client is
                // neither replaced nor relinked by a failed attempt.
                SOLNOTEC.Devices.SOLNOTECAmbientWeather check = new SOLNOTEC.Devices.SOLNOTECAmbientWeather();
                check.apiUrl = baseUrl;
                check.onException = onException;
                check.setConsole(isTesting ? toConsole : null);
                bool? result;
                try
                {
                    result = check.checkLogin(username, password);
                }
                finally
                {
                    check.Dispose();
                }
                // A false result stops here without touching tLinked, so the previous api link
                // stays in place.
                if (result == false)
                {
                    eDict[ExtensionText.usernameKey] = ExtensionText.loginError;
                    return;
                }
                else if (result == true)
                {     //Can also return null, which means unknown
                    tLogin = login;
                }
            }
            //The api credentials are valid...
            if (login == tLinked && api != null) return;          //Nothing has changed, so there's nothing to do
            if (username != tUsername)
            {
                // Only a switch between two non-empty usernames clears the bound device; the first
                // username ever set does not.
                if (tUsername != String.Empty) onDevices();       //The current list of devices is invalid...
                tUsername = username;
            }
            tLinked = login;
            // Linking runs off the configuration thread; the username is passed as apiKey and the
            // password as applicationKey.
            ThreadPool.QueueUserWorkItem(o => onAPI(username, password));
        }

        /// <summary>
        /// Unbinds the current station, then replays every known station through onDevice so the
        /// new choice can bind at once without waiting for the next update.
        /// </summary>
        private void onStation(string station)
        {
            onConsole?.Invoke(ExtensionText.onStationLog + station);
            SOLNOTEC.BaseClass.SOLNOTECWeatherDevice device = _baseDevice();
            lock (device)
            {
                tStation = station;
                tDevice = String.Empty;
                device.isAvailable = false;
            }
            foreach (SOLNOTEC.Devices.AmbientStation ambientStation in getStations()) onDevice(ambientStation);   //Make sure that only the primary sensor reports when invalid/missing
            // When a station bound during the replay, onDevice already pushed an update, so a
            // second one is needed only when nothing matched.
            if (tDevice == String.Empty) sdkDevice.update();    //We do not need to update onDevice has will be called if required
        }

        /// <summary>
        /// Marks the device unavailable and unbound until the api reports stations for the new
        /// account.
        /// </summary>
        private void onDevices()
        {   //The credentials have changed and the current devices are now invalid until the API reports updates
            onConsole?.Invoke(ExtensionText.onDevicesLog);
            SOLNOTEC.BaseClass.SOLNOTECWeatherDevice device = _baseDevice();
            lock (device)
            {
                tDevice = String.Empty;
                device.isAvailable = false;
            }
            sdkDevice.update();
        }

        /// <summary>
        /// Adds a hint listing the account's station names when a station is configured but none is
        /// bound. Example: stations "Front" and "Back" give the list "Front, Back" under the
        /// station key.
        /// </summary>
        private void onDevices(string station)
        {
            onConsole?.Invoke(ExtensionText.onDevicesStationLog + station);
            List<SOLNOTEC.Devices.AmbientStation> stations = getStations();
            if (station == String.Empty || tDevice != String.Empty || stations.Count == 0) return;
            eDict[ExtensionText.stationKey] = ExtensionText.stationsHint + station + ExtensionText.hintSeparator + String.Join(ExtensionText.listSeparator, stations.Select(ambientStation => ambientStation.Name));
        }

        /// <summary>
        /// Copies the field to a local first, so a Dispose that nulls api between the check and the
        /// use cannot cause a null dereference; it returns an empty list when no client exists.
        /// </summary>
        private List<SOLNOTEC.Devices.AmbientStation> getStations()
        {
            onConsole?.Invoke(ExtensionText.getStationsLog);
            SOLNOTEC.Devices.SOLNOTECAmbientWeather client = api;
            return client == null ? new List<SOLNOTEC.Devices.AmbientStation>() : client.stations;
        }

        private void onAPI(string ApiKey, string ApplicationKey)
        {
            onConsole?.Invoke(ExtensionText.onAPILog);
            try
            {
                SOLNOTEC.Devices.SOLNOTECAmbientWeather hAPI;
                lock (apiSyncRoot)
                {
                    // Checked under the same lock Dispose uses, so no client is created or
                    // relinked after disposal.
                    if(isDisposed) return;
                    // The client is created once and afterwards only has its keys updated, which
                    // keeps the add and update callbacks wired to onDevice.
                    if (api == null)
                    {
                        SOLNOTEC.Devices.SOLNOTECAmbientWeather iAPI = new SOLNOTEC.Devices.SOLNOTECAmbientWeather();
                        iAPI.apiUrl = baseUrl;
                        iAPI.socketUrl = socketUrl;
                        iAPI.onException = onException;
                        iAPI.onError = onAPIError;
                        iAPI.onInvalidToken = onAPIInvalidToken;
                        iAPI.onAdd = onDevice;
                        iAPI.onUpdate = onDevice;
                        iAPI.setConsole(isTesting ? toConsole : null);
                        api = iAPI;
                    }
                    hAPI = api;
                    hAPI.apiKey = ApiKey;
                    hAPI.applicationKey = ApplicationKey;
                }
                // Link runs outside the lock so a slow connection does not block Dispose.
                hAPI.Link();
            }
            catch (Exception e)
            {
                onException(ExtensionText.onAPILog, e);
            }
        }

        /// <summary>
        /// Lock order is base device and then station; other code that locks both needs the same
        /// order to avoid deadlock.
        /// </summary>
        private void onDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(string.Format(ExtensionText.onDeviceLog, ExtensionText.driverName, device));
            SOLNOTEC.Devices.AmbientStation station = device as SOLNOTEC.Devices.AmbientStation;
            if (station == null || isDisposed) return;
            SOLNOTEC.BaseClass.SOLNOTECWeatherDevice bd = _baseDevice();
            lock (bd)
            {
                // The first station to arrive while unbound binds itself if it matches tStation by
                // name or ID, ignoring case, or if tStation is empty. Example: with tStation
                // "Backyard", "Front" is rejected and "Backyard" binds its ID.
                if (tDevice == String.Empty)
                {
                    if (tStation != String.Empty && !tStation.Equals(station.Name, StringComparison.OrdinalIgnoreCase) && !tStation.Equals(station.ID, StringComparison.OrdinalIgnoreCase))
                    {
                        onConsole?.Invoke(ExtensionText.mismatchStart + station.Name + ExtensionText.mismatchName + station.ID + ExtensionText.mismatchID + tStation);
                        return;
                    }
                    tDevice = station.ID;
                }
                // After binding, updates from any other station ID are ignored.
                if (!station.ID.Equals(tDevice, StringComparison.OrdinalIgnoreCase)) return;
                lock (station)
                {
                    bd.SerialNumber = station.SerialNumber;
                    bd.MAC = station.MAC;
                    bd.isAvailable = station.isAvailable;
                    bd.updated = station.updated;
                    bd.hasElevation = station.hasElevation;
                    bd.elevation = station.elevation;
                    bd.hasSolarRadiation = station.hasSolarRadiation;
                    bd.isStationPressure = station.isStationPressure;
                    bd.temperature = station.temperature;
                    bd.humidity = station.humidity;
                    bd.pressure = station.pressure;
                    bd.windSpeed = station.windSpeed;
                    bd.windGust = station.windGust;
                    bd.windDirection = station.windDirection;
                    bd.isRaining = station.isRaining;
                    bd.rainRate = station.rainRate;
                    bd.rainToday = station.rainToday;
                    bd.uv = station.uv;
                    bd.solarRadiation = station.solarRadiation;
                    bd.lightningDistance = station.lightningDistance;
                    bd.lightningCount = station.lightningCount;
                    bd.lightningTime = station.lightningTime;
                    // Sensors are matched by id; a reported sensor with no counterpart on the
                    // device is skipped, and device sensors that are not reported keep their
                    // previous values.
                    foreach (SOLNOTEC.BaseClass.SOLNOTECWeatherSensor sensor in station.sensors)
                    {
                        SOLNOTEC.BaseClass.SOLNOTECWeatherSensor localSensor = bd.sensors.FirstOrDefault(panelSensor => panelSensor.id == sensor.id);
                        if (localSensor == null) continue;
                        localSensor.isPresent = sensor.isPresent;
                        localSensor.temperature = sensor.temperature;
                        localSensor.humidity = sensor.humidity;
                        localSensor.value = sensor.value;
                        localSensor.isWet = sensor.isWet;
                    }
                }
            }
            sdkDevice.update();
        }

        private void onAPIError(string response)
        {
            onConsole?.Invoke(ExtensionText.apiErrorLog + response);
        }

        /// <summary>
        /// Clearing both cached logins makes the next onValues run checkLogin again and queue
        /// onAPI, since login no longer equals tLinked.
        /// </summary>
        private void onAPIInvalidToken()
        {
            tLogin = String.Empty;
            tLinked = String.Empty;
        }
    }

    /// <summary>
    /// Holds the string constants for log messages, attribute keys, error texts and default
    /// endpoints; the log texts build on driverName.
    /// </summary>
    internal sealed class ExtensionText
    {
        public const string classPath = "SOLNOTEC/SDK/AmbientWeather/Extension";
        public const string driverName = "Ambient Weather";
        public const string apiErrorLog = "onApiError: ";
        public const string apiUrlKey = "API:Url";
        public const string socketUrlKey = "API:SocketUrl";
        /// <summary>
        /// Default endpoints used as field initializers and as the getParameter fallbacks in the
        /// constructor.
        /// </summary>
        public const string apiUrl = "https://api.ambientweather.net/v1";
        public const string socketUrl = "https://rt2.ambientweather.net/";
        public const string disposeLog = driverName + ".Dispose";
        public const string debuggingChangedLog = driverName + ".debuggingChanged(" + classPath + ",{1})";
        public const string ctorLog = driverName + ".ctor({0},{1})";
        public const string ctorWhere = driverName + ".ctor";
        public const string dashboardUrl = "https://ambientweather.net/dashboard";
        public const string co = "Configure:ApplicationKey";
        public const string ui = "Ambient";
        public const string icon = "Weather";
        public const string eAttributesLog = driverName + ".eAttributes()";
        public const string usernameKey = "Username";
        public const string passwordKey = "Password";
        public const string usernameLabel = "LoginCheck";
        public const string stationKey = "Station";
        public const string usernameHelp = "Timeout";
        public const string passwordLabel = "Configure:Login";
        public const string passwordHelp = "";
        public const string stationLabel = "Login";
        public const string stationHelp = "Remember";
        public const string applyLog = driverName + ".ApplyConfigurationItems(" + classPath + ".T.r_,{1},{2})";
        public const string appliedLog = driverName + ".ApplyConfigurationItems(" + classPath + ".T.r_), DataDrivenSet Count = {1}";
        public const string skippedStep = "Configuration:Page1";
        public const string applyWhere = driverName + ".ApplyConfigurationItems";
        public const string onValuesLog = driverName + ".onValues(),{1}";
        public const string requiredError = "Required";
        /// <summary>
        /// Separator that joins username and password into the single login value used for
        /// comparison.
        /// </summary>
        public const string loginSeparator = ":";
        public const string loginError = "Invalid Authentication, unable to connect";
        public const string onStationLog = driverName + ".onStation(), station:";
        public const string onDevicesLog = driverName + ".onDevices()";
        public const string onDevicesStationLog = driverName + ".onDevices(), station:";
        public const string stationsHint = "Available stations for account ";
        public const string hintSeparator = ": ";
        public const string listSeparator = ", ";
        public const string getStationsLog = driverName + ".getStations()";
        public const string onAPILog = driverName + ".onToken()";
        public const string onDeviceLog = driverName + ".onDevice(" + classPath + ".T.r_,{1}";
        public const string mismatchStart = "Sensor device '";
        public const string mismatchName = "' does not match Station device Name '";
        public const string mismatchID = "' or Station device serial Number '";
        public const string fillInsName = "SOLNOTEC.Extension.AmbientWeather";
    }
}
