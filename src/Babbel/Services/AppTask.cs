/*
 * Operations the application can be asked to run, with Nothing first.
 */
namespace Babbel.Services
{
    public enum AppTask
    {
        Nothing,
        Connect,
        Disconnect,       
        Read,
        Write,
        ReadFile,
        WriteFile,
        WriteZalteren,
        Update
    }
}
