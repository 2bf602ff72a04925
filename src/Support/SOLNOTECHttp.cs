/*
 * One HTTP client for GET requests against one server. Link sets the base address and the
 * timeout; getString resolves a path against the base address as a URI reference, so both
 * "https://host/" and "https://host/v1" with "v1/devices" reach "/v1/devices". Any HTTP answer,
 * 2xx or not, counts as answered and keeps its body and status; only a request that gets no
 * answer at all (refused, timed out, unreachable) leaves Answered false with the reason in
 * NoAnswerReason.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;                        //progress information="text"
        public Action<string, Exception> onException;           //exception="where, exception"

        private readonly HttpClient client_;                    //the connection
        private Uri base_ = null;                               //the server's base address
        private string name_ = string.Empty;                    //the server's name, for the log

        private bool answered_ = false;
        public bool Answered { get { return answered_; } }      //the last request got an answer
        private int status_ = 0;
        public int Status { get { return status_; } }           //the last answer's HTTP status
        private string reason_ = string.Empty;
        public string NoAnswerReason { get { return reason_; } }    //why the last request got no answer

        //-----------------------------------------------------------------------
        // keepAlive .... false = close the connection after each request
        // redirects .... true = follow redirects
        //-----------------------------------------------------------------------
        public SOLNOTECHttp(bool keepAlive, bool redirects)
        {
            client_ = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = redirects });
            client_.DefaultRequestHeaders.ConnectionClose = !keepAlive;
        }

        //-----------------------------------------------------------------------
        // the server to talk to, and how long one request may take
        //-----------------------------------------------------------------------
        public void Link(string baseUrl, int timeoutSeconds, string name)
        {
            onConsole?.Invoke("SOLNOTEC.Support.SOLNOTECHttp.Link " + name + " " + baseUrl);
            base_ = new Uri(baseUrl);
            name_ = name;
            client_.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        //-----------------------------------------------------------------------
        // GET path, trying up to attempts times while no answer comes.
        // returns the body, or null when the server never answered.
        //-----------------------------------------------------------------------
        public string getString(string path, int attempts)
        {
            answered_ = false;
            status_ = 0;
            reason_ = string.Empty;
            for (int attempt = 0; attempt < Math.Max(1, attempts); attempt++)
            {
                try
                {
                    using (HttpResponseMessage response = client_.GetAsync(new Uri(base_, path)).GetAwaiter().GetResult())
                    {
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        status_ = (int)response.StatusCode;
                        answered_ = true;
                        return body;
                    }
                }
                catch (Exception ex)
                {
                    // refused, unreachable or timed out is no answer; anything else is also reported
                    reason_ = name_ + ": " + ex.GetBaseException().Message;
                    onConsole?.Invoke("SOLNOTEC.Support.SOLNOTECHttp.getString - no answer - " + reason_);
                    if (!(ex is HttpRequestException || ex is TaskCanceledException)) { onException?.Invoke("SOLNOTEC.Support.SOLNOTECHttp.getString " + path, ex); }
                }
            }
            return null;
        }

        public void Dispose()
        {
            client_.Dispose();
        }
    }
}
