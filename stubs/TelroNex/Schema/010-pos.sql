-- Stand-in account book, part 10: the transactions of the POS 5.2 backend, a header in POS (DocType
-- CS for a cash sale, SO for a sales order paid by deposits) with its item lines in POSDTL and its
-- payments, each with the time it was received, in POSPayment. Seeded with a few transactions of
-- two counters on 2 and 3 March 2026, one of them void. Flags are 'T'/'F'.
CREATE TABLE POS (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DocType TEXT, Guid TEXT COLLATE NOCASE, Location TEXT,
  CounterCode TEXT, CashierID TEXT, DebtorCode TEXT, DebtorName TEXT, Total DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F',
  LastModified DATETIME);
CREATE TABLE POSDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Description TEXT, UOM TEXT, Qty DECIMAL(18,4),
  UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2), TaxCode TEXT);
CREATE TABLE POSPayment (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentAmt DECIMAL(18,2), PaymentTime DATETIME,
  Reference TEXT);

INSERT INTO POS VALUES
  (1, 'A1-000001', '2026-03-02', 'CS', '5e0c3a10-7b1d-4c2e-9f00-000000000001', 'HQ', 'A1', 'ADMIN', '', 'Cash Sale', 21, 21, 'F', '2026-03-02 10:15:00'),
  (2, 'B1-000001', '2026-03-02', 'CS', '5e0c3a10-7b1d-4c2e-9f00-000000000002', 'STORE', 'B1', 'SITI', '300-A001', 'Alpha Retail Sdn Bhd', 50, 50, 'F', '2026-03-02 14:31:00'),
  (3, 'A1-000002', '2026-03-02', 'CS', '5e0c3a10-7b1d-4c2e-9f00-000000000003', 'HQ', 'A1', 'ADMIN', '', 'Cash Sale', 15, 15, 'T', '2026-03-02 16:05:00'),
  (4, 'B1-000002', '2026-03-02', 'SO', '5e0c3a10-7b1d-4c2e-9f00-000000000004', 'STORE', 'B1', 'SITI', '300-B001', 'Beta Cafe Enterprise', 100, 100, 'F', '2026-03-03 11:00:00'),
  (5, 'A1-000003', '2026-03-03', 'CS', '5e0c3a10-7b1d-4c2e-9f00-000000000005', 'HQ', 'A1', 'ADMIN', '', 'Cash Sale', 12, 12, 'F', '2026-03-03 01:30:00'),
  (6, 'A1-000004', '2026-03-03', 'CS', '5e0c3a10-7b1d-4c2e-9f00-000000000006', 'HQ', 'A1', 'ADMIN', '300-A001', 'Alpha Retail Sdn Bhd', 30, 30, 'F', '2026-03-03 12:05:00');
INSERT INTO POSDTL VALUES
  (1, 1, 1, '00001', 'Steel Bolt M8', 'PCS', 2, 10.5, '', 21, 'ST-10'),
  (2, 2, 1, '00002', 'Steel Nut M8', 'PCS', 1, 30, '', 30, 'ST-10'),
  (3, 2, 2, '00003', 'Bolt and Nut Set M8', 'SET', 2, 10, '', 20, 'ST-10'),
  (4, 3, 1, '00004', 'General Stock Item', 'UNIT', 1, 15, '', 15, 'ST-10'),
  (5, 4, 1, '00003', 'Bolt and Nut Set M8', 'SET', 10, 10, '', 100, 'ST-10'),
  (6, 5, 1, '00002', 'Steel Nut M8', 'PCS', 1, 12, '', 12, 'ST-10'),
  (7, 6, 1, '00001', 'Steel Bolt M8', 'PCS', 2, 10.5, '', 21, 'ST-10'),
  (8, 6, 2, '00002', 'Steel Nut M8', 'PCS', 1, 9, '', 9, 'ST-10');
INSERT INTO POSPayment VALUES
  (1, 1, 1, 'CASH', 21, '2026-03-02 10:15:00', ''),
  (2, 2, 1, 'CASH', 20, '2026-03-02 14:30:00', ''),
  (3, 2, 2, 'BANK', 30, '2026-03-02 14:31:00', 'TRX-7781'),
  (4, 3, 1, 'CASH', 15, '2026-03-02 16:00:00', ''),
  (5, 4, 1, 'BANK', 40, '2026-03-02 17:00:00', 'TRX-7790'),
  (6, 4, 2, 'CASH', 60, '2026-03-03 11:00:00', ''),
  (7, 5, 1, 'CASH', 12, '2026-03-03 01:30:00', ''),
  (8, 6, 1, 'CASH', 30, '2026-03-03 12:05:00', '');
