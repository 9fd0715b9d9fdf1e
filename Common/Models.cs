/*
 * Plain data carriers passed between server functions and the database services, plus the message
 * envelope the pipe delivers. A MsgModels pairs a sender, a type and a subtype with an untyped
 * payload. A receiver tests the subtype with CheckTypes, then unpacks the payload with
 * TryGetModel. The other models mirror database rows, with enum-typed fields in place of the
 * stored integers. The filter classes narrow what the service queries return.
 */
using System;
using Common.Enum;
using Common.FunctionsHelper;

namespace Common.Model
{
    public class MsgModels
    {
        /// <summary>
        /// Sender lets ServerPipe.Send skip the function that posted the message.
        /// </summary>
        public MsgModels(ServerFunction sender, MsgType type, MsgSubType subType, object model)
        {
            Sender = sender;
            Type = type;
            SubType = subType;
            Model = model;
        }

        public ServerFunction Sender { get; }
        public MsgType Type { get; }
        public MsgSubType SubType { get; }
        public object Model { get; }

        public bool CheckTypes(MsgSubType subType) => SubType == subType;

        /// <summary>
        /// Uses a type pattern, so it fails when Model is null or of an unrelated type, while a
        /// derived type still matches T. On failure the out value is default(T), which is null for
        /// classes.
        /// </summary>
        public bool TryGetModel<T>(out T model)
        {
            if (Model is T m)
            {
                model = m;
                return true;
            }

            model = default;
            return false;
        }
    }

    public class ServerConfigModel
    {
        public ServerType ServerType { get; set; }
        public bool SellImport { get; set; }
        public SellImportType SellImportType { get; set; }
        public bool AutoCloseSellDocument { get; set; }
    }

    public class WarehouseModel
    {
        public long ID { get; set; }
        /// <summary>
        /// Null when the warehouse row has no ServerSlaveID.
        /// </summary>
        public long? ServerSlaveId { get; set; }
    }

    public class BalanceModel
    {
        public long ID { get; set; }
        public string Balance { get; set; }
        public string IpBalance { get; set; }
        public BalanceBrand BalanceBrand { get; set; }
        public int BalanceGroup { get; set; }
        public TypeOperation TypeOperation { get; set; }
        public string PathBag { get; set; }
        public string Mask { get; set; }
        public string MaskOnBag { get; set; }
        public bool Active { get; set; }
        public bool SlaveBalance { get; set; }
        /// <summary>
        /// Filled from a nullable column, so a scale whose State is null reads as 0, which matches
        /// no named member.
        /// </summary>
        public State State { get; set; }
        public WarehouseModel Warehouse { get; set; }
    }

    public class BarcodeParseResult
    {
        public bool Result { get; set; }
        public bool IsPlu { get; set; }
        public int? Plu { get; set; }
        public int? Price { get; set; }
    }

    public class BagModel
    {
        public int BagNo { get; set; }
        public long BalanceID { get; set; }
        public int BalanceGroup { get; set; }
        public int Plu { get; set; }
        /// <summary>
        /// Copied unchanged into Bags.Price by DbBalances.InsertBag.
        /// </summary>
        public double Price { get; set; }
        public int Multiplier { get; set; }
        public int Line { get; set; }
    }

    public class EventModel
    {
        /// <summary>0 for a new event; set, the event with this ID is updated.</summary>
        public long ID { get; set; }
        public string HeaderKey { get; set; }
        public string[] HeaderParams { get; set; }
        public string BodyKey { get; set; }
        public string[] BodyParams { get; set; }
        public Priority Priority { get; set; }
        public bool Checked { get; set; }
        /// <summary>
        /// Stored as ticks in Events.Timestamp, so its DateTimeKind does not survive the round
        /// trip.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    public class CashBarrierModel
    {
        public long ID { get; set; }
        public string CashName { get; set; }
        public CashType CashType { get; set; }
        public int CashCode { get; set; }
        /// <summary>"host" or "host:port".</summary>
        public string Address { get; set; }
        public bool Enabled { get; set; }
        public State State { get; set; }
        /// <summary>
        /// Copied from the register row's WarehouseId; Warehouse carries the same ID when that
        /// column is set, and is null when it is not.
        /// </summary>
        public long? _WarehouseId { get; set; }
        public WarehouseModel Warehouse { get; set; }
    }

    public class DocumentsModel
    {
        public long ID { get; set; }
        public string DocumentCode { get; set; }
        /// <summary>
        /// Built from the ticks held in Documents.Date.
        /// </summary>
        public DateTime Date { get; set; }
    }

    public class NumerationsModel
    {
        public NumerationType Type { get; set; }
        public string Prefix { get; set; }
        public long Number { get; set; }

        /// <summary>
        /// Prefix then number with no separator: Prefix "V" and Number 42 give "V42", and an empty
        /// prefix gives only the digits.
        /// </summary>
        public string GetNumerationCode() => $"{Prefix}{Number}";
    }
}

namespace Common.Model.Filter
{
    public class BalancesFilter
    {
        public BalancesFilter(string text)
        {
            Text = text;
        }

        /// <summary>Part of the scale's name; blank for any.</summary>
        public string Text { get; }
        /// <summary>Inactive scales too.</summary>
        public bool All { get; set; }
        public bool WithPlu { get; set; }
    }

    public class CashBarrierFilter
    {
        /// <summary>Disabled registers too.</summary>
        public bool All { get; set; }
    }
}
