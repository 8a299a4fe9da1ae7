namespace Koercitimeter.Common
{
    /// <summary>
    /// Message kinds sent on the bus; the decoder sends device, data and log messages of these
    /// kinds.
    /// </summary>
    public enum MessageCode
    {
        COMPORT_STATE_CHANGED,
        COMPORT_DATA_MESSAGE,
        MEASURE_DATA_RECEIVED,
        ERROR_MESSAGE,
        DEVICE_INFO_CHANGED,
        DEVICE_TAGS_CHANGED,
        NEW_COMMAND,
        DIALOG_LOG_MESSAGE
    }
}
