/*
 * Integer codes that tag messages posted on the message bus, one per kind of event, such as port
 * data, measurements and device changes.
 */
namespace Koercitimeter.Common
{
    public static class MessageCode
    {
        public const int COMPORT_STATE_CHANGED = 0;
        public const int COMPORT_DATA_MESSAGE = 1;
        public const int MEASURE_DATA_RECEIVED = 2;
        public const int ERROR_MESSAGE = 3;
        public const int DEVICE_INFO_CHANGED = 4;
        public const int DEVICE_TAGS_CHANGED = 5;
        public const int NEW_COMMAND = 6;
        public const int DIALOG_LOG_MESSAGE = 7;
    }
}
