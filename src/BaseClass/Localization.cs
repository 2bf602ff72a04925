/*
 * The texts the drivers print, kept in one place.
 */
namespace SOLNOTEC.BaseClass.Localization
{
    public static class Language
    {
        public static class Message
        {
            /// <summary>
            /// {0} device name, {1} item, {2} number of items.
            /// </summary>
            public const string DEVICE_JOIN_CREATE_LIST = "{0}: creating a list of {2} {1} buttons";
        }
    }
}
