/*
 * Tests the Posware sell import end to end, together with its parser and payment settings. The
 * first test writes till log records into the posware log table, runs SellManager and checks the
 * resulting tickets, lines and daily documents. It then restarts the manager to show that nothing
 * is imported twice. The second test feeds PoswareTracciato.Transazioni a transaction split across
 * two reads, and the third checks which payment settings PoswarePagamenti.Leggi keeps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common.Enum;
using DbManager.DbOperatons;
using DbManager.Enum;
using DbManager.Posware;
using Server.SF_SellManager;
using Xunit;

namespace Tests
{
    public class PoswareTests : DbTest
    {
        /// <summary>
        /// Days in yyyyMMdd form, the format used both in log rows and in expected ticket numbers.
        /// </summary>
        private static readonly string Yesterday = DateTime.Today.AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        private static readonly string Today = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        /// <summary>
        /// xUnit makes a new class instance for each test, so this numbering starts over at zero
        /// for every test.
        /// </summary>
        private int _progressivo;

        /// <summary>
        /// Inserts each record for register 003 on the given day, with the next sequence number
        /// padded to eight digits; the first record gets "00000001".
        /// </summary>
        private void log(string day, params string[] records)
        {
            foreach (var record in records)
                Sql("posware", "INSERT INTO log VALUES ('003', @giorno, @progressivo, @record)", null,
                    ("@giorno", day), ("@progressivo", (++_progressivo).ToString("00000000")), ("@record", record));
        }

        /// <summary>
        /// Ordered by ID, so the ticket header, written first, is element 0 and the lines follow in
        /// import order.
        /// </summary>
        private static DocumentLines[] lines(string ticketNo) =>
            Read(db => db.DocumentLines.Where(l => l.TicketNo == ticketNo).OrderBy(l => l.ID).ToArray());

        /// <summary>
        /// For example, ticket(Today, 1) ends in "-003-00001".
        /// </summary>
        private static string ticket(string day, int number) => $"{day}-003-{number:00000}";

        [Fact]
        public void TillLogBecomesSellDocumentsOnceEvenAfterARestart()
        {
            // Items are reached by different routes. Item 1 by ItemCode, item 2 by a
            // weighed-barcode prefix, item 3 by balance group 5 and PLU 88, item 4 by a barcode
            // with multiplier 6, item 5 by department barcode "10", and kit 6 through a bill of
            // materials using two of item 1.
            Add(new ServerConfig { SellImport = true, SellImportType = (int)SellImportType.Posware }, new Warehouses(),
                new CashBarrier { CashName = "posware", CashType = (int)CashType.Posware, CashCode = 3, Address = "127.0.0.1", Enabled = true, WarehouseId = 1 },
                new Items { ID = 1, Description = "Apple", ItemCode = "000123", CashCategory = 1 },
                new Items { ID = 2, Description = "Cheese" }, new Barcodes { Barcode = "2123456", ItemId = 2, Type = (byte)PoswareEnum.TipoVendita.Pesata },
                new Items { ID = 3, Description = "Ham" }, new Balances { Active = true, BalanceGroup = 5, Mask = "2GPPPPPIIIIIC" }, new PLUTable { BalanceID = 1, PLU = 88, ItemID = 3 },
                new Items { ID = 4, Description = "Water" }, new Barcodes { Barcode = "00012345", ItemId = 4, Multiplier = 6 }, new ItemsCost { ItemId = 4, WarehouseId = 1, LastCost = 0.25, AvgCost = 9 },
                new Items { ID = 5, Description = "Fruit department", Type = (byte)ItemEnum.EnumItemTypes.SellArticle }, new Barcodes { Barcode = "10", ItemId = 5 },
                new Items { ID = 6, Description = "Kit", Type = (byte)ItemEnum.EnumItemTypes.Kit }, new Barcodes { Barcode = "5555", ItemId = 6 },
                new BillOfMaterials { ItemId = 6, ItemIdMaterials = 1, Quantity = 2 }, new ItemsCost { ItemId = 1, WarehouseId = 1, AvgCost = 1.5, LastCost = 7 });
            // Ticket 1 exercises every route plus an unknown code 999. Tickets 3 and 4 carry S and
            // T in the flag field and must produce no lines. Ticket 5 (type 11) refers to ticket
            // 1, and ticket 6 (type 08) refers to ticket 2.
            log(Yesterday,
                $"H|00|1|F001|{Yesterday}|101500|||", "R|V|12345||Water|2|4.00|0|22|", "R|V|0123||Apple|1|2.00|0.50|10|",
                "R|V|2123456012345||Cheese|1|3.00|0|10|", "R|V|2500088012345||Ham|1|5.00|0|10|", "R|R||10|Fruit|1|1.00|0|22|",
                "R|V|5555||Kit|1|6.00|0|22|", "R|V|999|||1|1.50|0|22|", "D|12345|1.00", "P|1|10.00|", "P|9|10.00|", "P|2|5.00|A", "F|20.00|7",
                $"H|00|2|F002|{Yesterday}|110000|||", "R|V|123||Apple|1|2.00|0|10|", "P|1|2.30|", "F|2.30|1",
                $"H|00|3|F003|{Yesterday}|110500|S||", "R|V|123||Apple|1|2.00|0|10|", "F|2.00|1",
                $"H|00|4|F004|{Yesterday}|111000|T||", "R|V|123||Apple|1|2.00|0|10|", "F|2.00|1",
                $"H|11|5|F005|{Yesterday}|120000|||1|{Yesterday}", "R|V|123||Apple|1|2.00|0|10|R", "P|1|2.00|", "F|2.00|1",
                $"H|08|6|F006|{Yesterday}|130000|||2|{Yesterday}", "F|0|0");
            log(Today, $"H|00|1|F001|{Today}|090000|||", "R|V|12345||Water|1|2.00|0|22|", "P|3|2.00|", "F|2.00|1");
            var manager = Start(new SellManager());

            // Today's ticket follows every record of yesterday in sequence order, so once it
            // appears, yesterday's tickets are expected to be written too.
            WaitFor(() => lines(ticket(Today, 1)).Any());
            var sale = lines(ticket(Yesterday, 1));
            var header = sale[0];
            // Expected discount 2.5 = 1.00 from the D record + 0.50 on Apple + 1.0 ticket
            // discount. The P|2 payment flagged A is not counted, so cash 10 + POS 10 give the
            // total of 20.
            Assert.Equal(((int)DocumentLineType.TicketHeader, 20.0, 2.5, 10.0, 10.0, 7), (header.LineType, header.TotalLine, header.TotalDiscount, header.PaymentCash.Value, header.PaymentPos.Value, header.TotalItemTicket.Value));
            // Water gives 2 × 6 = 12 pieces, and its total is 4.00 minus the 1.00 D discount, so
            // 3.0. Its cost of 3.0 = 12 × LastCost 0.25. Apple costs 7 (its LastCost), while the
            // kit costs 2 × AvgCost 1.5 of item 1. The lines add up to 21, and the footer says 20,
            // hence the -1.0 ticket discount.
            Assert.Equal(new (long?, int, double, double, double)[]
                {
                    (4, (int)DocumentLineType.SaleBill, 12, 3.0, 3.0), (1, (int)DocumentLineType.SaleBill, 1, 1.5, 7.0), (2, (int)DocumentLineType.SaleBill, 1, 3.0, 0),
                    (3, (int)DocumentLineType.SaleBill, 1, 5.0, 0), (5, (int)DocumentLineType.SaleBill, 1, 1.0, 0), (6, (int)DocumentLineType.SaleBill, 1, 6.0, 3.0),
                    (null, (int)DocumentLineType.AnyObject, 1, 1.5, 0), (null, (int)DocumentLineType.TicketDiscount, 1, -1.0, 0)
                },
                sale.Skip(1).Select(l => (l.ItemId, l.LineType, l.Quantity, l.TotalLine, l.TotalCost)));
            Assert.Equal("Barcode 999 non trovato", sale[7].Description);
            Assert.All(sale.Skip(1), l => Assert.Equal(header.ID, l.DocLineTicketId));
            // The paid amount of 2.30 exceeds the 2.00 sale, and the 0.3 difference gets its own
            // line.
            Assert.Equal(new[] { (DocumentLineType.SaleBill, 2.0), (DocumentLineType.CashDifference, 0.3) },
                lines(ticket(Yesterday, 2)).Skip(1).Select(l => ((DocumentLineType)l.LineType, l.TotalLine)));
            Assert.Empty(lines(ticket(Yesterday, 3)).Concat(lines(ticket(Yesterday, 4))));
            var creditNote = lines(ticket(Yesterday, 5));
            // A credit note keeps the negative total and records in Info which earlier ticket it
            // refers to.
            Assert.Equal((-2.0, $"Nota di credito Posware F005 su {ticket(Yesterday, 1)}"), (creditNote[0].TotalLine, creditNote[0].Info));
            Assert.Equal((DocumentLineType.SaleBillCreditAmmont, -2.0), ((DocumentLineType)creditNote[1].LineType, creditNote[1].TotalLine));
            var cancellation = lines(ticket(Yesterday, 6));
            // The cancellation mirrors ticket 2 with opposite signs, including its cash
            // difference.
            Assert.Equal(new[] { (DocumentLineType.TicketHeader, -2.3), (DocumentLineType.ReturnItem, -2.0), (DocumentLineType.CashDifference, -0.3) },
                cancellation.Select(l => ((DocumentLineType)l.LineType, l.TotalLine)));
            var documents = Read(db => db.Documents.OrderBy(d => d.Date).ToArray());
            // Yesterday's total is 20 + 2.3 - 2.0 - 2.3 = 18 over four tickets (1, 2, 5 and 6; 3
            // and 4 are skipped). Today's payment of type 3 goes to PaymentTicket instead of cash
            // or POS.
            Assert.Equal(new[] { (DateTime.Today.AddDays(-1).Ticks, 18.0, 4, 10.0 + 2.3 - 2.0 - 2.3, 10.0), (DateTime.Today.Ticks, 2.0, 1, 0.0, 0.0) },
                documents.Select(d => (d.Date, d.Total, d.TotalRow, Math.Round(d.PaymentCash.Value, 2), d.PaymentPos.Value)));
            Assert.Equal(2.0, documents[1].PaymentTicket);

            // Only ticket 2 of today is logged after the stop, so a restarted manager that
            // re-imported older records would add more than its header and one line.
            manager.Stop();
            var count = Read(db => db.DocumentLines.Count());
            log(Today, $"H|00|2|F002|{Today}|091000|||", "R|V|12345||Water|1|2.00|0|22|", "P|1|2.00|", "F|2.00|1");
            Start(new SellManager());
            WaitFor(() => lines(ticket(Today, 2)).Any());
            Assert.Equal(count + 2, Read(db => db.DocumentLines.Count()));
        }

        /// <summary>
        /// Builds a parser input for register 003 on a fixed day, with the sequence number padded
        /// to eight digits.
        /// </summary>
        private static PoswareRecord record(int progressivo, string record) =>
            new PoswareRecord { Cassa = "003", Giorno = "20260101", Progressivo = progressivo.ToString("00000000"), Record = record };

        [Fact]
        public void ATransactionSplitAcrossTwoReadsIsReadWhole()
        {
            // Header and one row, but no F footer yet. The transaction is incomplete, so nothing
            // is returned and avanti stays null.
            var first = new List<PoswareRecord> { record(1, "H|11|7|F7|20251231|235959|A|card|3|20251230"), record(2, "R|V|0012|4|Item|1.5|-3.25|0.25|10|RS") };
            string avanti = null;
            Assert.Empty(PoswareTracciato.Transazioni(first, ref avanti));
            Assert.Null(avanti);

            // The second read repeats the first records, so the parser must rebuild the
            // transaction from scratch. The trailing H record starts transaction 8, which is still
            // open.
            var second = first.Concat(new[] { record(3, "D|0012|0.10"), record(4, "P|2|3.25|A"), record(5, "F|3.25|1"), record(6, "H|00|8|F8|20260101|000100|||") }).ToList();
            var t = Assert.Single(PoswareTracciato.Transazioni(second, ref avanti));
            // avanti is the sequence number of the F record that closed the returned transaction,
            // not of the open header after it.
            Assert.Equal("00000005", avanti);
            // Data comes from the record's Giorno rather than the header's own date field. The A
            // flag sets Annullata, and Totale and ArticoliVenduti come from the F record.
            Assert.Equal(("003", "20260101", "11", 7, new DateTime(2025, 12, 31, 23, 59, 59), true, false, false, "card", 3, "20251230", 3.25m, 1),
                (t.Cassa, t.Data, t.TipoTransazione, t.Numero, t.DataOra, t.Annullata, t.Training, t.Sospesa, t.Fidelity, t.NumeroRiferito.Value, t.DataRiferita, t.Totale, t.ArticoliVenduti));
            var riga = Assert.Single(t.Righe);
            // A fractional quantity and a negative total are kept as given, and "RS" in the last
            // field sets both Reso and Stornata.
            Assert.Equal(("0012", 4, 1.5m, -3.25m, 0.25m, 10, true, true), (riga.Codice, riga.Reparto, riga.Quantita, riga.Totale, riga.Sconto, riga.CodiceIva, riga.Reso, riga.Stornata));
            Assert.Equal((0.10m, 3.25m, true), (t.ScontiArticolo.Single().Sconto, t.Pagamenti.Single().Importo, t.Pagamenti.Single().Annullato));
            // Leading zeros are stripped, so "0012" becomes "12".
            Assert.Equal("12", PoswareTracciato.SenzaZeri("0012"));
        }

        [Fact]
        public void PaymentSettingsKeepTheValidEntries()
        {
            // Invalid entries such as "x=Pos" are reported in errori and dropped, which leaves
            // four usable mappings.
            var pagamenti = PoswarePagamenti.Leggi(out var errori);
            Assert.Equal(new[] { "x=Pos" }, errori);
            Assert.Equal(PoswareDestinazionePagamento.PremiFedelta, pagamenti[7]);
            Assert.Equal(4, pagamenti.Count);
        }
    }
}
