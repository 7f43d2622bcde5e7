/*
 * Gives an entity a settable Id whose key type supports equality comparison.
 */
using System;

namespace JALRINIX.Data
{
    public interface IIdentifiable<TKey> where TKey : IEquatable<TKey>
    {
        TKey Id { get; set; }
    }
}
