-- Stand-in account book, part 4: the sales and purchase documents of the invoicing module, each
-- a header table named by its document prefix (IV, SO, DO, CS, QT, AQ, CN, DN, PO, GR, PI, PR, CP)
-- with its lines in <prefix>DTL; cash sales and cash purchases keep their payments in
-- <prefix>Payment. A line copied by a transfer names its source in FromDocType, FromDocNo and
-- FromDtlKey. Flags are 'T'/'F'.
CREATE TABLE IV (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE IVDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE SO (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE SODTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE DO (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE DODTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE CS (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE CSDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE CSPayment (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  PaymentAmt DECIMAL(18,2), BankCharge DECIMAL(18,2), BankChargeTaxCode TEXT, BankChargeProjNo TEXT, BankChargeDeptNo TEXT);
CREATE TABLE QT (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE QTDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE AQ (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE AQDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE CN (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE CNDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE DN (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, DebtorCode TEXT COLLATE NOCASE, DebtorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, SalesAgent TEXT,
  DeliverAddress1 TEXT, DeliverAddress2 TEXT, DeliverAddress3 TEXT, DeliverAddress4 TEXT, DeliverContact TEXT, DeliverPhone1 TEXT, DisplayTerm TEXT,
  DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8), InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT,
  RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2),
  NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2), Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE DNDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE PO (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, CreditorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT,
  PurchaseAgent TEXT, SupplierInvoiceNo TEXT, SupplierDONo TEXT, DisplayTerm TEXT, DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8),
  InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT, RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT,
  Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2),
  Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE PODTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE GR (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, CreditorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT,
  PurchaseAgent TEXT, SupplierInvoiceNo TEXT, SupplierDONo TEXT, DisplayTerm TEXT, DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8),
  InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT, RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT,
  Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2),
  Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE GRDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE PI (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, CreditorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT,
  PurchaseAgent TEXT, SupplierInvoiceNo TEXT, SupplierDONo TEXT, DisplayTerm TEXT, DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8),
  InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT, RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT,
  Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2),
  Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE PIDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE PR (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, CreditorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT,
  PurchaseAgent TEXT, SupplierInvoiceNo TEXT, SupplierDONo TEXT, DisplayTerm TEXT, DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8),
  InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT, RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT,
  Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2),
  Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE PRDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE CP (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, CreditorCode TEXT COLLATE NOCASE, CreditorName TEXT,
  Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, Attention TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT,
  PurchaseAgent TEXT, SupplierInvoiceNo TEXT, SupplierDONo TEXT, DisplayTerm TEXT, DueDate DATETIME, CurrencyCode TEXT, CurrencyRate DECIMAL(18,8),
  InclusiveTax TEXT, TaxDate DATETIME, TaxEntityID TEXT, Description TEXT, Ref TEXT, RefNo2 TEXT, OurRef TEXT, YourRef TEXT, BranchCode TEXT,
  Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Total DECIMAL(18,2), NetTotal DECIMAL(18,2), FinalTotal DECIMAL(18,2),
  Cancelled TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE CPDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT COLLATE NOCASE, AccNo TEXT, Description TEXT, Desc2 TEXT,
  FurtherDescription TEXT, UOM TEXT, Location TEXT, BatchNo TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), Discount TEXT, SubTotal DECIMAL(18,2),
  TaxCode TEXT, DeptNo TEXT, ProjNo TEXT, Classification TEXT, FromDocType TEXT, FromDocNo TEXT, FromDtlKey INTEGER);
CREATE TABLE CPPayment (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, PaymentMethod TEXT, PaymentBy TEXT, ChequeNo TEXT,
  PaymentAmt DECIMAL(18,2), BankCharge DECIMAL(18,2), BankChargeTaxCode TEXT, BankChargeProjNo TEXT, BankChargeDeptNo TEXT);
