/*
 * Two states of media: missing or ready.
 */
namespace JALRINIX.Station.Contents
{
    public enum MediaStatus
    {
        Missing,
        Ready
    }
}
