-- Stand-in account book, part 8: general ledger documents (journal entries, cash book entries and
-- their payment rows, bank reconciliations), the GST/SST settings and processors, and the
-- e-invoice tables. Flags are 'T'/'F'; no posting happens: the views below only read the lines.
CREATE TABLE JE (DocKey INTEGER PRIMARY KEY, DocNo TEXT, DocDate DATETIME, JournalType TEXT, Description TEXT, Ref TEXT, Note TEXT,
  CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), TotalDR DECIMAL(18,2), TotalCR DECIMAL(18,2), PostGLAndTaxTrans TEXT, Cancelled TEXT,
  LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE JEDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, ProjNo TEXT, DeptNo TEXT, TaxCode TEXT,
  TaxableAmt DECIMAL(18,2), DR DECIMAL(18,2), CR DECIMAL(18,2));

-- Cash payments (PV-) and cash receipts (OR-) share one table, told apart by CashBookType.
CREATE TABLE CashBook (DocKey INTEGER PRIMARY KEY, DocNo TEXT, DocDate DATETIME, CashBookType TEXT, Description TEXT, Note TEXT, DealWith TEXT,
  PayTo TEXT, ReceiveFrom TEXT, PostDetailDesc TEXT, TaxDate DATETIME, TaxEntityID TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8),
  ToTaxCurrencyRate DECIMAL(18,8), Total DECIMAL(18,2), NetTotal DECIMAL(18,2), TotalPayment DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME,
  LastModifiedUserID TEXT);
CREATE TABLE CashBookDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, SalesAgent TEXT, TaxCode TEXT, TaxRefNo TEXT, TaxableAmount DECIMAL(18,2), Amount DECIMAL(18,2));
CREATE TABLE CashBookPaymentDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  PaymentAmount DECIMAL(18,2), BankCharge DECIMAL(18,2), BankChargeTaxCode TEXT, BankChargeProjNo TEXT, BankChargeDeptNo TEXT);

-- The GL lines that account balances sum: the lines of journal entries that are not void.
CREATE VIEW GLDTL AS SELECT d.DtlKey, d.DocKey, 'JE' AS SourceType, h.DocNo, h.DocDate, d.AccNo, d.Description, d.DR, d.CR
  FROM JEDTL d JOIN JE h ON h.DocKey = d.DocKey WHERE IFNULL(h.Cancelled, 'F') <> 'T';

-- Bank and cash transactions: each cash book payment row, on the account of its payment method.
CREATE VIEW BankTrans AS SELECT p.DtlKey AS BankTransKey, 'CB' AS SourceType, h.DocKey AS SourceKey, p.DtlKey, h.DocNo, h.DocDate, h.CashBookType,
  h.Description, h.DealWith, m.BankAccount AS AccNo, p.PaymentMethod, m.PaymentType, p.ChequeNo, p.PaymentAmount AS PaymentAmt, IFNULL(h.Cancelled, 'F') AS Cancelled
  FROM CashBookPaymentDTL p JOIN CashBook h ON h.DocKey = p.DocKey JOIN PaymentMethod m ON m.PaymentMethod = p.PaymentMethod;

-- A reconciliation per bank account and statement date, with the bank transactions it cleared.
CREATE TABLE BankRecon (AccNo TEXT, BankStatementDate DATETIME, ActualBankStatementBalance DECIMAL(18,2), LastModified DATETIME,
  LastModifiedUserID TEXT, PRIMARY KEY (AccNo, BankStatementDate));
CREATE TABLE BankReconDTL (AccNo TEXT, BankStatementDate DATETIME, BankTransKey INTEGER, PRIMARY KEY (AccNo, BankStatementDate, BankTransKey));

CREATE TABLE GSTSetting (GSTSettingName TEXT PRIMARY KEY, GSTSettingValue TEXT);
INSERT INTO GSTSetting VALUES ('GSTRegisterNo', ''), ('GSTStartDate', ''), ('TaxablePeriod', '');
CREATE TABLE SSTSetting (SSTSettingName TEXT PRIMARY KEY, SSTSettingValue TEXT);
INSERT INTO SSTSetting VALUES ('SSTRegisterNo', 'W10-2601-32000001'), ('SSTStartDate', '2026-01-01'), ('TaxablePeriod', 'Bimonthly'),
  ('SalesTaxAccNo', '410-0000'), ('ServiceTaxAccNo', '410-0000');

-- A processor is one taxable period's return; the book has one SST period and no GST periods.
CREATE TABLE GSTProcessor (ProcessorKey INTEGER PRIMARY KEY, FromDate DATETIME, ToDate DATETIME, Description TEXT,
  TaxableAmount DECIMAL(18,2), TaxAmount DECIMAL(18,2), Status TEXT, LastModified DATETIME);
CREATE TABLE SSTProcessor (ProcessorKey INTEGER PRIMARY KEY, FromDate DATETIME, ToDate DATETIME, Description TEXT,
  TaxableAmount DECIMAL(18,2), TaxAmount DECIMAL(18,2), Status TEXT, LastModified DATETIME);
INSERT INTO SSTProcessor VALUES (1, '2026-01-01 00:00:00', '2026-02-28 00:00:00', 'SST-02 January - February 2026', 0, 0, 'Open',
  '2026-01-01 00:00:00');

CREATE TABLE EInvoiceSetting (EnableEInvoice TEXT, Environment TEXT, TIN TEXT, BRN TEXT, SSTRegisterNo TEXT, MSICCode TEXT, BusinessActivity TEXT,
  ConsolidateBuyerTIN TEXT);
INSERT INTO EInvoiceSetting VALUES ('F', 'Sandbox', 'C2601000001', '202601000001', 'W10-2601-32000001', '46900', 'Wholesale trade', 'EI00000000010');
CREATE TABLE EInvoiceSubmission (AutoKey INTEGER PRIMARY KEY, DocType TEXT, DocKey INTEGER, DocNo TEXT, DocDate DATETIME, Status TEXT, Uuid TEXT,
  SubmissionDate DATETIME, ValidationLink TEXT, Error TEXT, LastModified DATETIME);
CREATE TABLE EInvoiceSelfBilled (DocKey INTEGER PRIMARY KEY, DocNo TEXT, DocDate DATETIME, DocType TEXT, CreditorCode TEXT, CurrencyCode TEXT,
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT, DocStatus TEXT, EInvoiceStatus TEXT, EInvoiceUuid TEXT,
  EInvoiceValidationLink TEXT, EInvoiceError TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE EInvoiceSupplierItemMapping (AutoKey INTEGER PRIMARY KEY, CreditorCode TEXT, SupplierItemCode TEXT, SupplierItemDescription TEXT,
  ItemCode TEXT, Description TEXT, UOM TEXT, IsActive TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
