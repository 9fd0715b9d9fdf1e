/*
 * Copies one NerpCash ticket into the ERP database. A link-table check skips tickets already
 * imported. Otherwise it picks or creates the target sell document, inserts a header line with the
 * ticket's totals and payments, and bulk-inserts one line per ticket line pointing at that header.
 * It then adds the ticket's amounts to the document's totals and records the link last. The result
 * converts to true only when a document was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Enum;
using DbCashManager;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.PATCH
{
    /// <summary>Writes a NerpCash till ticket into the ERP: its header and lines under a sell document.</summary>
    public static class TicketForIntegration
    {
        /// <param name="documentId">the sell document to write to; 0 for the unconfirmed sell document of the ticket's day (created when missing)</param>
        /// <param name="cashIdOf">the ERP register of the ticket, from the till's cash code and the ticket ID</param>
        /// <param name="vatIdOf">the VAT of the header, from the VAT IDs of the ticket's lines</param>
        /// <returns>false, writing nothing, for a ticket already imported</returns>
        public static TicketForIntegrationResult CreateFrom(DatabaseEntities db, NerpCashEntities cashDb, long ticketId, string createdBy, long documentId,
            string cashName, Func<int, long, long> cashIdOf, Func<IEnumerable<long>, long?> vatIdOf)
        {
            // Single throws when ticketId matches no ticket.
            var ticket = cashDb.Tickets.AsNoTracking().Single(t => t.ID == ticketId);
            var cashId = cashIdOf(ticket.CashID, ticket.ID);
            // An import is keyed by the ERP register plus the ticket ID, the same pair the link
            // row at the end stores. An empty result converts to false.
            if (db.DocumentsTickets.Any(d => d.CashID == cashId && d.TicketID == ticket.ID))
                return new TicketForIntegrationResult(new Documents[0]);

            // Ordering by ID keeps the lines in till order for the bulk insert.
            var lines = cashDb.TicketLines.AsNoTracking().Where(l => l.TicketID == ticket.ID).OrderBy(l => l.ID).ToArray();
            // One timestamp is shared by every row written here and by the document update.
            var now = DateTime.Now.Ticks;
            // A given documentId must exist, or Single throws.
            var doc = documentId > 0 ? db.Documents.Single(d => d.ID == documentId) : daySellDocument(db, ticket, cashId, createdBy, now);

            var header = newLine(doc, cashId, ticket, createdBy, now);
            header.LineType = (int)DocumentLineType.TicketHeader;
            header.Description = "Ticket Header";
            header.Info = $"{cashName} {ticket.Code}";
            header.VatId = vatIdOf(lines.Select(l => l.VatId));
            header.TotalLine = ticket.Total;
            // The header's net total comes from each line's gross divided by 1 + VatValue and is
            // rounded to 2 decimals, while each line keeps 3. Example: a 12.20 line with VatValue
            // 0.22 gives 10.00.
            header.TotalLineNoVat = Math.Round(lines.Sum(l => l.TotalLine / (1 + l.VatValue)), 2);
            header.TotalDiscount = ticket.TotalDiscount;
            header.PaymentCash = ticket.PaymentCash;
            header.PaymentPos = ticket.PaymentPos;
            header.PaymentBankCheck = ticket.PaymentBankCheck;
            header.PaymentFidelity = ticket.PaymentFidelity;
            header.PaymentTicket = ticket.PaymentTicket;
            header.Credits = ticket.Credits;
            header.TotalItemTicket = ticket.TotalItems;
            header.TotalRowTicket = lines.Length;
            // The header is inserted on its own before the lines, because each line's
            // DocLineTicketId takes header.ID.
            db.DocumentLines.SingleInsert(header);

            db.DocumentLines.BulkInsert(lines.Select(l =>
            {
                var line = newLine(doc, cashId, ticket, createdBy, now);
                line.DocLineTicketId = header.ID;
                line.LineType = l.LineType;
                line.ItemId = l.ItemId;
                line.Description = l.Description;
                line.Quantity = l.Quantity;
                line.PriceUnit = l.PriceUnit;
                line.TotalLine = l.TotalLine;
                line.TotalLineNoVat = Math.Round(l.TotalLine / (1 + l.VatValue), 3);
                line.TotalDiscount = l.TotalDiscount;
                line.VatId = l.VatId;
                line.VatValue = l.VatValue;
                return line;
            }).ToList());

            // A single update adds the ticket to the document's stored totals, and a null payment
            // on either side counts as 0. TotalRow grows by one per ticket, not per line. Example:
            // Total 100.00 plus a ticket of 12.20 gives 112.20.
            db.Documents.Where(d => d.ID == doc.ID).UpdateFromQuery(u => new Documents
            {
                PaymentCash = Math.Round((u.PaymentCash ?? 0) + (header.PaymentCash ?? 0), 2),
                PaymentPos = Math.Round((u.PaymentPos ?? 0) + (header.PaymentPos ?? 0), 2),
                PaymentBankCheck = Math.Round((u.PaymentBankCheck ?? 0) + (header.PaymentBankCheck ?? 0), 2),
                PaymentFidelity = Math.Round((u.PaymentFidelity ?? 0) + (header.PaymentFidelity ?? 0), 2),
                PaymentTicket = Math.Round((u.PaymentTicket ?? 0) + (header.PaymentTicket ?? 0), 2),
                Credits = Math.Round((u.Credits ?? 0) + (header.Credits ?? 0), 2),
                TotalRow = u.TotalRow + 1,
                TotalItems = u.TotalItems + ticket.TotalItems,
                TotalDiscount = Math.Round(u.TotalDiscount + header.TotalDiscount, 2),
                TotalNoVat = Math.Round(u.TotalNoVat + header.TotalLineNoVat, 2),
                Total = Math.Round(u.Total + header.TotalLine, 2),
                UpdateDate = now
            });

            // This link row is tracked and written by SaveChanges, and it is what the duplicate
            // check at the start finds on a later call.
            db.DocumentsTickets.Add(new DocumentsTickets { CashID = cashId, TicketID = ticket.ID, DocumentID = doc.ID });
            db.SaveChanges();
            return new TicketForIntegrationResult(new[] { doc });
        }

        /// <summary>
        /// Fields shared by the header and every line; TicketNo is the ticket's Code as text.
        /// </summary>
        private static DocumentLines newLine(Documents doc, long cashId, Tickets ticket, string createdBy, long now) => new DocumentLines
        {
            DocumentId = doc.ID,
            CashId = cashId,
            TicketNo = ticket.Code.ToString(),
            DateTimeTicket = ticket.Date,
            FidelityCard = ticket.FidelityCard,
            CreatedBy = createdBy,
            CreationDate = now,
            UpdateBy = createdBy,
            UpdateDate = now
        };

        /// <summary>The unconfirmed sell document of the ticket's day and the register's warehouse, created when missing.</summary>
        private static Documents daySellDocument(DatabaseEntities db, Tickets ticket, long cashId, string createdBy, long now)
        {
            // Ticket dates are ticks. Cutting them to midnight lets every ticket of one calendar
            // day share a document.
            var day = new DateTime(ticket.Date).Date.Ticks;
            // A register without a warehouse gives 0. Single throws when cashId is not a
            // CashBarrier row.
            var warehouseId = db.CashBarrier.Where(c => c.ID == cashId).Select(c => c.WarehouseId).Single() ?? 0;
            // Confirmed documents are never reused, so a day whose document is confirmed gets a
            // new one.
            var doc = db.Documents.FirstOrDefault(d => d.Type == MyCRMConstants.DocTypeVenduto && d.Date == day && d.WarehouseId == warehouseId && !d.Confirmed);
            if (doc != null) return doc;

            // A numbering value is taken only when a new document is needed.
            DbManager.Instance(out Interfaces.IDbNumerations numerations);
            doc = new Documents
            {
                Type = MyCRMConstants.DocTypeVenduto,
                Date = day,
                Code = numerations.TakeValue(NumerationType.DocumentsClientSell).GetNumerationCode(),
                WarehouseId = warehouseId,
                CreatedBy = createdBy,
                CreationDate = now,
                UpdateBy = createdBy,
                UpdateDate = now
            };
            db.Documents.SingleInsert(doc);
            return doc;
        }
    }

    public class TicketForIntegrationResult
    {
        /// <summary>
        /// The documents are copied into an array, so the result no longer depends on the caller's
        /// sequence.
        /// </summary>
        public TicketForIntegrationResult(IEnumerable<Documents> documents) => Documents = documents.ToArray();

        /// <summary>The documents the ticket was written to; none when it was not written.</summary>
        public IEnumerable<Documents> Documents { get; }

        public static implicit operator bool(TicketForIntegrationResult result) => result.Documents.Any();
    }
}
