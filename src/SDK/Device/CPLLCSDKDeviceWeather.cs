/*
 * The weather device as the host shows it. establishAttributes registers the extension's
 * settings and hands the host the handler it calls when the installer changes one;
 * establishProperties picks the readings the device has (its has* flags at that time); Link
 * shows the device, and each update hands the host the device's name, availability and those
 * readings as they are now. Nothing reaches the host before Link or after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceWeather : IDisposable
    {
        public Action<string> onConsole;                        //progress information="text"
        public Action<string, Exception> onException;           //exception="where, exception"
        public Action addAttributes;                            //registers the extension's settings

        //-----------------------------------------------------------------------
        // each reading: its name for the host, whether the device has it, its value
        //-----------------------------------------------------------------------
        private static readonly (string name, Func<SOLNOTECWeatherDevice, bool> has, Func<SOLNOTECWeatherDevice, object> value)[] readings_ =
        {
            ("temperature", d => d.hasTemperature, d => d.temperature),
            ("isCelsius", d => d.hasTemperature, d => d.isCelsius),
            ("humidity", d => d.hasHumidity, d => d.humidity),
            ("pressure", d => d.hasPressure, d => d.pressure),
            ("pressureUnits", d => d.hasPressure, d => d.pressureUnits),
            ("windSpeed", d => d.hasWind, d => d.windSpeed),
            ("windGust", d => d.hasWind, d => d.windGust),
            ("windDirection", d => d.hasWind, d => d.windDirection),
            ("isRaining", d => d.hasRain, d => d.isRaining),
            ("rainRate", d => d.hasRain, d => d.rainRate),
            ("rainToday", d => d.hasRain, d => d.rainToday),
            ("uv", d => d.hasUV, d => d.uv),
            ("solarRadiation", d => d.hasSolarRadiation, d => d.solarRadiation),
            ("lightningCount", d => d.hasLightning, d => d.lightningCount),
            ("lightningDistance", d => d.hasLightning, d => d.lightningDistance),
            ("elevation", d => d.hasElevation, d => d.elevation),
            ("sensors", d => d.hasSensors, d => string.Join("; ", d.sensors.Where(s => s.isPresent)))
        };

        private readonly ICPLLCOwner owner_;                    //the extension
        private readonly SOLNOTECWeatherDevice device_;         //the readings
        private readonly List<string> properties_ = new List<string>();    //the readings shown
        private volatile bool linked_ = false;                  //true once shown
        private volatile bool released_ = false;                //true once disposed

        public CPLLCSDKDeviceWeather(ICPLLCOwner owner, SOLNOTECWeatherDevice device)
        {
            owner_ = owner;
            device_ = device;
        }

        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.establishAttributes");
            addAttributes?.Invoke();
            owner_.Resources.attributes = owner_.DataDrivenSet.keys;
            owner_.Resources.applyConfiguration = apply;
        }

        public void establishProperties()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.establishProperties");
            lock (device_)
            {
                properties_.Clear();
                properties_.AddRange(readings_.Where(r => r.has(device_)).Select(r => r.name));
            }
        }

        //-----------------------------------------------------------------------
        // settings the host has not sent take their defaults
        //-----------------------------------------------------------------------
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.RetrieveAttributes");
            owner_.DataDrivenSet.fillDefaults();
        }

        public void Link()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.Link");
            linked_ = true;
            update();
        }

        public void update()
        {
            if (!linked_ || released_) { return; }
            string name;
            Dictionary<string, object> values = new Dictionary<string, object>();
            lock (device_)
            {
                name = device_.Name;
                values["isAvailable"] = device_.isAvailable;
                foreach (var reading in readings_.Where(r => properties_.Contains(r.name)))
                {
                    values[reading.name] = reading.value(device_);
                }
            }
            onConsole?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.update " + name);
            try { owner_.Resources.onDeviceUpdate?.Invoke(name, values); }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.update", ex); }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.SDK.Device.CPLLCSDKDeviceWeather.Dispose");
            released_ = true;
        }
    }
}
