/*
 * Entity Framework Core contexts for the two databases the server talks to. The ERP context takes
 * its connection string from the app.config. The till context builds its connection string per
 * register address from a template. Both use the MySQL provider with a fixed MariaDB server
 * version and a per-instance command timeout, and both can be set to no-tracking queries when
 * built. The ERP context also writes change notifications for documents.
 */
using System;
using System.Configuration;
using System.Linq;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.DbOperatons
{
    /// <summary>The ERP database, on the connection string "DatabaseEntities" of the app.config.</summary>
    public class DatabaseEntities : DbContext
    {
        /// <summary>
        /// A fixed server version handed to the provider; the till context shares it, so both
        /// generate SQL for the same dialect.
        /// </summary>
        internal static readonly ServerVersion MariaDb = new MariaDbServerVersion(new Version(10, 11));
        private readonly int _commandTimeout;

        /// <param name="noTracking">queries do not track the rows they read</param>
        /// <param name="commandTimeout">seconds</param>
        public DatabaseEntities(bool noTracking, int commandTimeout)
        {
            _commandTimeout = commandTimeout;
            // Only query results go untracked; Add and SaveChanges still work on such a context.
            if (noTracking) ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }

        /// <summary>
        /// Called by EF Core when the context is first used. A missing "DatabaseEntities" entry
        /// makes the indexer return null, and reading ConnectionString then throws.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
            optionsBuilder.UseMySql(ConfigurationManager.ConnectionStrings["DatabaseEntities"].ConnectionString, MariaDb,
                o => o.CommandTimeout(_commandTimeout));

        public virtual DbSet<Events> Events { get; set; }
        public virtual DbSet<Warehouses> Warehouses { get; set; }
        public virtual DbSet<Balances> Balances { get; set; }
        public virtual DbSet<Bags> Bags { get; set; }
        public virtual DbSet<CashBarrier> CashBarrier { get; set; }
        public virtual DbSet<ServerConfig> ServerConfig { get; set; }
        public virtual DbSet<Numerations> Numerations { get; set; }
        public virtual DbSet<Notifications> Notifications { get; set; }
        public virtual DbSet<Documents> Documents { get; set; }
        public virtual DbSet<DocumentLines> DocumentLines { get; set; }
        public virtual DbSet<DocumentsTickets> DocumentsTickets { get; set; }
        public virtual DbSet<Vats> Vats { get; set; }
        public virtual DbSet<Items> Items { get; set; }
        public virtual DbSet<Barcodes> Barcodes { get; set; }
        public virtual DbSet<PLUTable> PLUTable { get; set; }
        public virtual DbSet<ItemsCost> ItemsCost { get; set; }
        public virtual DbSet<BillOfMaterials> BillOfMaterials { get; set; }
        public virtual DbSet<CashOperations> CashOperations { get; set; }
        public virtual DbSet<Coupons> Coupons { get; set; }
        public virtual DbSet<GiftCards> GiftCards { get; set; }

        /// <summary>Stores one Notifications row per document ID, so that clients see the documents that changed.</summary>
        public void MyCRMNotification(EntityState state1, EntityState state2, long[] ids1, long[] ids2)
        {
            var now = DateTime.Now.Ticks;
            // All rows share one timestamp taken before the insert. ids1 get state1 and ids2 get
            // state2, each stored as its EntityState integer: ids {5} as Added and {7, 8} as
            // Modified give three rows. A null array throws.
            Notifications.AddRange(ids1.Select(id => new Notifications { Entity = "Documents", State = (int)state1, EntityID = id, Timestamp = now })
                .Concat(ids2.Select(id => new Notifications { Entity = "Documents", State = (int)state2, EntityID = id, Timestamp = now })));
            // Saves every pending change tracked by this context, not only the notifications just
            // added.
            SaveChanges();
        }

        /// <summary>
        /// With false, EF Core saves but does not mark the tracked entities unchanged, leaving that
        /// step to the caller.
        /// </summary>
        public int SaveAllChanges(bool acceptAllChangesOnSuccess) => SaveChanges(acceptAllChangesOnSuccess);
    }
}

namespace DbCashManager
{
    /// <summary>
    /// A NerpCash till's database at "host" or "host:port" (port 3306 by default), on the connection
    /// string template "NerpCash" of the app.config ({0} host, {1} port).
    /// </summary>
    public class NerpCashEntities : DbContext
    {
        private readonly int _commandTimeout;
        private readonly string _connectionString;

        public NerpCashEntities(bool noTracking, int commandTimeout, string address)
        {
            var hostPort = address.Split(':');
            // Example: "tillhost:3307" fills the template with host "tillhost" and port 3307,
            // while "tillhost" alone gets port 3306. Text after a second colon is dropped, and a
            // null address throws on Split.
            _connectionString = string.Format(ConfigurationManager.AppSettings["NerpCash"], hostPort[0], hostPort.Length > 1 ? hostPort[1] : "3306");
            _commandTimeout = commandTimeout;
            if (noTracking) ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
            optionsBuilder.UseMySql(_connectionString, DatabaseEntities.MariaDb, o => o.CommandTimeout(_commandTimeout));

        /// <summary>
        /// Ignoring the three ERP-only columns lets the shared CashOperations class map onto the
        /// till's table; on rows read from a till they stay 0.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            modelBuilder.Entity<CashOperations>().Ignore(c => c.CashID).Ignore(c => c.CashOperationID).Ignore(c => c.DocumentID);

        public virtual DbSet<Tickets> Tickets { get; set; }
        public virtual DbSet<TicketLines> TicketLines { get; set; }
        public virtual DbSet<CashOperations> CashOperations { get; set; }
        public virtual DbSet<CouponsToSend> CouponsToSend { get; set; }
        public virtual DbSet<CouponConsumed> CouponConsumed { get; set; }
    }
}
