-- Stand-in account book, part 6: stock documents (adjustment, receive, issue, transfer, UOM
-- conversion, take, write-off, update cost), the manufacturing documents (ASM assembly, ASMOrder
-- assembly order, StockDisassembly) and item packages, each a header table keyed by DocKey and a
-- <table>DTL line table, and the StockTransaction view of every stock quantity moved. The stock
-- documents share one header layout, the manufacturing documents add their finished item, and all
-- eleven share one line layout. Flags are 'T'/'F'.
CREATE TABLE StockAdjustment (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockReceive (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockIssue (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockTransfer (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockUOMConversion (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockTake (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockWriteOff (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE StockUpdateCost (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT);
CREATE TABLE ASM (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT,
  ItemCode TEXT, Qty DECIMAL(18,4), BatchNo TEXT, ProjNo TEXT, DeptNo TEXT, IsMultilevel TEXT, AssemblyCost DECIMAL(18,4), DisassemblyCost DECIMAL(18,4),
  ItemCost DECIMAL(18,4), CostOptions TEXT);
CREATE TABLE ASMOrder (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT,
  ItemCode TEXT, Qty DECIMAL(18,4), BatchNo TEXT, ProjNo TEXT, DeptNo TEXT, IsMultilevel TEXT, AssemblyCost DECIMAL(18,4), DisassemblyCost DECIMAL(18,4),
  ItemCost DECIMAL(18,4), CostOptions TEXT);
CREATE TABLE StockDisassembly (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, Description TEXT, Note TEXT, RefDocNo TEXT,
  Ref TEXT, Reason TEXT, AuthorisedBy TEXT, Remark1 TEXT, Remark2 TEXT, Remark3 TEXT, Remark4 TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  StockBalanceDate DATETIME, FromDocNo TEXT, FromDocType TEXT, UpdateRealCost TEXT, Total DECIMAL(18,4), Cancelled TEXT, LastModified DATETIME, LastModifiedUserID TEXT,
  ItemCode TEXT, Qty DECIMAL(18,4), BatchNo TEXT, ProjNo TEXT, DeptNo TEXT, IsMultilevel TEXT, AssemblyCost DECIMAL(18,4), DisassemblyCost DECIMAL(18,4),
  ItemCost DECIMAL(18,4), CostOptions TEXT);

CREATE TABLE StockAdjustmentDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockReceiveDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockIssueDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockTransferDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockUOMConversionDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockTakeDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockWriteOffDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockUpdateCostDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE ASMDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE ASMOrderDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);
CREATE TABLE StockDisassemblyDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Location TEXT, FromLocation TEXT, ToLocation TEXT,
  BatchNo TEXT, UOM TEXT, FromUOM TEXT, ToUOM TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT, ProjNo TEXT, DeptNo TEXT, Qty DECIMAL(18,4),
  FromQty DECIMAL(18,4), ToQty DECIMAL(18,4), BalQty DECIMAL(18,4), PhysicalQty DECIMAL(18,4), DiffQty DECIMAL(18,4), UnitCost DECIMAL(18,4),
  OldCost DECIMAL(18,4), NewCost DECIMAL(18,4), ItemCost DECIMAL(18,4), Rate DECIMAL(18,4), OverHeadCost DECIMAL(18,4), CostFraction DECIMAL(18,4),
  SubTotal DECIMAL(18,4), SubTotalCost DECIMAL(18,4), Remarks TEXT, Shelf TEXT, IsBOMItem TEXT);

-- An item package keeps its package code also as DocNo.
CREATE TABLE ItemPackage (DocKey INTEGER PRIMARY KEY, DocNo TEXT COLLATE NOCASE, DocDate DATETIME, PackageCode TEXT COLLATE NOCASE, Description TEXT,
  BarCode TEXT, UnitPrice DECIMAL(18,4), IsActive TEXT, LimitedQty DECIMAL(18,4), AllowDuplicateItemCode TEXT, Cancelled TEXT, LastModified DATETIME,
  LastModifiedUserID TEXT);
CREATE TABLE ItemPackageDTL (DtlKey INTEGER PRIMARY KEY, DocKey INTEGER, Seq INTEGER, ItemCode TEXT, Description TEXT, Desc2 TEXT, FurtherDescription TEXT,
  UOM TEXT, Qty DECIMAL(18,4), UnitPrice DECIMAL(18,4), PurchasePrice DECIMAL(18,4), TaxCode TEXT, PurchaseTaxCode TEXT, SubTotal DECIMAL(18,4));

-- Every quantity that moves stock, signed: opening balances, then the lines of the documents that
-- are not void. Receives, adjustments, the finished item of an assembly and the parts of a
-- disassembly add; issues, write-offs, assembly parts and the disassembled item take away; a
-- transfer moves from its from- to its to-location, a UOM conversion from its from- to its to-UOM,
-- and a stock take adds its counted minus its book quantity. Assembly orders and cost updates move
-- nothing. A line without its own location takes the header's.
CREATE VIEW StockTransaction AS
SELECT ItemCode, DocDate, 'OB' AS DocType, '' AS DocNo, 'Opening Balance' AS DocDescription, Location, UOM, BatchNo, Qty, Cost, Seq FROM ItemOpeningBalance
UNION ALL SELECT d.ItemCode, m.DocDate, 'SA', m.DocNo, 'Stock Adjustment', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, d.Qty, d.UnitCost, d.Seq
  FROM StockAdjustment m JOIN StockAdjustmentDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'SR', m.DocNo, 'Stock Receive', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, d.Qty, d.UnitCost, d.Seq
  FROM StockReceive m JOIN StockReceiveDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'SI', m.DocNo, 'Stock Issue', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, -d.Qty, d.UnitCost, d.Seq
  FROM StockIssue m JOIN StockIssueDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'SW', m.DocNo, 'Stock Write-off', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, -d.Qty, d.UnitCost, d.Seq
  FROM StockWriteOff m JOIN StockWriteOffDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'ST', m.DocNo, 'Stock Transfer Out', IFNULL(NULLIF(d.FromLocation, ''), m.FromLocation), d.UOM, d.BatchNo, -d.Qty, d.UnitCost, d.Seq
  FROM StockTransfer m JOIN StockTransferDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'ST', m.DocNo, 'Stock Transfer In', IFNULL(NULLIF(d.ToLocation, ''), m.ToLocation), d.UOM, d.BatchNo, d.Qty, d.UnitCost, d.Seq
  FROM StockTransfer m JOIN StockTransferDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'SK', m.DocNo, 'Stock Take', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, IFNULL(d.PhysicalQty, 0) - IFNULL(d.BalQty, 0), d.UnitCost, d.Seq
  FROM StockTake m JOIN StockTakeDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'SC', m.DocNo, 'UOM Conversion Out', IFNULL(NULLIF(d.Location, ''), m.Location), d.FromUOM, d.BatchNo, -d.FromQty, d.UnitCost, d.Seq
  FROM StockUOMConversion m JOIN StockUOMConversionDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'SC', m.DocNo, 'UOM Conversion In', IFNULL(NULLIF(d.Location, ''), m.Location), d.ToUOM, d.BatchNo, d.ToQty, d.UnitCost, d.Seq
  FROM StockUOMConversion m JOIN StockUOMConversionDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT m.ItemCode, m.DocDate, 'AS', m.DocNo, 'Stock Assembly', m.Location, i.BaseUOM, m.BatchNo, m.Qty, m.ItemCost, 0
  FROM ASM m JOIN Item i ON i.ItemCode = m.ItemCode WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'AS', m.DocNo, 'Stock Assembly Part', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, -d.Qty, d.ItemCost, d.Seq
  FROM ASM m JOIN ASMDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT m.ItemCode, m.DocDate, 'DS', m.DocNo, 'Stock Disassembly', m.Location, i.BaseUOM, m.BatchNo, -m.Qty, m.ItemCost, 0
  FROM StockDisassembly m JOIN Item i ON i.ItemCode = m.ItemCode WHERE IFNULL(m.Cancelled, 'F') <> 'T'
UNION ALL SELECT d.ItemCode, m.DocDate, 'DS', m.DocNo, 'Stock Disassembly Part', IFNULL(NULLIF(d.Location, ''), m.Location), d.UOM, d.BatchNo, d.Qty, d.ItemCost, d.Seq
  FROM StockDisassembly m JOIN StockDisassemblyDTL d ON d.DocKey = m.DocKey WHERE IFNULL(m.Cancelled, 'F') <> 'T';
