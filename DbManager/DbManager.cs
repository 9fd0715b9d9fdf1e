/*
 * Database services behind the interfaces the server functions use. The static DbManager creates
 * the services through overloaded Instance methods and wraps work in a transaction. Each service
 * method opens its own short-lived DatabaseEntities, so no context or tracked entity outlives a
 * call. Read methods use no-tracking contexts and map rows to the Common models, casting stored
 * integers to enums. Write methods either save tracked changes or send set-based updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Enum;
using Common.Helper;
using Common.Model;
using Common.Model.Filter;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DbManager
{
    /// <summary>Hands out the database services; each opens its own DatabaseEntities per call.</summary>
    public static class DbManager
    {
        /// <summary>
        /// Overwrites whatever the caller passed in with new services on every call.
        /// </summary>
        public static void Instance(ref IDbEvents dbEvents, ref IDbServerConfig dbServerConfig)
        {
            dbEvents = new DbEvents();
            dbServerConfig = new DbServerConfig();
        }

        /// <summary>
        /// Each call returns new service objects. The shown services have no fields, so a new one
        /// behaves exactly like a kept one.
        /// </summary>
        public static void Instance(out IDbServerConfig dbServerConfig, out IDbCashBarrier dbCashBarrier, out IDbDocuments dbDocuments, out IDbItems dbItems, out IDbNumerations dbNumerations)
        {
            dbServerConfig = new DbServerConfig();
            dbCashBarrier = new DbCashBarrier();
            dbDocuments = new DbDocuments();
            dbItems = new DbItems();
            dbNumerations = new DbNumerations();
        }

        public static void Instance(out IDbBalances dbBalances) => dbBalances = new DbBalances();

        public static void Instance(out IDbCashBarrier dbCashBarrier) => dbCashBarrier = new DbCashBarrier();

        public static void Instance(out IDbEvents dbEvents) => dbEvents = new DbEvents();

        public static void Instance(out IDbDocuments dbDocuments) => dbDocuments = new DbDocuments();

        public static void Instance(out IDbNumerations dbNumerations) => dbNumerations = new DbNumerations();

        /// <summary>Runs body in a transaction on db and commits it; on an exception rolls back, forgets what db tracks and rethrows.</summary>
        public static bool ExecuteTransaction(DatabaseEntities db, Func<IDbContextTransaction, bool> body)
        {
            // The body works on the same context, so its SaveChanges calls join this transaction,
            // and nothing it saves is committed until Commit.
            using (var transaction = db.Database.BeginTransaction())
            {
                try
                {
                    var result = body(transaction);
                    transaction.Commit();
                    return result;
                }
                catch
                {
                    // Clearing the tracker after the rollback drops entities whose saved state was
                    // undone, so later use of the same context does not treat them as stored.
                    transaction.Rollback();
                    db.ChangeTracker.Clear();
                    // A bare throw keeps the original exception and its stack trace for the
                    // caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Adapter for bodies with no result; it reuses the bool overload and discards the true it
        /// returns.
        /// </summary>
        public static void ExecuteTransaction(DatabaseEntities db, Action<IDbContextTransaction> body) =>
            ExecuteTransaction(db, transaction =>
            {
                body(transaction);
                return true;
            });
    }

    public class DbEvents : IDbEvents
    {
        public void AddOrUpdateEvent(EventModel model)
        {
            using (var db = new DatabaseEntities(false, 180))
            {
                // A positive ID updates that event, and Single throws when no row or more than one
                // row has it. An ID of 0 or less adds a new row.
                var row = model.ID > 0 ? db.Events.Single(e => e.ID == model.ID) : db.Events.Add(new Events()).Entity;
                row.HeaderKey = model.HeaderKey;
                // Parameters are joined with "|", for example {"a","b"} gives "a|b"; a null array
                // is stored as an empty string.
                row.HeaderParams = string.Join("|", model.HeaderParams ?? new string[0]);
                row.BodyKey = model.BodyKey;
                row.BodyParams = string.Join("|", model.BodyParams ?? new string[0]);
                row.Priority = (int)model.Priority;
                row.Checked = model.Checked;
                row.Timestamp = model.Timestamp.Ticks;
                db.SaveChanges();
                // Writes the generated key back, so passing the same model again updates the row
                // instead of inserting another.
                model.ID = row.ID;
            }
        }
    }

    public class DbServerConfig : IDbServerConfig
    {
        /// <summary>The one ServerConfig row; defaults when there is none.</summary>
        public ServerConfigModel GetServerConfig()
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // Ordering by ID picks the same row each time when several exist. With none, a new
                // ServerConfig supplies the defaults: ServerType 0 (Server), SellImport false,
                // import type 0 (NerpCash) and no auto close.
                var row = db.ServerConfig.OrderBy(c => c.ID).FirstOrDefault() ?? new ServerConfig();
                return new ServerConfigModel
                {
                    ServerType = (ServerType)row.ServerType,
                    SellImport = row.SellImport,
                    SellImportType = (SellImportType)row.SellImportType,
                    AutoCloseSellDocument = row.AutoCloseSellDocument
                };
            }
        }
    }

    public class DbBalances : IDbBalances
    {
        public IEnumerable<BalanceModel> GetBalanceModels(BalancesFilter filter)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // Include loads each scale's warehouse in the same query; with All false only
                // active scales come back.
                var query = db.Balances.Include(b => b.Warehouses).Where(b => filter.All || b.Active);
                // The match runs in the database, so whether case matters follows the column's
                // collation.
                if (!string.IsNullOrWhiteSpace(filter.Text)) query = query.Where(b => b.Balance.Contains(filter.Text));
                // The first ToArray runs the query, so the enum casts and warehouseModel run in
                // memory. The second finishes the mapping before the context is disposed.
                return query.ToArray().Select(b => new BalanceModel
                {
                    ID = b.ID,
                    Balance = b.Balance,
                    IpBalance = b.IpBalance,
                    BalanceBrand = (BalanceBrand)b.BalanceBrand,
                    BalanceGroup = b.BalanceGroup,
                    TypeOperation = (TypeOperation)b.TypeOperation,
                    PathBag = b.PathBag,
                    Mask = b.Mask,
                    MaskOnBag = b.MaskOnBag,
                    Active = b.Active,
                    SlaveBalance = b.SlaveBalance,
                    State = (State)(b.State ?? 0),
                    Warehouse = warehouseModel(b.Warehouses)
                }).ToArray();
            }
        }

        /// <summary>
        /// Shared with DbCashBarrier; a scale or register without a warehouse gets a null
        /// Warehouse.
        /// </summary>
        internal static WarehouseModel warehouseModel(Warehouses warehouse) =>
            warehouse == null ? null : new WarehouseModel { ID = warehouse.ID, ServerSlaveId = warehouse.ServerSlaveID };

        /// <summary>
        /// All bags go through one SaveChanges, which EF Core wraps in a transaction, so all of
        /// them are inserted or none are. An empty array saves nothing and returns true. Any
        /// exception is logged and reported as false instead of thrown.
        /// </summary>
        public bool InsertBag(BagModel[] bags)
        {
            try
            {
                using (var db = new DatabaseEntities(false, 180))
                {
                    db.Bags.AddRange(bags.Select(b => new Bags
                    {
                        BagNo = b.BagNo, BalanceID = b.BalanceID, BalanceGroup = b.BalanceGroup, Plu = b.Plu,
                        Price = b.Price, Multiplier = b.Multiplier, Line = b.Line
                    }));
                    db.SaveChanges();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }
    }

    public class DbCashBarrier : IDbCashBarrier
    {
        public IEnumerable<CashBarrierModel> GetCashBarrierModels(CashBarrierFilter filter)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // State is a non-nullable column here, so a register never checked reads as 0
                // without any null handling.
                return db.CashBarrier.Include(c => c.Warehouses).Where(c => filter.All || c.Enabled).ToArray().Select(c => new CashBarrierModel
                {
                    ID = c.ID,
                    CashName = c.CashName,
                    CashType = (CashType)c.CashType,
                    CashCode = c.CashCode,
                    Address = c.Address,
                    Enabled = c.Enabled,
                    State = (State)c.State,
                    _WarehouseId = c.WarehouseId,
                    Warehouse = DbBalances.warehouseModel(c.Warehouses)
                }).ToArray();
            }
        }
    }

    public class DbDocuments : IDbDocuments
    {
        public DocumentsModel GetDocument(long id, bool full)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                // Single throws when no document has the ID; Date is turned from stored ticks into
                // a DateTime.
                var doc = db.Documents.Single(d => d.ID == id);
                return new DocumentsModel { ID = doc.ID, DocumentCode = doc.Code, Date = new DateTime(doc.Date) };
            }
        }

        public void ConfirmedDocument(DocumentsModel document, bool confirm)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                var now = DateTime.Now.Ticks;
                // ExecuteUpdate sends one UPDATE straight to the database without the change
                // tracker, so a no-tracking context is enough. An unknown ID updates nothing and
                // raises no error.
                db.Documents.Where(d => d.ID == document.ID)
                    .ExecuteUpdate(s => s.SetProperty(d => d.Confirmed, confirm).SetProperty(d => d.UpdateDate, now));
            }
        }
    }

    public class DbItems : IDbItems
    {
    }

    public class DbNumerations : IDbNumerations
    {
        /// <summary>Takes the next number of the type's counter, starting it at 1 when missing.</summary>
        public NumerationsModel TakeValue(NumerationType type)
        {
            NumerationsModel result = null;
            using (var db = new DatabaseEntities(false, 180))
            DbManager.ExecuteTransaction(db, transaction =>
            {
                // FOR UPDATE locks the counter row until the transaction ends, so a second caller
                // for the same type waits and then reads the number the first one saved.
                var row = db.Numerations.FromSqlInterpolated($"SELECT * FROM Numerations WHERE Type = {(int)type} FOR UPDATE").FirstOrDefault();
                // A missing counter is created at 0 with an empty prefix and incremented below, so
                // the first number handed out is 1.
                if (row == null) db.Numerations.Add(row = new Numerations { Type = (int)type, Prefix = "", Number = 0 });
                // Example: a stored Number of 41 becomes 42, is saved inside the transaction, and
                // 42 is returned.
                row.Number++;
                db.SaveChanges();
                result = new NumerationsModel { Type = type, Prefix = row.Prefix, Number = row.Number };
            });
            // Filled inside the transaction body; if the body throws, the exception propagates
            // from ExecuteTransaction and no value is returned.
            return result;
        }
    }
}

namespace DbManager.DbOperatons
{
    public partial class Coupons
    {
        /// <summary>
        /// Marks as expired the coupons not consumed nor expired that the sell manager's check selects: with a value
        /// and no minimum total, ValidTo before the cutoff; of zero value with a minimum total, ValidTo up to the cutoff.
        /// </summary>
        public static void ForceExpiredCoupons(long dateCheckTicks)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                var now = DateTime.Now.Ticks;
                // Consumed must be exactly false, so a null Consumed is not selected, while
                // Expired != true also selects a null Expired. Rows with a null ValidTo or Value
                // never match. Example with cutoff T: a 5.00 coupon with no minimum and ValidTo T
                // is kept, and one ending at T-1 expires. A zero-value coupon with MinTotal 20 and
                // ValidTo T expires.
                db.Coupons.Where(c => c.Consumed == false && c.Expired != true &&
                                      ((c.Value >= 0 && c.MinTotal == 0 && c.ValidTo < dateCheckTicks) || (c.Value == 0 && c.MinTotal > 0 && c.ValidTo <= dateCheckTicks)))
                    .ExecuteUpdate(s => s.SetProperty(c => c.Expired, true).SetProperty(c => c.UpdateDate, now));
            }
        }
    }

    public partial class GiftCards
    {
        /// <summary>Marks as expired the gift cards not closed nor expired whose ValidityTo is before the cutoff.</summary>
        public static void ForceExpiredGiftCards(long dateCheckTicks)
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                var now = DateTime.Now.Ticks;
                // A null ValidityTo never matches, so cards with no end date are left alone. With
                // cutoff T, a card ending at T-1 expires and one ending at T does not.
                db.GiftCards.Where(g => !g.Closed && !g.Expired && g.ValidityTo < dateCheckTicks)
                    .ExecuteUpdate(s => s.SetProperty(g => g.Expired, true).SetProperty(g => g.UpdateDate, now));
            }
        }
    }
}
