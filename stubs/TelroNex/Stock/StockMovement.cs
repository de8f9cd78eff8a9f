// Stand-in for the accounting product's stock movement inquiry
// (TelroNex.Stock.StockMovement.StockMovementFormHelper and StockMovementCriteria): the rows of the
// StockTransaction view, the items' opening balances and the stock documents' lines.
using System;
using System.Collections.Generic;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Stock.StockMovement
{
    public class StockMovementCriteria
    {
        public StockMovementCriteria(DBSetting dbSetting)
        {
            DBSetting = dbSetting;
            PrintActiveItem = true;
        }

        public DBSetting DBSetting { get; set; }
        public bool PrintActiveItem { get; set; }
        public bool PrintInactiveItem { get; set; }
    }

    public class StockMovementFormHelper
    {
        private readonly UserSession userSession;

        public StockMovementFormHelper(UserSession userSession)
        {
            this.userSession = userSession;
        }

        public StockMovementCriteria Criteria { get; set; }
        public DataSet dsStockMovement { get; private set; }

        /// <summary>
        /// The movements dated fromDate to toDate (undated opening rows included), by item, date
        /// and location; opening rows have document type OB.
        /// </summary>
        public void Inquire(DateTime fromDate, DateTime toDate)
        {
            StockMovementCriteria criteria = Criteria ?? new StockMovementCriteria(userSession.DBSetting);
            var where = new List<string> { "(o.DocDate IS NULL OR (o.DocDate >= ? AND o.DocDate < ?))" };
            if (!criteria.PrintActiveItem) where.Add("IFNULL(i.IsActive, 'T') <> 'T'");
            if (!criteria.PrintInactiveItem) where.Add("IFNULL(i.IsActive, 'T') = 'T'");
            DataTable movement = userSession.DBSetting.Store.Query("SELECT o.ItemCode, i.Description, o.DocDate, o.DocType, o.DocNo, o.DocDescription, o.Location, o.UOM, "
                + "o.BatchNo, o.Qty, o.Cost FROM StockTransaction o JOIN Item i ON i.ItemCode = o.ItemCode WHERE " + string.Join(" AND ", where)
                + " ORDER BY o.ItemCode, o.DocDate, o.Location, o.Seq", new object[] { fromDate.Date, toDate.Date.AddDays(1) });
            movement.TableName = "StockMovement";
            dsStockMovement = new DataSet("StockMovement");
            dsStockMovement.Tables.Add(movement);
        }
    }
}
