/*
 * Reads the Posware tills' sales log from MySQL and turns it into transactions. GiorniLog lists a
 * till's days, LeggiLog pages one day's records after a given progressivo, and Transazioni groups
 * them into transactions. Transazioni moves its avanti argument to the last F record, so a caller
 * can pass that value back as dopo to resume after the last closed transaction. PoswarePagamenti
 * maps till payment codes to destinations from configuration, and PoswareManutenzioni reads
 * weighed codes through PluHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using MySqlConnector;
using StandardHelper.Helper;

namespace DbManager.Posware
{
    /// <summary>
    /// The Posware tills' sales log, table log(cassa, giorno, progressivo, record) of the database that the
    /// app.config key "PoswareMySql" names; progressivo is zero-padded, so its text order is the log order.
    /// </summary>
    public static class PoswareMySql
    {
        /// <summary>
        /// Read from AppSettings at every use; Configurato is false when the key is missing or
        /// blank.
        /// </summary>
        private static string connectionString => ConfigurationManager.AppSettings["PoswareMySql"];

        public static bool Configurato => !string.IsNullOrWhiteSpace(connectionString);

        /// <summary>The key "PoswareVenditeDal" (yyyy-MM-dd): the first day to import when nothing was imported yet.</summary>
        public static DateTime? VenditeDal =>
            DateTime.TryParseExact(ConfigurationManager.AppSettings["PoswareVenditeDal"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dal)
                ? dal : (DateTime?)null;

        /// <summary>The till's log days (yyyyMMdd) from dal, up to al when given, ascending.</summary>
        public static IEnumerable<string> GiorniLog(string cassa, string dal, string al) =>
            leggi("SELECT DISTINCT giorno FROM log WHERE cassa = @cassa AND giorno >= @dal AND (@al IS NULL OR giorno <= @al) ORDER BY giorno",
                r => r.GetString(0), ("@cassa", cassa), ("@dal", dal), ("@al", al));

        /// <summary>Up to quanti records of the day after progressivo dopo (from the start when null), up to al when given, ascending.</summary>
        public static IReadOnlyList<PoswareRecord> LeggiLog(string cassa, string giorno, string dopo, int quanti, string al) =>
            leggi("SELECT cassa, giorno, progressivo, record FROM log WHERE cassa = @cassa AND giorno = @giorno AND (@dopo IS NULL OR progressivo > @dopo) " +
                  "AND (@al IS NULL OR progressivo <= @al) ORDER BY progressivo LIMIT @quanti",
                r => new PoswareRecord { Cassa = r.GetString(0), Giorno = r.GetString(1), Progressivo = r.GetString(2), Record = r.GetString(3) },
                ("@cassa", cassa), ("@giorno", giorno), ("@dopo", dopo), ("@al", al), ("@quanti", quanti));

        /// <summary>
        /// Opens a new connection for each call and loads every row into a list before the reader
        /// and connection are disposed, so callers never hold an open reader.
        /// </summary>
        private static List<T> leggi<T>(string sql, Func<MySqlDataReader, T> riga, params (string nome, object valore)[] parametri)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                // A null value is bound as DBNull, so the query's "@x IS NULL OR ..." clauses
                // switch that filter off when dopo or al is not given.
                foreach (var p in parametri) command.Parameters.AddWithValue(p.nome, p.valore ?? DBNull.Value);
                connection.Open();
                var result = new List<T>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(riga(reader));
                return result;
            }
        }
    }

    /// <summary>
    /// One row of the log table; all four columns are read as strings, so progressivo compares as
    /// text.
    /// </summary>
    public class PoswareRecord
    {
        public string Cassa { get; set; }
        public string Giorno { get; set; }
        public string Progressivo { get; set; }
        public string Record { get; set; }
    }

    /// <summary>
    /// The log's record format, '|'-separated with '.' decimals:
    /// H|tipo|numero|numeroFiscale|yyyyMMdd|HHmmss|flags(A,T,S)|fidelity|numeroRiferito|dataRiferita,
    /// R|tipoRiga|codice|reparto|descrizione|quantita|totale|sconto|codiceIva|flags(R,S), D|codice|sconto,
    /// P|tipo|importo|flags(A), F|totale|articoliVenduti.
    /// </summary>
    public static class PoswareTracciato
    {
        /// <summary>The transactions closed by an F record; avanti becomes the progressivo of the last F, so an unfinished transaction is read again from there.</summary>
        public static IEnumerable<PoswareTransazione> Transazioni(IReadOnlyList<PoswareRecord> record, ref string avanti)
        {
            var result = new List<PoswareTransazione>();
            PoswareTransazione t = null;
            foreach (var r in record)
            {
                // Trailing empty fields may be missing, and campo returns "" for them. That lets
                // short records take the defaults below; a required number that is empty or
                // non-numeric throws FormatException.
                var c = r.Record.Split('|');
                string campo(int i) => i < c.Length ? c[i].Trim() : "";
                switch (campo(0))
                {
                    // A new H record replaces any transaction still open, so an open one without
                    // its F is never returned. Example of the flags field: "AT" sets Annullata and
                    // Training and leaves Sospesa false.
                    case "H":
                        t = new PoswareTransazione
                        {
                            Cassa = r.Cassa,
                            Data = r.Giorno,
                            TipoTransazione = campo(1),
                            Numero = int.Parse(campo(2), CultureInfo.InvariantCulture),
                            NumeroFiscale = campo(3),
                            DataOra = DateTime.ParseExact(campo(4) + campo(5), "yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                            Annullata = campo(6).Contains('A'),
                            Training = campo(6).Contains('T'),
                            Sospesa = campo(6).Contains('S'),
                            Fidelity = campo(7),
                            NumeroRiferito = int.TryParse(campo(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var riferito) ? riferito : (int?)null,
                            DataRiferita = campo(9).Length > 0 ? campo(9) : null
                        };
                        break;
                    // Line, discount and payment records that come before any H are skipped
                    // through t?., and an empty Reparto or CodiceIva gives 0.
                    case "R":
                        t?.Righe.Add(new PoswareRiga
                        {
                            TipoRiga = campo(1),
                            Codice = campo(2),
                            Reparto = campo(3).Length > 0 ? int.Parse(campo(3), CultureInfo.InvariantCulture) : 0,
                            Descrizione = campo(4),
                            Quantita = importo(campo(5)),
                            Totale = importo(campo(6)),
                            Sconto = importo(campo(7)),
                            CodiceIva = campo(8).Length > 0 ? int.Parse(campo(8), CultureInfo.InvariantCulture) : 0,
                            Reso = campo(9).Contains('R'),
                            Stornata = campo(9).Contains('S')
                        });
                        break;
                    case "D":
                        t?.ScontiArticolo.Add(new PoswareScontoArticolo { Codice = campo(1), Sconto = importo(campo(2)) });
                        break;
                    case "P":
                        t?.Pagamenti.Add(new PoswarePagamento
                        {
                            Tipo = int.Parse(campo(1), CultureInfo.InvariantCulture),
                            Importo = importo(campo(2)),
                            Annullato = campo(3).Contains('A')
                        });
                        break;
                    // avanti moves even for an F with no open transaction. Example: records 001 H,
                    // 002 R, 003 F, 004 H, 005 R give one transaction and avanti "003"; the next
                    // read after 003 finds the H at 004 again.
                    case "F":
                        if (t != null)
                        {
                            t.Totale = importo(campo(1));
                            t.ArticoliVenduti = campo(2).Length > 0 ? int.Parse(campo(2), CultureInfo.InvariantCulture) : 0;
                            result.Add(t);
                            t = null;
                        }

                        avanti = r.Progressivo;
                        break;
                }
            }

            // Records after the last F are not returned; they are read again on the next call.
            return result;
        }

        /// <summary>The code without its leading zeros.</summary>
        public static string SenzaZeri(string codice) => (codice ?? "").TrimStart('0');

        /// <summary>
        /// An empty field counts as 0. NumberStyles.Number with the invariant culture accepts a
        /// sign, spaces and ',' thousands separators, so "1,234.50" gives 1234.50.
        /// </summary>
        private static decimal importo(string testo) =>
            testo.Length > 0 ? decimal.Parse(testo, NumberStyles.Number, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// The three lists start empty, so Transazioni can add to them without null checks.
    /// </summary>
    public class PoswareTransazione
    {
        public string Cassa { get; set; }
        /// <summary>The log day (yyyyMMdd) the transaction was read from.</summary>
        public string Data { get; set; }
        public string TipoTransazione { get; set; }
        public int Numero { get; set; }
        public string NumeroFiscale { get; set; }
        public DateTime DataOra { get; set; }
        public bool Annullata { get; set; }
        public bool Training { get; set; }
        public bool Sospesa { get; set; }
        public string Fidelity { get; set; }
        public int? NumeroRiferito { get; set; }
        public string DataRiferita { get; set; }
        public List<PoswareRiga> Righe { get; set; } = new List<PoswareRiga>();
        public List<PoswareScontoArticolo> ScontiArticolo { get; set; } = new List<PoswareScontoArticolo>();
        public List<PoswarePagamento> Pagamenti { get; set; } = new List<PoswarePagamento>();
        public decimal Totale { get; set; }
        public int ArticoliVenduti { get; set; }
    }

    public class PoswareRiga
    {
        /// <summary>"V" item, "R" department.</summary>
        public string TipoRiga { get; set; }
        public string Codice { get; set; }
        public int Reparto { get; set; }
        public string Descrizione { get; set; }
        public decimal Quantita { get; set; }
        public decimal Totale { get; set; }
        public decimal Sconto { get; set; }
        /// <summary>VAT percentage.</summary>
        public int CodiceIva { get; set; }
        public bool Reso { get; set; }
        public bool Stornata { get; set; }
    }

    public class PoswareScontoArticolo
    {
        public string Codice { get; set; }
        public decimal Sconto { get; set; }
    }

    public class PoswarePagamento
    {
        public int Tipo { get; set; }
        public decimal Importo { get; set; }
        public bool Annullato { get; set; }
    }

    /// <summary>
    /// Leggi matches these names case-insensitively against the configured destinations.
    /// </summary>
    public enum PoswareDestinazionePagamento { Pos, Contanti, Ticket, Assegno, Credito, Fidelity, PremiFedelta }

    public static class PoswarePagamenti
    {
        /// <summary>The key "PoswarePagamenti", "code=Destination;...": entries that are not a code and a destination's name go to errori.</summary>
        public static Dictionary<int, PoswareDestinazionePagamento> Leggi(out List<string> errori)
        {
            errori = new List<string>();
            var pagamenti = new Dictionary<int, PoswareDestinazionePagamento>();
            foreach (var voce in (ConfigurationManager.AppSettings["PoswarePagamenti"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parti = voce.Split('=', StringSplitOptions.TrimEntries);
                // The configured text is matched to an exact enum name first, so Enum.Parse below
                // always receives a valid name.
                var nome = parti.Length == 2 ? System.Enum.GetNames(typeof(PoswareDestinazionePagamento)).FirstOrDefault(n => string.Equals(n, parti[1], StringComparison.OrdinalIgnoreCase)) : null;
                if (nome != null && int.TryParse(parti[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var codice))
                    pagamenti[codice] = System.Enum.Parse<PoswareDestinazionePagamento>(nome);
                else
                    errori.Add(voce);
            }

            return pagamenti;
        }
    }

    /// <summary>Scale masks for the weighed codes, read with the same rules as the scales' bag import (PluHelper).</summary>
    public static class PoswareManutenzioni
    {
        /// <summary>
        /// A blank mask gives null, as ScaleMaskReader asserts.
        /// </summary>
        public static string LeggiMascheraBilancia(string mask) => PluHelper.NormalizeMask(mask);

        public static bool LeggiPlu(string maschera, string codice, ref int gruppo, ref int plu)
        {
            // On failure gruppo and plu keep their incoming values; the price that ReadMask
            // returns is discarded.
            if (!PluHelper.ReadMask(maschera, codice, out var g, out var p, out _)) return false;
            gruppo = g;
            plu = p;
            return true;
        }
    }

    public static class PoswareEnum
    {
        /// <summary>Barcodes.Type.</summary>
        public enum TipoVendita : byte { Normale = 0, Pesata = 1, PesataCommerciale = 2 }
    }
}
