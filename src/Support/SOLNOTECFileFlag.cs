/*
 * Watches one flag file: isSet is true while the file exists, and onChanged is raised with the
 * new value each time that changes, from Start on (a file already there at Start counts as a
 * change to set). The folder is created when missing, so the flag can be set later.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;                          //the flag changed="set"
        public Action<string, Exception> onException;           //exception="where, exception"

        private readonly string folder_;                        //where the flag file lives
        private readonly string name_;                          //the flag file's name
        private FileSystemWatcher watcher_ = null;              //tells when the file comes or goes
        private readonly object change_ = new object();         //serialises the state decision

        private bool set_ = false;
        public bool isSet { get { return set_; } }              //the file exists

        public SOLNOTECFileFlag(string folder, string name)
        {
            folder_ = folder;
            name_ = name;
        }

        public void Start()
        {
            try
            {
                Directory.CreateDirectory(folder_);
                watcher_ = new FileSystemWatcher(folder_, name_);
                watcher_.Created += (s, e) => cpCheck();
                watcher_.Deleted += (s, e) => cpCheck();
                watcher_.Renamed += (s, e) => cpCheck();
                watcher_.EnableRaisingEvents = true;
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.Support.SOLNOTECFileFlag.Start " + name_, ex); }
            cpCheck();
        }

        //-----------------------------------------------------------------------
        // read the file's presence and raise onChanged when it differs
        //-----------------------------------------------------------------------
        private void cpCheck()
        {
            bool value = File.Exists(Path.Combine(folder_, name_));
            lock (change_)
            {
                if (value == set_) { return; }
                set_ = value;
            }
            try { onChanged?.Invoke(value); }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.Support.SOLNOTECFileFlag.changed " + name_, ex); }
        }

        public void Dispose()
        {
            onChanged = null;
            watcher_?.Dispose();
        }
    }
}
