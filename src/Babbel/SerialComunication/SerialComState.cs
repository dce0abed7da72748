/*
 * Outcomes that a serial communication attempt can report, starting with Ok.
 */
namespace Babbel.SerialComunication
{
    public enum SerialComState
    {
        Ok,
        Error,
        UnauthorizedAccess,
        NoResponse,
        ComunicationError
    }
}
