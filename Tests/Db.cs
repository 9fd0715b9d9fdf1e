/*
 * Gives database-backed tests a shared base. The constructor empties every table of three local
 * MariaDB schemas and resets server-wide singletons, so each test starts from empty tables on a
 * master server that is not in maintenance. Subclasses seed rows with Sql, Add (main context) or
 * AddTill (till context), start server functions with Start, poll with WaitFor and check results
 * with Read. Dispose stops each function that Start began. The assembly attribute turns off
 * parallel test runs, which matters because all tests share these databases and singletons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Common.Enum;
using Common.FunctionsHelper;
using Common.GlobalProperties;
using Common.Model;
using DbCashManager;
using DbManager.DbOperatons;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The local MariaDB of db/start.sh, emptied before each test.</summary>
    public abstract class DbTest : IDisposable
    {
        /// <summary>
        /// Filled by each Recorder, which adds under a lock on this list itself.
        /// </summary>
        protected readonly List<MsgModels> Sent = new List<MsgModels>();
        /// <summary>
        /// Functions begun through Start, stopped by Dispose in the order they were started.
        /// </summary>
        private readonly List<ServerFunction> _started = new List<ServerFunction>();

        protected DbTest()
        {
            // The inner query joins one TRUNCATE statement per table of the current schema into a
            // single semicolon-separated string, and the callback runs that string on the same
            // database.
            foreach (var database in new[] { "erp", "till", "posware" })
                Sql(database, "SELECT GROUP_CONCAT(CONCAT('TRUNCATE TABLE `', table_name, '`') SEPARATOR ';') FROM information_schema.tables WHERE table_schema = DATABASE()",
                    truncate => Sql(database, truncate));
            // These singletons live for the whole process, so values that a test changes, such as
            // the slave server type, are put back here.
            GlobalServerProperty.Instance().ServerType = ServerType.Server;
            GlobalServerProperty.Instance().InMaintenance = false;
            ServerConfigProperty.Instance().LastForceCouponExpired = 0;
            ServerConfigProperty.Instance().LastForceGiftCardExpired = 0;
        }

        /// <summary>
        /// Opens a new connection for each call and binds the named parameters. It passes the first
        /// column of the first row to withFirstValue, or null when that value is not a string.
        /// </summary>
        protected static void Sql(string database, string sql, Action<string> withFirstValue = null, params (string, object)[] values)
        {
            using (var connection = new MySqlConnection($"Server=127.0.0.1;Database={database};User ID=erp;Password=erp"))
            using (var command = new MySqlCommand(sql, connection))
            {
                foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
                connection.Open();
                // Also used for statements that return no rows, in which case first is null.
                var first = command.ExecuteScalar();
                withFirstValue?.Invoke(first as string);
            }
        }

        /// <summary>
        /// Rows of mixed entity types are saved with one SaveChanges call, so generated IDs are set
        /// on the passed objects when it returns; MessagesUpdateTheConfigAndTheRegisters relies on
        /// this.
        /// </summary>
        protected static void Add(params object[] rows)
        {
            using (var db = new DatabaseEntities(false, 30))
            {
                db.AddRange(rows);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Same as Add, but against the till database.
        /// </summary>
        protected static void AddTill(params object[] rows)
        {
            using (var db = new NerpCashEntities(false, 30, "127.0.0.1"))
            {
                db.AddRange(rows);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// The context is disposed on return, so the query must materialize its result inside,
        /// through ToArray, Single, Count or similar.
        /// </summary>
        protected static T Read<T>(Func<DatabaseEntities, T> query)
        {
            using (var db = new DatabaseEntities(true, 30)) return query(db);
        }

        /// <summary>Starts the function as the host does, with a recorder of what it sends on the pipe.</summary>
        protected T Start<T>(T function) where T : ServerFunction
        {
            var pipe = new ServerPipe();
            pipe.Register(function);
            pipe.Register(new Recorder(Sent));
            function.Startup();
            _started.Add(function);
            return function;
        }

        /// <summary>
        /// Checks the condition before checking the time. With the default of 20 seconds and a 200
        /// ms sleep, that gives about 100 polls before the assertion fails.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Functions created without Start, as in
            // CouponCartAndGiftCardsAreReactivatedExpiredOrClosed, are not stopped here.
            foreach (var function in _started) function.Stop();
        }

        /// <summary>
        /// A ServerFunction with no startup or stop work; it only appends each incoming message to
        /// the shared list.
        /// </summary>
        private sealed class Recorder : ServerFunction
        {
            private readonly List<MsgModels> _received;

            public Recorder(List<MsgModels> received) => _received = received;

            public override void Stop() { }

            protected override void OnStartup() { }

            protected override void IncomingMsg(MsgModels msg)
            {
                lock (_received) _received.Add(msg);
            }

            protected override void dispose() { }
        }
    }
}
