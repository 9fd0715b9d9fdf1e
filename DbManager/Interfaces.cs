/*
 * Contracts for the server's data access: events, server configuration, scales and their bags,
 * registers, documents and numbering. Callers get implementations through DbManager.Instance and
 * talk to the database only through these methods.
 */
using System.Collections.Generic;
using Common.Enum;
using Common.Model;
using Common.Model.Filter;

namespace DbManager.Interfaces
{
    public interface IDbEvents
    {
        void AddOrUpdateEvent(EventModel model);
    }

    public interface IDbServerConfig
    {
        ServerConfigModel GetServerConfig();
    }

    public interface IDbBalances
    {
        IEnumerable<BalanceModel> GetBalanceModels(BalancesFilter filter);

        /// <summary>False when the rows could not be written.</summary>
        bool InsertBag(BagModel[] bags);
    }

    public interface IDbCashBarrier
    {
        IEnumerable<CashBarrierModel> GetCashBarrierModels(CashBarrierFilter filter);
    }

    public interface IDbDocuments
    {
        DocumentsModel GetDocument(long id, bool full);

        void ConfirmedDocument(DocumentsModel document, bool confirm);
    }

    public interface IDbItems
    {
    }

    public interface IDbNumerations
    {
        /// <summary>
        /// daySellDocument calls this with DocumentsClientSell and uses GetNumerationCode on the
        /// result as a new sell document's Code.
        /// </summary>
        NumerationsModel TakeValue(NumerationType type);
    }
}
