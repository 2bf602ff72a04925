/*
 * Checks how AmbientStation turns single observation objects into metric readings, keeps its
 * newest observation and reads leak, air-quality and time fields, with AmbientJson parsing the raw
 * values. Each test hands JObject observations straight to UpdateData, with no server or host
 * involved.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class AmbientStationTests
{
    /// <summary>
    /// Unix milliseconds for the given number of minutes before now, so an observation's date is
    /// fresh or old relative to when the test runs.
    /// </summary>
    static long msAgo(double minutes) => DateTimeOffset.UtcNow.AddMinutes(-minutes).ToUnixTimeMilliseconds();

    [Fact]
    public void ObservationIsConvertedToMetricUnits()
    {
        AmbientStation station = new AmbientStation("mac");
        // Imperial input with its expected metric values below: 29.92 inHg gives 1013.2 hPa, 10
        // and 15 mph give 4.47 and 6.71 m/s, 0.1 in/h and 0.5 in give 2.54 mm/h and 12.7 mm, and a
        // lightning distance of 10 miles gives 16 km.
        station.UpdateData(JObject.FromObject(new
        {
            date = msAgo(1), tempf = 68.5, humidity = "45.6", baromrelin = 29.92, windspeedmph = 10, windgustmph = 15,
            winddir = 360, hourlyrainin = 0.1, dailyrainin = 0.5, lightning_time = 1700000000, lightning_distance = 10, lightning_day = 3
        }));

        Assert.True(station.isAvailable);
        Assert.Equal(1013.2, station.pressure, 1);
        Assert.False(station.isStationPressure);
        // Humidity arrives as the text "45.6" and is expected back as the rounded number 46.
        Assert.Equal(46, station.humidity);
        Assert.Equal(4.47, station.windSpeed, 2);
        Assert.Equal(6.71, station.windGust, 2);
        Assert.Equal(0, station.windDirection);
        Assert.Equal(2.54, station.rainRate, 2);
        Assert.Equal(12.7, station.rainToday, 2);
        Assert.True(station.isRaining);
        Assert.Equal(16, station.lightningDistance);
        Assert.Equal(3, station.lightningCount);
    }

    [Fact]
    public void OlderObservationIsDroppedAndStaleOneIsUnavailable()
    {
        AmbientStation station = new AmbientStation("mac");
        // Twenty minutes old, so the station is expected to be unavailable, and baromabsin marks
        // the pressure as station pressure.
        station.UpdateData(JObject.FromObject(new { date = msAgo(20), tempf = 50, baromabsin = 30 }));
        Assert.False(station.isAvailable);
        Assert.True(station.isStationPressure);

        // Older than the observation already held, so it is expected to be ignored and the
        // temperature stays 50.
        station.UpdateData(JObject.FromObject(new { date = msAgo(30), tempf = 99 }));
        Assert.Equal(50, station.temperature);
    }

    [Fact]
    public void LeakSensorReadsZeroAsDryOneAsWetOtherAsAbsent()
    {
        AmbientStation station = new AmbientStation("mac");
        station.UpdateData(JObject.FromObject(new { leak1 = 0, leak2 = 1, leak3 = 2 }));
        // Indexes 0 to 3 follow the order the station lists its leak sensors; leak4 is never sent
        // and stays absent.
        var leak = station.sensors.Where(s => s.id.StartsWith("leak-")).ToList();

        Assert.True(leak[0].isPresent && !leak[0].isWet);
        Assert.True(leak[1].isPresent && leak[1].isWet);
        Assert.False(leak[2].isPresent || leak[2].isWet);
        Assert.False(leak[3].isPresent);
    }

    [Fact]
    public void IndoorAirQualityPrefersTheAqiKey()
    {
        AmbientStation station = new AmbientStation("mac");
        // When both keys come, pm25_in_aqin is expected to win; once only pm25_in comes, its value
        // is used.
        station.UpdateData(JObject.FromObject(new { pm25_in = 12, pm25_in_aqin = 51 }));
        Assert.Equal(51, station.sensors.Single(s => s.id == "pm25-indoor").value);

        station.UpdateData(JObject.FromObject(new { pm25_in = 13 }));
        Assert.Equal(13, station.sensors.Single(s => s.id == "pm25-indoor").value);
    }

    [Fact]
    public void TimeReadsSecondsMillisecondsAndText()
    {
        DateTime expected = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);
        // The same instant as seconds, as milliseconds and as text must parse alike; zero gives
        // null, and so does text that is no number.
        Assert.Equal(expected, AmbientJson.time(new JValue(1700000000)));
        Assert.Equal(expected, AmbientJson.time(new JValue(1700000000000)));
        Assert.Equal(expected, AmbientJson.time(new JValue("2023-11-14 22:13:20")));
        Assert.Null(AmbientJson.time(new JValue(0)));
        Assert.Null(AmbientJson.number(new JValue("abc")));
    }
}
