using System;
using Microsoft.EntityFrameworkCore;

namespace JALRINIX.Data.SqlServer
{
    /// <summary>
    /// Base of the project's DbContexts: a derived context builds its model in OnModelCreatingImpl.
    /// </summary>
    public abstract class DbContextBase : DbContext
    {
        protected IServiceProvider ServiceProvider { get; }

        protected DbContextBase(IServiceProvider serviceProvider, DbContextOptions options) : base(options)
        {
            ServiceProvider = serviceProvider;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base model is built first, so the derived configuration is applied on top of it.
            base.OnModelCreating(modelBuilder);
            OnModelCreatingImpl(modelBuilder);
        }

        protected abstract void OnModelCreatingImpl(ModelBuilder modelBuilder);
    }
}
