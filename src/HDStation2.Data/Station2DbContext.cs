/*
 * Entity Framework Core context whose model is built from the entity types listed in the override,
 * so the stores over it can query them through Set<T>.
 */
using System;
using JALRINIX.Data.SqlServer;
using JALRINIX.Station.Sync.Data;
using Microsoft.EntityFrameworkCore;

namespace HDStation2.Data
{
    /// <summary>
    /// The Station2 database (HDStation2): clips, their files and NASes, programmes, channels, stories, approval
    /// checks, and the sync requests.
    /// </summary>
    public class Station2DbContext : DbContextBase
    {
        /// <summary>
        /// Takes the service provider that DbContextBase needs and options typed to this context,
        /// which AddDbContext&lt;Station2DbContext&gt; supplies.
        /// </summary>
        public Station2DbContext(IServiceProvider serviceProvider, DbContextOptions<Station2DbContext> options) : base(serviceProvider, options)
        {
        }

        protected override void OnModelCreatingImpl(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Infortape>();
            modelBuilder.Entity<InfortapeFile>();
            modelBuilder.Entity<InfortapeFileType>();
            modelBuilder.Entity<InfortapeLog>();
            modelBuilder.Entity<Nas>();
            modelBuilder.Entity<MasterClip>();
            modelBuilder.Entity<Sector>();
            modelBuilder.Entity<ClipType>();
            modelBuilder.Entity<Story>();
            modelBuilder.Entity<NodeWork>();
            modelBuilder.Entity<NodeWorkCheck>();
            modelBuilder.Entity<Checker>();
            // SyncData goes to the SyncData table in the Sync schema; the other entities use
            // conventional names or a [Table] attribute.
            modelBuilder.Entity<SyncData>().ToTable("SyncData", "Sync");
        }
    }
}
