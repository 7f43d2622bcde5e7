/*
 * States of an activity: unknown, waiting, doing, done or error.
 */
namespace JALRINIX.Station.Contents
{
    public enum ActivityState
    {
        Unknown,
        Waiting,
        Doing,
        Done,
        Error
    }
}
