-- Stand-in account book, part 2: debtors and creditors with their branch and contact rows, and the
-- default account and journal type settings, with seed rows. Flags are 'T'/'F'; AccNo ignores case.
-- The credit limits are TEXT so that an amount reads back as it was saved (7500.50 stays 7500.50).
CREATE TABLE Debtor (AccNo TEXT PRIMARY KEY COLLATE NOCASE, CompanyName TEXT, Desc2 TEXT, Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT,
  PostCode TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, Website TEXT, Attention TEXT, RegistrationNo TEXT, TaxRegisterNo TEXT,
  BusinessNature TEXT, Remark1 TEXT, Remark2 TEXT, DebtorType TEXT, Area TEXT, SalesAgent TEXT, DisplayTerm TEXT, PriceCategory TEXT,
  CreditLimit TEXT, OverdueLimit TEXT, StatementType TEXT, AllowExceedCreditLimit TEXT, ControlAccount TEXT, CurrencyCode TEXT,
  TaxCode TEXT, TaxEntityID TEXT, IsActive TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
INSERT INTO Debtor (AccNo, CompanyName, Address1, Address2, PostCode, Phone1, EmailAddress, Attention, RegistrationNo, DisplayTerm, CreditLimit,
  OverdueLimit, AllowExceedCreditLimit, ControlAccount, CurrencyCode, TaxCode, IsActive, LastModified, LastModifiedUserID) VALUES
  ('300-A001', 'Alpha Retail Sdn Bhd', '12 Jalan Alpha', '40000 Shah Alam', '40000', '03-5511 2001', 'buyer@alpha.example', 'Aina', '201901000101',
   'Net 30 days', '10000', '5000', 'F', '300-0000', 'MYR', 'SV-6', 'T', '2026-01-02 09:00:00', 'ADMIN'),
  ('300-B001', 'Beta Cafe Enterprise', '3 Lorong Beta', '10200 George Town', '10200', '04-2612 3002', 'owner@beta.example', 'Ben', '202001000202',
   'C.O.D.', '0', '0', 'F', '300-0000', 'MYR', '', 'T', '2026-01-02 09:00:00', 'ADMIN');

CREATE TABLE Creditor (AccNo TEXT PRIMARY KEY COLLATE NOCASE, CompanyName TEXT, Desc2 TEXT, Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT,
  PostCode TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, Website TEXT, Attention TEXT, RegistrationNo TEXT, TaxRegisterNo TEXT,
  BusinessNature TEXT, Remark1 TEXT, Remark2 TEXT, CreditorType TEXT, Area TEXT, PurchaseAgent TEXT, DisplayTerm TEXT, PriceCategory TEXT,
  CreditLimit TEXT, OverdueLimit TEXT, StatementType TEXT, AllowExceedCreditLimit TEXT, ControlAccount TEXT, CurrencyCode TEXT,
  TaxCode TEXT, TaxEntityID TEXT, IsActive TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
INSERT INTO Creditor (AccNo, CompanyName, Address1, Address2, PostCode, Phone1, EmailAddress, Attention, RegistrationNo, DisplayTerm, CreditLimit,
  OverdueLimit, AllowExceedCreditLimit, ControlAccount, CurrencyCode, TaxCode, IsActive, LastModified, LastModifiedUserID) VALUES
  ('400-A001', 'Apex Supplies Sdn Bhd', '8 Jalan Apex', '47300 Petaling Jaya', '47300', '03-7955 4001', 'sales@apex.example', 'Adam', '201801000303',
   'Net 30 days', '0', '0', 'F', '400-0000', 'MYR', '', 'T', '2026-01-02 09:00:00', 'ADMIN'),
  ('400-B001', 'Bright Components Trading', '21 Jalan Bright', '81100 Johor Bahru', '81100', '07-3344 4002', 'orders@bright.example', 'Bella',
   '201701000404', 'C.O.D.', '0', '0', 'F', '400-0000', 'MYR', '', 'T', '2026-01-02 09:00:00', 'ADMIN');

CREATE TABLE DebtorBranch (AutoKey INTEGER PRIMARY KEY, AccNo TEXT COLLATE NOCASE, BranchCode TEXT, BranchName TEXT, Address1 TEXT, Address2 TEXT,
  Address3 TEXT, Address4 TEXT, PostCode TEXT, Contact TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, Fax2 TEXT, AreaCode TEXT, SalesAgent TEXT,
  EmailAddress TEXT, Mobile TEXT, TaxEntityID TEXT, IsActive TEXT, LastUpdate INTEGER);
INSERT INTO DebtorBranch (AutoKey, AccNo, BranchCode, BranchName, Address1, Address2, PostCode, Contact, Phone1, IsActive) VALUES
  (1, '300-A001', 'HQ', 'Alpha Retail Head Office', '12 Jalan Alpha', '40000 Shah Alam', '40000', 'Aina', '03-5511 2001', 'T');

CREATE TABLE CreditorBranch (AutoKey INTEGER PRIMARY KEY, AccNo TEXT COLLATE NOCASE, BranchCode TEXT, BranchName TEXT, Address1 TEXT, Address2 TEXT,
  Address3 TEXT, Address4 TEXT, PostCode TEXT, Contact TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, Fax2 TEXT, AreaCode TEXT, PurchaseAgent TEXT,
  EmailAddress TEXT, Mobile TEXT, TaxEntityID TEXT, IsActive TEXT, LastUpdate INTEGER);
INSERT INTO CreditorBranch (AutoKey, AccNo, BranchCode, BranchName, Address1, Address2, PostCode, Contact, Phone1, IsActive) VALUES
  (1, '400-A001', 'WH', 'Apex Supplies Warehouse', '10 Jalan Gudang', '47300 Petaling Jaya', '47300', 'Adam', '03-7955 4009', 'T');

CREATE TABLE DebtorContact (AutoKey INTEGER PRIMARY KEY, AccNo TEXT COLLATE NOCASE, Name TEXT, Department TEXT, Title TEXT, MobilePhone TEXT,
  DirectPhone TEXT, DirectFax TEXT, EmailAddress TEXT, IMAddress TEXT, Note TEXT, OpeningBonusPoint DECIMAL(18,2), IncludeInContactInfo TEXT,
  LastUpdate INTEGER);
INSERT INTO DebtorContact (AutoKey, AccNo, Name, Department, Title, MobilePhone, EmailAddress, IncludeInContactInfo) VALUES
  (1, '300-A001', 'Aina', 'Purchasing', 'Buyer', '012-300 1001', 'buyer@alpha.example', 'T');

CREATE TABLE CreditorContact (AutoKey INTEGER PRIMARY KEY, AccNo TEXT COLLATE NOCASE, Name TEXT, Department TEXT, Title TEXT, MobilePhone TEXT,
  DirectPhone TEXT, DirectFax TEXT, EmailAddress TEXT, IMAddress TEXT, Note TEXT, OpeningBonusPoint DECIMAL(18,2), IncludeInContactInfo TEXT,
  LastUpdate INTEGER);
INSERT INTO CreditorContact (AutoKey, AccNo, Name, Department, Title, MobilePhone, EmailAddress, IncludeInContactInfo) VALUES
  (1, '400-A001', 'Adam', 'Sales', 'Account Manager', '012-400 1001', 'sales@apex.example', 'T');

CREATE TABLE DefaultAccountSetting (SaleAccNo TEXT, DefaultAccountAccNo TEXT, SaleReturnAccNo TEXT, SaleDiscountAccNo TEXT, PurchaseAccNo TEXT,
  CashPurchaseAccNo TEXT, PurchaseReturnAccNo TEXT, PurchaseDiscountAccNo TEXT, BalanceStockAccNo TEXT);
INSERT INTO DefaultAccountSetting VALUES ('500-0000', '500-0000', '510-0000', '520-0000', '610-0000', '610-0000', '612-0000', '613-0000', '330-0000');

CREATE TABLE ARInvoiceSetting (DefaultARInvoiceJournalType TEXT, LastSavedARInvoiceJournalType TEXT);
INSERT INTO ARInvoiceSetting VALUES ('SALES', '');
CREATE TABLE APInvoiceSetting (DefaultAPInvoiceJournalType TEXT, LastSavedAPInvoiceJournalType TEXT);
INSERT INTO APInvoiceSetting VALUES ('PURCHASE', '');
CREATE TABLE JournalEntrySetting (DefaultJournalEntryJournalType TEXT, LastSavedJournalEntryJournalType TEXT);
INSERT INTO JournalEntrySetting VALUES ('GENERAL', '');
