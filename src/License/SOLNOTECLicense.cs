/*
 * Holds two separate helpers. The first is a debug switch that combines two watched flag files, an
 * optional polled predicate and a start-up setting into one on/off state. The second is a cached
 * lookup of the control system's firmware version, read from the console. In the switch, flag-file
 * changes and the poll both call cpApply, which recomputes the state under a lock, prints the
 * change on the console, starts the log buffer when turning on and then raises onChanged. The
 * version lookup runs under a static lock, so version() and atLeast() share one cached result and
 * one retry budget.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    //===========================================================================
    // Debug switch for a driver. The driver is on while its own flag file or
    // the shared flag file is set, or while alsoOn says so. The first time it
    // goes on the driver's log buffer is started.
    //===========================================================================
    public class SOLNOTECDebugSwitch : IDisposable
    {
        //-----------------------------------------------------------------------
        // the switch has changed="status"
        //     status .. true=On
        public Action<bool> onChanged;

        //-----------------------------------------------------------------------
        // exception in the switch has="where, exception"
        //     where .... what was being done
        //     exception. the exception
        public Action<string, Exception> onException;

        //-----------------------------------------------------------------------
        // progress information="text"
        //     text ..... the information
        public Action<string> onConsole;

        //-----------------------------------------------------------------------
        // turn the driver on even though the flag files are off. Checked
        // periodically while set. Null = flag files only.
        public Func<bool> alsoOn;

        /// <summary>
        /// Written only under change_ in cpApply, apart from the constructor; isOn reads it without
        /// the lock.
        /// </summary>
        private bool on_ = false;                               //the switch state
        private Assembly assembly_ = null;                      //the driver's assembly (its name is the flag file)
        private string module_ = string.Empty;                  //the driver's module name, used in CrestronConsole messages
        /// <summary>
        /// When this is true, cpApply always computes on, so the switch can never turn off.
        /// </summary>
        private bool atStart_ = false;                          //flag file off but keep things going anyway

        private SOLNOTECLogger logger_ = new SOLNOTECLogger();        //the driver's log buffer
        public SOLNOTECLogger Logger { get { return logger_; } }

        private string version_ = "0.00.0000";                  //the driver version, text only - for a log header
        public string driverVersion { get { return version_; } }

        private SOLNOTECFileFlag flag_ = null;                     //watches the driver's own flag file
        private SOLNOTECFileFlag flag2_ = null;                    //watches a shared flag file
        private SOLNOTECPolling poll_ = null;                      //watches alsoOn
        /// <summary>
        /// cpAlsoOn compares against this so that cpApply runs only when the predicate's answer
        /// changes.
        /// </summary>
        private bool alsoOnOn_ = false;                          //the result of the last alsoOn call
        /// <summary>
        /// Tested at the top of cpAlsoOn and cpApply, so callbacks arriving after Dispose return at
        /// once.
        /// </summary>
        private bool released_ = false;                         //true once disposed
        private readonly object change_ = new object();         //serialises the state decision

        //-----------------------------------------------------------------------
        // constructor
        //
        // assembly ... the driver assembly, typically this.GetType().Assembly
        // module ..... the driver name, for the CrestronConsole lines
        // atStart .... true = keep running even though the flag file is off
        //-----------------------------------------------------------------------
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly_ = assembly;
            this.module_ = module;
            this.atStart_ = atStart;

            // With atStart set, the switch is on and the logger running before any flag is read;
            // otherwise it starts off until Start and a flag say differently.
            this.on_ = atStart;                                 //the live state until cpApply() settles it
            if (this.on_) { cpStart(); }
        }

        //-----------------------------------------------------------------------
        // whether the driver is switched on right now
        //-----------------------------------------------------------------------
        public bool isOn { get { return on_; } }

        //-----------------------------------------------------------------------
        // stop watching and stop the log buffer
        //-----------------------------------------------------------------------
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.License.SOLNOTECDebugSwitch.Dispose");
            // Set before the watchers are disposed, so a callback they fire during disposal
            // returns early.
            released_ = true;
            poll_?.Dispose();
            flag_?.Dispose();
            flag2_?.Dispose();
            Logger?.Stop();
        }

        //-----------------------------------------------------------------------
        // start watching the flag files. Called once by the driver's Start.
        //-----------------------------------------------------------------------
        public void Start()
        {
            String name = assembly_.GetName().Name;
            version_ = SOLNOTECLicenseFiles.driverVersion(assembly_);
            // An empty version from the license files falls back to the default text, so log lines
            // keep a version field.
            if (version_ == string.Empty) { version_ = "0.00.0000"; }
            onConsole?.Invoke("SOLNOTEC.License.SOLNOTECDebugSwitch.Start " + name);

            if (atStart_) { CrestronConsole.PrintLine(module_ + " " + driverVersion + " starting"); }

            // watch the driver's own flag, and a flag shared by a group of
            // drivers. Either one on turns the driver on.
            flag_ = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.driverLicenseRoot, name);
            // Both watchers report to the same cpFlagChanged, and cpApply reads both isSet values,
            // so it does not matter which file changed.
            flag2_ = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.driverLicenseRoot, SOLNOTECLicenseFiles.licenseFileName);
            foreach (SOLNOTECFileFlag f in new SOLNOTECFileFlag[] { flag_, flag2_ })
            {
                f.onException = cpFlagException;
                f.onChanged = cpFlagChanged;
                f.Start();
            }

            // alsoOn is polled only when set, so not every driver has to care about it.
            if (alsoOn == null) { return; }

            poll_ = new SOLNOTECPolling();
            poll_.lowPriority = false;
            poll_.onException = cpPollException;
            poll_.onTimedout = cpAlsoOn;
            // The poll is started before the first direct call, so alsoOn is asked at once and
            // then on every tick.
            poll_.Start(30);
            cpAlsoOn();                             //do not wait for the first tick
        }

        //-----------------------------------------------------------------------
        // ask alsoOn, and act if it says something different.
        //-----------------------------------------------------------------------
        private void cpAlsoOn()
        {
            if (released_) { return; }

            bool value = false;
            // A predicate that throws counts as false and is reported, so it drops its
            // contribution instead of stopping the poll.
            try { value = alsoOn?.Invoke() ?? false; }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.License.SOLNOTECDebugSwitch.on always", ex); }

            // Example: if alsoOn answers false, false, then true, only the third call reaches
            // cpApply; a later false calls it again, which turns the switch off only if no other
            // source holds it on.
            if (value == alsoOnOn_) { return; }
            alsoOnOn_ = value;
            cpApply();
        }

        //-----------------------------------------------------------------------
        // add a line to the driver's log buffer.
        //-----------------------------------------------------------------------
        public void Log(string message)
        {
            Logger.Log(message);
        }

        //-----------------------------------------------------------------------
        // the state as the flag files and alsoOn say it ought to be. Starts
        // the log buffer when it goes on.
        //-----------------------------------------------------------------------
        private void cpApply()
        {
            onConsole?.Invoke("SOLNOTEC.License.SOLNOTECDebugSwitch.on");
            if (released_) { return; }

            bool value;
            lock (change_)
            {
                // The state is on when any one source is on: with atStart false, alsoOn false, the
                // own flag off and the shared flag set, value is true.
                value = atStart_ || alsoOnOn_ || (flag_?.isSet ?? false) || (flag2_?.isSet ?? false);
                // An unchanged state returns before printing or raising onChanged, so repeated
                // flag or poll events stay silent.
                if (value == on_) { return; }

                CrestronConsole.PrintLine(module_ + " " + driverVersion + " -" + (value ? " ON" : " OFF"));

                on_ = value;
                if (value) { cpStart(); }        //start buffering before anything is logged
            }

            // onChanged runs outside change_, so a handler that reads isOn or logs does not wait
            // on the lock.
            onChanged?.Invoke(value);
        }

        //-----------------------------------------------------------------------
        // Logger is started the first time the driver is on
        //-----------------------------------------------------------------------
        private void cpStart()
        {
            // Runs on every change to on, and from the constructor when atStart is true.
            Logger.Start();

            // no display callback supplied by the driver - show buffered lines on
            // the master's console
            if (Logger.displayMessage == null) { Logger.displayMessage = cpDisplay; }
        }

        private void cpFlagException(string where, Exception ex)
        {
            onException?.Invoke(where, ex);
        }
        private void cpFlagChanged(bool value)
        {
            cpApply();
        }
        private void cpPollException(string where, Exception ex)
        {
            onException?.Invoke(where, ex);
        }
        private void cpDisplay(string text)
        {
            CrestronConsole.PrintLine(module_ + " " + text);
        }
    }

    //===========================================================================
    // The control system's firmware version, read from the "version" console
    // command. Keeps the first "major.minor.revision" it finds; while it is not
    // found the lookup is retried, after three attempts at most once a minute.
    //===========================================================================
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;                 //progress information="text"
        public static Action<string, Exception> onException;   //exception="where, exception"

        private static readonly object lock_ = new object();    //serialises the lookup
        /// <summary>
        /// Stays empty until a lookup matches; once set, find never sends the command again.
        /// </summary>
        private static string version_ = "";                    //reported home version, or "" while not found
        private static int major_ = 0;                          //parsed from reported version
        private static int minor_ = 0;                          //parsed from reported version
        private static int attempts_ = 0;                       //attempts so far
        /// <summary>
        /// Holds Environment.TickCount milliseconds; the subtraction in find stays correct across
        /// the counter's wrap because it is unchecked int arithmetic.
        /// </summary>
        private static int last_attempt_ = 0;                   //tick-count of the last attempt

        //-----------------------------------------------------------------------
        // return the reported version, or "" while it is not yet known.
        //-----------------------------------------------------------------------
        public static string version()
        {
            onConsole?.Invoke("SOLNOTEC.License.SOLNOTECHomeVersion.version");

            lock (lock_)
            {
                // find runs inside the lock, so concurrent callers wait for one console command
                // instead of each sending their own.
                find();

                return version_;
            }
        }

        //-----------------------------------------------------------------------
        // true when the reported version is at least major.minor. 
        //-----------------------------------------------------------------------
        public static bool atLeast(int major, int minor, bool unknown=false)
        {
            onConsole?.Invoke(String.Format("SOLNOTEC.License.SOLNOTECHomeVersion.atLeast({0}.{1})", major, minor));

            lock (lock_)
            {
                find();

                // While no version is known, the caller's unknown value is returned, which is
                // false unless given.
                if (version_ == string.Empty) { return unknown; }

                // Example: with major_ at 3 and minor_ at 2, atLeast(3, 1) and atLeast(2, 9) are
                // true, while atLeast(3, 3) and atLeast(4, 0) are false.
                return ( (major_ > major) || ((major_ == major) && (minor_ >= minor)) );
            }
        }

        //-----------------------------------------------------------------------
        // send version command to the control system. 
        // version_ is set when a version is found in the response.
        //-----------------------------------------------------------------------
        private static void find()
        {
            if (version_ != string.Empty) { return; }
            // The first three attempts go through on every call; after that, a failed lookup is
            // retried at most once per 60000 ms. Example: after failures at 0, 1 and 2 seconds, a
            // call at 30 seconds is skipped and one at 61 seconds tries again.
            if ((attempts_ >= 3) && ((Environment.TickCount - last_attempt_) < 60000)) { return; }

            // The attempt is counted before the command is sent, so a command that throws also
            // uses up an attempt and starts the one-minute wait.
            attempts_++;
            last_attempt_ = Environment.TickCount;

            onConsole?.Invoke(String.Format("SOLNOTEC.License.SOLNOTECHomeVersion.find({0})", attempts_));

            try
            {
                string response = string.Empty;
                // The response is matched whether or not sent is true; an empty response simply
                // fails to match.
                bool sent = CrestronConsole.SendControlSystemCommand("version", ref response);
                Match m = match(response);

                onConsole?.Invoke(String.Format("SOLNOTEC.License.SOLNOTECHomeVersion.find sent={0} matched={1}", sent, m.Success));

                if (!m.Success) { return; }                                     //try again later

                // A number with too many digits for an int makes int.Parse throw; the catch
                // reports it and version_ stays empty, so the lookup is tried again later.
                major_ = int.Parse(m.Groups[2].Value);
                minor_ = int.Parse(m.Groups[3].Value);
                version_ = m.Groups[1].Value;
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.License.SOLNOTECHomeVersion.find", ex); }
        }

        //-----------------------------------------------------------------------
        // find the version in the response.
        // First "BUILD FOR ..." and then any "major.minor.revision" pattern.
        //-----------------------------------------------------------------------
        private static Match match(string response)
        {
            onConsole?.Invoke("SOLNOTEC.License.SOLNOTECHomeVersion.match");

            Match result = Match.Empty;
            // The patterns are tried in order, so a triple after the build marker wins over an
            // unrelated number elsewhere in the text; the lazy .+? takes the first
            // whitespace-preceded triple after the marker.
            foreach (String pattern in new string[] { @"BUILD FOR .+?\s((\d+)\.(\d+)\.\d+)", @"((\d+)\.(\d+)\.\d+)" })
            {
                // The lookahead requires the third number to end at a non-digit or at the end of
                // the text, and a null response is searched as empty.
                result = Regex.Match(response ?? string.Empty, pattern + @"(?=[^\d]|$)");
                if (result.Success) { break; }                                  //found - stop searching
            }

            // When neither pattern matches this is Match.Empty, so callers can test Success
            // without a null check.
            return result;
        }
    }
}
