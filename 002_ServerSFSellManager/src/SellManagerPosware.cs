/*
 * Imports sales from the Posware till logs into DocumentLines, one till at a time.
 * importaCassaPosware walks the log days that PoswareMySql.GiorniLog returns for the till.
 * importaGiornoPosware reads each day's log records in pages, groups them into transactions
 * through PoswareTracciato and skips ticket numbers already stored. importaTransazionePosware
 * passes each remaining transaction to the receipt and credit note writer or to the void writer.
 * The StatoCassaPosware kept per till in _statoPosware (start day, last progressive per day,
 * imported tickets per day) survives between calls, so each call resumes where the last one
 * stopped. Each ticket is written inside one database transaction: header first, then its lines
 * linked to the header ID, then the daily sales document update.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq;
using Common;
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Posware;

namespace Server.SF_SellManager
{
    public partial class SellManager
    {
        /// <summary>
        /// Runs one import pass for a till; the _continue flag is checked before each day so a stop
        /// request ends the pass between days.
        /// </summary>
        private void importaCassaPosware(CashBarrierModel cash)
        {
            // The till code is padded to three digits, so code 7 becomes "007"; this string is
            // part of every ticket number and of the duplicate lookup prefix.
            var cassa = cash.CashCode.ToString("000", CultureInfo.InvariantCulture);
            // Days are fixed-width yyyyMMdd strings, so CompareOrdinal below orders them the same
            // way as the dates they stand for.
            var ieri = DateTime.Today.AddDays(-1).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // The state is created only on the first pass for a till ID; later passes reuse the
            // same object, with its start day and caches.
            var stato = _statoPosware.GetOrAdd(cash.ID,
                id => new StatoCassaPosware {PrimoGiorno = primoGiornoPosware(cash)});
            // Days are imported in the order GiorniLog yields them, starting from the saved start
            // day.
            var giorni = PoswareMySql.GiorniLog(cassa, stato.PrimoGiorno, null);
            foreach (var giorno in giorni)
            {
                if (!_continue) return;
                importaGiornoPosware(cash, cassa, giorno, stato);
            }

            // Un giorno completato non si rilegge piu'; se e' passata la mezzanotte i progressivi
            // nuovi finirebbero nella cartella di ieri, mai riletta.
            if (string.CompareOrdinal(stato.PrimoGiorno, ieri) < 0)
            {
                // After the move, any day before yesterday is no longer scanned, so its
                // progressive and ticket set would never be read again and are dropped.
                stato.PrimoGiorno = ieri;
                foreach (var w in stato.UltimoProgressivo.Keys
                    .Where(w => string.CompareOrdinal(w, ieri) < 0).ToArray())
                    stato.UltimoProgressivo.Remove(w);
                foreach (var w in stato.Importati.Keys
                    .Where(w => string.CompareOrdinal(w, ieri) < 0).ToArray())
                    stato.Importati.Remove(w);
            }
        }

        /// <summary>
        /// Si riparte dal giorno dell'ultimo scontrino importato per la cassa; se non ce ne sono, dalla
        /// data di inizio vendite configurata o da oggi.
        /// </summary>
        private string primoGiornoPosware(CashBarrierModel cash)
        {
            // The argument passed to _dbPosware here is true, as for the other read-only queries
            // in this file; writes pass false.
            using (var db = _dbPosware(true))
            {
                // Casting to long? makes Max return null on a till with no headers instead of
                // throwing on an empty sequence.
                var ultimo = db.DocumentLines.AsNoTracking()
                    .Where(w => w.CashId == cash.ID && w.LineType == (int) DocumentLineType.TicketHeader)
                    .Max(m => (long?) m.DateTimeTicket);
                // DateTimeTicket holds DateTime ticks (it is set from DataOra.Ticks when writing),
                // so it is turned back into a date and then into a day string.
                if (ultimo.HasValue && ultimo.Value > 0)
                    return new DateTime(ultimo.Value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            // With no imported ticket and no configured start date, the import begins from today.
            return (PoswareMySql.VenditeDal ?? DateTime.Today).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the stored ticket number: for day g, till "007" and number 42 it gives g +
        /// "-007-00042". The same key is used to detect duplicates and to find the receipt a void
        /// refers to.
        /// </summary>
        private static string ticketPosware(string giorno, string cassa, int numero) =>
            $"{giorno}-{cassa}-{numero:00000}";

        /// <summary>
        /// Imports one log day, page by page from the saved progressive, and saves the new
        /// progressive after each page so the next pass resumes there.
        /// </summary>
        private void importaGiornoPosware(CashBarrierModel cash, string cassa, string giorno, StatoCassaPosware stato)
        {
            if (!stato.Importati.TryGetValue(giorno, out var importati))
            {
                // Il ticket e' associato al giorno di chiusura, che puo' comprendere vendite di giorni
                // precedenti: i duplicati si cercano per prefisso gg-cc-, non per data del ticket.
                var prefisso = giorno + "-" + cassa + "-";
                // The ticket set of a day is loaded from the database only once while the state
                // lives; after that it grows in memory with each stored ticket.
                using (var db = _dbPosware(true))
                    importati = new HashSet<string>(db.DocumentLines.AsNoTracking().Where(w =>
                        w.CashId == cash.ID && w.LineType == (int) DocumentLineType.TicketHeader &&
                        w.TicketNo.StartsWith(prefisso)).Select(s => s.TicketNo).ToArray());
                stato.Importati[giorno] = importati;
            }

            // A day without a saved progressive starts from the default value of its type.
            stato.UltimoProgressivo.TryGetValue(giorno, out var progressivo);
            // avanti is filled by PoswareTracciato.Transazioni through ref and gives the position
            // from which the next page is read.
            string avanti = null;
            while (_continue)
            {
                // Reads at most RecordPerLetturaPosware records from the progressive; an empty
                // page ends the day.
                var record = PoswareMySql.LeggiLog(cassa, giorno, progressivo, RecordPerLetturaPosware, null);
                if (record.Count == 0) break;
                foreach (var t in PoswareTracciato.Transazioni(record, ref avanti))
                {
                    // The key uses the transaction's own date (t.Data), not the log day being
                    // read.
                    var ticketNo = ticketPosware(t.Data, cassa, t.Numero);
                    if (importati.Contains(ticketNo)) continue;
                    try
                    {
                        // Only a transaction that returns true is marked as imported; one
                        // returning false is checked again if its records are read again.
                        if (importaTransazionePosware(cash, cassa, t, ticketNo)) importati.Add(ticketNo);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Posware: scontrino {ticketNo} della cassa {cash.CashName} non importato.");
                        Logger.Error(ex);
                        // A failing ticket is still marked as imported, so it is logged once and
                        // not retried on each pass while the state lives.
                        importati.Add(ticketNo);
                    }
                }

                // Stops when the parser gives no new position or the same one, since reading again
                // from there would return the same page.
                if (avanti == null || avanti == progressivo) break;
                progressivo = avanti;
                stato.UltimoProgressivo[giorno] = progressivo;
                // Meno record di quelli chiesti: non gira finche' non e' pieno.
                if (record.Count < RecordPerLetturaPosware) break;
            }
        }

        /// <summary>
        /// Decides from the transaction type whether and how a transaction is written; true means
        /// rows were stored.
        /// </summary>
        private bool importaTransazionePosware(CashBarrierModel cash, string cassa, PoswareTransazione t,
            string ticketNo)
        {
            // Voided and training transactions are never written.
            if (t.Annullata || t.Training) return false;
            switch (t.TipoTransazione)
            {
                // Type "00" is written as a normal receipt.
                case "00":
                    // Uno scontrino ancora in sospeso non e' vendita ne' fiscale.
                    return t.Sospesa ? false : scriviScontrinoPosware(cash, t, ticketNo, false);
                // Type "11" is written with the credit note flag, which flips the sign of all
                // amounts.
                case "11":
                    return scriviScontrinoPosware(cash, t, ticketNo, true);
                // Type "08" reverses a receipt that was already imported.
                case "08":
                    return scriviAnnulloPosware(cash, cassa, t, ticketNo);
                // Any other type is skipped and not marked as imported.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds and stores the header and lines of a receipt or credit note; segno is -1 for a
        /// credit note so that payments, totals and discounts are stored negative.
        /// </summary>
        private bool scriviScontrinoPosware(CashBarrierModel cash, PoswareTransazione t, string ticketNo,
            bool notaCredito)
        {
            var segno = notaCredito ? -1 : 1;
            // The warehouse keys the daily sales document that the lines are attached to.
            var warehouseId = cash._WarehouseId.Value;
            // Each row gets a Sconto accumulator that collects its share of the discounts before
            // the amounts are computed.
            var righe = t.Righe.Select(s => new RigaPosware {Riga = s}).ToList();
            // Lo sconto a livello di articolo si distribuisce sulle righe di quell'articolo fino a
            // saturarle; il resto e' uno sconto sul totale.
            var scontiTotale = 0d;
            // Example: a discount of 5 on code X with X rows totalling 3 and 4 gives the first row
            // 3 and the second 2; if only the row of 3 existed, the remaining 2 would go to
            // scontiTotale.
            foreach (var s in t.ScontiArticolo)
            {
                var da = (double) s.Sconto;
                // Reversed (Stornata) rows take no share of an item discount.
                foreach (var r in righe.Where(w => !w.Riga.Stornata && w.Riga.Codice == s.Codice))
                {
                    // A row takes at most what is left of its total after discounts it already
                    // has, so a net row amount never goes below zero.
                    var x = Math.Min(da, (double) r.Riga.Totale - r.Sconto);
                    if (x <= 0) continue;
                    r.Sconto += x;
                    da -= x;
                    if (da <= 0) break;
                }

                if (da > 0) scontiTotale += da;
            }

            // Rows with their own discount and no item discount for their code keep that discount,
            // capped at the row total.
            foreach (var r in righe.Where(w => !w.Riga.Stornata && w.Riga.Sconto > 0 &&
                                               t.ScontiArticolo.All(a => a.Codice != w.Riga.Codice)))
                r.Sconto = Math.Min((double) r.Riga.Sconto, (double) r.Riga.Totale);

            var contanti = 0d;
            var pos = 0d;
            var ticket = 0d;
            var assegni = 0d;
            var credito = 0d;
            var fidelity = 0d;
            var premi = 0d;
            // Voided payments are left out; each remaining one is added to the bucket its code
            // maps to in _pagamentiPosware.
            foreach (var p in t.Pagamenti.Where(w => !w.Annullato))
            {
                if (!_pagamentiPosware.TryGetValue(p.Tipo, out var destinazione))
                {
                    // Payment codes missing from the mapping are counted as POS, with a warning
                    // keyed by the payment code.
                    destinazione = PoswareDestinazionePagamento.Pos;
                    avvisoPosware($"pagamento{p.Tipo}",
                        $"Posware: pagamento con codice {p.Tipo} non previsto in PoswarePagamenti, " +
                        $"registrato come POS (scontrino {ticketNo}).");
                }

                var importo = (double) p.Importo;
                switch (destinazione)
                {
                    case PoswareDestinazionePagamento.Contanti: contanti += importo; break;
                    case PoswareDestinazionePagamento.Ticket: ticket += importo; break;
                    case PoswareDestinazionePagamento.Assegno: assegni += importo; break;
                    case PoswareDestinazionePagamento.Credito: credito += importo; break;
                    case PoswareDestinazionePagamento.Fidelity: fidelity += importo; break;
                    case PoswareDestinazionePagamento.PremiFedelta: premi += importo; break;
                    default: pos += importo; break;
                }
            }

            // Net amount of the rows, each signed by versoPosware for its reverse and credit note
            // flags.
            var fattoPagare = righe.Sum(s => versoPosware(s.Riga, notaCredito) * ((double) s.Riga.Totale - s.Sconto));
            var scontiRighe = righe.Sum(s => versoPosware(s.Riga, notaCredito) * s.Sconto);
            // Compares the net rows minus the total discount with the till's own total. Example:
            // rows 10.00, no total discount, till total 9.50 gives residuo 0.50, added to the
            // total discount; a till total of 10.20 gives -0.20, stored as a 0.20 cash difference
            // line.
            var residuo = Math.Round(fattoPagare - scontiTotale - (double) t.Totale, 2);
            var rettifica = 0d;
            if (residuo > CentesimoPosware) scontiTotale += residuo;
            else if (residuo < -CentesimoPosware) rettifica = -residuo;

            // I premi fedelta' ricevuti all'importo non entrano nel totale dello scontrino: devono
            // aggiungersi ai trasversali scontati.
            scontiTotale = Math.Round(scontiTotale + premi, 2);
            // The stored total leaves out the loyalty reward amount, which was moved into the
            // discounts just above.
            var totale = Math.Round((double) t.Totale - premi, 2);
            // adesso stamps creation and update times; quando keeps the till's own time on every
            // line.
            var adesso = DateTime.Now.Ticks;
            var quando = t.DataOra.Ticks;
            // A blank fidelity card is stored as null, otherwise trimmed.
            var fidelityCard = string.IsNullOrWhiteSpace(t.Fidelity) ? null : t.Fidelity.Trim();

            // Department rows (TipoRiga "R") are looked up by department, all others by item code;
            // both helpers are called before the transaction and before the reads of
            // _articoliPosware and _repartiPosware below.
            using (var db = _dbPosware(false))
            {
                articoliPosware(db, righe.Where(w => w.Riga.TipoRiga != "R")
                    .Select(s => s.Riga.Codice), warehouseId);
                articoliRepartoPosware(db, righe.Where(w => w.Riga.TipoRiga == "R")
                    .Select(s => s.Riga.Reparto), warehouseId);
                // The header, its lines and the document update all run inside
                // DbManager.ExecuteTransaction, and its result is the method's return value.
                return DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                {
                    // The sales document is found or created for the transaction's date at
                    // midnight and the warehouse, so every ticket of that day and warehouse shares
                    // it.
                    var mainDoc = getOrAddSellDoc(db, t.DataOra.Date.Ticks, warehouseId, CreatoDaPosware, adesso);
                    var documentsLines = new List<DocumentLines>();
                    foreach (var r in righe)
                    {
                        // The VAT code is read as a percentage: 22 gives 0.22, and a net line of
                        // 12.20 is stored as 12.20 / 1.22 = 10.000 without VAT.
                        double tassa = r.Riga.CodiceIva / 100.0;
                        ArticoloPosware articolo = null;
                        if (r.Riga.TipoRiga != "R")
                            _articoliPosware.TryGetValue(r.Riga.Codice, out articolo);
                        else _repartiPosware.TryGetValue(r.Riga.Reparto, out articolo);
                        // The item's multiplier converts the till quantity; rows with no matched
                        // item keep a factor of 1.
                        var quantita = (double) r.Riga.Quantita * (articolo?.Moltiplicatore ?? 1);
                        // Una riga senza quantita' non lascia traccia.
                        if (quantita == 0) continue;
                        var nota = notaCredito || r.Riga.Reso;
                        // A row is negative when exactly one of credit or return and reversal
                        // holds, so a reversed row inside a credit note counts as positive again.
                        var meno = nota ^ r.Riga.Stornata;
                        // Rows with no matched item become AnyObject; negative credit rows become
                        // SaleBillCreditAmmont, reversed sale rows ReturnItem, the rest SaleBill.
                        var tipo = articolo == null ? DocumentLineType.AnyObject
                            : meno ? (nota ? DocumentLineType.SaleBillCreditAmmont : DocumentLineType.ReturnItem)
                            : DocumentLineType.SaleBill;
                        var segnoRiga = meno ? -1 : 1;
                        var totaleRiga = (double) r.Riga.Totale;
                        var imponibile = Math.Round(totaleRiga - r.Sconto, 2);
                        // The description comes from the matched item if any, else the till text,
                        // else a text naming the department or the unmatched barcode.
                        var descrizione = articolo?.Descrizione ?? (string.IsNullOrWhiteSpace(r.Riga.Descrizione)
                                              ? (r.Riga.TipoRiga == "R"
                                                  ? $"Reparto {r.Riga.Reparto}"
                                                  : "Barcode " + r.Riga.Codice + " non trovato")
                                              : r.Riga.Descrizione);
                        // Quantity is stored as an absolute value and the sign lives in the
                        // amounts. Example: total 12, discount 2, quantity 4 give base price 3,
                        // unit price 2.5 and discount applied "0.5".
                        documentsLines.Add(new DocumentLines
                        {
                            CashId = cash.ID,
                            Description = descrizione,
                            DocumentId = mainDoc.ID,
                            ItemId = articolo?.ItemId,
                            LineType = tipo.ToInt(),
                            Quantity = Math.Abs(quantita),
                            TicketNo = ticketNo,
                            TotalCost = Math.Round(segnoRiga * (articolo?.CostoUnitario ?? 0) *
                                                   Math.Abs(quantita), 2),
                            TotalLine = segnoRiga * imponibile,
                            TotalLineNoVat = Math.Round(segnoRiga * imponibile / (1 + tassa), 3),
                            VatValue = tassa,
                            DateTimeTicket = quando,
                            Info = r.Riga.TipoRiga == "R"
                                ? $"Reparto {r.Riga.Reparto}"
                                : r.Riga.Codice,
                            CreatedBy = CreatoDaPosware,
                            CreationDate = adesso,
                            UpdateBy = CreatoDaPosware,
                            UpdateDate = adesso,
                            FidelityCard = fidelityCard,
                            TotalDiscount = Math.Round(segnoRiga * r.Sconto, 2),
                            BaseUnitPrice = Math.Round(totaleRiga / Math.Abs(quantita), 3),
                            DiscountApplyed = Math.Round(r.Sconto / Math.Abs(quantita), 3).ToString("0.##"),
                            PriceUnit = Math.Round(imponibile / Math.Abs(quantita), 3),
                        });
                    }

                    // The total discount line is negative on a receipt and positive on a credit
                    // note, so that it lowers the absolute value of either.
                    if (scontiTotale > CentesimoPosware)
                        documentsLines.Add(rigaPosware(mainDoc, cash, ticketNo, quando, adesso, fidelityCard,
                            DocumentLineType.TicketDiscount, "Sconto su Totale", -segno * scontiTotale));
                    // The cash difference line carries the ticket's sign, covering a till total
                    // above the net rows.
                    if (rettifica > CentesimoPosware)
                        documentsLines.Add(rigaPosware(mainDoc, cash, ticketNo, quando, adesso, fidelityCard,
                            DocumentLineType.CashDifference, "Differenza cassa Posware", segno * rettifica));

                    // The header sums the VAT-free totals of all lines except the discount and
                    // difference lines, and counts every line, those two included, in
                    // TotalRowTicket.
                    var testata = new DocumentLines
                    {
                        CashId = cash.ID,
                        Closed = false,
                        Confirmed = false,
                        CreatedBy = CreatoDaPosware,
                        CreationDate = adesso,
                        UpdateBy = CreatoDaPosware,
                        UpdateDate = adesso,
                        DateTimeTicket = quando,
                        DocumentId = mainDoc.ID,
                        Description = "Ticket Header",
                        LineType = DocumentLineType.TicketHeader.ToInt(),
                        TotalDiscount = Math.Round(segno * (scontiRighe + scontiTotale), 2),
                        PaymentCash = Math.Round(segno * contanti, 2),
                        PaymentPos = Math.Round(segno * pos, 2),
                        PaymentBankCheck = Math.Round(segno * assegni, 2),
                        PaymentFidelity = Math.Round(segno * fidelity, 2),
                        PaymentTicket = Math.Round(segno * ticket, 2),
                        Credits = Math.Round(segno * credito, 2),
                        TicketNo = ticketNo,
                        TotalLineNoVat = Math.Round(documentsLines.Where(w =>
                                    w.LineType != DocumentLineType.TicketDiscount.ToInt() &&
                                    w.LineType != DocumentLineType.CashDifference.ToInt())
                                .Sum(s => s.TotalLineNoVat),
                            2),
                        TotalLine = Math.Round(segno * totale, 2),
                        TotalItemTicket = segno * t.ArticoliVenduti,
                        TotalRowTicket = documentsLines.Count,
                        TotalTicketInvoice = 0,
                        Quotations = 0,
                        FidelityCard = fidelityCard,
                        Info = notaCredito
                            ? $"Nota di credito Posware {t.NumeroFiscale}" +
                              (t.NumeroRiferito != null
                                  ? $" su {ticketPosware(t.DataRiferita ?? t.Data, t.Cassa, t.NumeroRiferito.Value)}"
                                  : "")
                            : $"Scontrino Posware {t.NumeroFiscale}",
                    };
                    // The header is inserted first because its ID is what the lines store in
                    // DocLineTicketId.
                    db.DocumentLines.SingleInsert(testata);
                    foreach (var l in documentsLines) l.DocLineTicketId = testata.ID;
                    db.DocumentLines.BulkInsert(documentsLines);
                    // The daily document is updated with the new header inside the same
                    // transaction.
                    aggiornaDocumentoPosware(db, mainDoc, testata);
                    return true;
                });
            }
        }

        /// <summary>
        /// Un annullo di Posware storna uno scontrino gia' importato: le sue righe si riscrivono sotto una
        /// nuova testata con gli importi di segno opposto.
        /// </summary>
        private bool scriviAnnulloPosware(CashBarrierModel cash, string cassa, PoswareTransazione t, string ticketNo)
        {
            // Without a referred number there is no receipt to reverse; a warning keyed by the
            // ticket is logged and the void is not marked as imported.
            if (t.NumeroRiferito == null)
            {
                avvisoPosware("annullo" + ticketNo,
                    $"Posware: annullo {ticketNo} senza lo scontrino a cui si riferisce, ignorato.");
                return false;
            }

            // The original key uses DataRiferita when it has text, else the void's own date.
            var originale = ticketPosware(string.IsNullOrEmpty(t.DataRiferita) ? t.Data : t.DataRiferita, cassa,
                t.NumeroRiferito.Value);
            var adesso = DateTime.Now.Ticks;
            var quando = t.DataOra.Ticks;
            using (var db = _dbPosware(false))
            {
                // Only a header already stored for this till can be reversed; the void writes
                // nothing if it is missing.
                var testata = db.DocumentLines.AsNoTracking().FirstOrDefault(w =>
                    w.CashId == cash.ID && w.LineType == (int) DocumentLineType.TicketHeader &&
                    w.TicketNo == originale);
                if (testata == null)
                {
                    avvisoPosware("annullo" + ticketNo,
                        $"Posware: annullo {ticketNo} dello scontrino {originale}, che non e' tra quelli importati: ignorato.");
                    return false;
                }

                // The original lines are read through their link to the header before the
                // transaction starts.
                var righe = db.DocumentLines.AsNoTracking()
                    .Where(w => w.DocLineTicketId == testata.ID).ToArray();

                return DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                {
                    // The reversal goes into the sales document of the void's own date, not the
                    // original's.
                    var mainDoc = getOrAddSellDoc(db, t.DataOra.Date.Ticks, cash._WarehouseId.Value,
                        CreatoDaPosware, adesso);
                    var annullate = new List<DocumentLines>();
                    foreach (var originaleRiga in righe)
                    {
                        // Le righe senza articolo, di sconto e di differenza cassa mantengono il tipo:
                        // basta il totale di segno opposto a stornarle.
                        var tipo = originaleRiga.LineType.ToEnum<DocumentLineType>();
                        // Sales and returns swap their types so the reversal moves stock back;
                        // lines without an item become AnyObject.
                        switch (tipo)
                        {
                            case DocumentLineType.SaleBill:
                                tipo = originaleRiga.ItemId != null
                                    ? DocumentLineType.ReturnItem
                                    : DocumentLineType.AnyObject;
                                break;
                            case DocumentLineType.ReturnItem:
                            case DocumentLineType.SaleBillCreditAmmont:
                                tipo = originaleRiga.ItemId != null
                                    ? DocumentLineType.SaleBill
                                    : DocumentLineType.AnyObject;
                                break;
                            // These types keep their type; the opposite sign alone reverses them.
                            case DocumentLineType.AnyObject:
                            case DocumentLineType.CashDifference:
                            case DocumentLineType.TicketDiscount:
                                break;
                            // Lines of any other type are not copied into the reversal.
                            default:
                                continue;
                        }

                        // Amounts and cost are negated while quantity and unit prices are kept as
                        // they were; the line takes the void's ticket number and time.
                        annullate.Add(new DocumentLines
                        {
                            CashId = cash.ID,
                            Description = originaleRiga.Description,
                            DocumentId = mainDoc.ID,
                            ItemId = originaleRiga.ItemId,
                            LineType = tipo.ToInt(),
                            Quantity = originaleRiga.Quantity,
                            TicketNo = ticketNo,
                            TotalCost = -originaleRiga.TotalCost,
                            TotalLine = -originaleRiga.TotalLine,
                            TotalLineNoVat = -originaleRiga.TotalLineNoVat,
                            VatValue = originaleRiga.VatValue,
                            DateTimeTicket = quando,
                            Info = originaleRiga.Info,
                            CreatedBy = CreatoDaPosware,
                            CreationDate = adesso,
                            UpdateBy = CreatoDaPosware,
                            UpdateDate = adesso,
                            FidelityCard = originaleRiga.FidelityCard,
                            TotalDiscount = -originaleRiga.TotalDiscount,
                            BaseUnitPrice = originaleRiga.BaseUnitPrice,
                            DiscountApplyed = originaleRiga.DiscountApplyed,
                            PriceUnit = originaleRiga.PriceUnit,
                        });
                    }

                    // The new header negates the original header's payments and totals, treating
                    // missing payments as zero, and counts only the copied lines.
                    var testataInversa = new DocumentLines
                    {
                        CashId = cash.ID,
                        Closed = false,
                        Confirmed = false,
                        CreatedBy = CreatoDaPosware,
                        CreationDate = adesso,
                        UpdateBy = CreatoDaPosware,
                        UpdateDate = adesso,
                        DateTimeTicket = quando,
                        DocumentId = mainDoc.ID,
                        Description = "Ticket Header",
                        LineType = DocumentLineType.TicketHeader.ToInt(),
                        TotalDiscount = -testata.TotalDiscount,
                        PaymentCash = -testata.PaymentCash.GetValueOrDefault(),
                        PaymentPos = -testata.PaymentPos.GetValueOrDefault(),
                        PaymentBankCheck = -testata.PaymentBankCheck.GetValueOrDefault(),
                        PaymentFidelity = -testata.PaymentFidelity.GetValueOrDefault(),
                        PaymentTicket = -testata.PaymentTicket.GetValueOrDefault(),
                        Credits = -testata.Credits.GetValueOrDefault(),
                        TicketNo = ticketNo,
                        TotalLineNoVat = -testata.TotalLineNoVat,
                        TotalLine = -testata.TotalLine,
                        TotalItemTicket = -testata.TotalItemTicket.GetValueOrDefault(),
                        TotalRowTicket = annullate.Count,
                        TotalTicketInvoice = 0,
                        Quotations = 0,
                        FidelityCard = testata.FidelityCard,
                        Info = "Annullo Posware dello scontrino " + originale,
                    };
                    // As for receipts, the header is inserted first so its ID can link the
                    // reversed lines before their bulk insert.
                    db.DocumentLines.SingleInsert(testataInversa);
                    foreach (var l in annullate) l.DocLineTicketId = testataInversa.ID;
                    db.DocumentLines.BulkInsert(annullate);
                    aggiornaDocumentoPosware(db, mainDoc, testataInversa);
                    return true;
                });
            }
        }

        // Riga descrittiva del ticket (sconto totale, rettifica di cassa).
        private static DocumentLines rigaPosware(Documents mainDoc, CashBarrierModel cash, string ticketNo,
            long quando, long adesso, string fidelityCard, DocumentLineType tipo, string descrizione, double totale) =>
            new DocumentLines
            {
                CashId = cash.ID,
                Description = descrizione,
                DocumentId = mainDoc.ID,
                ItemId = null,
                LineType = tipo.ToInt(),
                PriceUnit = 0,
                Quantity = 1,
                TicketNo = ticketNo,
                TotalCost = 0,
                TotalDiscount = 0,
                TotalLine = Math.Round(totale, 2),
                TotalLineNoVat = 0,
                VatValue = 0,
                DateTimeTicket = quando,
                Info = "",
                CreatedBy = CreatoDaPosware,
                CreationDate = adesso,
                UpdateBy = CreatoDaPosware,
                UpdateDate = adesso,
                FidelityCard = fidelityCard,
            };
    }
}
