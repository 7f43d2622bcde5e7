/*
 * Contract for entities that record who created and last changed them, and when; both dates are
 * nullable.
 */
using System;

namespace JALRINIX.Data
{
    public interface IAuditable
    {
        string CreatedUser { get; set; }
        string ModifiedUser { get; set; }
        DateTimeOffset? CreatedDate { get; set; }
        DateTimeOffset? ModifiedDate { get; set; }
    }
}
