-- Stand-in account book, part 1: login users, company profile, chart of accounts and the small
-- maintenance tables the create paths need, with their seed rows. Flags are 'T'/'F'.
CREATE TABLE Users (UserID TEXT PRIMARY KEY, UserName TEXT, Password TEXT NOT NULL, IsActive TEXT DEFAULT 'T');
INSERT INTO Users VALUES ('ADMIN', 'Administrator', 'admin', 'T');

CREATE TABLE Profile (CompanyName TEXT, RegisterNo TEXT, TaxRegisterNo TEXT, Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT,
  PostCode TEXT, Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, EmailAddress TEXT, WebURL TEXT, CompanyID TEXT, Guid TEXT, LocalCurrencyCode TEXT);
INSERT INTO Profile VALUES ('Stand-in Trading', '202601000001', 'W10-2601-32000001', '1 Jalan Contoh', 'Taman Contoh', '50000 Kuala Lumpur', '',
  '50000', '03-1234 5678', '', '', 'accounts@standin.example', 'https://standin.example', 'STANDIN', '00000000-0000-0000-0000-000000000001', 'MYR');

CREATE TABLE AccType (AccType TEXT PRIMARY KEY, Description TEXT, Desc2 TEXT, IsBSType TEXT, IsSystemType TEXT);
INSERT INTO AccType VALUES ('FA', 'Fixed Assets', '', 'T', 'T'), ('CA', 'Current Assets', '', 'T', 'T'), ('CL', 'Current Liabilities', '', 'T', 'T'),
  ('CP', 'Capital', '', 'T', 'T'), ('SL', 'Sales', '', 'F', 'T'), ('SR', 'Sales Adjustment', '', 'F', 'T'), ('CO', 'Cost of Goods Sold', '', 'F', 'T'),
  ('EP', 'Expenses', '', 'F', 'T'), ('OI', 'Other Income', '', 'F', 'T');

CREATE TABLE GLMast (AccNo TEXT PRIMARY KEY, ParentAccNo TEXT, Description TEXT, Desc2 TEXT, AccType TEXT, SpecialAccType TEXT, CurrencyCode TEXT, IsActive TEXT DEFAULT 'T');
INSERT INTO GLMast VALUES ('200-0000', NULL, 'Capital', '', 'CP', '', 'MYR', 'T'),
  ('300-0000', NULL, 'Trade Debtors', '', 'CA', 'SDC', 'MYR', 'T'),
  ('310-0000', NULL, 'Bank', '', 'CA', 'SBA', 'MYR', 'T'),
  ('320-0000', NULL, 'Cash in Hand', '', 'CA', 'SCH', 'MYR', 'T'),
  ('330-0000', NULL, 'Stock', '', 'CA', 'SSK', 'MYR', 'T'),
  ('400-0000', NULL, 'Trade Creditors', '', 'CL', 'SCC', 'MYR', 'T'),
  ('410-0000', NULL, 'Tax Payable', '', 'CL', 'STX', 'MYR', 'T'),
  ('500-0000', NULL, 'Sales', '', 'SL', '', 'MYR', 'T'),
  ('510-0000', NULL, 'Sales Returns', '', 'SR', '', 'MYR', 'T'),
  ('520-0000', NULL, 'Discount Allowed', '', 'SR', '', 'MYR', 'T'),
  ('610-0000', NULL, 'Purchases', '', 'CO', '', 'MYR', 'T'),
  ('612-0000', NULL, 'Purchase Returns', '', 'CO', '', 'MYR', 'T'),
  ('613-0000', NULL, 'Discount Received', '', 'CO', '', 'MYR', 'T'),
  ('900-0000', NULL, 'General Expenses', '', 'EP', '', 'MYR', 'T');

CREATE TABLE JournalType (JournalType TEXT PRIMARY KEY, Description TEXT);
INSERT INTO JournalType VALUES ('SALES', 'Sales Journal'), ('PURCHASE', 'Purchase Journal'), ('GENERAL', 'General Journal'),
  ('CASH', 'Cash Book'), ('BANK', 'Bank Book');

CREATE TABLE PaymentMethod (AutoKey INTEGER PRIMARY KEY, PaymentMethod TEXT UNIQUE, Description TEXT, PaymentType TEXT, PaymentBy TEXT, JournalType TEXT,
  BankAccount TEXT, BankChargeAccount TEXT, BankChargePercent DECIMAL(18,4), MinBankCharge DECIMAL(18,2), MergeBankChargeTrans TEXT, SpecialAccType TEXT,
  AcceptChequeNo TEXT, ODLimit DECIMAL(18,2), PaymentFormatName TEXT, ReceiptFormatName TEXT, NextChequeNo TEXT, IsActive TEXT DEFAULT 'T');
INSERT INTO PaymentMethod VALUES (1, 'CASH', 'Cash', 'C', 'Cash', 'CASH', '320-0000', '', 0, 0, 'F', 'SCH', 'F', 0, '', '', '', 'T'),
  (2, 'BANK', 'Bank Transfer', 'B', 'Bank', 'BANK', '310-0000', '900-0000', 0, 0, 'F', 'SBA', 'T', 0, '', '', '000001', 'T');

CREATE TABLE TaxCode (TaxCode TEXT PRIMARY KEY, TaxType TEXT, Description TEXT, TaxRate DECIMAL(18,4), IsActive TEXT, IsDefault TEXT, TaxAccNo TEXT, GovtTaxCode TEXT,
  SupplyPurchase TEXT, IsZeroRate TEXT, UseTrxTaxAccNo TEXT, AccountingBasis TEXT, AddToCost TEXT);
INSERT INTO TaxCode VALUES ('SV-6', 'SV', 'Service tax 6%', 6, 'T', 'F', '410-0000', 'SV', 'S', 'F', 'F', 'Invoice', 'F'),
  ('ST-10', 'ST', 'Sales tax 10%', 10, 'T', 'F', '410-0000', 'ST', 'S', 'F', 'F', 'Invoice', 'F'),
  ('EX', 'EX', 'Exempt', 0, 'T', 'T', '', 'E', 'S', 'T', 'F', 'Invoice', 'F');

CREATE TABLE Location (Location TEXT PRIMARY KEY, Description TEXT, IsActive TEXT DEFAULT 'T');
INSERT INTO Location VALUES ('HQ', 'Head Office', 'T'), ('STORE', 'Store Room', 'T');

CREATE TABLE Terms (DisplayTerm TEXT PRIMARY KEY, Terms TEXT, TermType TEXT, TermDays INTEGER, DiscountDays INTEGER, DiscountPercent DECIMAL(18,4));
INSERT INTO Terms VALUES ('C.O.D.', 'C.O.D.', 'C', 0, 0, 0), ('Net 30 days', 'Net 30 days', 'D', 30, 0, 0);
