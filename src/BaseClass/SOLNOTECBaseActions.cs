/*
 * Base of a driver's connection to its devices: the callbacks it raises (progress, exceptions,
 * errors, a refused token, a device added or updated, the start and end of a refresh) and its
 * link state. Each state value sits in a private field exposed through a get/set property.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidToken;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;
        public Action onEnd;

        /// <summary>
        /// isOnline: the server answers; isLinked: a link has been asked for.
        /// </summary>
        bool _isOnline = false;
        bool _isLinked = false;

        public SOLNOTECBaseActions() { }

        public bool isOnline { get { return _isOnline; } set { _isOnline = value; } }
        public bool isLinked { get { return _isLinked; } set { _isLinked = value; } }

        public virtual void Dispose()
        {
        }
    }
}
