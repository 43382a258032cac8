/*
 * An Entity Framework Core context on PostgreSQL through Npgsql, with one set per store table and
 * one per kind of staged import row. Every instance reads the same connection string, and each one
 * applies the command timeout it was built with. Schema creation runs only once per process: a
 * static lock and flag make every instance after the first skip it.
 */
using Common.Model;
using Common.Model.Imports;
using Microsoft.EntityFrameworkCore;
using System;
using System.Configuration;

namespace DbManager.DbOperatons
{
    /// <summary>
    /// The store's database, on the connection string "DatabaseEntities" of the App.config. The
    /// schema is created on first use.
    /// </summary>
    public class DatabaseEntities : DbContext
    {
        /// <summary>
        /// Both statics are shared by all instances. The lock lets only one thread run
        /// EnsureCreated, and the flag is set only after it returns, so if it throws, the next
        /// instance tries again.
        /// </summary>
        private static readonly object _createLock = new object();
        private static bool _created;
        /// <summary>
        /// In seconds, handed to Npgsql. A null value leaves the provider's default in place.
        /// </summary>
        private readonly int? _commandTimeout;

        public DatabaseEntities(bool lazyLoadingEnabled, int? commandTimeout)
        {
            _commandTimeout = commandTimeout;
            ChangeTracker.LazyLoadingEnabled = lazyLoadingEnabled;
            lock (_createLock)
            {
                if (!_created)
                {
                    Database.EnsureCreated();
                    _created = true;
                }
            }
        }

        public DbSet<ServerConfigModel> ServerConfig { get; set; }
        public DbSet<EventModel> Events { get; set; }
        public DbSet<Departments> Departments { get; set; }
        public DbSet<Suppliers> Suppliers { get; set; }
        public DbSet<SuppliersReference> SuppliersReference { get; set; }
        public DbSet<Items> Items { get; set; }
        public DbSet<VAT> VAT { get; set; }
        public DbSet<ItemsBarcodes> ItemsBarcodes { get; set; }
        public DbSet<Promotions> Promotions { get; set; }
        public DbSet<DocumentRows> DocumentRows { get; set; }
        public DbSet<ServerSlave> ServerSlave { get; set; }
        public DbSet<SuppliersServerMap> SuppliersServerMap { get; set; }
        public DbSet<ImportItemModel> ImportItemModel { get; set; }
        public DbSet<ImportBarcodeModel> ImportBarcodeModel { get; set; }
        public DbSet<ImportPromoModel> ImportPromoModel { get; set; }
        public DbSet<ImportDocumentModel> ImportDocumentModel { get; set; }
        public DbSet<ImportRifattModel> ImportRifattModel { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings["DatabaseEntities"].ConnectionString, o => o.CommandTimeout(_commandTimeout));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The models carry no key of their own: the tables number their rows.
            foreach (var model in new[] { typeof(ServerConfigModel), typeof(EventModel), typeof(ImportItemModel), typeof(ImportBarcodeModel), typeof(ImportPromoModel), typeof(ImportDocumentModel), typeof(ImportRifattModel) })
            {
                // Adds an ID that exists only in the model, not on the classes, and makes it the
                // key. DbItems reads it through EF.Property to order the staged rows.
                modelBuilder.Entity(model).Property<long>("ID");
                modelBuilder.Entity(model).HasKey("ID");
            }

            // Items.VAT holds the foreign key and VAT1 is the navigation, so applyItem sets VAT1
            // and EF fills in VAT when saving.
            modelBuilder.Entity<Items>().HasOne(i => i.VAT1).WithMany().HasForeignKey(i => i.VAT);
            modelBuilder.Entity<ServerSlave>().HasMany(s => s.SuppliersServerMap).WithOne().HasForeignKey(m => m.ServerSlaveID);
            // The pair of IDs is the key, so a supplier appears at most once for each slave
            // server.
            modelBuilder.Entity<SuppliersServerMap>().HasKey(m => new { m.ServerSlaveID, m.SuppliersID });
        }
    }
}
