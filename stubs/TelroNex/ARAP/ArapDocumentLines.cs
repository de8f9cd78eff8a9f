// Stand-in for the accounting product's AR/AP document lines: the account line of an invoice or
// note, and the payment line of a payment, refund or deposit, each held in one row of its
// document's line table. The values stay as they are set; the document adds them up.
using System.Data;
using TelroNex.Data;

namespace TelroNex.ARAP
{
    public class ArapAccountLine : StandInRecord
    {
        internal ArapAccountLine(DataRow row) : base(row)
        {
            UDF = new StandInUdf(row);
        }

        public StandInUdf UDF { get; private set; }

        public string AccNo { get { return Text("AccNo"); } set { Set("AccNo", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string Desc2 { get { return Text("Desc2"); } set { Set("Desc2", value); } }
        public string FurtherDescription { get { return Text("FurtherDescription"); } set { Set("FurtherDescription", value); } }
        public string ProjNo { get { return Text("ProjNo"); } set { Set("ProjNo", value); } }
        public string DeptNo { get { return Text("DeptNo"); } set { Set("DeptNo", value); } }
        public string TaxCode { get { return Text("TaxCode"); } set { Set("TaxCode", value); } }
        public string Classification { get { return Text("Classification"); } set { Set("Classification", value); } }
        public decimal Amount { get { return Number("Amount"); } set { Set("Amount", value); } }
        public decimal TaxableAmt { get { return Number("TaxableAmt"); } set { Set("TaxableAmt", value); } }
        public decimal TaxAmt { get { return Number("TaxAmt"); } set { Set("TaxAmt", value); } }

        public void EndEdit()
        {
        }

        internal decimal UpdateNetAmount()
        {
            Set("NetAmount", Amount + TaxAmt);
            return Number("NetAmount");
        }
    }

    public class ArapPaymentLine : StandInRecord
    {
        internal ArapPaymentLine(DataRow row) : base(row)
        {
        }

        public string PaymentMethod { get { return Text("PaymentMethod"); } set { Set("PaymentMethod", value); } }
        public string PaymentBy { get { return Text("PaymentBy"); } set { Set("PaymentBy", value); } }
        public string ChequeNo { get { return Text("ChequeNo"); } set { Set("ChequeNo", value); } }
        public decimal BankCharge { get { return Number("BankCharge"); } set { Set("BankCharge", value); } }
        public decimal PaymentAmt { get { return Number("PaymentAmt"); } set { Set("PaymentAmt", value); } }

        public void EndEdit()
        {
        }
    }
}
