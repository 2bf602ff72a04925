/*
 * The device records the drivers share: the identity every device has, the indoor readings of a
 * sensor device, the kinds of remote sensor and a device shown as a list of buttons. Each value
 * sits in a private field with a default and is exposed through a get/set property; on the sensor
 * device a has* flag marks which readings are valid. onConsole and onException let a device
 * report through its driver.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every device has: its identity, where to read about it and whether it can be reached.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        string _id = string.Empty;
        string _name = string.Empty;
        string _mac = string.Empty;
        string _serialNumber = string.Empty;
        string _manufacturer = string.Empty;
        string _url = string.Empty;
        bool _isAvailable = false;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECBaseDevice() { }

        public string ID { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string MAC { get { return _mac; } set { _mac = value; } }
        public string SerialNumber { get { return _serialNumber; } set { _serialNumber = value; } }
        public string Manufacturer { get { return _manufacturer; } set { _manufacturer = value; } }
        public string URL { get { return _url; } set { _url = value; } }
        public bool isAvailable { get { return _isAvailable; } set { _isAvailable = value; } }
    }

    /// <summary>
    /// Temperature, humidity and pressure; a value is meaningful only while its has* flag is true.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        bool _hasTemperature = false;
        double _temperature = 0.0;
        bool _isCelsius = true;
        bool _hasHumidity = false;
        long _humidity = 0;
        bool _hasPressure = false;
        double _pressure = 0.0;
        string _pressureUnits = string.Empty;

        public SOLNOTECSensorDevice() { }

        public bool hasTemperature { get { return _hasTemperature; } set { _hasTemperature = value; } }
        public double temperature { get { return _temperature; } set { _temperature = value; } }
        public bool isCelsius { get { return _isCelsius; } set { _isCelsius = value; } }
        public bool hasHumidity { get { return _hasHumidity; } set { _hasHumidity = value; } }
        public long humidity { get { return _humidity; } set { _humidity = value; } }
        public bool hasPressure { get { return _hasPressure; } set { _hasPressure = value; } }
        public double pressure { get { return _pressure; } set { _pressure = value; } }
        public string pressureUnits { get { return _pressureUnits; } set { _pressureUnits = value; } }
    }

    /// <summary>
    /// What a remote sensor slot measures.
    /// </summary>
    public enum SOLNOTECWeatherSensorKind
    {
        temperature,
        soilMoisture,
        leak,
        airQuality
    }

    /// <summary>
    /// A device shown as a list of buttons; coverType names how the list is drawn.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        string _coverType = string.Empty;

        public SOLNOTECListButtonsDevice() { }

        public string coverType { get { return _coverType; } set { _coverType = value; } }
    }
}
