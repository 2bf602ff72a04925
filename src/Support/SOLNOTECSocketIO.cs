/*
 * One Socket.IO client link, a wrapper over the SocketIOClient package, which does the protocol
 * work. Link names the server (the URL's query goes along with the handshake), Open connects.
 * onReady is raised once connected, onEvent for each event with its arguments, onRefused when
 * the server refuses the connection (the text carries its reason) and onClosed when an open or
 * opening link is lost. It never reconnects on its own: its owner decides that. Nothing is raised
 * after Dispose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public class SOLNOTECSocketIO : IDisposable
    {
        public Action<string> onConsole;                        //progress information="text"
        public Action<string, Exception> onException;           //exception="where, exception"
        public Action onReady;                                  //connected
        public Action<string, JArray> onEvent;                  //event="name, arguments"
        public Action<string> onRefused;                        //the server refused the link="reason"
        public Action<string> onClosed;                         //the link was lost="reason"

        private int engineIO_ = 4;
        public int engineIO { get { return engineIO_; } set { engineIO_ = value; } }   //Engine.IO protocol version

        private SocketIOClient.SocketIO client_ = null;         //the package's client
        private volatile bool refused_ = false;                 //the server refused this link
        private volatile bool released_ = false;                //true once disposed

        public bool isReady { get { return !released_ && (client_?.Connected ?? false); } }

        //-----------------------------------------------------------------------
        // url ..... the server, with the query the handshake carries
        // path .... the Socket.IO path on the server, "" = the usual /socket.io
        //-----------------------------------------------------------------------
        public void Link(string url, string path)
        {
            onConsole?.Invoke("SOLNOTEC.Support.SOLNOTECSocketIO.Link " + url);
            Uri uri = new Uri(url);
            SocketIOClient.SocketIOOptions options = new SocketIOClient.SocketIOOptions()
            {
                EIO = (SocketIOClient.Common.EngineIO)engineIO_,
                Reconnection = false,
                Query = System.Web.HttpUtility.ParseQueryString(uri.Query)
            };
            if (!string.IsNullOrEmpty(path)) { options.Path = path; }

            client_ = new SocketIOClient.SocketIO(new Uri(uri.GetLeftPart(UriPartial.Path)), options);
            client_.OnConnected += (s, e) => cpRaise("ready", () => onReady?.Invoke());
            client_.OnError += (s, text) => { refused_ = true; cpRaise("refused", () => onRefused?.Invoke(text)); };
            client_.OnDisconnected += (s, reason) => cpRaise("closed", () => onClosed?.Invoke(reason));
            client_.OnAny((name, context) =>
            {
                // the raw text is the whole packet: the event name, then its arguments
                JArray args = JArray.Parse(context.RawText);
                args.RemoveAt(0);
                cpRaise(name, () => onEvent?.Invoke(name, args));
                return Task.CompletedTask;
            });
        }

        //-----------------------------------------------------------------------
        // connect; a link that cannot be made is reported as closed
        //-----------------------------------------------------------------------
        public void Open()
        {
            onConsole?.Invoke("SOLNOTEC.Support.SOLNOTECSocketIO.Open");
            lock (this)
            {
                if (released_) { return; }                      //disposed before it opened
                client_.ConnectAsync().ContinueWith(task =>
                {
                    if (task.IsFaulted && !refused_)
                    {
                        cpRaise("closed", () => onClosed?.Invoke(task.Exception.GetBaseException().Message));
                    }
                });
            }
        }

        //-----------------------------------------------------------------------
        // send one event; JSON arguments go as JSON. false = not sent
        //-----------------------------------------------------------------------
        public bool Emit(string name, object[] args)
        {
            onConsole?.Invoke("SOLNOTEC.Support.SOLNOTECSocketIO.Emit " + name);
            if (!isReady) { return false; }
            try
            {
                Task task = client_.EmitAsync(name, args.Select(a => a is JToken token ?
                    (object)System.Text.Json.JsonDocument.Parse(token.ToString(Formatting.None)).RootElement : a));
                return task.Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTEC.Support.SOLNOTECSocketIO.Emit " + name, ex);
                return false;
            }
        }

        private void cpRaise(string what, Action raise)
        {
            if (released_) { return; }
            try { raise(); }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.Support.SOLNOTECSocketIO " + what, ex); }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC.Support.SOLNOTECSocketIO.Dispose");
            lock (this) { released_ = true; }
            client_?.Dispose();
        }
    }
}
