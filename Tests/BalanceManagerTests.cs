/*
 * Tests the balance manager against a test database: scale state rounds, purging of old events,
 * bag file import for each scale brand, reactions to pipe messages, and the mask readers. Each
 * test seeds rows with Add, starts the manager with Start, polls with WaitFor, and checks the
 * database through Read and the sent messages through Sent.
 */
using System;
using System.IO;
using System.Linq;
using Common.Enum;
using Common.Model;
using DbManager.DbOperatons;
using DbManager.Posware;
using SF.BalanceManager;
using StandardHelper.Helper;
using Xunit;

namespace Tests
{
    public class BalanceManagerTests : DbTest
    {
        /// <summary>
        /// The mask that scale() gives every scale; ScaleMaskReader asserts that it reads
        /// "2100042001995" as group 1, PLU 42, price 199.
        /// </summary>
        private const string Mask = "2GPPPPPIIIIIC";
        /// <summary>
        /// Each test instance gets its own temporary folder, so bag files never leak between tests.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("bags").FullName;

        /// <summary>
        /// The scales share group 1 and the PC operation type, and scale.invalid cannot resolve.
        /// </summary>
        private Balances scale(string name, BalanceBrand brand, string pathBag) => new Balances
        {
            Balance = name, IpBalance = "scale.invalid", BalanceBrand = (int)brand, BalanceGroup = 1, TypeOperation = (byte)TypeOperation.Pc,
            PathBag = pathBag, MaskOnBag = Mask
        };

        private string bag(string folder, string name, params string[] lines)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, name), lines);
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// The path where a processed bag is expected after archiving.
        /// </summary>
        private static string archived(string file) => Path.GetDirectoryName(file) + "\\BK\\" + Path.GetFileName(file);

        [Fact]
        public void RoundRecordsChangedScalesOnlyAndPurgesDayOldEvents()
        {
            Add(new Balances { Balance = "near", IpBalance = "127.0.0.1", Active = true },
                new Balances { Balance = "far", IpBalance = "scale.invalid", Active = true, State = (int)State.Connected },
                new Balances { Balance = "steady", IpBalance = "127.0.0.1", Active = true, State = (int)State.Connected },
                new Events { HeaderKey = "old", Timestamp = DateTime.Now.AddDays(-1).AddMinutes(-1).Ticks },
                new Events { HeaderKey = "recent", Timestamp = DateTime.Now.AddHours(-23).Ticks });
            Start(new BalanceManager());

            WaitFor(() => Read(db => !db.Events.Any(e => e.HeaderKey == "old")));
            Assert.Equal(new int?[] { 1, 2, 1 }, Read(db => db.Balances.OrderBy(b => b.ID).Select(b => b.State).ToArray()));
            Assert.Equal(new[] { "BalanceConnectedHeader", "BalanceDisconnectedHeader", "recent" },
                Read(db => db.Events.OrderBy(e => e.HeaderKey).Select(e => e.HeaderKey).ToArray()));
            Assert.Equal("far|scale.invalid", Read(db => db.Events.Single(e => e.HeaderKey == "BalanceDisconnectedHeader").BodyParams));
            Assert.Equal(new[] { "near", "far" }, Sent.Where(m => m.CheckTypes(MsgSubType.BalanceInsert)).Select(m => ((BalanceModel)m.Model).Balance));
        }

        [Fact]
        public void OmegaBagsOfTheScaleGroupAreImportedArchivedOrSetAside()
        {
            Add(scale("omega", BalanceBrand.Omega, _folder));
            // The good bag checks out: 3 × 1.99 + 1 × 2.50 = 8.47, matching TOTALE*847. The 600
            // total, the line without a multiplier and the total without a star become .err files.
            // Only the first two log BagProcessOnErrorHeader events, and 2045.box, from another
            // group, stays in place.
            var good = bag(_folder, "1042.box", "1:2100042001995:3*0", "2:2100007002505:1*0", "TOTALE*847");
            var wrongTotal = bag(_folder, "1043.box", "1:2100042001995:3*0", "TOTALE*600");
            var badLine = bag(_folder, "1044.box", "1:2100042001995*0", "TOTALE*597");
            var otherGroup = bag(_folder, "2045.box", "1:2100042001995:3*0", "TOTALE*597");
            var totalWithoutStar = bag(_folder, "1046.box", "1:2100042001995:3*0", "TOTALE");
            Start(new BalanceManager());

            WaitFor(() => File.Exists(archived(good)) && Directory.GetFiles(_folder, "*.err").Length == 3);
            Assert.Equal(new[] { (42, 42, 1.99, 3, 1), (42, 7, 2.5, 1, 2) },
                Read(db => db.Bags.OrderBy(b => b.Line).ToArray()).Select(b => (b.BagNo, b.Plu, b.Price, b.Multiplier, b.Line)));
            Assert.False(File.Exists(wrongTotal) || File.Exists(badLine) || File.Exists(totalWithoutStar));
            Assert.True(File.Exists(otherGroup));
            Assert.Equal(new[] { "1043.box", "1044.box" },
                Read(db => db.Events.Where(e => e.HeaderKey == "BagProcessOnErrorHeader").OrderBy(e => e.HeaderParams).Select(e => e.HeaderParams).ToArray()));
        }

        [Fact]
        public void BizerbaBagsTakeThePriceAfterTheStarAndHiperBagsStay()
        {
            var hiperFolder = Path.Combine(_folder, "hiper");
            Add(scale("bizerba", BalanceBrand.Bizerba, _folder), scale("hiper", BalanceBrand.Hiper, hiperFolder));
            // Bizerba lines carry the price after the star, so 2*250 gives price 2.5 and
            // multiplier 2, and 2 × 2.50 matches TOTALE*500. The line whose prefix 3 does not fit
            // the mask fails with an event. The bag in the Hiper scale's folder is left alone.
            var good = bag(_folder, "9050.box", "1:2100042000000:2*250", "TOTALE*500");
            var firstLineUnparsed = bag(_folder, "9051.box", "1:3100042000000:2*250", "TOTALE*500");
            bag(_folder, "9052.box", "1:2100042000000:2*250", "TOTALE");
            var hiper = bag(hiperFolder, "1060.box", "1:2100042000000:2*250", "TOTALE*500");
            Start(new BalanceManager());

            WaitFor(() => File.Exists(archived(good)) && Directory.GetFiles(_folder, "*.err").Length == 2);
            Assert.Equal((50, 42, 2.5, 2), Read(db => db.Bags.Single()) is var b ? (b.BagNo, b.Plu, b.Price, b.Multiplier) : default);
            Assert.False(File.Exists(archived(firstLineUnparsed)));
            Assert.Equal("9051.box", Read(db => db.Events.Single(e => e.HeaderKey == "BagProcessOnErrorHeader").HeaderParams));
            Assert.True(File.Exists(hiper));
        }

        [Fact]
        public void MessagesUpdateTheScalesAndTheConfig()
        {
            Add(new ServerConfig { ServerType = (int)ServerType.SlaveCloud },
                new Balances { Balance = "near", IpBalance = "127.0.0.1", Active = true },
                new Balances { Balance = "slave", IpBalance = "127.0.0.1", Active = true, Warehouses = new Warehouses { ServerSlaveID = 5 } },
                new Events { HeaderKey = "old", Timestamp = 1 });
            var deleted = scale("deleted", BalanceBrand.Omega, Path.Combine(_folder, "deleted"));
            Add(deleted);
            // In maintenance the old event survives, and the scale whose warehouse belongs to
            // slave 5 keeps a null state until ServerConfigUpdate arrives.
            Common.GlobalProperties.GlobalServerProperty.Instance().InMaintenance = true;
            var manager = Start(new BalanceManager());

            WaitFor(() => Read(db => db.Balances.Any(b => b.Balance == "near" && b.State == (int)State.Connected)));
            Assert.Null(Read(db => db.Balances.Single(b => b.Balance == "slave").State));
            Assert.True(Read(db => db.Events.Any(e => e.HeaderKey == "old")));

            manager.Pipe.Send(new MsgModels(null, MsgType.Package, MsgSubType.ServerConfigUpdate, new ServerConfigModel()));
            manager.Pipe.Send(new MsgModels(null, MsgType.Package, MsgSubType.BalanceDelete, new BalanceModel { ID = deleted.ID }));
            // After BalanceDelete the deleted scale's folder is no longer read, so its bag stays.
            // The scale inserted by message, with ID 99, owns the imported bag row.
            var kept = bag(deleted.PathBag, "1001.box", "1:2100042001995:1*0", "TOTALE*199");
            var inserted = bag(_folder, "1002.box", "1:2100042001995:1*0", "TOTALE*199");
            manager.Pipe.Send(new MsgModels(null, MsgType.Package, MsgSubType.BalanceInsert, new BalanceModel
            {
                ID = 99, Balance = "inserted", BalanceBrand = BalanceBrand.Omega, BalanceGroup = 1, TypeOperation = TypeOperation.Pc, PathBag = _folder, MaskOnBag = Mask
            }));

            WaitFor(() => File.Exists(archived(inserted)) && Read(db => db.Balances.Single(b => b.Balance == "slave").State) == (int)State.Connected);
            Assert.True(File.Exists(kept));
            Assert.Equal(99, Read(db => db.Bags.Single().BalanceID));
        }

        [Fact]
        public void ScaleMaskReader()
        {
            // The mask is read ignoring case and spaces. A wrong prefix, a short code, a mask
            // without P digits and a non-digit all fail, and a blank mask gives null.
            Assert.True(PluHelper.ReadMask(" 2gppppp iiiiic", "2100042001995", out var group, out var plu, out var price));
            Assert.Equal((1, 42, 199), (group, plu, price.Value));
            Assert.False(PluHelper.ReadMask(Mask, "3100042001995", out _, out _, out _));
            Assert.False(PluHelper.ReadMask(Mask, "210004200199", out _, out _, out _));
            Assert.False(PluHelper.ReadMask("2GIIIIIIIIIIC", "2100042001995", out _, out _, out _));
            var parse = PluHelper.ParseBarcodeOnBag("21000A2001995", new BalanceModel { MaskOnBag = Mask });
            Assert.False(parse.Result || parse.IsPlu);
            Assert.Null(PoswareManutenzioni.LeggiMascheraBilancia("  "));
            int posGroup = 0, posPlu = 0;
            // LeggiPlu returns group 3 and PLU 77 through its ref arguments.
            Assert.True(PoswareManutenzioni.LeggiPlu("2GPPPPPIIIIIC", "2300077001995", ref posGroup, ref posPlu));
            Assert.Equal((3, 77), (posGroup, posPlu));
        }
    }
}
