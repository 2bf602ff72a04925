/*
 * Stand-in for the Crestron Drivers SDK types that the driver meets (not the real SDK). The host
 * creates a driver with DriverControllerCreationArgs and DriverImplementationResources; the
 * driver hands the resources its setting handler, the keys of its settings and its device's
 * readings, and the host (here the example or a test) calls the handler with the installer's
 * values and reads the ConfigurationItemErrors that come back.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    // one setting value as the host hands it over
    public struct DriverEntityValue
    {
        private readonly object _value;
        public DriverEntityValue(object value) { _value = value; }
        public object value { get { return _value; } }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public static class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Initialize, PropertyValueChanged, Apply }
    }

    // setting key -> error text, as the driver answers an apply
    public class ConfigurationItemErrors
    {
        private readonly IDictionary<string, string> _errors;
        public ConfigurationItemErrors(IDictionary<string, string> errors) { _errors = errors; }
        public IDictionary<string, string> errors { get { return _errors; } }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
        // set by the driver: its settings' keys and the handler the host calls when one changes
        public List<string> attributes = new List<string>();
        public Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> applyConfiguration;

        // set by the host: receives the device's name and readings at each update
        public Action<string, IDictionary<string, object>> onDeviceUpdate;
    }
}
