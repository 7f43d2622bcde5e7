/*
 * Lets a type add its entity mappings to an EF Core ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;
namespace JALRINIX.Data
{
    public interface IModelConfiguration
    {
        void OnModelCreating(ModelBuilder builder);
    }
}
