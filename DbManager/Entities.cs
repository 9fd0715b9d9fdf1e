/*
 * Entity classes that EF Core maps to the ERP and till tables. Most date and timestamp columns are
 * long ticks, and enum values are plain integers that the services cast on reading. Navigation
 * properties marked ForeignKey join a row to its warehouse or item, and the services fill them
 * through Include. CashOperations serves both databases, and the till context ignores its three
 * ERP-only columns.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

// The rows of the ERP database (db/erp.sql): one class a table, named like it.
namespace DbManager.DbOperatons
{
    public class Events
    {
        public long ID { get; set; }
        public string HeaderKey { get; set; }
        /// <summary>
        /// The header parameters joined with "|" by DbEvents, or an empty string when there are
        /// none; BodyParams is built the same way.
        /// </summary>
        public string HeaderParams { get; set; }
        public string BodyKey { get; set; }
        public string BodyParams { get; set; }
        /// <summary>
        /// A Priority enum value stored as int.
        /// </summary>
        public int Priority { get; set; }
        public bool Checked { get; set; }
        /// <summary>
        /// DateTime ticks copied from EventModel.Timestamp.
        /// </summary>
        public long Timestamp { get; set; }
    }

    public class Warehouses
    {
        public long ID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null for a warehouse with no slave server; copied to WarehouseModel.ServerSlaveId.
        /// </summary>
        public long? ServerSlaveID { get; set; }
    }

    public class Balances
    {
        public long ID { get; set; }
        public string Balance { get; set; }
        public string IpBalance { get; set; }
        /// <summary>
        /// Cast to BalanceBrand on reading (Omega 1, Bizerba 2, Hiper 3); any other number passes
        /// through the cast as an unnamed value.
        /// </summary>
        public int BalanceBrand { get; set; }
        public int BalanceGroup { get; set; }
        /// <summary>
        /// A byte, so it casts straight to the byte-based TypeOperation enum: 0 standalone, 1 PC.
        /// </summary>
        public byte TypeOperation { get; set; }
        public string PathBag { get; set; }
        public string Mask { get; set; }
        /// <summary>
        /// Read by PluHelper.ParseBarcodeOnBag through BalanceModel; spaces and letter case do not
        /// matter, because the mask is normalised before use.
        /// </summary>
        public string MaskOnBag { get; set; }
        public bool Active { get; set; }
        public bool SlaveBalance { get; set; }
        /// <summary>
        /// Nullable; a null reads as State 0 in BalanceModel.
        /// </summary>
        public int? State { get; set; }
        public long UpdateDate { get; set; }
        /// <summary>
        /// Null for a scale with no warehouse; the Warehouses navigation and BalanceModel.Warehouse
        /// are then null too.
        /// </summary>
        public long? WarehouseId { get; set; }
        [ForeignKey(nameof(WarehouseId))] public virtual Warehouses Warehouses { get; set; }
    }

    /// <summary>
    /// DbBalances.InsertBag creates one row per BagModel, copying every field except ID.
    /// </summary>
    public class Bags
    {
        public long ID { get; set; }
        public int BagNo { get; set; }
        public long BalanceID { get; set; }
        public int BalanceGroup { get; set; }
        public int Plu { get; set; }
        public double Price { get; set; }
        public int Multiplier { get; set; }
        public int Line { get; set; }
    }

    public class CashBarrier
    {
        public long ID { get; set; }
        public string CashName { get; set; }
        public int CashType { get; set; }
        public int CashCode { get; set; }
        /// <summary>
        /// "host" or "host:port", which NerpCashEntities splits to build the till's connection
        /// string.
        /// </summary>
        public string Address { get; set; }
        public bool Enabled { get; set; }
        public int State { get; set; }
        public long UpdateDate { get; set; }
        public long? WarehouseId { get; set; }
        [ForeignKey(nameof(WarehouseId))] public virtual Warehouses Warehouses { get; set; }
    }

    public class ServerConfig
    {
        public long ID { get; set; }
        /// <summary>
        /// Cast to ServerType: 0 Server, 1 Slave, 2 SlaveCloud, 3 Instandby.
        /// </summary>
        public int ServerType { get; set; }
        public bool SellImport { get; set; }
        /// <summary>
        /// Cast to SellImportType: 0 NerpCash, 1 Posware.
        /// </summary>
        public int SellImportType { get; set; }
        public bool AutoCloseSellDocument { get; set; }
    }

    public class Numerations
    {
        public long ID { get; set; }
        /// <summary>
        /// A NumerationType value; DbNumerations locks the first row with this Type and creates one
        /// when none exists.
        /// </summary>
        public int Type { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// The last number handed out; DbNumerations increments it before returning, so the next
        /// caller gets one more.
        /// </summary>
        public long Number { get; set; }
    }

    public class Notifications
    {
        public long ID { get; set; }
        /// <summary>
        /// Set to "Documents" by MyCRMNotification, with EntityID holding the document's ID.
        /// </summary>
        public string Entity { get; set; }
        /// <summary>
        /// An EntityState value stored as int.
        /// </summary>
        public int State { get; set; }
        public long EntityID { get; set; }
        public long Timestamp { get; set; }
    }

    public class Documents
    {
        public long ID { get; set; }
        /// <summary>
        /// MyCRMConstants.DocTypeVenduto (1) marks a sell document.
        /// </summary>
        public int Type { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Ticks, turned into DocumentsModel.Date on reading.
        /// </summary>
        public long Date { get; set; }
        /// <summary>
        /// Set together with UpdateDate by DbDocuments.ConfirmedDocument through one set-based
        /// UPDATE.
        /// </summary>
        public bool Confirmed { get; set; }
        public long WarehouseId { get; set; }
        [ForeignKey(nameof(WarehouseId))] public virtual Warehouses Warehouses { get; set; }
        public double Total { get; set; }
        public double TotalCost { get; set; }
        public double Revenue { get; set; }
        public double TotalDiscount { get; set; }
        public int TotalItems { get; set; }
        public double TotalNoVat { get; set; }
        public int TotalRow { get; set; }
        public double? PaymentTicket { get; set; }
        public double? PaymentPos { get; set; }
        public double? PaymentFidelity { get; set; }
        public double? PaymentCash { get; set; }
        public double? PaymentBankCheck { get; set; }
        public double? Credits { get; set; }
        public double Quotations { get; set; }
        public double CashOut { get; set; }
        public double CashIn { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }

    public class DocumentLines
    {
        public long ID { get; set; }
        public long DocumentId { get; set; }
        public long? DocLineTicketId { get; set; }
        public long CashId { get; set; }
        /// <summary>
        /// Holds DocumentLineType values 0 to 6 or ItemLineType.Coupon (7); ItemLineType.Normal is
        /// the same 0 as TicketHeader.
        /// </summary>
        public int LineType { get; set; }
        public string TicketNo { get; set; }
        public long DateTimeTicket { get; set; }
        public string Description { get; set; }
        public long? ItemId { get; set; }
        public double Quantity { get; set; }
        public double TotalCost { get; set; }
        public double TotalLine { get; set; }
        public double TotalLineNoVat { get; set; }
        public double TotalDiscount { get; set; }
        public double VatValue { get; set; }
        /// <summary>
        /// Nullable here, unlike TicketLines.VatId on the till.
        /// </summary>
        public long? VatId { get; set; }
        public double BaseUnitPrice { get; set; }
        public string DiscountApplyed { get; set; }
        public double PriceUnit { get; set; }
        public string Info { get; set; }
        public string FidelityCard { get; set; }
        public bool Closed { get; set; }
        public bool Confirmed { get; set; }
        public double? PaymentCash { get; set; }
        public double? PaymentPos { get; set; }
        public double? PaymentBankCheck { get; set; }
        public double? PaymentFidelity { get; set; }
        public double? PaymentTicket { get; set; }
        public double? Credits { get; set; }
        public int? TotalItemTicket { get; set; }
        public int TotalRowTicket { get; set; }
        public double TotalTicketInvoice { get; set; }
        public double Quotations { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }

    /// <summary>
    /// Each row links one till ticket, given by CashID and TicketID, to one ERP document.
    /// </summary>
    public class DocumentsTickets
    {
        public long ID { get; set; }
        public long CashID { get; set; }
        public long TicketID { get; set; }
        public long DocumentID { get; set; }
    }

    public class Vats
    {
        public long ID { get; set; }
        /// <summary>
        /// For fake rows, the distinct VAT IDs in ascending order joined with "+". Lines with VAT
        /// IDs 4, 2 and 4 give "2+4", and getOrAddFakeVatID looks the row up by that text before
        /// adding one.
        /// </summary>
        public string Description { get; set; }
        /// <summary>A row that stands for a mix of VAT rates on one ticket; Description lists their IDs.</summary>
        public bool Fake { get; set; }
    }

    public class Items
    {
        public long ID { get; set; }
        public string ItemCode { get; set; }
        public string Description { get; set; }
        public byte Type { get; set; }
        public long? CashCategory { get; set; }
    }

    public class Barcodes
    {
        public long ID { get; set; }
        public string Barcode { get; set; }
        public long ItemId { get; set; }
        [ForeignKey(nameof(ItemId))] public virtual Items Items { get; set; }
        public int Multiplier { get; set; }
        public byte Type { get; set; }
    }

    public class PLUTable
    {
        public long ID { get; set; }
        /// <summary>
        /// Pairs a scale (BalanceID) and an int PLU number with an item; the PLU is the same kind
        /// of number PluHelper reads from a scale barcode.
        /// </summary>
        public long BalanceID { get; set; }
        public int PLU { get; set; }
        public long ItemID { get; set; }
    }

    public class ItemsCost
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        /// <summary>
        /// Costs are held per item and warehouse pair; ListCost may be null while AvgCost and
        /// LastCost may not.
        /// </summary>
        public long WarehouseId { get; set; }
        public double AvgCost { get; set; }
        public double LastCost { get; set; }
        public double? ListCost { get; set; }
    }

    public class BillOfMaterials
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        public long ItemIdMaterials { get; set; }
        public double Quantity { get; set; }
    }

    /// <summary>A cash operation: in the ERP (with CashID, CashOperationID, DocumentID) and on a till (without them).</summary>
    public class CashOperations
    {
        public long ID { get; set; }
        /// <summary>
        /// ERP-only, together with CashOperationID and DocumentID; NerpCashEntities ignores all
        /// three, so they stay 0 on rows read from a till.
        /// </summary>
        public long CashID { get; set; }
        public long CashOperationID { get; set; }
        public long DocumentID { get; set; }
        public int OperationType { get; set; }
        public double CashVariation { get; set; }
        public double CouponVariation { get; set; }
        public double CreditVariation { get; set; }
        public double FidelityVariation { get; set; }
        public double PosVariation { get; set; }
        public double TicketVariation { get; set; }
        public double TotalVariation { get; set; }
        public long CreationDate { get; set; }
        public string AdditionalInfo { get; set; }
        public string Operator { get; set; }
    }

    public partial class Coupons
    {
        public long ID { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Nullable; ForceExpiredCoupons selects only rows where it is false, so a null here keeps
        /// a coupon from being expired.
        /// </summary>
        public bool? Consumed { get; set; }
        /// <summary>
        /// ForceExpiredCoupons treats null as not expired and sets it to true.
        /// </summary>
        public bool? Expired { get; set; }
        /// <summary>
        /// A DateTime, unlike the tick columns around it; the till's CouponConsumed.ConsumingDate
        /// is long ticks.
        /// </summary>
        public DateTime? ConsumingDate { get; set; }
        public long CreationDate { get; set; }
        /// <summary>
        /// With 0, a coupon that has a value expires when ValidTo is strictly before the cutoff.
        /// Above 0 with a value of 0, it expires when ValidTo is up to and including the cutoff.
        /// </summary>
        public double MinTotal { get; set; }
        public long? TicketConsumer { get; set; }
        public long? TicketProducer { get; set; }
        public long? ValidFrom { get; set; }
        /// <summary>
        /// Ticks, compared with the expiry cutoff; a null ValidTo never matches it.
        /// </summary>
        public long? ValidTo { get; set; }
        /// <summary>
        /// A null Value matches neither expiry condition.
        /// </summary>
        public double? Value { get; set; }
        public double? ValueConsumed { get; set; }
        public long UpdateDate { get; set; }
    }

    public partial class GiftCards
    {
        public long ID { get; set; }
        public bool Closed { get; set; }
        public bool Expired { get; set; }
        public long? ValidityFrom { get; set; }
        /// <summary>
        /// Ticks, compared strictly before the expiry cutoff; null never expires.
        /// </summary>
        public long? ValidityTo { get; set; }
        public double Amount { get; set; }
        public double Spent { get; set; }
        public long UpdateDate { get; set; }
    }
}

// The rows of a NerpCash till's database (db/till.sql); its cash operations are DbManager.DbOperatons.CashOperations.
namespace DbCashManager
{
    public class Tickets
    {
        /// <summary>
        /// Tickets with IDs above the last imported one are read in ascending ID order, so import
        /// progress follows the ID order alone.
        /// </summary>
        public long ID { get; set; }
        /// <summary>
        /// An int here, while DocumentsTickets.CashID is a long.
        /// </summary>
        public int CashID { get; set; }
        public long Code { get; set; }
        public long Date { get; set; }
        public double Total { get; set; }
        public double TotalDiscount { get; set; }
        public int TotalItems { get; set; }
        public double? PaymentCash { get; set; }
        public double? PaymentPos { get; set; }
        public double? PaymentBankCheck { get; set; }
        public double? PaymentFidelity { get; set; }
        public double? PaymentTicket { get; set; }
        public double? Credits { get; set; }
        public string FidelityCard { get; set; }
    }

    public class TicketLines
    {
        public long ID { get; set; }
        public long TicketID { get; set; }
        /// <summary>
        /// ItemLineType values: 0 for a normal line, 7 for a coupon.
        /// </summary>
        public int LineType { get; set; }
        public long? ItemId { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
        public double PriceUnit { get; set; }
        public double TotalLine { get; set; }
        public double TotalDiscount { get; set; }
        /// <summary>
        /// Not nullable. A ticket's distinct line VAT IDs decide its VAT: a single ID is used as it
        /// is, and several map to a fake Vats row.
        /// </summary>
        public long VatId { get; set; }
        public double VatValue { get; set; }
    }

    public class CouponsToSend
    {
        public long ID { get; set; }
        public string Code { get; set; }
        public bool? Consumed { get; set; }
        /// <summary>
        /// Text here, while the ERP's Coupons.TicketProducer is a nullable long.
        /// </summary>
        public string TicketNoProducer { get; set; }
        public long CreationDate { get; set; }
        public double MinTotal { get; set; }
        public long? ValidFrom { get; set; }
        public long? ValidTo { get; set; }
        public double? Value { get; set; }
    }

    public class CouponConsumed
    {
        public long ID { get; set; }
        public string CouponCode { get; set; }
        public bool? Inserted { get; set; }
        public long TicketConsumer { get; set; }
        /// <summary>
        /// Nullable long ticks, while the ERP's Coupons.ConsumingDate is a DateTime.
        /// </summary>
        public long? ConsumingDate { get; set; }
    }
}
