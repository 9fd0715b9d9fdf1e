-- The Posware tills' sales log (posware): one row per record, progressivo zero-padded so that text order is log order.
CREATE TABLE IF NOT EXISTS `log` (
    `cassa` CHAR(3) NOT NULL,
    `giorno` CHAR(8) NOT NULL,
    `progressivo` CHAR(8) NOT NULL,
    `record` VARCHAR(500) NOT NULL,
    PRIMARY KEY (`cassa`, `giorno`, `progressivo`)
);
