/*
 * Plain data holders for a weather alert, a weather device, a forecast day and a remote sensor.
 * Each value sits in a private field with a default and is exposed through a get/set property. On
 * the device, a has* flag marks which readings are valid, because a numeric default of zero cannot
 * be told apart from a real zero reading. The list fields start as empty lists, so callers can add
 * to them without creating one first, and their setters replace the whole list. Each ToString
 * builds a one-line text summary of the record.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// One alert record with only a default constructor, so every value is filled in through the
    /// setters.
    /// </summary>
    public class SOLNOTECWeatherAlert
    {
        string _id = string.Empty;
        string _eventName = string.Empty;
        string _headline = string.Empty;
        string _severity = string.Empty;
        /// <summary>
        /// DateTime.MinValue stays in place until a time is assigned, and ToString prints it as is.
        /// </summary>
        DateTime _start = DateTime.MinValue;
        DateTime _end = DateTime.MinValue;

        public SOLNOTECWeatherAlert() { }

        public string id { get { return _id; } set { _id = value; } }
        public string eventName { get { return _eventName; } set { _eventName = value; } }
        public string headline { get { return _headline; } set { _headline = value; } }
        public string severity { get { return _severity; } set { _severity = value; } }
        public DateTime start { get { return _start; } set { _start = value; } }
        public DateTime end { get { return _end; } set { _end = value; } }

        /// <summary>
        /// The summary uses only eventName, severity, start and end, while id and headline are left
        /// out.
        /// </summary>
        public override string ToString()
        {
            return String.Format(
                "Alert: {0} - {1} ({2} to {3})",
                eventName, severity, start, end);
        }
    }

    /// <summary>
    /// Extends SOLNOTECSensorDevice with wind, rain, UV, solar, lightning, battery, forecast,
    /// alert, sensor and elevation readings, and each reading group has its own has* flag.
    /// </summary>
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice 
    {
        /// <summary>
        /// A value in a group is meaningful only while its has* flag is true; otherwise it still
        /// holds its zero default.
        /// </summary>
        bool _hasWind = false;
        double _windSpeed = 0.0;
        double _windGust = 0.0;
        double _windLull = 0.0;
        /// <summary>
        /// AmbientStation stores this as whole degrees reduced modulo 360.
        /// </summary>
        long _windDirection = 0;
        bool _hasRain = false;
        bool _isRaining = false;
        double _rainRate = 0.0;
        double _rainToday = 0.0;
        bool _hasUV = false;
        double _uv = 0.0;
        bool _hasSolarRadiation = false;
        long _solarRadiation = 0;
        bool _hasLightning = false;
        long _lightningDistance = 0;
        long _lightningCount = 0;
        /// <summary>
        /// Stays at DateTime.MinValue until the first strike time is applied; AmbientStation
        /// compares against it to detect a new strike.
        /// </summary>
        DateTime _lightningTime = DateTime.MinValue;
        bool _hasBattery = false;
        double _batteryVolts = 0.0;
        bool _hasForecast = false;
        string _conditions = string.Empty;
        /// <summary>
        /// Starts empty; its Count is printed by ToString whether or not hasForecast is set.
        /// </summary>
        List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>();
        DateTime _updated = DateTime.MinValue;
        bool _hasAlerts = false;
        List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>();
        bool _hasSensors = false;
        List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>();
        /// <summary>
        /// True when pressure holds absolute station pressure, false when it holds relative
        /// pressure; AmbientStation sets it each time it writes pressure.
        /// </summary>
        bool _isStationPressure = false;
        bool _hasElevation = false;
        double _elevation = 0.0;

        public SOLNOTECWeatherDevice() { }

        public bool hasWind { get { return _hasWind; } set { _hasWind = value; } }
        public double windSpeed { get { return _windSpeed; } set { _windSpeed = value; } }
        public double windGust { get { return _windGust; } set { _windGust = value; } }
        public double windLull { get { return _windLull; } set { _windLull = value; } }
        public long windDirection { get { return _windDirection; } set { _windDirection = value; } }
        public bool hasRain { get { return _hasRain; } set { _hasRain = value; } }
        public bool isRaining { get { return _isRaining; } set { _isRaining = value; } }
        public double rainRate { get { return _rainRate; } set { _rainRate = value; } }
        public double rainToday { get { return _rainToday; } set { _rainToday = value; } }
        public bool hasUV { get { return _hasUV; } set { _hasUV = value; } }
        public double uv { get { return _uv; } set { _uv = value; } }
        public bool hasSolarRadiation { get { return _hasSolarRadiation; } set { _hasSolarRadiation = value; } }
        public long solarRadiation { get { return _solarRadiation; } set { _solarRadiation = value; } }
        public bool hasLightning { get { return _hasLightning; } set { _hasLightning = value; } }
        public long lightningDistance { get { return _lightningDistance; } set { _lightningDistance = value; } }
        public long lightningCount { get { return _lightningCount; } set { _lightningCount = value; } }
        public DateTime lightningTime { get { return _lightningTime; } set { _lightningTime = value; } }
        public bool hasBattery { get { return _hasBattery; } set { _hasBattery = value; } }
        public double batteryVolts { get { return _batteryVolts; } set { _batteryVolts = value; } }
        public bool hasForecast { get { return _hasForecast; } set { _hasForecast = value; } }
        public string conditions { get { return _conditions; } set { _conditions = value; } }
        public List<SOLNOTECWeatherForecast> forecast { get { return _forecast; } set { _forecast = value; } }
        public DateTime updated { get { return _updated; } set { _updated = value; } }
        public bool hasAlerts { get { return _hasAlerts; } set { _hasAlerts = value; } }
        public List<SOLNOTECWeatherAlert> alerts { get { return _alerts; } set { _alerts = value; } }
        public bool hasSensors { get { return _hasSensors; } set { _hasSensors = value; } }
        public List<SOLNOTECWeatherSensor> sensors { get { return _sensors; } set { _sensors = value; } }
        public bool isStationPressure { get { return _isStationPressure; } set { _isStationPressure = value; } }
        public bool hasElevation { get { return _hasElevation; } set { _hasElevation = value; } }
        public double elevation { get { return _elevation; } set { _elevation = value; } }

        /// <summary>
        /// Each reading group prints with one decimal place when its flag is set, and as "NA"
        /// otherwise. For example, hasWind with speed 3.58, gust 5.36 and direction 270 gives
        /// "wind=3.6/5.4 dir=270". The forecast day count is added after the lightning part in
        /// every case.
        /// </summary>
        public override string ToString()
        {
            return "Weather: " + ID + " " + Name +
                " temp=" + (hasTemperature ? String.Format("{0:F1}", temperature) : "NA") +
                " hum=" + (hasHumidity ? String.Format("{0:F1}", humidity) : "NA") +
                " wind=" + (hasWind ? String.Format("{0:F1}/{1:F1} dir={2}", windSpeed, windGust, windDirection) : "NA") +
                " rain=" + (hasRain ? String.Format("{0} today={1:F1}", isRaining, rainToday) : "NA") +
                " lightning=" + String.Format("{0} forecast=days={1}",
                    hasLightning ? String.Format("count={0} dist={1}", lightningCount, lightningDistance) : "NA",
                    forecast.Count);
        }
    }

    /// <summary>
    /// One forecast day; only the default constructor exists, and no forecast entries are created
    /// in the shown code.
    /// </summary>
    public class SOLNOTECWeatherForecast
    {
        DateTime _date = DateTime.MinValue;
        string _conditions = string.Empty;
        string _icon = string.Empty;
        double _high = 0.0;
        double _low = 0.0;
        /// <summary>
        /// Whole-number chance that ToString prints with a percent sign.
        /// </summary>
        long _precipChance = 0;

        public SOLNOTECWeatherForecast() { }

        public DateTime date { get { return _date; } set { _date = value; } }
        public string conditions { get { return _conditions; } set { _conditions = value; } }
        public string icon { get { return _icon; } set { _icon = value; } }
        public double high { get { return _high; } set { _high = value; } }
        public double low { get { return _low; } set { _low = value; } }
        public long precipChance { get { return _precipChance; } set { _precipChance = value; } }

        public override string ToString()
        {
            return String.Format(
                "Forecast: {0} - {1} high={2:F1} low={3:F1} precip={4}%",
                date, conditions, high, low, precipChance);
        }
    }

    /// <summary>
    /// One remote sensor slot; AmbientStation creates every slot up front and fills in its values
    /// from observations.
    /// </summary>
    public class SOLNOTECWeatherSensor
    {
        string _id = string.Empty;
        string _name = string.Empty;
        /// <summary>
        /// Has no initializer, so it holds the enum's default value until kind is set.
        /// </summary>
        SOLNOTECWeatherSensorKind _kind;
        /// <summary>
        /// Stays false until AmbientStation applies a reading, so ToString lists only slots that
        /// have reported.
        /// </summary>
        bool _isPresent = false;
        double _temperature = 0.0;
        /// <summary>
        /// Keeps -1 until a humidity reading is applied, which marks humidity as unread;
        /// temperature has no such marker because its 0.0 default is also a valid reading.
        /// </summary>
        long _humidity = -1;
        double _value = 0.0;
        bool _isWet = false;

        public SOLNOTECWeatherSensor() { }

        public string id { get { return _id; } set { _id = value; } }
        public string name { get { return _name; } set { _name = value; } }
        public SOLNOTECWeatherSensorKind kind { get { return _kind; } set { _kind = value; } }
        public bool isPresent { get { return _isPresent; } set { _isPresent = value; } }
        public double temperature { get { return _temperature; } set { _temperature = value; } }
        public long humidity { get { return _humidity; } set { _humidity = value; } }
        public double value { get { return _value; } set { _value = value; } }
        public bool isWet { get { return _isWet; } set { _isWet = value; } }

        /// <summary>
        /// A sensor that is not present shows "(no)" after present=, and a present sensor shows
        /// nothing there.
        /// </summary>
        public override string ToString()
        {
            return String.Format(
                "Sensor: {0} - {1} ({2}) present={3} temp={4:F1} hum={5} value={6} wet={7}",
                id, name, kind, isPresent ? "" : "(no)", temperature, humidity, value, isWet);
        }
    }
}
