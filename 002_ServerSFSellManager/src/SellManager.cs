/*
 * Runs a background loop that watches the cash registers and imports their sales. Every ten
 * seconds it pings each enabled register and records any online/offline change. When the server
 * config enables sell import, it copies tickets, cash operations and coupon data from the
 * registers' own databases into the main database, and it can also confirm old sell documents.
 * OnStartup loads the register cache, the DB interfaces and the config, then starts the loop;
 * IncomingMsg keeps the config and the register cache current from pipe messages, and Stop ends
 * the loop. The CashBarrierModel objects in _cashBarriers are shared state: checkCashBarriers
 * writes their State, and the NerpCash import reads it to pick only Online registers.
 */
using Common;
using Common.Enum;
using Common.FunctionsHelper;
using Common.GlobalProperties;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using DbCashManager;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using DbManager.PATCH;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Server.SF_SellManager
{
    public partial class SellManager : ServerFunction
    {
        /// <summary>
        /// Read by the background loop on another thread. It is volatile so the false written by
        /// Stop is seen on the loop's next check.
        /// </summary>
        private volatile bool _continue;
        private IDbServerConfig _dbServerConfig;
        private IDbCashBarrier _dbCashBarrier;
        private IDbDocuments _dbDocuments;
        private IDbItems _dbItems;
        private IDbNumerations _dbNumeration;

        private ServerConfigModel _serverConfig;
        /// <summary>
        /// Cache of all registers keyed by register ID, including disabled ones. initCashBarrier
        /// replaces it as a whole, so every reader takes a snapshot of Values before iterating.
        /// </summary>
        private ConcurrentDictionary<long, CashBarrierModel> _cashBarriers;
        private int _pingMillisecond;

        private const string CreatoDaPosware = "Posware";
        private const int RecordPerLetturaPosware = 5000;
        private const double CentesimoPosware = 0.005;

        private readonly ConcurrentDictionary<long, StatoCassaPosware> _statoPosware = new ConcurrentDictionary<long, StatoCassaPosware>();
        // Data dell'ultimo avviso Posware di ogni problema, per non ripeterlo a ogni giro.
        private readonly Dictionary<string, DateTime> _avvisiPosware = new Dictionary<string, DateTime>();

        /// <summary>
        /// Loaded once, on the first pass that reaches the configured import path, and then kept
        /// for the life of the object.
        /// </summary>
        private Dictionary<int, DbManager.Posware.PoswareDestinazionePagamento> _pagamentiPosware;
        /// <summary>
        /// Factory for main-database contexts: the bool is passed as the first constructor
        /// argument, and 180 matches the second argument used elsewhere in this class.
        /// </summary>
        private System.Func<bool, DatabaseEntities> _dbPosware;

        protected override void OnStartup()
        {
            // The cache is filled before the loop starts, because the loop reads _cashBarriers on
            // its first pass.
            initCashBarrier();
            _dbPosware = noTracking => new DatabaseEntities(noTracking, 180);
            _continue = true;            
            DbManager.DbManager.Instance(out _dbServerConfig, out _dbCashBarrier, out _dbDocuments, out _dbItems, out _dbNumeration);
            _serverConfig = _dbServerConfig.GetServerConfig();

            // Returns at once; the polling runs on a thread-pool task until _continue turns false.
            checkSell();
        }

        protected override void IncomingMsg(MsgModels msg)
        {
            // Only the reference is swapped. The loop reads _serverConfig again on every pass, so
            // the new settings apply from the next pass.
            if (msg.CheckTypes(MsgSubType.ServerConfigUpdated) && msg.TryGetModel(out ServerConfigModel config))
            {
                _serverConfig = config;
            }
            else if (msg.CheckTypes(MsgSubType.CashBarrierUpdated))
            {
                // A message that carries a model upserts that one register, and the new object
                // replaces the old one together with its State. A message without a model triggers
                // a full reload from the database.
                if (msg.TryGetModel(out CashBarrierModel cashBarrier))
                    _cashBarriers.AddOrUpdate(cashBarrier.ID, cashBarrier, (k, v) => cashBarrier);
                else
                    initCashBarrier();
            }
            else if (msg.CheckTypes(MsgSubType.CashBarrierRemoved))
            {
                // Removal works the same way: the given ID is dropped, or the whole cache is
                // reloaded when the message carries no model.
                if (msg.TryGetModel(out CashBarrierModel cashBarrier))
                    _cashBarriers.TryRemove(cashBarrier.ID, out _);
                else
                    initCashBarrier();
            }
        }

        private void initCashBarrier()
        {
            // A new dictionary is built on each call. The filter with All = true loads every
            // register, and Enabled and CashType are checked later, at the point of use.
            _cashBarriers = new ConcurrentDictionary<long, CashBarrierModel>();

            DbManager.DbManager.Instance(out IDbCashBarrier dbCashBarrier);
            foreach (CashBarrierModel cashBarrier in dbCashBarrier.GetCashBarrierModels(new Common.Model.Filter.CashBarrierFilter() { All = true }))
                _cashBarriers.TryAdd(cashBarrier.ID, cashBarrier);
        }

        public override void Stop()
        {
            // The loop ends only after its current pass and its ten-second sleep, so imports
            // already running finish first.
            _continue = false;
            _cashBarriers.Clear();
        }

        protected override void dispose()
        {
        }

        private void checkSell()
        {
            Task.Run(() =>
            {
                // One events interface is obtained for the life of the task and reused on every
                // pass.
                DbManager.DbManager.Instance(out IDbEvents iDbEvent);
                while (_continue)
                {
                    try
                    {
                        // The continue still runs the finally block, so during maintenance the
                        // loop sleeps ten seconds between checks instead of spinning.
                        if (GlobalServerProperty.Instance().InMaintenance)
                            continue;        

                        // Pinging comes first so each register's State is current before the
                        // NerpCash import filters on Online.
                        checkCashBarriers(iDbEvent);

                        if (_serverConfig.SellImport)
                        {
                            // With SellImportType.Posware only checkSellPosware runs. With
                            // NerpCash, both importers run, NerpCash first. Any other value
                            // imports nothing.
                            switch (_serverConfig.SellImportType)
                            {
                                case SellImportType.Posware:
                                    checkSellPosware();
                                    break;
                                case SellImportType.NerpCash:
                                    checkSellNerp();
                                    checkSellPosware();
                                    break;
                            }
                        }

                        if (_serverConfig.AutoCloseSellDocument)
                            closeOldSellDoc();
                    }
                    catch (Exception ex)
                    {
                        // Any exception from a pass is logged, and the loop goes on after the
                        // sleep.
                        Logger.Error(ex);
                    }
                    finally
                    {
                        Thread.Sleep(10000);
                    }
                }
            });
        }

        private void closeOldSellDoc()
        {
            try
            {
                DateTime dateNow = DateTime.Now;
                // The cutoff is midnight of today in ticks, so only documents dated on an earlier
                // day qualify.
                long limitDateTimeTick = dateNow.Date.Ticks;

                using (DatabaseEntities db = new DatabaseEntities(false, 180))
                {
                    // Selects unconfirmed sell documents dated before today whose warehouse has no
                    // ServerSlaveID. Only the IDs are read, without tracking; each document is
                    // then loaded in full through IDbDocuments.
                    long[] docIDs = db.Documents.AsNoTracking().Where(w => w.Type == (int)MyCRMConstants.DocTypeVenduto && !w.Confirmed && w.Date < limitDateTimeTick && w.Warehouses.ServerSlaveID == null).Select(s => s.ID).ToArray();
                    if (docIDs.Any())
                    {
                        DbManager.DbManager.Instance(out IDbDocuments iDbDoc);
                        foreach (long docID in docIDs)
                        {
                            DocumentsModel doc = iDbDoc.GetDocument(docID, true);
                            dateNow = doc.Date;
                            // The loaded document's own date is checked against today again before
                            // it is confirmed.
                            if (dateNow.Date < DateTime.Today)
                            {
                                // Each confirmation has its own try, so one failing document is
                                // logged with its ID and code, and the rest are still processed.
                                try
                                {
                                    iDbDoc.ConfirmedDocument(doc, true);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error($"Confirm error on sell document ID:{doc.ID}, Code: '{doc.DocumentCode}'");
                                    Logger.Error(ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void checkSellNerp()
        {
            string createdBy = "NerpCash";
            // Picks enabled NerpCash registers. On an Instandby server it skips registers whose
            // warehouse has a ServerSlaveId. Of these, only registers currently Online are
            // imported.
            CashBarrierModel[] cashBarriers = _cashBarriers.Values.Where(w => w.CashType == CashType.NerpCash && w.Enabled && (_serverConfig.ServerType != ServerType.Instandby || !w.Warehouse.ServerSlaveId.HasValue)).ToArray();
            foreach (CashBarrierModel cash in cashBarriers.Where(w => w.State == State.Online).ToArray())
            {
                // Each register gets one main-database context and one register-database context
                // built from the register's Address, and both are shared by every step below.
                using (DatabaseEntities db = new DatabaseEntities(false, 180))
                using (NerpCashEntities cashDb = new NerpCashEntities(true, 1800, cash.Address))
                {
                    bool anyValues = true;
                    // The compound |= always calls all four steps, with no short-circuit. The loop
                    // repeats while any step moved data. Tickets and cash operations move one per
                    // call, so a backlog of N tickets takes about N rounds.
                    while (anyValues)
                    {
                        anyValues = importNerpTicket(db, cashDb, cash, createdBy);
                        anyValues |= importNerpCashOperation(db, cashDb, cash, createdBy);
                        anyValues |= importNerpCashCoupons(db, cashDb, cash);
                        anyValues |= importNerpCashCouponsConsumed(db, cashDb, cash);
                    }

                    // Coupon and gift-card expiry run on every server type except Slave, once per
                    // online register on each pass.
                    if (GlobalServerProperty.Instance().ServerType != ServerType.Slave)
                    {
                        checkNerpCashCoupons(db, cashDb, cash);
                        checkNerpCashGiftCard(db, cashDb, cash);
                    }
                }
            }
        }

        private bool importNerpTicket(DatabaseEntities db, NerpCashEntities cashDb, CashBarrierModel cash, string createdBy)
        {
            return DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
            {
                // maxOpId is the highest ticket ID on the register. It is null when the register
                // has no tickets, and in that case, or when it is 0, the call imports nothing and
                // returns false.
                long? maxOpId = cash != null ? cashDb.Tickets.Max(s => (long?)s.ID) : 0;
                if (maxOpId != null && maxOpId > 0)
                {
                    long[] ticketOpIDs = null;
                    // If this register already has imported tickets, the search resumes from the
                    // highest stored TicketID through getEsistingOpID. Otherwise getStartTicketIds
                    // supplies the first batch of IDs.
                    if (db.DocumentsTickets.Any(w => w.CashID == cash.ID))
                    {
                        long maxTicketID = db.DocumentsTickets.Where(w => w.CashID == cash.ID).Max(w => w.TicketID);
                        ticketOpIDs = getEsistingOpID(cashDb, maxTicketID);
                    }
                    else
                    {
                        ticketOpIDs = getStartTicketIds(cashDb);
                    }

                    if (ticketOpIDs != null && ticketOpIDs.Any())
                    {
                        foreach (Tickets t in cashDb.Tickets.Where(s => ticketOpIDs.Contains(s.ID)).ToArray())
                        {
                            CashBarrierModel cashTicket = cash;
                            // A ticket can carry a CashID that differs from this register's
                            // CashCode. In that case the cached NerpCash register with that
                            // CashCode is used as its owner.
                            if (t.CashID != cash.CashCode)
                                cashTicket = _cashBarriers.Values.FirstOrDefault(w => w.CashType == CashType.NerpCash && w.CashCode == t.CashID);

                            // When no owner is found, or the owner has ID 0, the ticket is logged
                            // and skipped. The loop then moves on to the next ticket ID.
                            if (cashTicket == null || cashTicket.ID == 0)
                                Logger.Error($"ATTENZIONE! Il venduto da importare {t.Code} ha il CashCode = {t.CashID} non valido in Cassa Fiscale, la cassa '{cash.CashName}', CashCode = {cash.CashCode} non è corretta per questo tipo di importazione, non sarà importare nessun venduto a gestionale da questa cassa!");
                            else
                            {
                                // CreateFrom receives a resolver that always returns the owner
                                // register's ID, and a VAT resolver that maps the ticket's tax IDs
                                // through getOrAddFakeVatID on the same context. The result is
                                // tested as a bool on the next line.
                                var createTicketResult = TicketForIntegration.CreateFrom(db, cashDb, t.ID, createdBy, 0, cash.CashName, (c, opID) => cashTicket.ID, new Func<IEnumerable<long>, long?>((taxVatIDs) => getOrAddFakeVatID(db, taxVatIDs)));
                                if (createTicketResult)
                                {
                                    // The notification with the new document IDs is sent only when
                                    // the owner register is Online. Otherwise an error is logged,
                                    // but the ticket created inside this transaction is still
                                    // returned as imported.
                                    if (cashTicket.State == State.Online)
                                        db.MyCRMNotification(Microsoft.EntityFrameworkCore.EntityState.Added, Microsoft.EntityFrameworkCore.EntityState.Detached, createTicketResult.Documents.Select(s => s.ID).ToArray(), new long[] { });
                                    else
                                        Logger.Error($"ATTENZIONE! Il venduto da importare {t.Code} dalla cassa '{cash.CashName}' non è importabile perchè la cassa relativa è disconnessa!");

                                    // Returns after the first ticket created, so each call imports
                                    // at most one ticket. The while loop in checkSellNerp calls
                                    // again for the rest.
                                    return true;
                                }
                            }
                        }
                    }
                }

                return false;
            });
        }

        private bool importNerpCashOperation(DatabaseEntities db, NerpCashEntities cashDb, CashBarrierModel cash, string createdBy)
        {
            return DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
            {
                // The current time in ticks, used as the creation and update date if a new sell
                // document has to be made.
                long dateNow = DateTime.Now.Ticks;
                if (cash != null && cash.ID > 0)
                {
                    long lastCashOpID = 0;
                    if (db.CashOperations.Any(w => w.CashID == cash.ID))
                    {
                        // The highest register operation ID already stored for this register. It
                        // stays 0 when none is stored, so the first call starts from the
                        // register's lowest ID.
                        lastCashOpID = db.CashOperations.Where(w => w.CashID == cash.ID).Max(w => w.CashOperationID);
                    }

                    // Resumes after the highest CashOperationID already stored for this register,
                    // taking the lowest next operation per call.
                    CashOperations cashOp = cashDb.CashOperations.AsNoTracking().Where(w => w.ID > lastCashOpID).OrderBy(o => o.ID).FirstOrDefault();
                    if (cashOp != null && cashOp.ID > 0)
                    {
                        // The operation's creation value is converted and truncated to midnight
                        // ticks. Sell documents are matched on that exact value.
                        long dateTruncTick = cashOp.CreationDate.ToDateTime().Date.Ticks;
                        // Attaches the operation to the sell document of that day and of the
                        // register's warehouse, preferring the highest ID when several exist. A
                        // new one is created only if none exists.
                        long docID = db.Documents.AsNoTracking().Where(w => w.Date == dateTruncTick && w.WarehouseId == cash._WarehouseId && w.Type == (int)MyCRMConstants.DocTypeVenduto).OrderBy(o => o.Date).ThenByDescending(o => o.ID).Select(s => s.ID).FirstOrDefault();
                        // FirstOrDefault on a long yields 0 when no matching document exists.
                        if (docID == 0)
                        {
                            // _WarehouseId.Value throws when the register has no warehouse, and
                            // that exception leaves the transaction.
                            docID = getOrAddSellDoc(db, dateTruncTick, cash._WarehouseId.Value, createdBy, dateNow).ID;
                        }

                        if (docID > 0)
                        {
                            // CashOperationID keeps the register's own ID. The next call reads it
                            // back as its resume point, so each operation is copied once.
                            db.CashOperations.SingleInsert(new DbManager.DbOperatons.CashOperations()
                            {
                                CashID = cash.ID,
                                CashOperationID = cashOp.ID,
                                CashVariation = cashOp.CashVariation,
                                CouponVariation = cashOp.CouponVariation,
                                CreditVariation = cashOp.CreditVariation,
                                FidelityVariation = cashOp.FidelityVariation,
                                DocumentID = docID,
                                OperationType = cashOp.OperationType,
                                PosVariation = cashOp.PosVariation,
                                TicketVariation = cashOp.TicketVariation,
                                TotalVariation = cashOp.TotalVariation,
                                CreationDate = cashOp.CreationDate,
                                AdditionalInfo = cashOp.AdditionalInfo,
                                Operator = cashOp.Operator
                            });
                            // Only one operation is copied per call. checkSellNerp keeps calling
                            // while this returns true.
                            return true;
                        }
                    }
                }

                return false;
            });
        }

        private bool importNerpCashCoupons(DatabaseEntities db, NerpCashEntities cashDb, CashBarrierModel cash)
        {
            try
            {
                return DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                {
                    if (cash != null && cash.ID > 0)
                    {
                        // Reads every pending row; a Consumed value of null counts as not
                        // consumed.
                        CouponsToSend[] cts = cashDb.CouponsToSend.Where(w => !(w.Consumed == true)).AsNoTracking().ToArray();
                        if (cts.Any())
                        {
                            // The highest ID read bounds the later delete, so rows the register
                            // adds after this read, with higher IDs, are left for the next pass.
                            long? maxId = cts.Select(s => (long?)s.ID).Max();
                            List<Coupons> coupons = new List<Coupons>();
                            foreach (CouponsToSend cti in cts)
                            {
                                // SingleOrDefault throws if more than one coupon line has that
                                // producer ticket number. The outer catch then logs the error and
                                // returns false, and nothing is moved.
                                long? idTicketProducer = db.DocumentLines.Where(w => w.TicketNo == cti.TicketNoProducer && w.LineType == (int)ItemLineType.Coupon).AsNoTracking().Select(s => (long?)s.ID).SingleOrDefault();
                                coupons.Add(new Coupons()
                                {
                                    Code = cti.Code,
                                    Consumed = false,
                                    ConsumingDate = null,
                                    CreationDate = cti.CreationDate,
                                    Expired = null,
                                    MinTotal = cti.MinTotal,
                                    TicketConsumer = null,
                                    ValidFrom = cti.ValidFrom,
                                    ValidTo = cti.ValidTo,
                                    Value = cti.Value,
                                    ValueConsumed = null,
                                    TicketProducer = idTicketProducer,
                                });
                            }

                            // All coupons are inserted in one bulk call, and only then are the
                            // source rows removed from the register.
                            db.Coupons.BulkInsert(coupons);

                            if (maxId.HasValue)
                                cashDb.CouponsToSend.Where(w => w.ID <= maxId && !(w.Consumed == true)).DeleteFromQuery();

                            return true;
                        }
                    }

                    return false;
                });
            }
            catch (Exception ex)
            {
                // Errors return false, so one failing step does not keep the checkSellNerp loop
                // running.
                Logger.Error(ex);
                return false;
            }
        }

        private bool importNerpCashCouponsConsumed(DatabaseEntities db, NerpCashEntities cashDb, CashBarrierModel cash)
        {
            try
            {
                return DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                {
                    if (cash != null && cash.ID > 0)
                    {
                        // Reads every consumption row not yet flagged Inserted.
                        CouponConsumed[] cts = cashDb.CouponConsumed.Where(w => !(w.Inserted == true)).AsNoTracking().ToArray();
                        if (cts.Any())
                        {
                            long? maxId = cts.Select(s => (long?)s.ID).Max();
                            var codes = cts.Select(s => s.CouponCode).Distinct().ToArray();

                            // These coupons are loaded with tracking, because their changes are
                            // saved later by SaveAllChanges. Coupons with Consumed null count as
                            // open.
                            List<Coupons> coupons = db.Coupons.Where(w => codes.Contains(w.Code) && (w.Consumed == false || w.Consumed == null)).ToList();
                            if (coupons.Count > 0)
                            {
                                bool isUpdated = false;
                                List<long> ticketsNotImported = new List<long>();
                                // Each distinct consumer ticket is looked up by ID on the register
                                // to get its Code. That Code, as a string, must match the TicketNo
                                // of a normal line in the main database.
                                foreach (long id in cts.Select(s => s.TicketConsumer).Distinct())
                                {
                                    long? ticketConsumerNo = cashDb.Tickets.AsNoTracking().Where(w => w.ID == id).Select(s => s.Code).SingleOrDefault();
                                    long? idTicketConsumer = db.DocumentLines.Where(w => w.TicketNo == ticketConsumerNo.ToString() && w.LineType == (int)ItemLineType.Normal).AsNoTracking().Select(s => (long?)s.ID).SingleOrDefault();

                                    if (idTicketConsumer != null)
                                    {
                                        // Marks every open coupon with the given code as consumed
                                        // by this ticket, with ValueConsumed set to the full
                                        // Value. cp.Value.Value throws when Value is null.
                                        Action<string, DateTime?> updateCpUse = (code, consumingDate) =>
                                        {
                                            foreach (Coupons cp in coupons.Where(w => w.Code == code).ToArray())
                                            {
                                                cp.TicketConsumer = idTicketConsumer;
                                                cp.ConsumingDate = consumingDate;
                                                cp.Consumed = true;
                                                cp.ValueConsumed = cp.Value.Value;
                                                isUpdated = true;
                                            }
                                        };

                                        foreach (var consumed in cts.Where(w => w.TicketConsumer == id).ToArray())
                                        {
                                            // The code is trimmed before matching the loaded
                                            // coupons, and a null CouponCode stays null.
                                            string code = consumed.CouponCode?.Trim();

                                            DateTime? consumingDate = null;
                                            if (consumed.ConsumingDate != null)
                                                consumingDate = consumed.ConsumingDate.ToDateTime();

                                            updateCpUse(code, consumingDate);
                                        }
                                    }
                                    else
                                        ticketsNotImported.Add(id);
                                }

                                // Source rows are deleted only when at least one coupon was
                                // updated. Otherwise they stay on the till and are read again on
                                // every pass, as do the rows of tickets not imported yet.
                                if (isUpdated)
                                {
                                    // Changes are saved before the register rows are deleted. If
                                    // the save throws, the source rows stay in place.
                                    db.SaveAllChanges(true);
                                    if (maxId.HasValue)
                                        cashDb.CouponConsumed.Where(w => w.ID <= maxId && !(w.Inserted == true) && !ticketsNotImported.Contains(w.TicketConsumer)).DeleteFromQuery();

                                    return true;
                                }
                            }
                        }
                    }

                    return false;
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        private void checkNerpCashCoupons(DatabaseEntities db, NerpCashEntities cashDb, CashBarrierModel cash)
        {
            try
            {
                DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                {
                    //Coupon da scandenza, importo e data oltre scandenza da considerarsi SCADUTO
                    var dateTimeNow = DateTime.Now;

                    long lastForceExpirationCoupon = ServerConfigProperty.Instance().LastForceCouponExpired;
                    // The timestamp is overwritten before the query runs, on every call, once per
                    // online register. checkNerpCashGiftCard keeps its own timestamp.
                    ServerConfigProperty.Instance().LastForceCouponExpired = dateTimeNow.Ticks;

                    // The cutoff is midnight of the same day one year ago. For example, running on
                    // 15 March 2024 gives 15 March 2023 00:00, and 29 February 2024 gives 28
                    // February 2023.
                    var dateCheck = dateTimeNow.Date.AddYears(-1).Ticks;
                    // Two cases count as expired. Value coupons have Value >= 0 and MinTotal 0 and
                    // a ValidTo strictly before the cutoff. Threshold coupons have Value 0 and
                    // MinTotal > 0 and a ValidTo on or before the cutoff. Both must be unconsumed,
                    // not yet expired, and have a ValidFrom that is unset, 0, or later than the
                    // previous check. This is only an existence test.
                    if (db.Coupons.Where(w => w.Consumed == false && w.Expired != true && ((w.Value >= 0 && w.MinTotal == 0 && ((w.ValidTo.HasValue && w.ValidTo < dateCheck) && (w.ValidFrom == null || w.ValidFrom == 0 || w.ValidFrom > lastForceExpirationCoupon)))
                                                                                        || (w.Value == 0 && w.MinTotal > 0 && ((w.ValidTo.HasValue && w.ValidTo <= dateCheck) && (w.ValidFrom == null || w.ValidFrom == 0 || w.ValidFrom > lastForceExpirationCoupon))))).Any())
                    {
                        try
                        {
                            // The bulk expiry runs with the same cutoff. Its own errors are logged
                            // without going to the notification center, while errors from the
                            // transaction go to the outer catch.
                            Coupons.ForceExpiredCoupons(dateCheck);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, errorSendToNotificationCenter: false);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void checkNerpCashGiftCard(DatabaseEntities db, NerpCashEntities cashDb, CashBarrierModel cash)
        {
            try
            {
                DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                {
                    //Gift card da scandenza data oltre scandenza da considerarsi SCADUTO
                    var dateTimeNow = DateTime.Now;

                    // The gift cards keep their own timestamp of the previous check, apart from
                    // the one checkNerpCashCoupons has just set.
                    long lastForceExpirationCoupon = ServerConfigProperty.Instance().LastForceGiftCardExpired;
                    ServerConfigProperty.Instance().LastForceGiftCardExpired = dateTimeNow.Ticks;

                    // Unlike coupons, gift cards use midnight of today as the cutoff, with no
                    // one-year offset.
                    var dateCheck = new DateTime(dateTimeNow.Year, dateTimeNow.Month, dateTimeNow.Day).Date.Ticks;
                    // Matches open, not-yet-expired gift cards whose ValidityTo is before today
                    // and whose ValidityFrom is unset, 0, or later than the previous gift-card
                    // check.
                    if (db.GiftCards.Where(w => w.Closed == false && w.Expired != true && (w.ValidityTo.HasValue && w.ValidityTo < dateCheck && (w.ValidityFrom == null || w.ValidityFrom == 0 || w.ValidityFrom > lastForceExpirationCoupon))).Any())
                    {
                        try
                        {
                            GiftCards.ForceExpiredGiftCards(dateCheck);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, errorSendToNotificationCenter: false);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private Documents getOrAddSellDoc(DatabaseEntities db, long dateMainDoc, long warehouseId, string createdBy, long dateNowTick)
        {
            // Reuses any unconfirmed sell document for exactly this day and warehouse. It matches
            // on type, date, warehouse and confirmation only.
            Documents doc = db.Documents.Where(w => w.Type == (int)MyCRMConstants.DocTypeVenduto && w.Date == dateMainDoc && w.WarehouseId == warehouseId && w.Confirmed == false).FirstOrDefault();
            // A result with ID 0 is treated the same as none found.
            if (doc == null || doc.ID == 0)
            {
                DbManager.DbManager.Instance(out IDbNumerations dbNumerations);
                // The document code comes from the next value of the client-sell numeration.
                NumerationsModel num = dbNumerations.TakeValue(NumerationType.DocumentsClientSell);

                // The new document starts with all totals and payments at zero, dated on the given
                // day, with creator and updater both set to createdBy.
                doc = new Documents()
                {
                    Date = dateMainDoc,
                    Type = (int)MyCRMConstants.DocTypeVenduto,
                    Code = num.GetNumerationCode(),
                    Total = 0, TotalCost = 0, Revenue = 0,
                    TotalDiscount = 0, TotalItems = 0, TotalNoVat = 0,
                    TotalRow = 0, PaymentTicket = 0, PaymentPos = 0,
                    PaymentFidelity = 0, PaymentCash = 0, PaymentBankCheck = 0,
                    Quotations = 0, Credits = 0, CashOut = 0, CashIn = 0,
                    WarehouseId = warehouseId,
                    CreatedBy = createdBy,
                    CreationDate = dateNowTick,
                    UpdateBy = createdBy,
                    UpdateDate = dateNowTick
                };

                // Inserted at once rather than on a later save, so the caller can read the
                // document's ID straight away.
                db.Documents.SingleInsert(doc);
            }

            return doc;
        }

        private void checkCashBarriers(IDbEvents iDbEvent)
        {
            try
            {
                // Iterates over a snapshot, so updates or removals from IncomingMsg during the
                // pass do not affect this loop.
                CashBarrierModel[] cashModels = _cashBarriers.Values.ToArray();
                for (int index = 0; index < cashModels.Length; index++)
                {
                    CashBarrierModel cashBarrier = cashModels[index];
                    if (cashBarrier.Enabled)
                    {
                        // The Address may be host:port. Only the part before the first colon is
                        // pinged, and an address with no colon is used as is.
                        string ip = cashBarrier.Address.Split(':').Length > 1 ? cashBarrier.Address.Split(':')[0] : cashBarrier.Address;
                        IPStatus status = NetHelper.TryPing(ip, _pingMillisecond);
                        // Any ping result other than Success, including a timeout, counts as
                        // Offline.
                        State newState = status == IPStatus.Success ? State.Online : State.Offline;
                        // Only transitions are handled. A register that stays in the same state
                        // produces no log, event, database write or message.
                        if (cashBarrier.State != newState)
                        {
                            if (newState == State.Online)
                            {
                                Logger.Info("Cash: " + cashBarrier.CashName + " is connected.");
                                iDbEvent.AddOrUpdateEvent(new EventModel()
                                {
                                    HeaderKey = "CashConnectedHeader",
                                    HeaderParams = new[] { cashBarrier.CashName, },
                                    BodyKey = "CashConnectedBody",
                                    BodyParams = new[] { cashBarrier.CashName, ip, },
                                    Priority = Priority.Normal,
                                    Checked = false,
                                    Timestamp = DateTime.Now
                                });
                            }
                            else
                            {
                                Logger.Error($"Cash: {cashBarrier.CashName} is {status}.");
                                iDbEvent.AddOrUpdateEvent(new EventModel()
                                {
                                    HeaderKey = "CashDisconnectedHeader",
                                    HeaderParams = new[] { cashBarrier.CashName, },
                                    BodyKey = "CashDisconnectedBody",
                                    BodyParams = new[] { cashBarrier.CashName, ip },
                                    Priority = Priority.Relevant,
                                    Checked = false,
                                    Timestamp = DateTime.Now
                                });
                            }

                            // The cached object is changed directly, so the Online filter in
                            // checkSellNerp sees the new state later in this same pass.
                            cashBarrier.State = newState;
                            using (DatabaseEntities db = new DatabaseEntities(true, 180))
                            {
                                // UpdateFromQuery writes State and UpdateDate straight to the
                                // database without loading the row.
                                db.CashBarrier.AsNoTracking().Where(w => w.ID == cashBarrier.ID).UpdateFromQuery(u => new CashBarrier()
                                {
                                    State = (int)newState,
                                    UpdateDate = DateTime.Now.Ticks
                                });
                            }

                            // Broadcasts the changed register on the pipe as a CashBarrierUpdated
                            // alert.
                            base.Pipe.Send(new MsgModels(this, MsgType.Alert, MsgSubType.CashBarrierUpdated, cashBarrier));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void checkSellPosware()
        {
            // Uses the same enabled and Instandby filter as the NerpCash import but ignores State,
            // so registers marked Offline are still attempted.
            CashBarrierModel[] cashBarriers = _cashBarriers.Values
                .Where(w => w.CashType == CashType.Posware && w.Enabled && (_serverConfig.ServerType != ServerType.Instandby || !w.Warehouse.ServerSlaveId.HasValue)).ToArray();
            if (cashBarriers.Length == 0)
                return;

            // Without the connection setting, a throttled warning is written and nothing is
            // imported on this pass.
            if (!DbManager.Posware.PoswareMySql.Configurato)
            {
                avvisoPosware("collegamento", "Posware: manca la chiave PoswareMySql in NerpServer.exe.config, venduto non importato.");
                return;
            }

            if (_pagamentiPosware == null)
            {
                // Entries that cannot be read are skipped and logged. Because the result is
                // cached, this log appears only on the pass that loads it.
                _pagamentiPosware = DbManager.Posware.PoswarePagamenti.Leggi(out List<string> errori);
                if (errori.Count > 0)
                    Logger.Error("Posware: voci non valide in PoswarePagamenti ignorate: " + string.Join("; ", errori));
            }

            // These caches are reset at the start of every pass, so data gathered on one pass is
            // not reused on the next.
            _articoliPosware = new Dictionary<string, ArticoloPosware>();
            _repartiPosware = new Dictionary<int, ArticoloPosware>();
            _bilancePosware = null;
            _codiciInterniPosware = null;

            foreach (CashBarrierModel cash in cashBarriers)
            {
                // Stop is checked between registers, so a stop request takes effect after the
                // current register.
                if (!_continue)
                    return;

                // A register needs a positive CashCode and a warehouse; otherwise it gets a
                // throttled warning keyed by its ID and is skipped.
                if (cash.CashCode <= 0 || !cash._WarehouseId.HasValue)
                {
                    avvisoPosware($"cassa{cash.ID}", $"Posware: la cassa {cash.CashName} non ha il codice cassa Posware o il magazzino, venduto non importato.");
                    continue;
                }

                try
                {
                    // Each register has its own try, so a failure on one is reported as a
                    // throttled warning with its exception, and the other registers are still
                    // imported.
                    importaCassaPosware(cash);
                }
                catch (Exception ex)
                {
                    avvisoPosware($"errore{cash.ID}", $"Posware: venduto della cassa {cash.CashName} non importato: {ex.Message}", ex);
                }
            }
        }

        // Avvisi limitati nel tempo: lo stesso problema non viene segnalato a ogni giro di checkSell.
        private void avvisoPosware(string chiave, string messaggio, Exception ex = null)
        {
            // The key joins the key part and the message text, so the same key with a different
            // message counts as a separate warning.
            string chiaveAvviso = $"{chiave}|{messaggio}";
            // Suppressed when the same warning was logged less than _intervalloAvvisiPosware ago.
            if (_avvisiPosware.TryGetValue(chiaveAvviso, out DateTime ultimo) && DateTime.Now - ultimo < _intervalloAvvisiPosware)
                return;

            // The time is updated only when the warning is actually logged, so a recurring problem
            // is reported once per interval.
            _avvisiPosware[chiaveAvviso] = DateTime.Now;
            Logger.Error(messaggio);
            if (ex != null)
                Logger.Error(ex);
        }
    }
}
