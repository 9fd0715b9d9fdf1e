/*
 * Keeps an in-memory set of weighing balances loaded from the database and runs two background
 * loops over it. One loop polls the bag folder of each PC-type balance every five seconds. It
 * parses ".box" files in Omega or Bizerba layout into BagModel rows, inserts them through
 * IDbBalances, and then moves each file to a BK backup folder or renames it as an error. The other
 * loop pings active balances every ten seconds; on each change of connection state it writes the
 * state to the Balances table, raises an event and broadcasts the balance, and it also purges
 * events older than a day. Incoming messages keep the balance set and the server configuration
 * current, and OnStartup must run first because it fills the database interfaces, the
 * configuration and the set that both loops read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Common.Enum;
using Common.FunctionsHelper;
using Common.GlobalProperties;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Common.Model.Filter;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using StandardHelper.Helper;

namespace SF.BalanceManager
{
    /// <summary>
    /// Overrides the ServerFunction hooks OnStartup, IncomingMsg, Stop and dispose. The two loops
    /// it starts read the fields below from thread-pool threads.
    /// </summary>
    public class BalanceManager : ServerFunction
    {
        /// <summary>
        /// Written by Stop and dispose and read at the top of each loop pass on another thread,
        /// hence volatile.
        /// </summary>
        private volatile bool _continue;
        /// <summary>
        /// Balances keyed by ID, shared by both loops and by IncomingMsg. The loops snapshot Values
        /// once per pass, so an insert or delete takes effect on the next pass.
        /// </summary>
        private ConcurrentDictionary<long, BalanceModel> _balances;
        private int _pingMillisecond;

        /// <summary>
        /// Filled by OnStartup through the ref call and used for every error and connection event,
        /// so it is unset until startup has run.
        /// </summary>
        private IDbEvents _iDbEvent;
        private IDbServerConfig _dbServerConfig;

        /// <summary>
        /// Read on every ping pass to choose which balances are checked; a ServerConfigUpdate
        /// message replaces it whole.
        /// </summary>
        private ServerConfigModel _serverConfig;

        protected override void OnStartup()
        {
            // Fills both interface fields by reference; the configuration read on the next line
            // depends on it.
            DbManager.DbManager.Instance(ref _iDbEvent, ref _dbServerConfig);

            _serverConfig = _dbServerConfig.GetServerConfig();

            // Runs before the guard below, so a repeated startup reloads the set without starting
            // a second pair of loops.
            initBalances();
            // The flag is true here only when the loops are already running.
            if (_continue) return;

            _continue = true;

            checkBag();
            checkBalances();
        }

        /// <summary>
        /// Dispatches on message subtype. An insert or delete that carries a BalanceModel changes
        /// only that entry by ID; one that carries none reloads the whole set from the database. A
        /// config update without a readable model leaves the current configuration in place.
        /// </summary>
        protected override void IncomingMsg(MsgModels msg)
        {
            if (msg.CheckTypes(MsgSubType.BalanceInsert))
            {
                // The received object replaces the stored one, so later state changes made by the
                // ping loop apply to this new instance.
                if (msg.TryGetModel(out BalanceModel balance))
                    _balances.AddOrUpdate(balance.ID, balance, (k, v) => balance);
                else initBalances();
            }
            else if (msg.CheckTypes(MsgSubType.BalanceDelete))
            {
                // Removing an ID that is not in the set changes nothing.
                if (msg.TryGetModel(out BalanceModel balance))
                    _balances.TryRemove(balance.ID, out _);
                else initBalances();
            }

            else if (msg.CheckTypes(MsgSubType.ServerConfigUpdate))
                if (msg.TryGetModel<ServerConfigModel>(out var modelParse))
                    _serverConfig = modelParse;
        }

        protected override void dispose()
        {
            _continue = false;
        }

        /// <summary>
        /// Only clears the flag, as dispose does. A running loop is not interrupted: it finishes
        /// its current pass and sleep, up to 5 or 10 seconds, before it sees the flag and exits.
        /// </summary>
        public override void Stop()
        {
            _continue = false;
        }

        /// <summary>
        /// Builds a new dictionary and assigns it to the field before filling it. A loop pass that
        /// snapshots the field meanwhile sees only the balances added so far.
        /// </summary>
        private void initBalances()
        {
            _balances =
                new ConcurrentDictionary<long, BalanceModel>();

            DbManager.DbManager.Instance(out IDbBalances iDbBalances);

            // Asks for every balance, with the filter's All flag on and WithPlu off.
            var balances = iDbBalances.GetBalanceModels(new BalancesFilter("") { All = true, WithPlu = false });
            foreach (var balance in balances)
            {
                // TryAdd keeps the first entry when IDs repeat.
                _balances.TryAdd(balance.ID, balance);
            }
        }

        private void checkBalances()
        {
            // Not awaited; runBalancesCheck catches its own exceptions on each pass.
            Task.Run(runBalancesCheck);
        }

        /// <summary>
        /// Deletes events whose Timestamp, stored as ticks, is at or before the same moment one day
        /// earlier; at noon today the cut-off is noon yesterday.
        /// </summary>
        private void deleteOldEvents()
        {
            using (var db = new DatabaseEntities(true, 180))
            {
                var dateTimeMin = DateTime.Now.AddDays(-1).Ticks;

                // The Any check lets the bulk DeleteFromQuery run only when some row matches; that
                // delete runs in the database without loading entities.
                var drop = db.Events.AsNoTracking().Where(w => w.Timestamp <= dateTimeMin).Any();
                if (drop) db.Events.Where(w => w.Timestamp <= dateTimeMin).DeleteFromQuery();
            }
        }

        private void checkBag()
        {
            // Each pass walks every eligible balance folder and hands each file to the parser for
            // the balance's brand.
            Task.Run(() =>
            {
                while (_continue)
                {
                    try
                    {
                        // ToArray takes a snapshot, so inserts and deletes from IncomingMsg during
                        // the pass do not disturb the enumeration.
                        foreach (var balance in _balances.Values.ToArray())
                        {
                            if (balance.SlaveBalance) continue;

                            // Only PC-operated balances with a configured and existing folder are
                            // scanned.
                            if (balance.TypeOperation != TypeOperation.Pc || string.IsNullOrEmpty(balance.PathBag) ||
                                !Directory.Exists(balance.PathBag)) continue;

                            foreach (var file in Directory.GetFiles(balance.PathBag))
                            {
                                var fileInfo = new FileInfo(file);

                                // Hiper files are left as they are and are seen again on every
                                // pass. The default case's continue moves to the next file, the
                                // same effect as break here.
                                switch (balance.BalanceBrand)
                                {
                                    case BalanceBrand.Omega:
                                        processBagOmega(fileInfo, balance);
                                        break;
                                    case BalanceBrand.Bizerba:
                                        processBagBizerba(fileInfo, balance);
                                        break;
                                    case BalanceBrand.Hiper:
                                        break;
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception that escapes a parser ends this pass for all remaining
                        // balances; the next pass starts over after the sleep.
                        Logger.Error(ex);
                    }
                    finally
                    {
                        // In finally, so the five-second pause also follows a failed pass.
                        Thread.Sleep(5000);
                    }
                }
            });
        }

        /// <summary>
        /// Reads one Omega bag file. A "TOTALE" line gives the expected total in cents, and each
        /// other line is an item whose part before '*' has three ':' fields, the second a barcode
        /// and the third a quantity. A malformed line sets the file aside; a matching total inserts
        /// the bag and moves the file to the backup folder.
        /// </summary>
        private void processBagOmega(FileInfo fileInfo, BalanceModel balance)
        {
            try
            {
                if (fileInfo.Extension != ".box") return;

                // The name must start with the balance group as text; group 3 accepts "3102.box".
                if (!fileInfo.Name.StartsWith($"{balance.BalanceGroup}")) return;

                var totalFile = 0d;
                var total = 0d;
                var lines = File.ReadAllLines(fileInfo.FullName);

                // Bag number: "3102.box" loses ".box" to give "3102", then its first character to
                // give "102", which becomes 102. Replace removes every ".box" in the name, not
                // only the trailing one.
                var bagNo = fileInfo.Name.Replace(fileInfo.Extension, "").Substring(1).ToInt();
                var bags = new List<BagModel>();
                // Counts accepted item lines only, from 1; failed lines stop reading before they
                // get a number.
                var line = 1;
                foreach (var s in lines)
                {
                    if (s.StartsWith("TOTALE"))
                    {
                        // "TOTALE*1250" gives 1250 / 100.00 = 12.50. A later TOTALE line overrides
                        // an earlier one, and without one totalFile stays 0.
                        totalFile = Math.Round(s.Split('*')[1].Trim().ToInt() / 100.00, 2);
                    }
                    else
                    {
                        var components = s.Split('*');

                        if (components.Length > 1)
                        {
                            var componentsEntry = components[0].Split(':');

                            if (componentsEntry.Length == 3)
                            {
                                // The line is kept only when the barcode parsed and denotes a PLU;
                                // Price and Plu are then read from the parse result.
                                var barcodeParse = PluHelper.ParseBarcodeOnBag(
                                    componentsEntry[1].Trim(),
                                    balance);
                                if (barcodeParse.Result && barcodeParse.IsPlu)
                                {
                                    var qty = componentsEntry[2].Trim().ToInt();

                                    // The barcode price is in cents: quantity 2 at 375 adds
                                    // round(750 / 100.00, 2) = 7.50 to the total, while the row
                                    // stores the unit price 3.75 with Multiplier 2.
                                    total += Math.Round(qty * barcodeParse.Price.Value / 100.00, 2);
                                    bags.Add(new BagModel
                                    {
                                        BagNo = bagNo,
                                        BalanceID = balance.ID,
                                        BalanceGroup = balance.BalanceGroup,
                                        Plu = barcodeParse.Plu.Value,
                                        Price = Math.Round(barcodeParse.Price.Value / 100.00, 2),
                                        Multiplier = qty,
                                        Line = line ++
                                    });
                                }
                                else
                                {
                                    moveFileError(fileInfo.FullName);

                                    Logger.Error($"Import line '{s}' of BOX {fileInfo.Name} failed for invalid parsing");

                                    // Stops reading lines. The file has already been renamed, so
                                    // the total check below only raises the error event.
                                    break;
                                }
                            }
                            else
                            {
                                moveFileError(fileInfo.FullName);

                                Logger.Error($"Import line '{s}' of BOX {fileInfo.Name} failed for invalid component");

                                break;
                            }
                        }
                        else
                        {
                            moveFileError(fileInfo.FullName);

                            Logger.Error($"Import line '{s}' of BOX {fileInfo.Name} failed for invalid split *");

                            break;
                        }
                    }
                }

                // Both totals are rounded to cents, so the 0.01 bound absorbs floating-point
                // noise. After a line error the file is gone and this fails. With no bag count
                // check, a file with no item lines and a zero or missing total passes, and an
                // empty array goes to InsertBag.
                if (File.Exists(fileInfo.FullName) && Math.Abs(totalFile - total) < 0.01)
                {
                    DbManager.DbManager.Instance(out IDbBalances iDbBalances);

                    if (iDbBalances.InsertBag(bags.ToArray()))
                    {
                        // Backups go to a BK subfolder of the bag folder, joined with backslashes.
                        var directory = fileInfo.DirectoryName + "\\BK\\";
                        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                        // An older backup of the same name is deleted first because File.Move
                        // throws when the target exists, so a reused bag number keeps only its
                        // latest file.
                        if (File.Exists(directory + fileInfo.Name))
                            File.Delete(directory + fileInfo.Name);

                        File.Move(fileInfo.FullName, directory + fileInfo.Name);
                        File.Delete(fileInfo.FullName);

                        Logger.Info($"Process Bag {bagNo} of Balance {balance.Balance} (BalanceGroup: {balance.BalanceGroup}) ");
                    }
                    else
                    {
                        // On a failed insert the file keeps its name and ".box" extension, so the
                        // next pass reads and inserts it again and raises this event again.
                        Logger.Error($"Import BOX {fileInfo.Name} failed for invalid insert on db");

                        _iDbEvent.AddOrUpdateEvent(new EventModel
                        {
                            HeaderKey = "BagProcessOnErrorHeader",
                            HeaderParams = new []{ fileInfo.Name},
                            BodyKey = "BagProcessOnErrorBody",
                            BodyParams = new []{fileInfo.FullName},
                            Priority = Priority.Error,
                            Checked = false,
                            Timestamp = DateTime.Now
                        });
                    }


                }
                else
                {
                    // Renames the file when totals differ; after a line error the file is already
                    // renamed and this call does nothing.
                    moveFileError(fileInfo.FullName);

                    Logger.Error($"Import BOX {fileInfo.Name} failed for invalid total");

                    _iDbEvent.AddOrUpdateEvent(new EventModel
                    {
                        HeaderKey = "BagProcessOnErrorHeader",
                        HeaderParams = new[] { fileInfo.Name },
                        BodyKey = "BagProcessOnErrorBody",
                        BodyParams = new[] { fileInfo.FullName },
                        Priority = Priority.Error,
                        Checked = false,
                        Timestamp = DateTime.Now
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Any exception sets the file aside as an error, so a file that throws is not read
                // on the next pass.
                moveFileError(fileInfo.FullName);
            }
         
        }

        /// <summary>
        /// Reads a Bizerba bag file in the same layout and flow as the Omega reader, with three
        /// differences. Files are not filtered by balance group, and the unit price comes from the
        /// part after '*' instead of the barcode. A bag with no accepted line is rejected.
        /// </summary>
        private void processBagBizerba(FileInfo fileInfo, BalanceModel balance)
        {
            try
            {
                if (fileInfo.Extension != ".box") return;


                var totalFile = 0d;
                var total = 0d;
                var lines = File.ReadAllLines(fileInfo.FullName);

                // Same bag number rule: "3102.box" gives 102.
                var bagNo = fileInfo.Name.Replace(fileInfo.Extension, "").Substring(1).ToInt();
                var bags = new List<BagModel>();
                var line = 1;
                foreach (var s in lines)
                {
                    if (s.StartsWith("TOTALE"))
                    {
                        totalFile = Math.Round(s.Split('*')[1].Trim().ToInt() / 100.00, 2);
                    }
                    else
                    {
                        var components = s.Split('*');

                        if (components.Length > 1)
                        {
                            var componentsEntry = components[0].Split(':');

                            if (componentsEntry.Length == 3)
                            {
                                var barcodeParse = PluHelper.ParseBarcodeOnBag(
                                    componentsEntry[1].Trim(),
                                    balance);
                                if (barcodeParse.Result && barcodeParse.IsPlu)
                                {
                                    var qty = componentsEntry[2].Trim().ToInt();
                                    // Overwrites the price decoded from the barcode: a part after
                                    // '*' of "1125" gives a unit price of 11.25 whatever the
                                    // barcode carried.
                                    barcodeParse.Price = components[1].Trim().ToInt();

                                    total += Math.Round(qty * barcodeParse.Price.Value / 100.00, 2);
                                    bags.Add(new BagModel
                                    {
                                        BagNo = bagNo,
                                        BalanceID = balance.ID,
                                        BalanceGroup = balance.BalanceGroup,
                                        Plu = barcodeParse.Plu.Value,
                                        Price = Math.Round(barcodeParse.Price.Value / 100.00, 2),
                                        Multiplier = qty,
                                        Line = line ++
                                    });
                                }
                                else
                                {
                                    // An unparsed Bizerba line only stops reading. The file is not
                                    // renamed here, and the total check still decides its fate: a
                                    // bag with no line read is an error.
                                    break;
                                }
                            }
                            else
                            {
                                moveFileError(fileInfo.FullName);

                                Logger.Error($"Import line '{s}' of BOX {fileInfo.Name} failed for invalid component");

                                break;
                            }
                        }
                        else
                        {
                            moveFileError(fileInfo.FullName);

                            Logger.Error($"Import line '{s}' of BOX {fileInfo.Name} failed for invalid split *");

                            break;
                        }
                    }
                }

                // The bag count check rejects a file whose first item line failed to parse or that
                // has no item lines, even when its total is zero.
                if (bags.Count > 0 && File.Exists(fileInfo.FullName) && Math.Abs(totalFile - total) < 0.01)
                {
                    DbManager.DbManager.Instance(out IDbBalances iDbBalances);

                    if (iDbBalances.InsertBag(bags.ToArray()))
                    {
                        var directory = fileInfo.DirectoryName + "\\BK\\";
                        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                        if (File.Exists(directory + fileInfo.Name))
                            File.Delete(directory + fileInfo.Name);

                        File.Move(fileInfo.FullName, directory + fileInfo.Name);
                        File.Delete(fileInfo.FullName);

                        Logger.Info($"Process Bag {bagNo} of Balance {balance.Balance} (BalanceGroup: {balance.BalanceGroup}) ");
                    }
                    else
                    {
                        // As with Omega, the file stays in place as ".box" and is retried on the
                        // next pass.
                        Logger.Error($"Import BOX {fileInfo.Name} failed for invalid insert on db");

                        _iDbEvent.AddOrUpdateEvent(new EventModel
                        {
                            HeaderKey = "BagProcessOnErrorHeader",
                            HeaderParams = new[] { fileInfo.Name },
                            BodyKey = "BagProcessOnErrorBody",
                            BodyParams = new[] { fileInfo.FullName },
                            Priority = Priority.Error,
                            Checked = false,
                            Timestamp = DateTime.Now
                        });
                    }

                }
                else
                {
                    // A mismatched total, an empty bag, or a file already renamed after a line
                    // error all end here with an error event.
                    moveFileError(fileInfo.FullName);

                    Logger.Error($"Import BOX {fileInfo.Name} failed for invalid total");

                    _iDbEvent.AddOrUpdateEvent(new EventModel
                    {
                        HeaderKey = "BagProcessOnErrorHeader",
                        HeaderParams = new[] { fileInfo.Name },
                        BodyKey = "BagProcessOnErrorBody",
                        BodyParams = new[] { fileInfo.FullName },
                        Priority = Priority.Error,
                        Checked = false,
                        Timestamp = DateTime.Now
                    });
                }


            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                moveFileError(fileInfo.FullName);
            }

        }

        private void moveFileError(string filePath)
        {
            // Appends a ten-digit year-to-minute stamp and ".err". The file no longer ends in
            // ".box", so the import skips it. A file already set aside is left as it is.
            if (File.Exists(filePath))
                File.Move(filePath, filePath + $"_{DateTime.Now:yyMMddHHmm}.err");
        }

        /// <summary>
        /// Every ten seconds pings each active balance in scope, and only acts when the result
        /// differs from the balance's stored State.
        /// </summary>
        private void runBalancesCheck()
        {
            while (_continue)
            {
                try
                {
                    // On a SlaveCloud server only balances with no warehouse, or whose warehouse
                    // has no ServerSlaveId, are checked; any other server type checks all. The
                    // current _serverConfig is read on each pass.
                    var balances = _balances.Values.Where(w =>
                        _serverConfig.ServerType != ServerType.SlaveCloud ||
                        w.Warehouse?.ServerSlaveId == null).ToArray();
                    for (var index = 0; index < balances.Length; index++)
                    {
                        var balance = balances[index];
                        if (!balance.Active) continue;

                        // Any ping result other than Success, a timeout included, counts as
                        // disconnected.
                        var newState =
                            NetHelper.TryPing(balance.IpBalance, _pingMillisecond) == IPStatus.Success
                                ? State.Connected
                                : State.Disconnected;

                        // The starting State comes from the database load, so after a restart a
                        // balance already stored as Connected that answers raises nothing.
                        if (balance.State == newState) continue;

                        if (newState == State.Connected)
                        {
                            Logger.Info("Balance: " + balance.Balance + " is connected.");

                            _iDbEvent.AddOrUpdateEvent(new EventModel
                            {
                                HeaderKey = "BalanceConnectedHeader",
                                HeaderParams = new[] { balance.Balance },
                                BodyKey = "BalanceConnectedBody",
                                BodyParams = new[] { balance.Balance, balance.IpBalance },
                                Priority = Priority.Info,
                                Checked = false,
                                Timestamp = DateTime.Now
                            });
                        }
                        else
                        {
                            Logger.Error("Balance: " + balance.Balance + " is unreachable.");

                            _iDbEvent.AddOrUpdateEvent(new EventModel
                            {
                                HeaderKey = "BalanceDisconnectedHeader",
                                HeaderParams = new[] { balance.Balance },
                                BodyKey = "BalanceDisconnectedBody",
                                BodyParams = new[] { balance.Balance, balance.IpBalance },
                                Priority = Priority.Error,
                                Checked = false,
                                Timestamp = DateTime.Now
                            });
                        }

                        // Set on the shared object before the database write. If that write
                        // throws, the pass ends with memory already on the new state, and later
                        // passes see no change to write.
                        balance.State = newState;

                        using (var db = new DatabaseEntities(true, 180))
                        {
                            // UpdateFromQuery writes State and UpdateDate, as ticks, for this ID
                            // directly in the database without loading the row.
                            db.Balances.AsNoTracking().Where(w => w.ID == balance.ID).UpdateFromQuery(u => new Balances
                                { State = (int?) newState, UpdateDate = DateTime.Now.Ticks });
                        }

                        // Broadcasts the changed balance with the BalanceInsert subtype, the same
                        // subtype IncomingMsg upserts on.
                        Pipe.Send(new MsgModels(this, MsgType.Package, MsgSubType.BalanceInsert, balance));
                    }

                    // Runs inside the same try, so an exception in the ping loop skips the purge
                    // for that pass; maintenance mode skips it too.
                    if (!GlobalServerProperty.Instance().InMaintenance) deleteOldEvents();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    // In finally, so the ten-second pause also follows a failed pass.
                    Thread.Sleep(10000);
                }
            }
        }
    }
}
