-- Stand-in account book, part 3: stock items with their UOMs, batches, prices, sub-codes,
-- replacements, opening balances and bills of materials, with seed rows.
-- Flags are 'T'/'F'; GUID columns hold System.Guid values.
CREATE TABLE Item (ItemCode TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ItemGroup TEXT, ItemType TEXT,
  StockControl TEXT DEFAULT 'T', SalesUOM TEXT, PurchaseUOM TEXT, ReportUOM TEXT, BaseUOM TEXT, TaxCode TEXT, PurchaseTaxCode TEXT,
  IsSalesItem TEXT DEFAULT 'T', IsPurchaseItem TEXT DEFAULT 'T', HasBatchNo TEXT DEFAULT 'F', HasSerialNo TEXT DEFAULT 'F', SNFormatName TEXT,
  IsActive TEXT DEFAULT 'T', Discontinued TEXT DEFAULT 'F', LastModified DATETIME, LastModifiedUserID TEXT);
INSERT INTO Item VALUES ('00001', 'Steel Bolt M8', '', '', 'HARDWARE', 'STOCK', 'T', 'PCS', 'BOX', 'PCS', 'PCS', 'ST-10', '', 'T', 'T', 'F', 'F', '', 'T', 'F', '2026-01-01 00:00:00', 'ADMIN'),
  ('00002', 'Steel Nut M8', '', '', 'HARDWARE', 'STOCK', 'T', 'PCS', 'BOX', 'PCS', 'PCS', 'ST-10', '', 'T', 'T', 'F', 'F', '', 'T', 'F', '2026-01-01 00:00:00', 'ADMIN'),
  ('00003', 'Bolt and Nut Set M8', '', '', 'HARDWARE', 'STOCK', 'T', 'SET', 'SET', 'SET', 'SET', 'ST-10', '', 'T', 'F', 'F', 'F', '', 'T', 'F', '2026-01-01 00:00:00', 'ADMIN'),
  ('00004', 'General Stock Item', '', '', 'GENERAL', 'STOCK', 'T', 'UNIT', 'UNIT', 'UNIT', 'UNIT', 'ST-10', '', 'T', 'T', 'F', 'F', '', 'T', 'F', '2026-01-01 00:00:00', 'ADMIN');

CREATE TABLE ItemUOM (ItemCode TEXT, UOM TEXT, Rate DECIMAL(18,4) DEFAULT 1, Shelf TEXT, BarCode TEXT, Price DECIMAL(18,4), Price2 DECIMAL(18,4),
  Price3 DECIMAL(18,4), Price4 DECIMAL(18,4), Price5 DECIMAL(18,4), Price6 DECIMAL(18,4), Cost DECIMAL(18,4), MinSalePrice DECIMAL(18,4),
  MaxSalePrice DECIMAL(18,4), MinPurchasePrice DECIMAL(18,4), MaxPurchasePrice DECIMAL(18,4), NormalLevel DECIMAL(18,4), ReOLevel DECIMAL(18,4),
  ReOQty DECIMAL(18,4), Weight DECIMAL(18,4), WeightUOM TEXT, Measurement TEXT, LastUpdate INTEGER, PRIMARY KEY (ItemCode, UOM));
INSERT INTO ItemUOM (ItemCode, UOM, Rate, BarCode, Price, Cost, LastUpdate) VALUES ('00001', 'PCS', 1, '9550000000011', 0.50, 0.20, 0),
  ('00001', 'BOX', 100, '9550000000012', 45, 18, 0), ('00002', 'PCS', 1, '9550000000021', 0.30, 0.10, 0), ('00002', 'BOX', 100, '9550000000022', 27, 9, 0),
  ('00003', 'SET', 1, '9550000000031', 1.20, 0.35, 0), ('00004', 'UNIT', 1, '', 0, 0, 0);

CREATE TABLE ItemBatch (ItemCode TEXT, BatchNo TEXT, Description TEXT, ManufacturedDate DATETIME, ExpiryDate DATETIME, LastSaleDate DATETIME,
  PRIMARY KEY (ItemCode, BatchNo));

-- Price books, customer prices and supplier prices share one table, told apart by PriceType.
CREATE TABLE ItemPrice (ItemPriceKey INTEGER PRIMARY KEY, PriceType TEXT, ItemCode TEXT, UOM TEXT, PriceCategory TEXT, AccNo TEXT, SuppCustItemCode TEXT,
  Ref TEXT, CurrencyCode TEXT, UseFixedPrice TEXT, FixedPrice DECIMAL(18,4), FixedDetailDiscount TEXT, Qty1 DECIMAL(18,4), Price1 DECIMAL(18,4),
  DetailDiscount1 TEXT, Qty2 DECIMAL(18,4), Price2 DECIMAL(18,4), DetailDiscount2 TEXT, Qty3 DECIMAL(18,4), Price3 DECIMAL(18,4), DetailDiscount3 TEXT,
  Qty4 DECIMAL(18,4), Price4 DECIMAL(18,4), DetailDiscount4 TEXT, FOCLevel DECIMAL(18,4), FOCQty DECIMAL(18,4), BonusPointQty DECIMAL(18,4),
  BonusPoint DECIMAL(18,4), LastUpdate INTEGER, Guid GUID);

CREATE TABLE ItemSubCode (AutoKey INTEGER PRIMARY KEY, ItemCode TEXT, SubCode TEXT, UOM TEXT, Guid GUID);

CREATE TABLE ItemReplacement (AutoKey INTEGER PRIMARY KEY, ItemCode TEXT, ReplacementItemCode TEXT, ReplacementDegree DECIMAL(18,4), Note TEXT);

CREATE TABLE ItemOpeningBalance (ItemOpeningKey INTEGER PRIMARY KEY, ItemCode TEXT, Seq INTEGER, Location TEXT, BatchNo TEXT, UOM TEXT, Qty DECIMAL(18,4),
  Cost DECIMAL(18,4), ProjNo TEXT, DeptNo TEXT, DocDate DATETIME, LastUpdate INTEGER, Guid GUID);
INSERT INTO ItemOpeningBalance (ItemOpeningKey, ItemCode, Seq, Location, UOM, Qty, Cost, DocDate, LastUpdate) VALUES
  (1, '00001', 1, 'HQ', 'PCS', 500, 0.20, '2026-01-01 00:00:00', 0), (2, '00001', 2, 'STORE', 'BOX', 3, 18, '2026-01-01 00:00:00', 0),
  (3, '00002', 1, 'HQ', 'PCS', 800, 0.10, '2026-01-01 00:00:00', 0), (4, '00003', 1, 'HQ', 'SET', 20, 0.35, '2026-01-01 00:00:00', 0);

-- A bill of materials: its header in ItemBOM, its lines (also the item's ItemBOMTable) in ItemBOMDTL.
CREATE TABLE ItemBOM (ItemCode TEXT PRIMARY KEY COLLATE NOCASE, Description TEXT, AssemblyCost DECIMAL(18,4), FinishGoodCost DECIMAL(18,4), ItemBomAutoUpdateMethod TEXT,
  LastModified DATETIME, LastModifiedUserID TEXT);
INSERT INTO ItemBOM VALUES ('00003', 'Bolt and Nut Set M8', 0.05, 0.35, 'None', '2026-01-01 00:00:00', 'ADMIN');

CREATE TABLE ItemBOMDTL (ItemBOMKey INTEGER PRIMARY KEY, ItemCode TEXT, Seq INTEGER, SubItemCode TEXT, Description TEXT, Desc2 TEXT, ItemSubCodeDesc TEXT,
  Qty DECIMAL(18,4), OverheadCost DECIMAL(18,4), CostFraction DECIMAL(18,4));
INSERT INTO ItemBOMDTL VALUES (1, '00003', 1, '00001', 'Steel Bolt M8', '', '', 1, 0, 0), (2, '00003', 2, '00002', 'Steel Nut M8', '', '', 1, 0, 0);
