using System.Collections.Generic;
using System.Linq;
using DbCashManager;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace Server.SF_SellManager
{
    public partial class SellManager
    {
        /// <summary>The till's ticket IDs above the last one imported, ascending.</summary>
        private long[] getEsistingOpID(NerpCashEntities cashDb, long maxTicketID) =>
            cashDb.Tickets.AsNoTracking().Where(w => w.ID > maxTicketID).OrderBy(o => o.ID).Select(s => s.ID).ToArray();

        /// <summary>All the till's ticket IDs, ascending, for a register with nothing imported yet.</summary>
        private long[] getStartTicketIds(NerpCashEntities cashDb) =>
            cashDb.Tickets.AsNoTracking().OrderBy(o => o.ID).Select(s => s.ID).ToArray();

        /// <summary>
        /// The VAT of a ticket from its lines' VAT IDs: null for none, the ID for one, else a Vats row
        /// marked fake that stands for that mix (its Description lists the IDs), added the first time.
        /// </summary>
        private long? getOrAddFakeVatID(DatabaseEntities db, IEnumerable<long> taxVatIDs)
        {
            var ids = taxVatIDs.Distinct().OrderBy(o => o).ToArray();
            if (ids.Length <= 1) return ids.Length == 0 ? (long?)null : ids[0];

            var description = string.Join("+", ids);
            var vat = db.Vats.FirstOrDefault(w => w.Fake && w.Description == description);
            if (vat == null) db.Vats.SingleInsert(vat = new Vats { Fake = true, Description = description });
            return vat.ID;
        }
    }
}
