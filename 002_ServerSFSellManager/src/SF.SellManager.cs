using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Common.FunctionsHelper;
using DbManager.Enum;
using DbManager.DbOperatons;
using DbManager.Posware;
using Z.EntityFramework.Extensions;
using PoswareManut = DbManager.Posware.PoswareManutenzioni;

namespace Server.SF_SellManager
{
    /// <summary>
    ///     Integrazione Posware: importa le vendite della cassa come scontrini
    ///     POS. Un documento-contenitore riceve i pagamenti e i totali di ogni
    ///     scontrino importato.
    /// </summary>
    public partial class SellManager : ServerFunction
    {
        /// <summary>
        ///     Articoli del catalogo riconosciuti per codice di vendita (barcode),
        ///     PLU della bilancia o codice interno, cache per l'intero ciclo di import.
        ///     Null se l'articolo non esiste.
        /// </summary>
        private Dictionary<string, ArticoloPosware> _articoliPosware;
        /// <summary>
        ///     Articoli-reparto senza magazzino abbinati da barcode di reparto,
        ///     cache per l'intero ciclo di import.
        /// </summary>
        private Dictionary<int, ArticoloPosware> _repartiPosware;
        /// <summary>
        ///     Bilance PosWare attive con la maschera che determina il
        ///     tracciato dei codici a peso.
        /// </summary>
        private List<BilanciaPosware> _bilancePosware;
        /// <summary>
        ///     Articoli del catalogo con categoria di cassa per codice interno,
        ///     senza zeri non significativi.
        /// </summary>
        private Dictionary<string, long> _codiciInterniPosware;

        /// <summary>
        ///     Aggiorna il documento-contenitore sommando i pagamenti e i totali
        ///     dello scontrino.
        /// </summary>
        private static void aggiornaDocumentoPosware(DatabaseEntities db, Documents mainDoc, DocumentLines docTicket)
        {
            // UpdateFromQuery issues one set-based UPDATE that adds to the values already stored,
            // so mainDoc in memory keeps its old totals. Null payments count as 0, and every
            // ticket adds one to TotalRow. For example, stored cash 12.50 plus ticket cash 3.25
            // gives 15.75, and TotalRow goes from 4 to 5.
            db.Documents
                .Where(w => w.ID == mainDoc.ID)
                .UpdateFromQuery(u => new Documents
                {
                    PaymentCash = Math.Round((u.PaymentCash ?? 0) + (docTicket.PaymentCash ?? 0), 2),
                    PaymentPos = Math.Round((u.PaymentPos ?? 0) + (docTicket.PaymentPos ?? 0), 2),
                    PaymentBankCheck = Math.Round((u.PaymentBankCheck ?? 0) + (docTicket.PaymentBankCheck ?? 0), 2),
                    PaymentFidelity = Math.Round((u.PaymentFidelity ?? 0) + (docTicket.PaymentFidelity ?? 0), 2),
                    PaymentTicket = Math.Round((u.PaymentTicket ?? 0) + (docTicket.PaymentTicket ?? 0), 2),
                    Credits = Math.Round((u.Credits ?? 0) + (docTicket.Credits ?? 0), 2),
                    TotalRow = u.TotalRow + 1,
                    TotalItems = u.TotalItems + (docTicket.TotalItemTicket ?? 0),
                    TotalDiscount = Math.Round((u.TotalDiscount + docTicket.TotalDiscount), 2),
                    TotalNoVat = Math.Round((u.TotalNoVat + docTicket.TotalLineNoVat), 2),
                    Total = Math.Round((u.Total + docTicket.TotalLine), 2),
                });
        }

        /// <summary>
        ///     Riempie i codici di vendita non ancora noti, in una sola ricerca:
        ///     il barcode esatto o quello derivato da bilancia (intero, o con
        ///     prezzo non significativo e solo peso) individua l'articolo e il suo
        ///     moltiplicatore -- il barcode generico della bilancia sta a 1 per il
        ///     prezzo unitario -- altrimenti il codice interno dell'articolo; nei
        ///     codici a peso anche il PLU registrato sulla bilancia PosWare.
        ///     Il barcode generico della bilancia vale solo se di tipo a peso.
        /// </summary>
        private void articoliPosware(DatabaseEntities db, IEnumerable<string> codici, long warehouseId)
        {
            foreach (var k in codici.Where(w => !string.IsNullOrEmpty(w)).Distinct().ToArray())
            {
                if (_articoliPosware.ContainsKey(k))
                {
                    continue;
                }

                // Null is stored before the search, so a code that ends up unresolved by any path
                // below stays null. It is not searched again in this cycle.
                _articoliPosware[k] = null;

                //barcode esatto, intero aggiustato a 8/12/13/14, prefisso del codice a peso (7 o 6 cifre)
                var candidati = new List<string> { k };
                // Padding is added only for lengths longer than the code. A 5-digit code gets all
                // four padded forms, while a 13-digit code gets only the 14-digit one.
                foreach (var len in new[] { 8, 12, 13, 14 })
                {
                    if (k.Length < len)
                    {
                        candidati.Add(k.PadLeft(len, '0'));
                    }
                }

                // A 13-digit code starting with '2' is read as a weighed code. For 2123456012345
                // the prefixes are 2123456 and 212345.
                var barePesata = k.Length == 13 && k[0] == '2';
                var pesata = barePesata ? k.Substring(0, 7) : null;
                var pesata6 = barePesata ? k.Substring(0, 6) : null;
                if (barePesata)
                {
                    candidati.Add(pesata);
                    candidati.Add(pesata6);
                }
                // Exact and padded matches are accepted with any type. The 7- or 6-digit prefixes
                // count only when their barcode is of a weighed type.
                var barcodei = db.Barcodes.AsNoTracking()
                    .Where(w => candidati.Contains(w.Barcode))
                    .Select(s => new { s.ItemId, s.Barcode, s.Multiplier, s.Type })
                    .ToArray()
                    .Where(w => !(w.Barcode == pesata || w.Barcode == pesata6) ||
                        w.Type == (byte)PoswareEnum.TipoVendita.Pesata || w.Type == (byte)PoswareEnum.TipoVendita.PesataCommerciale);
                //prima il barcode esatto, poi quello generico della bilancia
                var barcode = barcodei
                    .OrderBy(o => o.Barcode == pesata ? 1 : (o.Barcode == pesata6 ? 2 : 0))
                    .FirstOrDefault();
                long? itemId = barcode?.ItemId;
                //codice a peso senza barcode a catalogo: PLU della bilancia PosWare
                if (!itemId.HasValue && barePesata)
                {
                    itemId = articoloPluPosware(db, k);
                }

                if (!itemId.HasValue)
                {
                    // The internal code is the last fallback. It applies to weighed and
                    // non-weighed codes alike.
                    itemId = articoloCodiceInternoPosware(db, k);
                }

                if (!itemId.HasValue)
                {
                    continue;
                }

                var id = itemId.Value;
                var item = db.Items.AsNoTracking()
                    .Where(w => w.ID == id)
                    .Select(s => new { s.ID, s.Description, s.Type })
                    .FirstOrDefault();
                // If the barcode or PLU points to a missing item, the cached entry stays null.
                if (item == null)
                {
                    continue;
                }

                //il moltiplicatore segue solo il barcode esatto che ne dichiara uno maggiore di 1
                _articoliPosware[k] = new ArticoloPosware
                {
                    ItemId = item.ID,
                    Descrizione = item.Description,
                    Moltiplicatore = (barcode != null && barcode.Barcode != pesata && barcode.Barcode != pesata6 && barcode.Multiplier > 1) ? barcode.Multiplier : 1,
                    CostoUnitario = costoUnitarioPosware(db, item.ID, item.Type, warehouseId),
                };
            }
        }

        /// <summary>
        ///     Riempie i reparti (barcode di reparto) non ancora noti: l'articolo
        ///     di vendita senza magazzino da usare per le vendite a reparto.
        /// </summary>
        private void articoliRepartoPosware(DatabaseEntities db, IEnumerable<int> reparti, long warehouseId)
        {
            foreach (var reparto in reparti.Distinct().ToArray())
            {
                if (_repartiPosware.ContainsKey(reparto))
                {
                    continue;
                }

                var codice = reparto.ToString(CultureInfo.InvariantCulture);
                // When several sell articles share the department barcode, the lowest item ID is
                // chosen.
                var item = db.Barcodes.AsNoTracking()
                    .Where(w => w.Barcode == codice && w.Items.Type == (byte)ItemEnum.EnumItemTypes.SellArticle)
                    .OrderBy(o => o.ItemId)
                    .Select(s => new { s.Items.ID, s.Items.Description, s.Items.Type })
                    .FirstOrDefault();
                if (item == null)
                {
                    // Caching null means the warning for this department is raised only once per
                    // cycle.
                    _repartiPosware[reparto] = null;
                    avvisoPosware($"reparto{reparto}",
                        $"Posware: nessun articolo di vendita senza magazzino col barcode {codice} per il reparto {reparto}, vendite a reparto importate libere.");
                    continue;
                }

                _repartiPosware[reparto] = new ArticoloPosware
                {
                    ItemId = item.ID,
                    Descrizione = item.Description,
                    Moltiplicatore = 1,
                    CostoUnitario = costoUnitarioPosware(db, item.ID, item.Type, warehouseId),
                };
            }
        }

        /// <summary>
        ///     Riconosce il codice a peso come PLU registrato sulle bilance PosWare
        ///     attive e restituisce l'articolo abbinato al PLU.
        /// </summary>
        private long? articoloPluPosware(DatabaseEntities db, string codice)
        {
            if (_bilancePosware == null)
            {
                // The balances are loaded once per cycle. Operation type D reads the bag mask
                // instead of the normal mask.
                _bilancePosware = db.Balances.AsNoTracking()
                    .Where(w => w.Active)
                    .Select(s => new { s.ID, s.BalanceGroup, s.TypeOperation, s.Mask, s.MaskOnBag })
                    .ToArray()
                    .Select(s => new BilanciaPosware
                    {
                        ID = s.ID,
                        Maschera = PoswareManut.LeggiMascheraBilancia(s.TypeOperation == (byte)BalanceEnum.TBalanceTypeOperation.D ? s.MaskOnBag : s.Mask),
                        Gruppo = s.BalanceGroup,
                    })
                    .ToList();
            }

            // The first active balance whose mask reads the code with its own group decides the
            // result. If its PLU table has no item, null is returned without trying later
            // balances.
            var gruppo = 0;
            foreach (var b in _bilancePosware)
            {
                var plu = 0;
                if (!PoswareManut.LeggiPlu(b.Maschera, codice, ref gruppo, ref plu) || gruppo != b.Gruppo)
                {
                    continue;
                }

                //articolo abbinato al PLU sulla bilancia
                var itemId = db.PLUTable.AsNoTracking()
                    .Where(w => w.BalanceID == b.ID && w.PLU == plu)
                    .Select(s => s.ItemID)
                    .FirstOrDefault();
                // FirstOrDefault yields 0 when there is no PLU row, so any value of 0 or less
                // means no item.
                return itemId <= 0 ? (long?)null : itemId;
            }

            return null;
        }

        /// <summary>
        ///     Riconosce il codice come codice interno dell'articolo, senza zeri non
        ///     significativi, e restituisce la chiave del catalogo.
        /// </summary>
        private long? articoloCodiceInternoPosware(DatabaseEntities db, string codice)
        {
            if (_codiciInterniPosware == null)
            {
                _codiciInterniPosware = new Dictionary<string, long>();
                // The items are ordered by ID, so when several internal codes reduce to the same
                // key, the lowest ID wins.
                foreach (var item in db.Items.AsNoTracking()
                    .Where(w => w.CashCategory != null)
                    .Select(s => new { s.ID, s.ItemCode })
                    .OrderBy(o => o.ID)
                    .ToArray())
                {
                    var senzaZeri = PoswareTracciato.SenzaZeri((item.ItemCode ?? "").Trim());
                    // Codes that are empty after stripping are never indexed.
                    if (senzaZeri.Length > 0 && !_codiciInterniPosware.ContainsKey(senzaZeri))
                    {
                        _codiciInterniPosware[senzaZeri] = item.ID;
                    }
                }
            }

            long itemId;
            return _codiciInterniPosware.TryGetValue(PoswareTracciato.SenzaZeri(codice), out itemId) ? (long?)itemId : null;
        }

        /// <summary>
        ///     1 per le vendite, -1 per i resi (salvo nota di credito); le righe
        ///     stornate invertono il segno.
        /// </summary>
        private static double versoPosware(PoswareRiga r, bool notaCredito)
        {
            // The XOR makes a cancelled line flip the sign. A cancelled sale gives -1. A cancelled
            // return outside a credit note gives +1. A return inside a credit note gives +1, or -1
            // if it is cancelled.
            return (r.Reso && !notaCredito) ^ r.Stornata ? -1 : 1;
        }
    }
}
