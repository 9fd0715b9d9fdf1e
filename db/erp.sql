-- The ERP database (erp): the tables the server functions read and write. Dates are DateTime ticks unless typed datetime.
CREATE TABLE IF NOT EXISTS `Bags` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `BagNo` int NOT NULL DEFAULT 0,
    `BalanceID` bigint NOT NULL DEFAULT 0,
    `BalanceGroup` int NOT NULL DEFAULT 0,
    `Plu` int NOT NULL DEFAULT 0,
    `Price` double NOT NULL DEFAULT 0,
    `Multiplier` int NOT NULL DEFAULT 0,
    `Line` int NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Bags` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `BillOfMaterials` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `ItemId` bigint NOT NULL DEFAULT 0,
    `ItemIdMaterials` bigint NOT NULL DEFAULT 0,
    `Quantity` double NOT NULL DEFAULT 0,
    CONSTRAINT `PK_BillOfMaterials` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `CashOperations` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `CashID` bigint NOT NULL DEFAULT 0,
    `CashOperationID` bigint NOT NULL DEFAULT 0,
    `DocumentID` bigint NOT NULL DEFAULT 0,
    `OperationType` int NOT NULL DEFAULT 0,
    `CashVariation` double NOT NULL DEFAULT 0,
    `CouponVariation` double NOT NULL DEFAULT 0,
    `CreditVariation` double NOT NULL DEFAULT 0,
    `FidelityVariation` double NOT NULL DEFAULT 0,
    `PosVariation` double NOT NULL DEFAULT 0,
    `TicketVariation` double NOT NULL DEFAULT 0,
    `TotalVariation` double NOT NULL DEFAULT 0,
    `CreationDate` bigint NOT NULL DEFAULT 0,
    `AdditionalInfo` VARCHAR(500) NULL,
    `Operator` VARCHAR(500) NULL,
    CONSTRAINT `PK_CashOperations` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Coupons` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Code` VARCHAR(500) NULL,
    `Consumed` tinyint(1) NULL,
    `Expired` tinyint(1) NULL,
    `ConsumingDate` datetime(6) NULL,
    `CreationDate` bigint NOT NULL DEFAULT 0,
    `MinTotal` double NOT NULL DEFAULT 0,
    `TicketConsumer` bigint NULL,
    `TicketProducer` bigint NULL,
    `ValidFrom` bigint NULL,
    `ValidTo` bigint NULL,
    `Value` double NULL,
    `ValueConsumed` double NULL,
    `UpdateDate` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Coupons` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `DocumentLines` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `DocumentId` bigint NOT NULL DEFAULT 0,
    `DocLineTicketId` bigint NULL,
    `CashId` bigint NOT NULL DEFAULT 0,
    `LineType` int NOT NULL DEFAULT 0,
    `TicketNo` VARCHAR(500) NULL,
    `DateTimeTicket` bigint NOT NULL DEFAULT 0,
    `Description` VARCHAR(500) NULL,
    `ItemId` bigint NULL,
    `Quantity` double NOT NULL DEFAULT 0,
    `TotalCost` double NOT NULL DEFAULT 0,
    `TotalLine` double NOT NULL DEFAULT 0,
    `TotalLineNoVat` double NOT NULL DEFAULT 0,
    `TotalDiscount` double NOT NULL DEFAULT 0,
    `VatValue` double NOT NULL DEFAULT 0,
    `VatId` bigint NULL,
    `BaseUnitPrice` double NOT NULL DEFAULT 0,
    `DiscountApplyed` VARCHAR(500) NULL,
    `PriceUnit` double NOT NULL DEFAULT 0,
    `Info` VARCHAR(500) NULL,
    `FidelityCard` VARCHAR(500) NULL,
    `Closed` tinyint(1) NOT NULL DEFAULT 0,
    `Confirmed` tinyint(1) NOT NULL DEFAULT 0,
    `PaymentCash` double NULL,
    `PaymentPos` double NULL,
    `PaymentBankCheck` double NULL,
    `PaymentFidelity` double NULL,
    `PaymentTicket` double NULL,
    `Credits` double NULL,
    `TotalItemTicket` int NULL,
    `TotalRowTicket` int NOT NULL DEFAULT 0,
    `TotalTicketInvoice` double NOT NULL DEFAULT 0,
    `Quotations` double NOT NULL DEFAULT 0,
    `CreatedBy` VARCHAR(500) NULL,
    `CreationDate` bigint NOT NULL DEFAULT 0,
    `UpdateBy` VARCHAR(500) NULL,
    `UpdateDate` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_DocumentLines` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `DocumentsTickets` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `CashID` bigint NOT NULL DEFAULT 0,
    `TicketID` bigint NOT NULL DEFAULT 0,
    `DocumentID` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_DocumentsTickets` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Events` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `HeaderKey` VARCHAR(500) NULL,
    `HeaderParams` VARCHAR(500) NULL,
    `BodyKey` VARCHAR(500) NULL,
    `BodyParams` VARCHAR(500) NULL,
    `Priority` int NOT NULL DEFAULT 0,
    `Checked` tinyint(1) NOT NULL DEFAULT 0,
    `Timestamp` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Events` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `GiftCards` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Closed` tinyint(1) NOT NULL DEFAULT 0,
    `Expired` tinyint(1) NOT NULL DEFAULT 0,
    `ValidityFrom` bigint NULL,
    `ValidityTo` bigint NULL,
    `Amount` double NOT NULL DEFAULT 0,
    `Spent` double NOT NULL DEFAULT 0,
    `UpdateDate` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_GiftCards` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Items` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `ItemCode` VARCHAR(500) NULL,
    `Description` VARCHAR(500) NULL,
    `Type` tinyint unsigned NOT NULL DEFAULT 0,
    `CashCategory` bigint NULL,
    CONSTRAINT `PK_Items` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `ItemsCost` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `ItemId` bigint NOT NULL DEFAULT 0,
    `WarehouseId` bigint NOT NULL DEFAULT 0,
    `AvgCost` double NOT NULL DEFAULT 0,
    `LastCost` double NOT NULL DEFAULT 0,
    `ListCost` double NULL,
    CONSTRAINT `PK_ItemsCost` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Notifications` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Entity` VARCHAR(500) NULL,
    `State` int NOT NULL DEFAULT 0,
    `EntityID` bigint NOT NULL DEFAULT 0,
    `Timestamp` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Notifications` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Numerations` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Type` int NOT NULL DEFAULT 0,
    `Prefix` VARCHAR(500) NULL,
    `Number` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Numerations` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `PLUTable` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `BalanceID` bigint NOT NULL DEFAULT 0,
    `PLU` int NOT NULL DEFAULT 0,
    `ItemID` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_PLUTable` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `ServerConfig` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `ServerType` int NOT NULL DEFAULT 0,
    `SellImport` tinyint(1) NOT NULL DEFAULT 0,
    `SellImportType` int NOT NULL DEFAULT 0,
    `AutoCloseSellDocument` tinyint(1) NOT NULL DEFAULT 0,
    CONSTRAINT `PK_ServerConfig` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Vats` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Description` VARCHAR(500) NULL,
    `Fake` tinyint(1) NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Vats` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Warehouses` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Description` VARCHAR(500) NULL,
    `ServerSlaveID` bigint NULL,
    CONSTRAINT `PK_Warehouses` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Barcodes` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Barcode` VARCHAR(500) NULL,
    `ItemId` bigint NOT NULL DEFAULT 0,
    `Multiplier` int NOT NULL DEFAULT 0,
    `Type` tinyint unsigned NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Barcodes` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Balances` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Balance` VARCHAR(500) NULL,
    `IpBalance` VARCHAR(500) NULL,
    `BalanceBrand` int NOT NULL DEFAULT 0,
    `BalanceGroup` int NOT NULL DEFAULT 0,
    `TypeOperation` tinyint unsigned NOT NULL DEFAULT 0,
    `PathBag` VARCHAR(500) NULL,
    `Mask` VARCHAR(500) NULL,
    `MaskOnBag` VARCHAR(500) NULL,
    `Active` tinyint(1) NOT NULL DEFAULT 0,
    `SlaveBalance` tinyint(1) NOT NULL DEFAULT 0,
    `State` int NULL,
    `UpdateDate` bigint NOT NULL DEFAULT 0,
    `WarehouseId` bigint NULL,
    CONSTRAINT `PK_Balances` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `CashBarrier` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `CashName` VARCHAR(500) NULL,
    `CashType` int NOT NULL DEFAULT 0,
    `CashCode` int NOT NULL DEFAULT 0,
    `Address` VARCHAR(500) NULL,
    `Enabled` tinyint(1) NOT NULL DEFAULT 0,
    `State` int NOT NULL DEFAULT 0,
    `UpdateDate` bigint NOT NULL DEFAULT 0,
    `WarehouseId` bigint NULL,
    CONSTRAINT `PK_CashBarrier` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Documents` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Type` int NOT NULL DEFAULT 0,
    `Code` VARCHAR(500) NULL,
    `Date` bigint NOT NULL DEFAULT 0,
    `Confirmed` tinyint(1) NOT NULL DEFAULT 0,
    `WarehouseId` bigint NOT NULL DEFAULT 0,
    `Total` double NOT NULL DEFAULT 0,
    `TotalCost` double NOT NULL DEFAULT 0,
    `Revenue` double NOT NULL DEFAULT 0,
    `TotalDiscount` double NOT NULL DEFAULT 0,
    `TotalItems` int NOT NULL DEFAULT 0,
    `TotalNoVat` double NOT NULL DEFAULT 0,
    `TotalRow` int NOT NULL DEFAULT 0,
    `PaymentTicket` double NULL,
    `PaymentPos` double NULL,
    `PaymentFidelity` double NULL,
    `PaymentCash` double NULL,
    `PaymentBankCheck` double NULL,
    `Credits` double NULL,
    `Quotations` double NOT NULL DEFAULT 0,
    `CashOut` double NOT NULL DEFAULT 0,
    `CashIn` double NOT NULL DEFAULT 0,
    `CreatedBy` VARCHAR(500) NULL,
    `CreationDate` bigint NOT NULL DEFAULT 0,
    `UpdateBy` VARCHAR(500) NULL,
    `UpdateDate` bigint NOT NULL DEFAULT 0,
    CONSTRAINT `PK_Documents` PRIMARY KEY (`ID`)
);
