/*
 * Tests SellManager against the main and till databases. The areas covered are register
 * monitoring, turning NerpCash till tickets into daily sell documents, cash operations, coupons,
 * expiry, automatic confirmation of old documents, and configuration messages. Most tests seed
 * rows, start the manager through Start, wait for a database state and then assert. The last test
 * calls two coupon and gift-card methods directly. Registers point either at the local till
 * database or at hosts under .invalid, which never resolve, so one test can mix reachable and
 * unreachable registers.
 */
using System;
using System.Linq;
using Common;
using Common.Enum;
using Common.GlobalProperties;
using Common.Model;
using DbCashManager;
using DbManager.DbOperatons;
using DbManager.PATCH;
using Server.SF_SellManager;
using Xunit;

namespace Tests
{
    public class SellManagerTests : DbTest
    {
        /// <summary>
        /// Midnight ticks, the form that Documents.Date is compared against.
        /// </summary>
        private static readonly long Today = DateTime.Today.Ticks;
        private static readonly long Yesterday = DateTime.Today.AddDays(-1).Ticks;

        /// <summary>
        /// An enabled NerpCash register on warehouse 1, starting from state 0 unless one is given.
        /// </summary>
        private static CashBarrier register(string name, int cashCode, string address = "127.0.0.1", int state = 0) => new CashBarrier
        {
            CashName = name, CashType = (int)CashType.NerpCash, CashCode = cashCode, Address = address, Enabled = true, State = state, WarehouseId = 1
        };

        /// <summary>
        /// Turns on the NerpCash sell import; autoClose also sets AutoCloseSellDocument.
        /// </summary>
        private static ServerConfig importNerpCash(bool autoClose = false) =>
            new ServerConfig { SellImport = true, SellImportType = (int)SellImportType.NerpCash, AutoCloseSellDocument = autoClose };

        /// <summary>Till tickets: 101 of register 1 (an item and a coupon line, two VAT rates), 102 of register 2, 103 of no register.</summary>
        private static void tillTickets()
        {
            // Ticket 101 totals 17.7 = 12.2 + 5.5 over lines with VAT ids 1 and 2. Ticket 103
            // belongs to cash 9, which has no register.
            AddTill(new Tickets { ID = 1, CashID = 1, Code = 101, Date = Today + TimeSpan.TicksPerHour * 10, Total = 17.7, TotalItems = 2, PaymentCash = 17.7 },
                new TicketLines { TicketID = 1, LineType = (int)DocumentLineType.SaleBill, ItemId = 7, Description = "bread", Quantity = 1, TotalLine = 12.2, VatId = 1, VatValue = 0.22 },
                new TicketLines { TicketID = 1, LineType = (int)ItemLineType.Coupon, Description = "coupon", Quantity = 1, TotalLine = 5.5, VatId = 2, VatValue = 0.1 },
                new Tickets { ID = 2, CashID = 2, Code = 102, Date = Today + TimeSpan.TicksPerHour * 11, Total = 3, TotalItems = 1, PaymentPos = 3 },
                new TicketLines { TicketID = 2, LineType = (int)DocumentLineType.SaleBill, Description = "milk", Quantity = 1, TotalLine = 3, VatId = 1, VatValue = 0.22 },
                new Tickets { ID = 3, CashID = 9, Code = 103, Date = Today, Total = 1 });
        }

        [Fact]
        public void MonitorRecordsStateChangesOfEnabledRegisters()
        {
            // "near" is reachable and moves to Online, and "far" starts Online but cannot be
            // reached, so it moves to Offline. "off" is not enabled, so it keeps state 0 and
            // raises no event.
            Add(register("near", 1), register("far", 2, "far.invalid:3307", (int)State.Online), new CashBarrier { CashName = "off", Address = "127.0.0.1" });
            Start(new SellManager());

            // One event per state change, so two in all.
            WaitFor(() => Read(db => db.Events.Count()) == 2);
            Assert.Equal(new[] { (int)State.Online, (int)State.Offline, 0 }, Read(db => db.CashBarrier.OrderBy(c => c.ID).Select(c => c.State).ToArray()));
            // The host is recorded without its port, so "far.invalid:3307" gives "far.invalid".
            Assert.Equal(new[] { "near|127.0.0.1", "far|far.invalid" }, Read(db => db.Events.OrderBy(e => e.ID).Select(e => e.BodyParams).ToArray()));
            // Each change is also sent on the pipe, where the Recorder captures it.
            Assert.Equal(new[] { "near", "far" }, Sent.Where(m => m.CheckTypes(MsgSubType.CashBarrierUpdated)).Select(m => ((CashBarrierModel)m.Model).CashName));
        }

        [Fact]
        public void TillTicketsBecomeLinesOfTheDaySellDocument()
        {
            Add(importNerpCash(), new Warehouses(), register("one", 1), register("two", 2, "two.invalid"));
            tillTickets();
            Start(new SellManager());

            // Both tickets come from the same local till database, so ticket 102 is imported even
            // though its register's host cannot be resolved.
            WaitFor(() => Read(db => db.DocumentsTickets.Count()) == 2);
            var doc = Read(db => db.Documents.Single());
            // One document for today: 20.7 = 17.7 + 3 over two tickets, and 3 items = 2 + 1.
            Assert.Equal((Today, MyCRMConstants.DocTypeVenduto, "1", 20.7, 2, 3), (doc.Date, doc.Type, doc.Code, doc.Total, doc.TotalRow, doc.TotalItems));
            Assert.Equal((17.7, 3.0), (doc.PaymentCash.Value, doc.PaymentPos.Value));
            Assert.Equal(new[] { (1L, 1L), (2L, 2L) }, Read(db => db.DocumentsTickets.OrderBy(d => d.TicketID).Select(d => new { d.CashID, d.TicketID }).ToArray()).Select(d => (d.CashID, d.TicketID)));
            // The ticket header is the line with type 0, and its TicketNo is the till Code as
            // text.
            var header = Read(db => db.DocumentLines.Single(l => l.TicketNo == "101" && l.LineType == 0));
            Assert.Equal(2, Read(db => db.DocumentLines.Count(l => l.DocLineTicketId == header.ID)));
            // A ticket whose lines have two VAT ids gets a fake combined VAT described "1+2",
            // while a single-VAT ticket keeps its id.
            Assert.Equal(Read(db => db.Vats.Single(v => v.Fake && v.Description == "1+2").ID), header.VatId);
            Assert.Equal(1L, Read(db => db.DocumentLines.Single(l => l.TicketNo == "102" && l.LineType == 0).VatId));
            // The second register is offline: its ticket is written, but only the first one is notified.
            Assert.Equal(new[] { doc.ID }, Read(db => db.Notifications.Select(n => n.EntityID).ToArray()));
            // Ticket 103 is skipped because no register has cash code 9.
            Assert.False(Read(db => db.DocumentLines.Any(l => l.TicketNo == "103")));
        }

        [Fact]
        public void ATicketAlreadyImportedIsNotWrittenAgain()
        {
            Add(new Warehouses(), register("one", 1));
            tillTickets();
            using (var db = new DatabaseEntities(false, 30))
            using (var cashDb = new NerpCashEntities(true, 30, "127.0.0.1"))
            {
                // The first call imports ticket 1 and returns true. The second finds it already
                // imported, returns false and writes nothing.
                Assert.True(TicketForIntegration.CreateFrom(db, cashDb, 1, "test", 0, "one", (c, t) => 1, v => null));
                Assert.False(TicketForIntegration.CreateFrom(db, cashDb, 1, "test", 0, "one", (c, t) => 1, v => null));
            }

            // Three lines means the header plus the two lines of ticket 101, written only once.
            Assert.Equal(3, Read(db => db.DocumentLines.Count()));
            Assert.Equal(1, Read(db => db.Documents.Single().TotalRow));
        }

        [Fact]
        public void TillCashOperationsAreStoredAgainstTheSellDocumentOfTheirDay()
        {
            // Sell documents of another warehouse on the operations' days, and of this one only on a later day.
            var dayBefore = Yesterday - TimeSpan.TicksPerDay;
            // Warehouse ids follow insertion order, 1 then 2. The only existing warehouse 1
            // document is for today.
            Add(importNerpCash(), new Warehouses(), new Warehouses(), register("one", 1),
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = Yesterday, WarehouseId = 2 },
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = dayBefore, WarehouseId = 2 },
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = Today, WarehouseId = 1 });
            AddTill(new Tickets { ID = 1, CashID = 1, Code = 101, Date = Yesterday + TimeSpan.TicksPerHour * 9, Total = 1, PaymentCash = 1 },
                new CashOperations { ID = 1, OperationType = 2, CashVariation = 10, TotalVariation = 10, CreationDate = Yesterday + TimeSpan.TicksPerHour * 14, Operator = "ann" },
                new CashOperations { ID = 2, OperationType = 3, CashVariation = -4, TotalVariation = -4, CreationDate = dayBefore + TimeSpan.TicksPerHour * 15 });
            Start(new SellManager());

            // docOf uses Single, so warehouse 1 needs exactly one document on each day. The import
            // must create its own documents for yesterday and the day before instead of reusing
            // warehouse 2's.
            WaitFor(() => Read(db => db.CashOperations.Count()) == 2);
            long docOf(long day) => Read(db => db.Documents.Single(d => d.Date == day && d.WarehouseId == 1).ID);
            Assert.Equal(docOf(Yesterday), Read(db => db.DocumentsTickets.Single().DocumentID));
            // Operation 2 has no ticket on its day but is still tied to that day's document, and
            // its null operator is kept.
            Assert.Equal(new[] { (1L, 1L, docOf(Yesterday), 10.0, "ann"), (1L, 2L, docOf(dayBefore), -4.0, null) },
                Read(db => db.CashOperations.OrderBy(c => c.ID).ToArray()).Select(c => (c.CashID, c.CashOperationID, c.DocumentID, c.CashVariation, c.Operator)));
        }

        [Fact]
        public void TillCouponsBecomeCouponsAndConsumedOnesAreMarked()
        {
            Add(importNerpCash(), new Warehouses(), register("one", 1), register("two", 2, "two.invalid"), new Coupons { Code = "C0", Consumed = false, Value = 3 },
                new Coupons { Code = "C2", Consumed = false, Value = 1 });
            tillTickets();
            var consumingDate = DateTime.Today.AddHours(12);
            // C0 is consumed by the second ticket, imported on a later round than the first one, which consumes C2.
            AddTill(new CouponsToSend { Code = "C1", TicketNoProducer = "101", Value = 5, ValidTo = Today + TimeSpan.TicksPerDay * 30 },
                new CouponConsumed { CouponCode = "C0", TicketConsumer = 2, ConsumingDate = consumingDate.Ticks },
                new CouponConsumed { CouponCode = "C2", TicketConsumer = 1 });
            Start(new SellManager());

            // The condition requires both the new coupon C1 and two consumed coupons, so it covers
            // both rounds of import.
            WaitFor(() => Read(db => db.Coupons.Count()) == 3 && Read(db => db.Coupons.Count(c => c.Consumed == true)) == 2);
            var producer = Read(db => db.DocumentLines.Single(l => l.LineType == (int)ItemLineType.Coupon).ID);
            // Till ticket ID 2 is resolved to the main-database line of ticket 102.
            var consumer = Read(db => db.DocumentLines.Single(l => l.TicketNo == "102" && l.LineType == (int)ItemLineType.Normal).ID);
            var c1 = Read(db => db.Coupons.Single(c => c.Code == "C1"));
            Assert.Equal((producer, 5.0, false), (c1.TicketProducer.Value, c1.Value.Value, c1.Consumed.Value));
            var c0 = Read(db => db.Coupons.Single(c => c.Code == "C0"));
            // ValueConsumed takes the coupon's full value of 3.
            Assert.Equal((consumer, consumingDate, 3.0), (c0.TicketConsumer.Value, c0.ConsumingDate.Value, c0.ValueConsumed.Value));
            // Both till tables are emptied once their rows are imported.
            using (var cashDb = new NerpCashEntities(true, 30, "127.0.0.1"))
                Assert.False(cashDb.CouponsToSend.Any() || cashDb.CouponConsumed.Any());
        }

        private static Coupons coupon(string code, long validTo, double value = 5, double minTotal = 0, bool consumed = false) =>
            new Coupons { Code = code, Consumed = consumed, ValidTo = validTo, Value = value, MinTotal = minTotal };

        [Fact]
        public void CouponsAndGiftCardsExpireFromTheirCutOff()
        {
            // The cut-off is today at midnight one year back.
            var cutOff = new DateTime(DateTime.Today.Year - 1, DateTime.Today.Month, DateTime.Today.Day).Ticks;
            // Expected results: "old" expires, "atCutOff" does not, "minTotalAtCutOff" (value 0,
            // minimum total 10) does, and "consumed" does not. Of the gift cards, only the open
            // one ending before today expires.
            Add(importNerpCash(), new Warehouses(), register("one", 1),
                coupon("old", cutOff - 1), coupon("atCutOff", cutOff), coupon("minTotalAtCutOff", cutOff, 0, 10), coupon("consumed", cutOff - 1, consumed: true),
                new GiftCards { ValidityFrom = Today - TimeSpan.TicksPerDay * 30, ValidityTo = Today - 1 }, new GiftCards { ValidityTo = Today + 1 }, new GiftCards { ValidityTo = Today - 1, Closed = true });
            Start(new SellManager());

            WaitFor(() => Read(db => db.GiftCards.Any(g => g.Expired)) && Read(db => db.Coupons.Any(c => c.Expired == true)));
            Assert.Equal(new bool?[] { true, null, true, null }, Read(db => db.Coupons.OrderBy(c => c.ID).Select(c => c.Expired).ToArray()));
            Assert.Equal(new[] { true, false, false }, Read(db => db.GiftCards.OrderBy(g => g.ID).Select(g => g.Expired).ToArray()));
        }

        [Fact]
        public void OldSellDocumentsAreConfirmedButNotOnASlaveWarehouseNorToday()
        {
            // Warehouse 2 has a ServerSlaveID. Only the first document (yesterday, warehouse 1,
            // sell type) should be confirmed; today's, the slave warehouse's and the type 9
            // document are not.
            Add(new ServerConfig { AutoCloseSellDocument = true }, new Warehouses(), new Warehouses { ServerSlaveID = 3 },
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = Yesterday, WarehouseId = 1 },
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = Today, WarehouseId = 1 },
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = Yesterday, WarehouseId = 2 },
                new Documents { Type = 9, Date = Yesterday, WarehouseId = 1 });
            Start(new SellManager());

            WaitFor(() => Read(db => db.Documents.Any(d => d.Confirmed)));
            Assert.Equal(new[] { true, false, false, false }, Read(db => db.Documents.OrderBy(d => d.ID).Select(d => d.Confirmed).ToArray()));
        }

        [Fact]
        public void NothingExpiresOnASlaveServer()
        {
            // Reset by the DbTest constructor before the next test.
            GlobalServerProperty.Instance().ServerType = ServerType.Slave;
            // A validity end of tick 1 lies long before any cut-off, so these would expire on a
            // master server.
            Add(importNerpCash(autoClose: true), new Warehouses(), register("one", 1), coupon("old", 1), new GiftCards { ValidityTo = 1 },
                new Documents { Type = MyCRMConstants.DocTypeVenduto, Date = Yesterday, WarehouseId = 1 });
            Start(new SellManager());

            // Confirmation still runs on a slave, and it serves as the sign that the manager has
            // been running before the expiry check.
            WaitFor(() => Read(db => db.Documents.Any(d => d.Confirmed)));
            Assert.False(Read(db => db.Coupons.Single().Expired == true || db.GiftCards.Single().Expired));
        }

        [Fact]
        public void MessagesUpdateTheConfigAndTheRegisters()
        {
            // Register "gone" has ID 1 and cash code 2. With no ServerConfig row, nothing is
            // imported at first.
            Add(new Warehouses(), register("gone", 2));
            tillTickets();
            var manager = Start(new SellManager());
            WaitFor(() => Read(db => db.CashBarrier.Single().State) == (int)State.Online);

            var one = register("one", 1);
            Add(one);
            // Removes "gone", the row with ID 1, then turns the import on, then adds register
            // "one" with cash code 1.
            manager.Pipe.Send(new MsgModels(null, MsgType.Alert, MsgSubType.CashBarrierRemoved, new CashBarrierModel { ID = 1 }));
            manager.Pipe.Send(new MsgModels(null, MsgType.Alert, MsgSubType.ServerConfigUpdated, new ServerConfigModel { SellImport = true }));
            manager.Pipe.Send(new MsgModels(null, MsgType.Alert, MsgSubType.CashBarrierUpdated, new CashBarrierModel
            {
                ID = one.ID, CashName = "one", CashType = CashType.NerpCash, CashCode = 1, Address = "127.0.0.1", Enabled = true, _WarehouseId = 1
            }));

            WaitFor(() => Read(db => db.DocumentsTickets.Any()));
            Assert.Equal((int)State.Online, Read(db => db.CashBarrier.Single(c => c.ID == one.ID).State));
            // Only till ticket 1 (cash 1) is imported. Ticket 2 belongs to cash code 2, whose
            // register was removed.
            Assert.Equal(new[] { 1L }, Read(db => db.DocumentsTickets.Select(d => d.TicketID).ToArray()));
        }

        [Fact]
        public void CouponCartAndGiftCardsAreReactivatedExpiredOrClosed()
        {
            // Validity windows are built around the current time, one day each way.
            long now = DateTime.Now.Ticks, past = now - TimeSpan.TicksPerDay, future = now + TimeSpan.TicksPerDay;
            // Expected coupon results: "reactivated" (marked expired but still valid and unused)
            // loses its flag, "expired" expires, and "used" (fully consumed) becomes consumed.
            Add(new Coupons { Code = "reactivated", Expired = true, ValidFrom = past, ValidTo = future, Value = 5 },
                new Coupons { Code = "expired", ValidFrom = past - 1, ValidTo = past, Value = 5 },
                new Coupons { Code = "used", ValidFrom = past, ValidTo = future, Value = 5, ValueConsumed = 5 },
                new GiftCards { Expired = true, ValidityFrom = past, ValidityTo = future, Amount = 10, Spent = 2 },
                new GiftCards { ValidityFrom = past - 1, ValidityTo = past, Amount = 10 },
                new GiftCards { ValidityFrom = past, ValidityTo = future, Amount = 10, Spent = 10 },
                new GiftCards { Closed = true, ValidityFrom = past, ValidityTo = future, Amount = 10, Spent = 4 });
            // Called directly, without Start, so no pipe or startup is involved.
            var manager = new SellManager();
            manager.ConsumeCouponCart();
            manager.GiftCardManagerCloseAllGift();

            Assert.Equal(new[] { (false, false), (false, true), (true, false) },
                Read(db => db.Coupons.OrderBy(c => c.ID).ToArray()).Select(c => (c.Consumed ?? false, c.Expired ?? false)));
            // An expired card with balance left is reactivated, a past card expires, and a fully
            // spent card is closed. A closed card with 6 left and a current validity window is
            // reopened.
            Assert.Equal(new[] { (false, false), (false, true), (true, false), (false, false) },
                Read(db => db.GiftCards.OrderBy(g => g.ID).ToArray()).Select(g => (g.Closed, g.Expired)));
            // Every coupon, including unchanged ones, gets an UpdateDate.
            Assert.True(Read(db => db.Coupons.All(c => c.UpdateDate > 0)));
        }
    }
}
