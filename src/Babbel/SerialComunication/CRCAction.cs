/*
 * Stages of a CRC transfer across packets, each stored as a digit character.
 */
namespace Babbel.SerialComunication
{
    public enum CRCAction
    {
        None = '0',
        FirstPack = '1',
        NextPack = '2',
        LastPack = '3'
    }
}
