/*
 * Bit flags of a file's sync kind; UnKnown is zero, with no flag set.
 */
using System;

namespace HDStation2.Models
{
    [Flags]
    public enum SyncFileType
    {
        UnKnown = 0,
        Lowres = 1,
        Highres = 2
    }
}
