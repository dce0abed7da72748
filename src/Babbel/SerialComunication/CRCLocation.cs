/*
 * Where a CRC sits relative to pages, stored as digit characters.
 */
namespace Babbel.SerialComunication
{
    public enum CRCLocation
    {
        None = '0',
        CurrentPage = '1',
        NextPage = '2',
        End = '4'
    }
}
