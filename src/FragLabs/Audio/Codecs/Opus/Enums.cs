/*
 * Named integer constants for Opus control requests, application modes and result codes; in
 * Errors, zero means success and negative values mean failures.
 */
namespace FragLabs.Audio.Codecs.Opus
{
    public enum Ctl
    {
        SetBitrateRequest = 4002,
        GetBitrateRequest = 4003
    };

    public enum Application
    {
        Voip = 2048,
        Audio = 2049,
        Restricted_LowLatency = 2051
    };

    public enum Errors
    {
        OK = 0,
        BadArg = -1,
        BufferToSmall = -2,
        InternalError = -3,
        InvalidPacket = -4,
        Unimplemented = -5,
        InvalidState = -6,
        AllocFail = -7
    };
}
