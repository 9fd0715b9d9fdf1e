/*
 * Resets the expiry and consumption flags on coupons and gift cards, using the current time and
 * spent amounts, through bulk updates run directly in the database. Each method runs its updates
 * in order, so a later statement sees rows changed by an earlier one.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using DbManager.DbOperatons;
using Z.EntityFramework.Extensions;

namespace Server.SF_SellManager
{
    public partial class SellManager : Common.FunctionsHelper.ServerFunction
    {
        #region COUPON

        public void ConsumeCouponCart()
        {
            using var db = new DatabaseEntities(true, 180);
            // One tick timestamp serves every date test and UpdateDate, and a null Consumed or
            // Expired flag counts as false.
            var now = DateTime.Now.Ticks;
            db.Coupons.AsNoTracking().Where(w => !(w.Consumed ?? false) && (w.Expired ?? false) && w.ValidTo > now && w.ValidFrom < now).UpdateFromQuery(u => new Coupons() { Expired = false, UpdateDate = now }); //scadute devo riattivare
            db.Coupons.AsNoTracking().Where(w => !(w.Consumed ?? false) && !(w.Expired ?? false) && w.ValidTo < now).UpdateFromQuery(u => new Coupons() { Consumed = false, Expired = true, UpdateDate = now }); //scadute per data disattivo
            // This runs after reactivation, so a coupon reopened above whose Value equals
            // ValueConsumed is marked consumed here.
            db.Coupons.AsNoTracking().Where(w => !(w.Consumed ?? false) && !(w.Expired ?? false) && w.Value == w.ValueConsumed).UpdateFromQuery(u => new Coupons() { Consumed = true, UpdateDate = now }); //buoni a valore azzerato
        }

        #endregion

        #region GIFTCARD

        public void GiftCardManagerCloseAllGift()
        {
            using var db = new DatabaseEntities(true, 180);
            var now = DateTime.Now.Ticks;
            // The comparisons are strict, so a card whose ValidityTo equals now is neither
            // reactivated nor expired.
            db.GiftCards.AsNoTracking().Where(w => !w.Closed && w.Expired && w.ValidityTo > now && w.ValidityFrom < now).UpdateFromQuery(u => new GiftCards() { Expired = false, UpdateDate = now }); //scadute devo riattivare
            db.GiftCards.AsNoTracking().Where(w => !w.Closed && !w.Expired && w.ValidityTo < now).UpdateFromQuery(u => new GiftCards() { Closed = false, Expired = true, UpdateDate = now });//scadute per data disattivo
            db.GiftCards.AsNoTracking().Where(w => !w.Closed && !w.Expired && w.Amount == w.Spent).UpdateFromQuery(u => new GiftCards() { Closed = true, UpdateDate = now });//buoni a valore azzerato
            // Reopens closed cards that are inside their validity window and have Amount above
            // Spent, and clears Expired as well.
            db.GiftCards.AsNoTracking().Where(w => w.Closed && w.ValidityTo > now && w.ValidityFrom < now && w.Amount > w.Spent).UpdateFromQuery(u => new GiftCards() { Closed = false, Expired = false, UpdateDate = now });
        }

        #endregion
    }
}
