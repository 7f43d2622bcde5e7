/*
 * Names two access kinds, Http and Tcp; by declaration order Http is 0 and Tcp is 1.
 */
namespace JALRINIX.Station.MediaAssets
{
    public enum AccessType
    {
        Http,
        Tcp
    }
}
