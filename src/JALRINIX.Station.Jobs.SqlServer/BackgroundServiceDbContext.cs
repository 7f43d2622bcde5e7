/*
 * Maps the job-scheduling entities to SQL Server tables through EF Core and lets LINQ queries call
 * three SQL Server JSON functions. The constructor copies the options value into _options before
 * any model building, and every ToTable call here takes its schema from it.
 * BackgroundServiceSqlStoreOptions holds the connection name and the schema. Json holds stub
 * methods that EF Core turns into JSON_VALUE, ISJSON and JSON_MODIFY inside a query, and they
 * throw if they are called directly.
 */
using JALRINIX.Data;
using JALRINIX.Data.SqlServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Options;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace JALRINIX.Station.Jobs
{
    public class BackgroundServiceDbContext : DbContextBase
    {
        BackgroundServiceSqlStoreOptions _options;

        public BackgroundServiceDbContext(IOptions<BackgroundServiceSqlStoreOptions> serviceOptions,
             IServiceProvider serviceProvider, DbContextOptions<BackgroundServiceDbContext> options)
           : base(serviceProvider, options)
        {
            _options = serviceOptions.Value;
        }

        protected override void OnModelCreatingImpl(ModelBuilder modelBuilder)
        {
            // ServiceJobTemplate is a join table whose key is the pair of JobTemplateId and
            // ServiceId, so the same pair cannot be stored twice.
            modelBuilder
                .Entity<ServiceJobTemplate>()
                .ToTable("ServiceJobTemplate", _options.Schema)
                .HasKey(bc => new { bc.JobTemplateId, bc.ServiceId });

            // This relationship and the next one tie each join row to one Service and one
            // JobTemplate, which links services and templates many-to-many.
            modelBuilder
                .Entity<ServiceJobTemplate>()
                .HasOne(pt => pt.Service)
                .WithMany(p => p.ServiceJobTemplates)
                .HasForeignKey(pt => pt.ServiceId);

            modelBuilder.Entity<ServiceJobTemplate>()
                .HasOne(pt => pt.JobTemplate)
                .WithMany(t => t.ServiceJobTemplates)
                .HasForeignKey(pt => pt.JobTemplateId);

            modelBuilder.Entity<Service>(entity =>
            {
                // A timestamp column is filled in by SQL Server on every insert and update, and EF
                // reads the new value back after saving.
                entity.Property(e => e.Revision).HasColumnType("timestamp").ValueGeneratedOnAddOrUpdate();

                // SQL Server works out IsAvailable each time the column is read: it is 1 only when
                // Disabled is 0 and LastOnline is less than three minutes old. For example,
                // LastOnline two minutes ago gives 1 and four minutes ago gives 0.
                entity.Property(e => e.IsAvailable).HasComputedColumnSql("CAST(CASE WHEN [Disabled] = 0 AND [LastOnline] > DATEADD(minute, -3, SYSDATETIMEOFFSET()) THEN 1 ELSE 0 END AS bit)");

                entity.ToTable("Service", _options.Schema);
            });

            modelBuilder.Entity<JobTemplate>(entity =>
            {
                // The server creates the Id with newsequentialid(), so new GUIDs come out in
                // rising order.
                entity.Property(e => e.Id).HasDefaultValueSql("newsequentialid()");

                entity.Property(e => e.Revision).HasColumnType("timestamp").ValueGeneratedOnAddOrUpdate();

                entity.ToTable("JobTemplate", _options.Schema);
            });

            modelBuilder.Entity<JobType>(entity =>
            {
                entity.Property(e => e.Id).HasDefaultValueSql("newsequentialid()");

                entity.Property(e => e.Revision).HasColumnType("timestamp").ValueGeneratedOnAddOrUpdate();

                entity.ToTable("JobType", _options.Schema);
            });

            modelBuilder.Entity<ServiceProvider>()
                .ToTable("ServiceProvider", _options.Schema);

            modelBuilder.Entity<Job>(entity =>
            {
                entity.Property(e => e.Id).HasDefaultValueSql("newsequentialid()");

                // New jobs start with StatesLog set to the empty JSON object '{}'.
                entity.Property(e => e.StatesLog)
                    .HasDefaultValueSql("'{}'");

                entity.Property(e => e.CreatedDate).HasDefaultValueSql("SYSDATETIMEOFFSET()");

                entity.ToTable("Job", _options.Schema);
            });

            modelBuilder.Entity<JobLog>(entity =>
            {
                entity.Property(e => e.Id).HasDefaultValueSql("newsequentialid()");

                entity.Property(e => e.CreatedDate).HasDefaultValueSql("SYSDATETIMEOFFSET()");

                entity.ToTable("JobLog", _options.Schema);
            });

            // TaskInfo has no ToTable call, so neither a table name nor _options.Schema is set for
            // it here.
            modelBuilder.Entity<TaskInfo>();

            // Registering the stubs lets EF put these calls into the SQL it sends instead of
            // running the C# bodies.
            modelBuilder.HasDbFunction(() => Json.JsonValue(default(string), default(string)));
            modelBuilder.HasDbFunction(() => Json.IsJson(null));
            // JsonModify is found by reflection using its exact three string parameters, and
            // GetRuntimeMethod returns null if that signature changes.
            var jsonSetMethodInfo = typeof(Json).GetRuntimeMethod(nameof(Json.JsonModify), new[] { typeof(string), typeof(string), typeof(string) });
            modelBuilder.HasDbFunction(jsonSetMethodInfo);

            modelBuilder.Entity<ServiceEventLog>(entity =>
            {
                // Unlike the other entities, ServiceEventLog ids use newid(), so they come out
                // random rather than in order.
                entity.Property(e => e.Id).HasDefaultValueSql("newid()");

                entity.Property(e => e.DateTime)
                    .HasDefaultValueSql("SYSDATETIMEOFFSET()");

                entity.ToTable("ServiceEventLog", _options.Schema);
            });
        }
    }

    public class BackgroundServiceSqlStoreOptions
    {
        public string ConnectionName { get; set; } = "default";
        public string Schema { get; set; } = "Jobs";
    }

    public static class Json
    {
        /// <summary>
        /// An empty schema makes EF write the built-in function name with no schema prefix.
        /// NotParameterized makes EF put the path into the SQL as a literal instead of passing it
        /// as a parameter.
        /// </summary>
        [DbFunction("JSON_VALUE", "")]
        public static string JsonValue(string expression, [NotParameterized]string path)
        {
            // This runs only when the method is called outside a query that EF translates.
            throw new NotSupportedException();
        }

        [DbFunction("ISJSON", "")]
        public static bool IsJson(string expression)
        {
            throw new NotSupportedException();
        }

        [DbFunction("JSON_MODIFY", "")]
        public static string JsonModify(string expression, [NotParameterized]string path, string newValue)
        {
            throw new NotSupportedException();
        }
    }
}
