/*
 * The start: does the host's part for the Ambient Weather extension and no more. It creates the
 * stand-in host's args and resources and the extension, asks the control system's version and
 * makes an interlocking list as a driver would, prints each update the extension hands
 * the host, and hands each line typed as NAME=VALUE (Username, Password, Station) to the apply
 * handler the extension gave the host, printing the errors that come back. When the input ends
 * the extension is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

DriverImplementationResources resources = new DriverImplementationResources();
resources.onDeviceUpdate = (name, values) => Console.WriteLine("update '" + name + "': " +
    string.Join(" ", values.Select(v => v.Key + "=" + Convert.ToString(v.Value is double d ? Math.Round(d, 2) : v.Value, CultureInfo.InvariantCulture))));

SOLNOTEC.SDK.AmbientWeather.Extension driver = new SOLNOTEC.SDK.AmbientWeather.Extension(new DriverControllerCreationArgs(), resources);
Console.WriteLine("control system version '" + SOLNOTEC.License.SOLNOTECHomeVersion.version() + "', at least 2.8: " + SOLNOTEC.License.SOLNOTECHomeVersion.atLeast(2, 8));
SOLNOTEC.SDK.Device.CPLLCSDKDeviceListInterlock modes = new SOLNOTEC.SDK.Device.CPLLCSDKDeviceListInterlock(driver,
    new SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice() { Name = "Modes", coverType = "buttons" }, "Mode", 3);
modes.setMode("Heat");
modes.setMode("Cool");
Console.WriteLine("interlocking list current: " + modes.Current);
Console.WriteLine("settings: " + string.Join(", ", resources.attributes) + " - type NAME=VALUE, end the input to stop");

string line;
while ((line = Console.ReadLine()) != null)
{
    int equals = line.IndexOf('=');
    if (equals < 0) { continue; }
    Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
    values[line.Substring(0, equals).Trim()] = new DriverEntityValue(line.Substring(equals + 1).Trim());
    ConfigurationItemErrors errors = resources.applyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.PropertyValueChanged, string.Empty, values);
    Console.WriteLine((errors?.errors.Count ?? 0) == 0 ? "applied" : "errors: " + string.Join("; ", errors.errors.Select(e => e.Key + ": " + e.Value)));
}

driver.Dispose();
Console.WriteLine("disposed");
