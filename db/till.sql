-- A NerpCash till's database (till): its tickets and their lines, cash operations and coupons.
CREATE TABLE IF NOT EXISTS `CashOperations` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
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

CREATE TABLE IF NOT EXISTS `CouponConsumed` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `CouponCode` VARCHAR(500) NULL,
    `Inserted` tinyint(1) NULL,
    `TicketConsumer` bigint NOT NULL DEFAULT 0,
    `ConsumingDate` bigint NULL,
    CONSTRAINT `PK_CouponConsumed` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `CouponsToSend` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `Code` VARCHAR(500) NULL,
    `Consumed` tinyint(1) NULL,
    `TicketNoProducer` VARCHAR(500) NULL,
    `CreationDate` bigint NOT NULL DEFAULT 0,
    `MinTotal` double NOT NULL DEFAULT 0,
    `ValidFrom` bigint NULL,
    `ValidTo` bigint NULL,
    `Value` double NULL,
    CONSTRAINT `PK_CouponsToSend` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `TicketLines` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `TicketID` bigint NOT NULL DEFAULT 0,
    `LineType` int NOT NULL DEFAULT 0,
    `ItemId` bigint NULL,
    `Description` VARCHAR(500) NULL,
    `Quantity` double NOT NULL DEFAULT 0,
    `PriceUnit` double NOT NULL DEFAULT 0,
    `TotalLine` double NOT NULL DEFAULT 0,
    `TotalDiscount` double NOT NULL DEFAULT 0,
    `VatId` bigint NOT NULL DEFAULT 0,
    `VatValue` double NOT NULL DEFAULT 0,
    CONSTRAINT `PK_TicketLines` PRIMARY KEY (`ID`)
);

CREATE TABLE IF NOT EXISTS `Tickets` (
    `ID` bigint NOT NULL AUTO_INCREMENT,
    `CashID` int NOT NULL DEFAULT 0,
    `Code` bigint NOT NULL DEFAULT 0,
    `Date` bigint NOT NULL DEFAULT 0,
    `Total` double NOT NULL DEFAULT 0,
    `TotalDiscount` double NOT NULL DEFAULT 0,
    `TotalItems` int NOT NULL DEFAULT 0,
    `PaymentCash` double NULL,
    `PaymentPos` double NULL,
    `PaymentBankCheck` double NULL,
    `PaymentFidelity` double NULL,
    `PaymentTicket` double NULL,
    `Credits` double NULL,
    `FidelityCard` VARCHAR(500) NULL,
    CONSTRAINT `PK_Tickets` PRIMARY KEY (`ID`)
);
