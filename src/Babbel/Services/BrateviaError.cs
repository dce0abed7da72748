/*
 * Result codes for device operations, from success through port, response and data failures.
 */
namespace Babbel.Services
{
    public enum BrateviaError
    {
        Ok,
        SerialPortError,
        NoPorts,
        NoResponse,
        CommunicationError,
        CorruptedData,
        DifferentDevice,
        InvalidFile
    }
}
