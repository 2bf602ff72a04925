/*
 * The names the Ambient Weather API uses, in its device list and on its live link.
 */
namespace SOLNOTEC.Devices
{
    public static class AmbientKeys
    {
        public const string macAddress = "macAddress";          //a station's mac address
        public const string info = "info";                      //a station's name and place
        public const string lastData = "lastData";              //a station's most recent readings
        public const string error = "error";                    //the error text of a refused call
        public const string apiKeys = "apiKeys";                //the keys a subscribe asks for
        public const string subscribe = "subscribe";            //event: ask for the live feed
        public const string subscribed = "subscribed";          //event: the answer to subscribe
        public const string invalidApiKeys = "invalidApiKeys";  //in that answer: the refused keys
        public const string devices = "devices";                //in that answer: the stations
        public const string data = "data";                      //event: a station's new readings
    }
}
