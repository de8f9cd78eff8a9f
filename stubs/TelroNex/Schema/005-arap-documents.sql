-- Stand-in account book, part 5: AR/AP documents (invoices, credit and debit notes, payments,
-- refunds, contras, deposits) with their lines, and the knock-offs between them. No seed rows.
-- Every header carries the common columns; party codes and DocNo ignore case; flags are 'T'/'F'.
-- Account documents keep Outstanding = NetTotal - KnockOffAmt - PaymentAmt - RefundAmt, where
-- PaymentAmt (invoices, debit notes) and RefundAmt (credit notes, payments) are the amounts other
-- documents knocked off against them.
CREATE TABLE ARInvoice (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DueDate DATETIME, DebtorCode TEXT COLLATE NOCASE,
  Description TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, JournalType TEXT, CurrencyCode TEXT,
  CurrencyRate DECIMAL(18,6), DisplayTerm TEXT, TaxEntityID TEXT, TaxDocNo TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2), LocalNetTotal DECIMAL(18,2),
  FinalTotal DECIMAL(18,2), PaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2), RefundAmt DECIMAL(18,2), Outstanding DECIMAL(18,2), Cancelled TEXT,
  LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE APInvoice (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DueDate DATETIME, CreditorCode TEXT COLLATE NOCASE,
  SupplierInvoiceNo TEXT COLLATE NOCASE, Agent TEXT, InclusiveTax TEXT, Description TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT,
  Remark3 TEXT, Remark4 TEXT, JournalType TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), DisplayTerm TEXT, TaxEntityID TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), LocalNetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), PaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2), RefundAmt DECIMAL(18,2),
  Outstanding DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE ARCN (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DueDate DATETIME, DebtorCode TEXT COLLATE NOCASE,
  Description TEXT, Reason TEXT, TaxDocNo TEXT, OurInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT,
  JournalType TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), DisplayTerm TEXT, TaxEntityID TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2),
  LocalNetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), PaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2), RefundAmt DECIMAL(18,2),
  Outstanding DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE ARDN (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DueDate DATETIME, DebtorCode TEXT COLLATE NOCASE,
  Description TEXT, Reason TEXT, TaxDocNo TEXT, OurInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT,
  JournalType TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), DisplayTerm TEXT, TaxEntityID TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2),
  LocalNetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), PaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2), RefundAmt DECIMAL(18,2),
  Outstanding DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE APCN (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DueDate DATETIME, CreditorCode TEXT COLLATE NOCASE,
  Description TEXT, Reason TEXT, SupplierCNNo TEXT, SupplierInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT,
  Remark4 TEXT, JournalType TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), DisplayTerm TEXT, TaxEntityID TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), LocalNetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), PaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2),
  RefundAmt DECIMAL(18,2), Outstanding DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE APDN (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DueDate DATETIME, CreditorCode TEXT COLLATE NOCASE,
  Description TEXT, Reason TEXT, SupplierDNNo TEXT, SupplierInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT,
  Remark4 TEXT, JournalType TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), DisplayTerm TEXT, TaxEntityID TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), LocalNetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), PaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2),
  RefundAmt DECIMAL(18,2), Outstanding DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);

-- The account lines of invoices and notes; NetAmount = Amount + TaxAmt.
CREATE TABLE ARInvoiceDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, TaxCode TEXT, Classification TEXT, Amount DECIMAL(18,2), TaxableAmt DECIMAL(18,2), TaxAmt DECIMAL(18,2), NetAmount DECIMAL(18,2));
CREATE TABLE APInvoiceDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, TaxCode TEXT, Classification TEXT, Amount DECIMAL(18,2), TaxableAmt DECIMAL(18,2), TaxAmt DECIMAL(18,2), NetAmount DECIMAL(18,2));
CREATE TABLE ARCNDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, TaxCode TEXT, Classification TEXT, Amount DECIMAL(18,2), TaxableAmt DECIMAL(18,2), TaxAmt DECIMAL(18,2), NetAmount DECIMAL(18,2));
CREATE TABLE ARDNDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, TaxCode TEXT, Classification TEXT, Amount DECIMAL(18,2), TaxableAmt DECIMAL(18,2), TaxAmt DECIMAL(18,2), NetAmount DECIMAL(18,2));
CREATE TABLE APCNDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, TaxCode TEXT, Classification TEXT, Amount DECIMAL(18,2), TaxableAmt DECIMAL(18,2), TaxAmt DECIMAL(18,2), NetAmount DECIMAL(18,2));
CREATE TABLE APDNDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, AccNo TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  ProjNo TEXT, DeptNo TEXT, TaxCode TEXT, Classification TEXT, Amount DECIMAL(18,2), TaxableAmt DECIMAL(18,2), TaxAmt DECIMAL(18,2), NetAmount DECIMAL(18,2));

CREATE TABLE ARPayment (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, Description TEXT,
  Note TEXT, ReferenceInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, JournalType TEXT,
  CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), TaxEntityID TEXT, PaymentAmt DECIMAL(18,2), LocalPaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2),
  RefundAmt DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE APPayment (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, Description TEXT,
  Note TEXT, ReferenceInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, JournalType TEXT,
  CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), TaxEntityID TEXT, PaymentAmt DECIMAL(18,2), LocalPaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2),
  RefundAmt DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE ARRefund (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, Description TEXT,
  Note TEXT, ReferenceInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, JournalType TEXT,
  CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), TaxEntityID TEXT, PaymentAmt DECIMAL(18,2), LocalPaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2),
  RefundAmt DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE APRefund (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, Description TEXT,
  Note TEXT, ReferenceInvoiceNo TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, JournalType TEXT,
  CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), TaxEntityID TEXT, PaymentAmt DECIMAL(18,2), LocalPaymentAmt DECIMAL(18,2), KnockOffAmt DECIMAL(18,2),
  RefundAmt DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);

-- The payment lines of payments, refunds and deposits.
CREATE TABLE ARPaymentDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  BankCharge DECIMAL(18,2), PaymentAmt DECIMAL(18,2));
CREATE TABLE APPaymentDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  BankCharge DECIMAL(18,2), PaymentAmt DECIMAL(18,2));
CREATE TABLE ARRefundDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  BankCharge DECIMAL(18,2), PaymentAmt DECIMAL(18,2));
CREATE TABLE APRefundDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  BankCharge DECIMAL(18,2), PaymentAmt DECIMAL(18,2));
CREATE TABLE ARDepositDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  BankCharge DECIMAL(18,2), PaymentAmt DECIMAL(18,2));
CREATE TABLE APDepositDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  BankCharge DECIMAL(18,2), PaymentAmt DECIMAL(18,2));

-- A contra offsets what a debtor owes against what the same party is owed as a creditor. It has
-- no lines; the empty ARAPContraDTL only completes the document's header-and-lines shape.
CREATE TABLE ARAPContra (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE,
  CreditorCode TEXT COLLATE NOCASE, TempAccNo TEXT, Description TEXT, Ref TEXT, RefNo TEXT, RefNo2 TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT,
  Remark4 TEXT, JournalType TEXT, CurrencyCode TEXT, CurrencyRate DECIMAL(18,6), TaxEntityID TEXT, NetTotal DECIMAL(18,2), ARLocalNetTotal DECIMAL(18,2),
  APLocalNetTotal DECIMAL(18,2), ARKnockOffAmt DECIMAL(18,2), APKnockOffAmt DECIMAL(18,2), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE ARAPContraDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER);

CREATE TABLE ARDeposit (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, Description TEXT,
  Note TEXT, ProjNo TEXT, DeptNo TEXT, DepositPaymentMethod TEXT, IsSecurityDeposit TEXT, PaymentAmount DECIMAL(18,2), TransferedAmount DECIMAL(18,2),
  GLTrxID TEXT, Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE APDeposit (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, Description TEXT,
  Note TEXT, ProjNo TEXT, DeptNo TEXT, DepositPaymentMethod TEXT, IsSecurityDeposit TEXT, PaymentAmount DECIMAL(18,2), TransferedAmount DECIMAL(18,2),
  GLTrxID TEXT, Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);

-- One row per amount a document (DocTable, DocKey) knocks off another (KnockOffTable,
-- KnockOffDocKey); KnockOffDocType is the code it was knocked off under (RI, RD, RC, PB, PD, PC).
CREATE TABLE ARAPKnockOff (AutoKey INTEGER PRIMARY KEY, DocTable TEXT, DocKey INTEGER, KnockOffDocType TEXT, KnockOffTable TEXT,
  KnockOffDocKey INTEGER, KnockOffDocNo TEXT, Amount DECIMAL(18,2));
