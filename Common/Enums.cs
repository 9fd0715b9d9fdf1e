namespace Common
{
    public static class MyCRMConstants
    {
        /// <summary>Documents.Type of a sell document.</summary>
        public const int DocTypeVenduto = 1;
    }
}

namespace Common.Enum
{
    public enum MsgType { Package, Alert }

    public enum MsgSubType
    {
        BalanceInsert,
        BalanceDelete,
        ServerConfigUpdate,
        // The same message under the name the sell manager uses.
        ServerConfigUpdated = ServerConfigUpdate,
        CashBarrierUpdated,
        CashBarrierRemoved
    }

    /// <summary>Balances.TypeOperation; the same values as DbManager.Enum.BalanceEnum.TBalanceTypeOperation.</summary>
    public enum TypeOperation : byte { Standalone = 0, Pc = 1 }

    public enum BalanceBrand { Omega = 1, Bizerba = 2, Hiper = 3 }

    public enum Priority { Info, Normal, Relevant, Error }

    public enum ServerType { Server = 0, Slave, SlaveCloud, Instandby }

    /// <summary>Balances.State and CashBarrier.State; 0 is a device never checked.</summary>
    public enum State { Connected = 1, Disconnected = 2, Online = 3, Offline = 4 }

    public enum CashType { NerpCash = 0, Posware = 1 }

    public enum SellImportType { NerpCash = 0, Posware = 1 }

    /// <summary>Line types of a till ticket; they share DocumentLines.LineType with DocumentLineType.</summary>
    public enum ItemLineType { Normal = DocumentLineType.TicketHeader, Coupon = 7 }

    public enum NumerationType { DocumentsClientSell = 1 }

    public enum DocumentLineType
    {
        TicketHeader = 0,
        SaleBill = 1,
        ReturnItem = 2,
        SaleBillCreditAmmont = 3,
        AnyObject = 4,
        TicketDiscount = 5,
        CashDifference = 6
    }
}
