/*
 * Base of a driver extension as the host loads it. It holds the extension's device, the host's
 * resources and the settings the installer fills in (DataDrivenSet), collects the errors of one
 * apply (eDict) and answers them to the host. It creates and starts the driver's debug switch:
 * while the switch is on, isTesting is true, toConsole lines go through the switch's log buffer
 * and debuggingChanged tells the extension of each change.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Host
{
    public abstract class CPLLCSDKExtension : ICPLLCOwner, IDisposable
    {
        public Action<string> onConsole;                        //progress information="text"

        private readonly string name_;                          //the driver's name, for the console
        private readonly SOLNOTECBaseDevice device_;            //the extension's device
        private readonly DriverImplementationResources resources_;  //the host's side
        private readonly CPLLCSDKDataDrivenSet set_ = new CPLLCSDKDataDrivenSet();
        private readonly SOLNOTECDebugSwitch debug_;            //turns the trace on and off
        private Dictionary<string, string> eDict_ = new Dictionary<string, string>();
        private CPLLCSDKDeviceWeather wrapper_ = null;  //the device as the host shows it
        private bool ownsWrapper_ = false;                      //true = disposed with the extension

        public SOLNOTECBaseDevice Device { get { return device_; } }
        public DriverImplementationResources Resources { get { return resources_; } }
        public CPLLCSDKDataDrivenSet DataDrivenSet { get { return set_; } }
        protected Dictionary<string, string> eDict { get { return eDict_; } }  //attribute key -> error text
        public bool isTesting { get { return debug_.isOn; } }

        //-----------------------------------------------------------------------
        // settings ... how the host lists the driver; the stand-in host lists nothing
        //-----------------------------------------------------------------------
        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string name)
        {
            name_ = name;
            device_ = device;
            resources_ = resources;
            onConsole = toConsole;

            debug_ = new SOLNOTECDebugSwitch(GetType().Assembly, name, false);
            debug_.onException = onException;
            debug_.onChanged = debuggingChanged;
            debug_.Start();
        }

        //-----------------------------------------------------------------------
        // a trace line, kept only while debugging is on
        //-----------------------------------------------------------------------
        public void toConsole(string text)
        {
            if (isTesting) { debug_.Log(text); }
        }

        public void onException(string where, Exception ex)
        {
            CrestronConsole.PrintLine(name_ + " " + where + " - " + ex.Message);
            toConsole(ex.ToString());
        }

        public virtual void debuggingChanged(bool on)
        {
            toConsole(name_ + " debugging " + on);
        }

        //-----------------------------------------------------------------------
        // the host hands over changed settings; the errors start empty
        //-----------------------------------------------------------------------
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict_ = new Dictionary<string, string>();
            set_.setValues(values);
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            return new ConfigurationItemErrors(new Dictionary<string, string>(eDict_));
        }

        //-----------------------------------------------------------------------
        // owned ... true = the wrapper is disposed with the extension
        //-----------------------------------------------------------------------
        protected void useWrapper(CPLLCSDKDeviceWeather wrapper, bool owned)
        {
            wrapper_ = wrapper;
            ownsWrapper_ = owned;
        }

        //-----------------------------------------------------------------------
        // hand the host the device as it is now
        // properties ... true = establish the device's properties again first
        //-----------------------------------------------------------------------
        protected void applyWrapper(bool properties)
        {
            if (properties) { wrapper_?.establishProperties(); }
            wrapper_?.update();
        }

        public virtual void Dispose()
        {
            debug_.Dispose();
            if (ownsWrapper_) { wrapper_?.Dispose(); }
        }
    }

    //===========================================================================
    // The settings an installer fills in: registered with a default, then set
    // by the host's values
    //===========================================================================
    public class CPLLCSDKDataDrivenSet
    {
        private readonly Dictionary<string, string> defaults_ = new Dictionary<string, string>();
        private readonly Dictionary<string, string> values_ = new Dictionary<string, string>();
        private readonly List<string> keys_ = new List<string>();   //in the order registered

        public List<string> keys { get { lock (values_) { return new List<string>(keys_); } } }

        //-----------------------------------------------------------------------
        // label, help, secret and required describe the field on the host's
        // form; the stand-in host draws no form
        //-----------------------------------------------------------------------
        public void addString(string key, string label, string help, string value, bool secret, bool required)
        {
            lock (values_)
            {
                if (!keys_.Contains(key)) { keys_.Add(key); }
                defaults_[key] = value;
            }
        }

        //-----------------------------------------------------------------------
        // the value in force, or null when neither set nor retrieved
        //-----------------------------------------------------------------------
        public string getString(string key)
        {
            lock (values_) { return values_.TryGetValue(key, out string value) ? value : null; }
        }

        public void setValues(IDictionary<string, DriverEntityValue?> values)
        {
            lock (values_)
            {
                foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
                {
                    if (pair.Value?.value == null) { values_.Remove(pair.Key); }
                    else { values_[pair.Key] = pair.Value.Value.value.ToString(); }
                }
            }
        }

        //-----------------------------------------------------------------------
        // a registered setting with no value takes its default
        //-----------------------------------------------------------------------
        public void fillDefaults()
        {
            lock (values_)
            {
                foreach (string key in keys_)
                {
                    if (!values_.ContainsKey(key)) { values_[key] = defaults_[key]; }
                }
            }
        }
    }

    //===========================================================================
    // How the host lists and shows the driver
    //===========================================================================
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension { get; set; }
        public string licenseKey { get; set; }
        public bool isDevice { get; set; }
        public bool hasActions { get; set; }
        public bool hasEvents { get; set; }
        public string ui { get; set; }
        public string uiTitle { get; set; }
        public string iconOpen { get; set; }
        public string iconClose { get; set; }
        public bool promptScreen { get; set; }
        public bool promptPin { get; set; }
        public bool promptTileOnly { get; set; }
        public bool promptClick { get; set; }
        public bool promptFields { get; set; }
        public bool promptAuto { get; set; }
        public bool promptFeedback { get; set; }
        public bool promptPolling { get; set; }
        public bool promptIcons { get; set; }
        public bool defClick { get; set; }
        public bool defFeedback { get; set; }
        public bool defHome { get; set; }
        public bool defRoom { get; set; }
        public bool defTileOnly { get; set; }
    }
}
