/*
 * Error codes reported by camera operations, with None at zero. Every member has an explicit
 * value, so the order of declaration carries no meaning: ParseError is listed last but has value
 * 0x14, which lies between MutexFailed and ManagedException.
 */
namespace Imaging.Model
{
    public enum CameraError
        : int
    {
        ManagedException = 0x15,
        MutexFailed = 0x13,
        InvalidToken = 0x12,
        InvalidEnvironment = 0x11,
        Aborted = 0x10,
        SensorLibraryError = 0x0F,
        SensorError = 0x0E,
        OutOfRange = 0x0D,
        InvalidState = 0x0C,
        TooMuchImages = 0x0B,
        LimitExhausted = 0x0A,
        OutOfMemory = 0x09,
        Unsupported = 0x08,
        FileFormat = 0x07,
        WriteFailed = 0x06,
        ShortRead = 0x05,
        InvalidMovie = 0x04,
        InvalidDirectory = 0x03,
        InvalidFile = 0x02,
        InvalidArguments = 0x01,
        None = 0x00,
        ParseError = 0x14
    }
}
