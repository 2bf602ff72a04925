/*
 * Maps Ambient Weather API JSON onto SOLNOTECWeatherDevice. AmbientJson reads tokens whether
 * numbers arrive as JSON numbers or as strings, and turns missing or unreadable values into null.
 * The AmbientStation constructor creates a fixed set of sensor slots. UpdateLocation applies
 * station name and elevation. UpdateData applies one observation, converting pressure to hPa, wind
 * to m/s, rain to mm and lightning distance to km, then calls UpdateSensor to fill the slots by
 * id. lastObservation and lastRainTime carry over between calls, so observations older than the
 * last one applied are dropped and the rain state spans several observations.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    // JToken helpers - the Ambient API can send numbers as JSON numbers or
    // strings.
    public static class AmbientJson
    {
        /// <summary>
        /// Returns null when the token is missing or is not a JSON object.
        /// </summary>
        public static JObject obj(JToken t)
        {
            return t as JObject;
        }

        /// <summary>
        /// A missing token or a JSON null gives an empty string, so callers compare against
        /// string.Empty instead of checking for null; any other token gives its trimmed ToString
        /// form.
        /// </summary>
        public static string text(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return string.Empty;
            return t.ToString().Trim();
        }

        /// <summary>
        /// Integer tokens go through long and float tokens through double, and strings are parsed
        /// with the invariant culture. Every other token type gives null, as does text that does
        /// not parse. For example, "29.92" gives 29.92 and "abc" gives null.
        /// </summary>
        public static double? number(JToken t)
        {
            if (t == null)
                return null;
            if (t.Type == JTokenType.Integer)
                return (long)t;
            if (t.Type == JTokenType.Float)
                return (double)t;
            double d;
            if (t.Type == JTokenType.String &&
                double.TryParse((string)t,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out d))
                return d;
            return null;
        }

        /// <summary>
        /// Tries three forms in order: a number of Unix epoch seconds or milliseconds, a JSON date
        /// token, and date text parsed as UTC. Every result is in UTC.
        /// </summary>
        public static DateTime? time(JToken t)
        {
            double? value = number(t);
            if (value.HasValue)
            {
                // Zero or negative numbers are treated as "no time" rather than as the epoch
                // itself.
                if (value.Value <= 0)
                    return null;
                // Values above 1e11 are read as milliseconds and smaller values as seconds. For
                // example, 1700000000 is read as seconds and 1700000000000 as milliseconds.
                return value.Value > 100000000000.0 ?
                    DateTime.UnixEpoch.AddMilliseconds(value.Value) :
                    DateTime.UnixEpoch.AddSeconds(value.Value);
            }
            if (t != null && t.Type == JTokenType.Date)
                return ((DateTime)t).ToUniversalTime();
            DateTime parsed;
            // Text with no zone is assumed to be UTC and the result is adjusted to UTC, so every
            // path returns a UTC time.
            if (t != null && DateTime.TryParse(text(t), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out parsed))
                return parsed;
            return null;
        }
    }

    /// <summary>
    /// Ambient Weather station device; the constructor must run before any update, because
    /// UpdateData and UpdateSensor only fill sensor slots it has created.
    /// </summary>
    public class AmbientStation : SOLNOTECWeatherDevice
    {
        ///<summary>When rain was last seen</summary>
        internal DateTime lastRainTime = DateTime.MinValue;

        ///<summary>Time of the last observation applied</summary>
        internal DateTime lastObservation = DateTime.MinValue;

        /// <summary>
        /// The MAC address becomes ID, MAC and SerialNumber. Temperature stays in °F because
        /// isCelsius is false, and pressureUnits is hPa to match the conversion in UpdateData. It
        /// creates 27 slots: 1 indoor, 10 temperature, 10 soil, 4 leak and 2 PM2.5.
        /// </summary>
        public AmbientStation(string mac)
        {
            ID = mac;
            MAC = mac;
            SerialNumber = mac;
            Name = "Ambient Weather";
            Manufacturer = "Ambient Weather";
            isCelsius = false;
            isAvailable = false;
            pressureUnits = "hPa";
            hasSensors = true;

            // Indoor and remote temperature sensors
            sensors.Add(new SOLNOTECWeatherSensor()
            {
                id = "temp-indoor",
                name = "Indoor Temperature",
                kind = SOLNOTECWeatherSensorKind.temperature
            });
            // The ids temp-1 to temp-10 must match the ids that UpdateData builds, or the readings
            // are silently dropped.
            for (int i = 1; i <= 10; i++)
            {
                sensors.Add(new SOLNOTECWeatherSensor()
                {
                    id = "temp-" + i,
                    name = "Temperature " + i,
                    kind = SOLNOTECWeatherSensorKind.temperature
                });
            }

            // Soil moisture sensors
            for (int i = 1; i <= 10; i++)
            {
                sensors.Add(new SOLNOTECWeatherSensor()
                {
                    id = "soil-" + i,
                    name = "Soil Moisture " + i,
                    kind = SOLNOTECWeatherSensorKind.soilMoisture
                });
            }

            // Leak sensors
            for (int i = 1; i <= 4; i++)
            {
                sensors.Add(new SOLNOTECWeatherSensor()
                {
                    id = "leak-" + i,
                    name = "Leak " + i,
                    kind = SOLNOTECWeatherSensorKind.leak
                });
            }

            // PM2.5 air quality monitors
            sensors.Add(new SOLNOTECWeatherSensor()
            {
                id = "pm25",
                name = "PM2.5 Air Quality",
                kind = SOLNOTECWeatherSensorKind.airQuality
            });
            sensors.Add(new SOLNOTECWeatherSensor()
            {
                id = "pm25-indoor",
                name = "Indoor PM2.5 Air Quality",
                kind = SOLNOTECWeatherSensorKind.airQuality
            });
        }

        /// <summary>
        /// Only sensors that have reported at least once are appended after the base summary.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} observed={1} sensors=[{2}]",
                base.ToString(),
                lastObservation,
                String.Join(", ",
                    sensors.Where(s => s.isPresent).Select(s => s.ToString())));
        }

        // Station details
        internal void UpdateLocation(JObject data)
        {
            // A null data object is logged and then ignored, leaving the current values unchanged.
            onConsole?.Invoke("Station locate: " + ID);
            if (data == null)
                return;

            string stationName = AmbientJson.text(data["name"]);
            if (stationName != string.Empty)
                Name = stationName;

            // Uses the top-level elevation first and falls back to coords.elevation; when neither
            // exists, hasElevation keeps its previous value.
            double? stationElevation = (AmbientJson.number(data["elevation"]) ??
                AmbientJson.number(data["coords"]?["elevation"]));
            if (stationElevation.HasValue)
            {
                hasElevation = true;
                elevation = stationElevation.Value;
            }
        }

        // Current observation
        internal void UpdateData(JObject data)
        {
            // Unlike UpdateLocation, this reads data without a null check, so data must not be
            // null.
            onConsole?.Invoke("Station data: " + ID);

            // "date" is UTC epoch milliseconds; when it is missing or unreadable, the current time
            // is used instead.
            DateTime observed = AmbientJson.number(data["date"]) is double dateValue ?
                // UTC millisecond timestamp
                DateTime.UnixEpoch.AddMilliseconds(dateValue) :
                DateTime.UtcNow;
            // A time in the future is clamped to now, so a clock that runs ahead cannot block
            // every later observation.
            if (observed > DateTime.UtcNow)
                observed = DateTime.UtcNow;
            // An older observation is dropped whole; a timestamp equal to lastObservation is still
            // applied.
            if (observed < lastObservation)
                return;

            lastObservation = observed;
            updated = observed.ToLocalTime();
            // The station counts as available only if the observation is less than 15 minutes old;
            // for example, a 20-minute-old reading is applied but sets isAvailable to false.
            isAvailable = (DateTime.UtcNow - observed).TotalMinutes < SOLNOTECAmbientWeather.cOfflineMinutes;

            // Outdoor conditions
            if (AmbientJson.number(data["tempf"]) is double temperatureValue)
            {
                hasTemperature = true;
                temperature = temperatureValue;
            }
            if (AmbientJson.number(data["humidity"]) is double humidityValue)
            {
                hasHumidity = true;
                // Relative humidity is rounded to a whole percent, for example 45.6 becomes 46.
                humidity = (long)Math.Round(humidityValue);
            }
            // Absolute pressure at the station if it reports it, otherwise
            // relative pressure.
            if (AmbientJson.number(data["baromabsin"]) is double absolutePressure)
            {
                hasPressure = true;
                isStationPressure = true;
                // Converts inHg to hPa, for example 29.92 × 33.8639 ≈ 1013.2.
                pressure = absolutePressure * 33.8639;
            }
            else if (AmbientJson.number(data["baromrelin"]) is double relativePressure)
            {
                hasPressure = true;
                isStationPressure = false;
                pressure = relativePressure * 33.8639;
            }
            
            if (AmbientJson.number(data["windspeedmph"]) is double speedValue)
            {
                hasWind = true;
                // Converts mph to m/s, for example 10 mph × 0.44704 ≈ 4.47.
                windSpeed = speedValue * 0.44704;
            }
            
            if (AmbientJson.number(data["windgustmph"]) is double gustValue)
            {
                hasWind = true;
                windGust = gustValue * 0.44704;
            }
            // Sets the direction without touching hasWind, and 360 becomes 0.
            if (AmbientJson.number(data["winddir"]) is double directionValue)
                windDirection = ((long)Math.Round(directionValue)) % 360;

            if (AmbientJson.number(data["solarradiation"]) is double solarValue)
            {
                hasSolarRadiation = true;
                solarRadiation = (long)Math.Round(solarValue);
            }
            
            if (AmbientJson.number(data["uv"]) is double uvValue)
            {
                hasUV = true;                
                uv = uvValue;
            }

            // Rain amounts are in inches.
            double? hourlyRain = AmbientJson.number(data["hourlyrainin"]);
            double? dailyRain = AmbientJson.number(data["dailyrainin"]);
            // A missing hourly or daily value keeps its previous converted amount. Inches become
            // mm, for example 0.1 × 25.4 = 2.54.
            if (hourlyRain.HasValue || dailyRain.HasValue)
            {
                hasRain = true;
                if (hourlyRain.HasValue)
                    rainRate = hourlyRain.Value * 25.4;
                if (dailyRain.HasValue)
                    rainToday = dailyRain.Value * 25.4;

                // Raining while rain was seen in the last ten minutes.
                if (rainRate > 0.0)
                    lastRainTime = observed;
                isRaining = (lastRainTime != DateTime.MinValue &&
                    (DateTime.UtcNow - lastRainTime).TotalMinutes < SOLNOTECAmbientWeather.cRainQuiet);
            }

            // Lightning is reported by some stations only.
            DateTime? strikeTime = AmbientJson.time(data["lightning_time"]);
            // A lightning_day key alone is enough to turn on hasLightning, even when there is no
            // strike time.
            if (strikeTime.HasValue || data["lightning_day"] != null)
            {
                hasLightning = true;
                // Distance is updated only for a new strike time, so a repeated strike does not
                // overwrite it. Miles become km, for example 10 × 1.609344 rounds to 16.
                if (strikeTime.HasValue && strikeTime.Value.ToLocalTime() != lightningTime)
                {
                    lightningTime = strikeTime.Value.ToLocalTime();
                    if (AmbientJson.number(data["lightning_distance"]) is double distanceValue)
                        lightningDistance = (long)Math.Round(distanceValue * 1.609344);
                }
                
                if (AmbientJson.number(data["lightning_day"]) is double countValue)
                    lightningCount = (long)Math.Round(countValue);
            }

            // Remote sensors
            UpdateSensor(data, "temp-indoor", "tempinf", "humidityin", null);
            for (int i = 1; i <= 10; i++)
            {
                UpdateSensor(data, "temp-" + i, "temp" + i + "f", "humidity" + i, null);
            }
            for (int i = 1; i <= 10; i++)
            {
                UpdateSensor(data, "soil-" + i, null, null, "soilhum" + i);
            }

            // PM2.5 monitors
            UpdateSensor(data, "pm25", null, null, "pm25");
            // The indoor PM2.5 slot reads pm25_in_aqin when that key exists, and pm25_in
            // otherwise.
            UpdateSensor(data, "pm25-indoor", null, null,
                data["pm25_in_aqin"] != null ? "pm25_in_aqin" : "pm25_in");

            // Leak sensors
            for (int i = 1; i <= 4; i++)
            {
                // A value of 0 means dry and 1 means wet. Any other number marks the sensor as not
                // present and dry, and a missing key leaves the sensor unchanged.
                double? leakValue = AmbientJson.number(data["leak" + i]);
                SOLNOTECWeatherSensor leakSensor = sensors.FirstOrDefault(s => s.kind == SOLNOTECWeatherSensorKind.leak && s.id == "leak-" + i);
                if (leakValue.HasValue && leakSensor != null)
                {
                    leakSensor.isPresent = leakValue.Value == 0.0 || leakValue.Value == 1.0;
                    leakSensor.isWet = leakValue.Value == 1.0;
                }
            }
        }

        // Apply one remote sensor's values from the observation
        void UpdateSensor(JObject data, string sensorId, string temperatureKey, string humidityKey, string valueKey)
        {
            // An unknown id returns without doing anything. Any reading that is found marks the
            // sensor present, and nothing here sets it back to false, so presence lasts once a
            // sensor has reported.
            onConsole?.Invoke("Sensor: " + ID + " " + sensorId);
            SOLNOTECWeatherSensor sensor = sensors.FirstOrDefault(s => s.id == sensorId);
            if (sensor == null)
                return;

            if (temperatureKey != null && AmbientJson.number(data[temperatureKey]) is double temperatureValue)
            {
                sensor.temperature = temperatureValue;
                sensor.isPresent = true;
            }
            if (humidityKey != null && AmbientJson.number(data[humidityKey]) is double humidityValue)
            {
                sensor.humidity = (long)Math.Round(humidityValue);
                sensor.isPresent = true;
            }
            if (valueKey != null && AmbientJson.number(data[valueKey]) is double sensorValue)
            {
                sensor.value = sensorValue;
                sensor.isPresent = true;
            }
        }
    }
}
