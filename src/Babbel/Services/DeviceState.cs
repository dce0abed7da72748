/*
 * Connection and activity states of a device, starting from NotConnected.
 */
namespace Babbel.Services
{
    public enum DeviceState
    {
        NotConnected,
        Connected,
        Searching,
        Corrupted,
        Reading,
        Writing,
        Updating,
        Production
    }
}
