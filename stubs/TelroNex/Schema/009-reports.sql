-- Stand-in account book, part 9: the report layouts. DefaultReport holds the layouts the product
-- ships and Report those a user adds, each a ReportName under its ReportType (the kind of document,
-- listing or statement it prints). The stand-in keeps no layout designs: ReportTemplate stays empty
-- and every layout prints the report's data the same plain way (see Report/ReportTool.cs). The seed
-- gives every report type the connector prints at least one layout, so it never has to add one.
CREATE TABLE DefaultReport (AutoKey INTEGER PRIMARY KEY, ReportType TEXT, ReportName TEXT, ReportTemplate BLOB, Guid TEXT);
CREATE TABLE Report (AutoKey INTEGER PRIMARY KEY, ReportType TEXT, ReportName TEXT, ReportTemplate BLOB, Guid TEXT);

INSERT INTO DefaultReport (ReportType, ReportName) VALUES
  ('Invoice Document', 'Invoice'), ('Invoice Document', 'Invoice - Half Page'), ('Invoice Document', 'Full Tax Invoice'),
  ('Sales Order Document', 'Sales Order'), ('Delivery Order Document', 'Delivery Order'), ('Delivery Order Document', 'Delivery Order - Half Page'),
  ('Cash Sale Document', 'Cash Sale'), ('Cash Sale Document', 'Cash Sale - Half Page'), ('Quotation Document', 'Quotation'),
  ('Advanced Quotation Document', 'Advanced Quotation'), ('Credit Note Document', 'Credit Note - Half Page'), ('Credit Note Document', 'Tax Credit Note'),
  ('Debit Note Document', 'Debit Note - Half Page'), ('Debit Note Document', 'Tax Debit Note'),
  ('Purchase Order Document', 'Purchase Order'), ('Goods Received Note Document', 'Goods Received Note'),
  ('Purchase Invoice Document', 'Purchase Invoice'), ('Purchase Invoice Document', 'Self-Billed Invoice'), ('Purchase Return Document', 'Purchase Return'),
  ('Cash Purchase Document', 'Cash Purchase'),
  ('Stock Adjustment Document', 'Stock Adjustment'), ('Stock Adjustment Document', 'Stock Adjustment With Location'),
  ('Stock Receive Document', 'Stock Received'), ('Stock Issue Document', 'Stock Issue'), ('Stock Transfer Document', 'Stock Transfer'),
  ('Stock Take Document', 'Stock Take'), ('Stock Write Off Document', 'Stock Write Off'), ('Stock UOM Conversion Document', 'Stock UOM Conversion'),
  ('Stock Update Cost Document', 'Stock Update Cost'), ('Stock Assembly Document', 'Stock Assembly'),
  ('Stock Assembly Order Document', 'Stock Assembly Order'), ('Stock Disassembly Document', 'Stock Disassembly'),
  ('Payment Voucher', 'PV - Half Page'), ('Payment Voucher', 'PV - Letter'), ('Official Receipt', 'OR - Half Page'), ('Official Receipt', 'OR - Letter'),
  ('Journal Entry Document', 'Journal Voucher (Half)'), ('Journal Entry Document', 'Journal Voucher (Letter)'),
  ('AR Payment Listing', 'AR Payment Listing'), ('AP Payment Listing', 'AP Payment Listing'),
  ('AR Deposit Listing', 'AR Deposit Listing'), ('AP Deposit Listing', 'AP Deposit Listing'),
  ('AR Invoice Listing', 'AR Invoice Listing'), ('AP Invoice Listing', 'AP Invoice Listing'),
  ('AR Refund Listing', 'AR Refund Listing'), ('AP Refund Listing', 'AP Refund Listing'),
  ('AR Credit Note Document', 'AR Credit Note'), ('AP Credit Note Document', 'AP Credit Note'),
  ('AR Debit Note Document', 'AR Debit Note'), ('AP Debit Note Document', 'AP Debit Note'), ('ARAP Contra Document', 'AR & AP Contra Note'),
  ('Debtor Statement', 'Debtor Statement - 12 Months'), ('Debtor Statement', 'Debtor Statement - 6 Months'),
  ('Creditor Statement', 'Creditor Statement - 12 Months'), ('Creditor Statement', 'Creditor Statement - 6 Months');

-- A user's own layout, listed after the shipped ones.
INSERT INTO Report (ReportType, ReportName) VALUES ('Invoice Document', 'Invoice (Stand-in Letterhead)');
