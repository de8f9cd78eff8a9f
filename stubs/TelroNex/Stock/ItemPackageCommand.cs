// Stand-in for the accounting product's TelroNex.Stock.ItemPackage.ItemPackageCommand and its
// item package: a package code with a price and the items it sells, kept in the ItemPackage and
// ItemPackageDTL tables.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Stock.ItemPackage
{
    public class ItemPackageCommand : StockCommandBase
    {
        private ItemPackageCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "ItemPackage")
        {
        }

        public static ItemPackageCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ItemPackageCommand(userSession, dbSetting);
        }

        /// <summary>
        /// A new active package.
        /// </summary>
        public ItemPackage AddNew()
        {
            var package = new ItemPackage(this, EmptyTables());
            package.IsActive = true;
            package.AllowDuplicateItemCode = false;
            return package;
        }

        /// <summary>
        /// Null when no package has that code; codes ignore case.
        /// </summary>
        public ItemPackage View(string packageCode)
        {
            DataTable[] tables = StoredTables("PackageCode", packageCode);
            return tables == null ? null : new ItemPackage(this, tables);
        }

        /// <summary>
        /// Loads those columns, comma-separated, of every package into table, by package code. The
        /// stand-in does not use the flag.
        /// </summary>
        public void LoadAllMasterData(string columns, DataTable table, bool flag)
        {
            table.Load(Listing(columns, "PackageCode").CreateDataReader());
        }
    }

    public class ItemPackage : StockDocumentBase
    {
        internal ItemPackage(ItemPackageCommand command, DataTable[] tables) : base(command, "PKG", tables)
        {
        }

        public string PackageCode { get { return Text("PackageCode"); } set { Set("PackageCode", value); } }
        public string BarCode { get { return Text("BarCode"); } set { Set("BarCode", value); } }
        public decimal UnitPrice { get { return Number("UnitPrice"); } set { Set("UnitPrice", value); } }
        public bool IsActive { get { return Flag("IsActive"); } set { Set("IsActive", value); } }
        public decimal LimitedQty { get { return Number("LimitedQty"); } set { Set("LimitedQty", value); } }
        public bool AllowDuplicateItemCode { get { return Flag("AllowDuplicateItemCode"); } set { Set("AllowDuplicateItemCode", value); } }
        public decimal NetTotal { get { return SumOfLines("SubTotal"); } }

        public ItemPackageDetail AddDetail()
        {
            return new ItemPackageDetail(Store, NewDetailRow());
        }

        /// <summary>
        /// Refuses a package without a code and a code another package has.
        /// </summary>
        public override void Save()
        {
            if (string.IsNullOrWhiteSpace(PackageCode)) throw new InvalidOperationException("Package code is required.");
            DocNo = PackageCode;
            base.Save();
        }
    }

    public class ItemPackageDetail : StockLine
    {
        internal ItemPackageDetail(StandInStore store, DataRow row) : base(store, row)
        {
        }

        public decimal UnitPrice { get { return Number("UnitPrice"); } set { Set("UnitPrice", value); } }
        public decimal PurchasePrice { get { return Number("PurchasePrice"); } set { Set("PurchasePrice", value); } }
        public string TaxCode { get { return Text("TaxCode"); } set { Set("TaxCode", value); } }
        public string PurchaseTaxCode { get { return Text("PurchaseTaxCode"); } set { Set("PurchaseTaxCode", value); } }
    }
}
