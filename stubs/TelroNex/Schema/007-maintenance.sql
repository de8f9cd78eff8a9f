-- Stand-in account book, part 7: the general, stock item and tax maintenance tables (besides
-- AccType, Terms, PaymentMethod and TaxCode of part 1), with seed rows for the currency, item
-- groups and item type the book already uses, and the definitions of user-defined fields. Flags are
-- 'T'/'F'; codes ignore case.
CREATE TABLE Address (Name TEXT PRIMARY KEY COLLATE NOCASE, Address1 TEXT, Address2 TEXT, Address3 TEXT, Address4 TEXT, PostCode TEXT, Contact TEXT,
  Phone1 TEXT, Phone2 TEXT, Fax1 TEXT, Fax2 TEXT);
CREATE TABLE Area (AreaCode TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT);
CREATE TABLE CNType (CNType TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, IsActive TEXT);
CREATE TABLE DNType (DNType TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, IsActive TEXT);
CREATE TABLE DebtorType (DebtorType TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, IsActive TEXT);
CREATE TABLE CreditorType (CreditorType TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, IsActive TEXT);
CREATE TABLE Currency (CurrencyCode TEXT PRIMARY KEY COLLATE NOCASE, CurrencySymbol TEXT, CurrencyWord TEXT, CurrencyWord2 TEXT, BankBuyRate DECIMAL(18,6),
  BankSellRate DECIMAL(18,6), FCGainAccount TEXT, FCLossAccount TEXT, GainLossJournalType TEXT);
INSERT INTO Currency VALUES ('MYR', 'RM', 'Ringgit', 'Sen', 1, 1, '', '', 'GENERAL');
CREATE TABLE PriceCategory (PriceCategory TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, DiscountPercent TEXT, DetailDiscount TEXT, MarkupRatio DECIMAL(18,4));
CREATE TABLE Project (ProjNo TEXT PRIMARY KEY COLLATE NOCASE, ParentProjNo TEXT, Description TEXT, Desc2 TEXT, IsActive TEXT);
CREATE TABLE PurchaseAgent (PurchaseAgent TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, IsActive TEXT, Signature TEXT);
CREATE TABLE SalesAgent (SalesAgent TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, EmailAddress TEXT, ApproverEmailAddress TEXT);
CREATE TABLE ShippingMethod (ShippingMethod TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, IsActive TEXT);

CREATE TABLE ItemBrand (ItemBrand TEXT PRIMARY KEY COLLATE NOCASE, ShortCode TEXT, Description TEXT, Desc2 TEXT, Note TEXT);
CREATE TABLE ItemCategory (ItemCategory TEXT PRIMARY KEY COLLATE NOCASE, ShortCode TEXT, Description TEXT, Desc2 TEXT, Note TEXT);
CREATE TABLE ItemType (ItemType TEXT PRIMARY KEY COLLATE NOCASE, ShortCode TEXT, Description TEXT, Desc2 TEXT, Note TEXT);
INSERT INTO ItemType VALUES ('STOCK', 'STK', 'Stock item', '', '');
CREATE TABLE ItemGroup (ItemGroup TEXT PRIMARY KEY COLLATE NOCASE, ShortCode TEXT, Description TEXT, Desc2 TEXT, Note TEXT, SalesCode TEXT, CashSalesCode TEXT,
  SalesReturnCode TEXT, SalesDiscountCode TEXT, PurchaseCode TEXT, CashPurchaseCode TEXT, PurchaseReturnCode TEXT, PurchaseDiscountCode TEXT,
  BalanceStockCode TEXT, RoundingMethod TEXT, RoundingAmount DECIMAL(18,4));
INSERT INTO ItemGroup (ItemGroup, ShortCode, Description, SalesCode, PurchaseCode, BalanceStockCode) VALUES ('HARDWARE', 'HW', 'Hardware', '500-0000', '610-0000', '330-0000'),
  ('GENERAL', 'GEN', 'General items', '500-0000', '610-0000', '330-0000');

CREATE TABLE TaxEntity (TaxEntityID INTEGER PRIMARY KEY, Name TEXT, TIN TEXT, TaxBranchID TEXT, IdentityNo TEXT, TradeName TEXT, BusinessActivityDesc TEXT,
  Address TEXT, PostCode TEXT, Phone TEXT, EmailAddress TEXT, TaxCategory TEXT, TaxClassification TEXT, ServiceTaxRegisterNo TEXT, SalesTaxRegisterNo TEXT,
  TourismTaxRegisterNo TEXT, GSTRegisterNo TEXT, MSICCode TEXT, IdentityType TEXT, City TEXT, StateCode TEXT, CountryCode TEXT);
CREATE TABLE WithholdingTax (WithholdingTaxCode TEXT PRIMARY KEY COLLATE NOCASE, WithholdingTaxRate DECIMAL(18,4), WithholdingTaxAccNo TEXT, Description TEXT);
CREATE TABLE Tariff (TariffCode TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, TaxType TEXT, BankChargeTaxType TEXT, WithholdingTaxCode TEXT,
  WithholdingTaxRate DECIMAL(18,4));

-- The type, caption and size of each user-defined field, the column UDF_<FieldName> of TableName.
CREATE TABLE UDFDefinition (TableName TEXT COLLATE NOCASE, FieldName TEXT COLLATE NOCASE, Type TEXT, Caption TEXT, Description TEXT, Size INTEGER,
  PRIMARY KEY (TableName, FieldName));
