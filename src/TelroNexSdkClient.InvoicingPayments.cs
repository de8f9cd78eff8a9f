/*
 * Builds TelroNex invoicing documents through reflection and reads parts of them back. It resolves
 * the command type for a transfer source, adds detail lines from either a lines array or numbered
 * flat keys, picks sales and purchase posting accounts, and adds cash payment rows. Detail and
 * payment rows come from parameterless methods found at runtime (AddDetail, NewDetail,
 * AddPaymentDetail) and are filled by property name. A purchase posting account is chosen from the
 * GL account table, while a sales account comes from an explicit line account before the TelroNex
 * default. Payment writing and reading both start by finding a payment host, which is either the
 * document itself or one of its properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns the first value that is neither null nor empty, and "" when there is none.
    /// Whitespace counts as a value, so ("", null, " ") returns " ".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!String.IsNullOrEmpty(value)) return value;
        }
        return "";
    }

    /// <summary>
    /// Maps the source name to a command type, loads that type, creates the command and views the
    /// document by number. A null result becomes an InvalidOperationException that names the
    /// number.
    /// </summary>
    private object ViewTransferSourceDocument(bool isSales, string transferFromName, string fromDocNo)
    {
        string commandTypeName = TransferSourceCommandTypeName(isSales, transferFromName);
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object command = CreateInvoicingCommand(commandType);
        object document = ViewDocument(commandType, command, fromDocNo);
        if (document == null) throw new InvalidOperationException("TelroNex transfer source document was not found: " + fromDocNo);
        return document;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. The sales side accepts five names and the purchase
    /// side four; the purchase side's "SalesOrder" still maps to the sales order command. Callers
    /// must spell "GoodsReceiveNote" exactly as written here. Any other name, or a name sent for
    /// the wrong side, throws ArgumentException.
    /// </summary>
    private static string TransferSourceCommandTypeName(bool isSales, string transferFromName)
    {
        if (isSales)
        {
            if (transferFromName == "Quotation") return "TelroNex.Invoicing.Sales.Quotation.QuotationCommand";
            if (transferFromName == "AdvancedQuotation") return "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand";
            if (transferFromName == "SalesOrder") return "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand";
            if (transferFromName == "DeliveryOrder") return "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand";
            if (transferFromName == "Invoice") return "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand";
        }
        else
        {
            if (transferFromName == "SalesOrder") return "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand";
            if (transferFromName == "PurchaseOrder") return "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand";
            if (transferFromName == "GoodsReceiveNote") return "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand";
            if (transferFromName == "PurchaseInvoice") return "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand";
        }
        throw new ArgumentException("Unsupported transfer source: " + transferFromName);
    }

    /// <summary>
    /// Returns true only when at least one line counts as a detail. A public parameterless
    /// AddDetail is required on the document, and its absence throws MissingMethodException before
    /// any line is added.
    /// </summary>
    private bool AddInvoicingDetails(object document, IDictionary<string, object> command, bool isPurchase, string defaultAccountCode, bool forceItemAccount)
    {
        MethodInfo addDetail = document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(document.GetType().FullName, "AddDetail()");

        bool hasDetail = false;
        // When a lines array is present, the flat numbered keys are ignored entirely. Every array
        // entry gets a new detail even when ApplyInvoicingCreateDetailValues returns false. An
        // empty array returns false without falling back to flat keys.
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = Invoke(addDetail, document, null);
                if (ApplyInvoicingCreateDetailValues(document, detail, line, command, defaultAccountCode, forceItemAccount)) hasDetail = true;
            }
            return hasDetail;
        }

        // In the flat form, slot 1 reads unsuffixed keys and later slots add the number, so slot 2
        // reads "itemCode2", "accNo2" and "qty2".
        for (int i = 1; i <= IntelligenceSuggestionLimit; i++)
        {
            string suffix = i == 1 ? "" : Convert.ToString(i, CultureInfo.InvariantCulture);
            string itemCode = Optional(command, "itemCode" + suffix, "");
            string accountNo = Optional(command, "accNo" + suffix, "");
            string description = Optional(command, "lineDescription" + suffix, "");
            // Slot 1 always creates a detail, even when it is blank. Later slots are skipped only
            // when itemCode, accNo and lineDescription are all blank.
            if (i > 1 && String.IsNullOrWhiteSpace(itemCode) && String.IsNullOrWhiteSpace(accountNo) && String.IsNullOrWhiteSpace(description)) continue;

            object detail = Invoke(addDetail, document, null);
            // Only item lines set hasDetail. Account or service lines are added but do not count
            // toward the return value.
            if (!String.IsNullOrEmpty(itemCode))
            {
                hasDetail = true;
                SetProperty(detail, "ItemCode", itemCode);
                // An explicit accNo wins. Without one, defaultAccountCode is used only when
                // forceItemAccount is set; otherwise AccNo is left unset. For example, with accNo
                // "", forceItemAccount true and default "500-000", AccNo becomes "500-000".
                string detailAccount = String.IsNullOrEmpty(accountNo) ? (forceItemAccount ? defaultAccountCode : "") : accountNo;
                if (!String.IsNullOrWhiteSpace(detailAccount)) SetPropertyIfExists(detail, "AccNo", detailAccount);
                SetPropertyIfCommandValueIfExists(detail, "UOM", command, "uom" + suffix);
                SetPropertyIfCommandValueIfExists(detail, "Location", command, "location" + suffix);
            }
            else
            {
                // A service line always gets an account, falling back to defaultAccountCode. A
                // detail type without a writable AccNo cannot hold such lines, so the error tells
                // the caller to send item fields instead.
                string detailAccount = String.IsNullOrEmpty(accountNo) ? defaultAccountCode : accountNo;
                PropertyInfo accountProperty = detail.GetType().GetProperty("AccNo", BindingFlags.Instance | BindingFlags.Public);
                if (accountProperty == null || !accountProperty.CanWrite) throw new InvalidOperationException(document.GetType().Name + " detail does not support account/service lines. Send itemCode, uom, and location for this document type.");
                SetProperty(detail, "AccNo", detailAccount);
            }
            SetPropertyIfCommandValueIfExists(detail, "Description", command, "lineDescription" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "Desc2", command, "lineDescription2" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "FurtherDescription", command, "furtherDescription" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "TaxCode", command, "taxCode" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "DeptNo", command, "deptNo" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "ProjNo", command, "projNo" + suffix);
            ApplyInvoicingDetailFallbacks(detail, command);
            SetPropertyIfCommandValueIfExists(detail, "BatchNo", command, "batchNo" + suffix);
            // Quantity and price default to "1" when their keys are absent, so a line without
            // amounts becomes 1 × 1.
            decimal qty = ParseDecimal(Optional(command, "qty" + suffix, "1"));
            decimal price = ParseDecimal(Optional(command, "unitPrice" + suffix, "1"));
            SetProperty(detail, "Qty", qty);
            SetProperty(detail, "UnitPrice", price);
            SetPropertyIfCommandValueIfExists(detail, "Discount", command, "discount" + suffix);
            // SubTotal is the plain product of quantity and price and leaves Discount out. Qty 3
            // at 2.50 gives 7.50 whatever discount was sent.
            SetPropertyIfExists(detail, "SubTotal", qty * price);
            ApplyNativeDetailFields(detail, command);
            // EndEdit is called without an existence check, so a detail type without it fails here
            // after all fields are set.
            InvokeNoArg(detail, "EndEdit");
        }
        return hasDetail;
    }

    /// <summary>
    /// Asks the GL table for a posting account under the default purchase code. An empty result,
    /// including a failed lookup, falls back to the default code itself.
    /// </summary>
    private string GetPurchaseInvoicingPostingAccountCode(object purchaseCommand)
    {
        string defaultPurchaseCode = GetDefaultPurchaseCode(purchaseCommand);
        string account = FindPurchaseInvoicingPostingAccount(defaultPurchaseCode);
        return String.IsNullOrWhiteSpace(account) ? defaultPurchaseCode : account;
    }

    /// <summary>
    /// Checks the lines array first under several alias keys. If none of those lines has an
    /// account, the flat accNo slots are still scanned. Returns "" when no account is found
    /// anywhere.
    /// </summary>
    private static string FindFirstExplicitInvoicingLineAccount(IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                string account = LineOptional(line, "", "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
                if (!String.IsNullOrWhiteSpace(account)) return account;
            }
        }
        for (int i = 1; i <= IntelligenceSuggestionLimit; i++)
        {
            string suffix = i == 1 ? "" : Convert.ToString(i, CultureInfo.InvariantCulture);
            string account = Optional(command, "accNo" + suffix, "");
            if (!String.IsNullOrWhiteSpace(account)) return account;
        }
        return "";
    }

    /// <summary>
    /// True when some line has neither an item nor an account, meaning a service line that needs a
    /// default. In the array form, an empty array gives false.
    /// </summary>
    private static bool SalesInvoicingNeedsPostingAccountDefault(IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                string item = LineOptional(line, "", "itemCode", "stockItemCode", "ItemCode");
                string account = LineOptional(line, "", "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
                if (String.IsNullOrWhiteSpace(item) && String.IsNullOrWhiteSpace(account)) return true;
            }
            return false;
        }

        // In the flat form, slot 1 is always checked, so a command with no itemCode and no accNo
        // returns true. Blank later slots are skipped.
        for (int i = 1; i <= IntelligenceSuggestionLimit; i++)
        {
            string suffix = i == 1 ? "" : Convert.ToString(i, CultureInfo.InvariantCulture);
            string item = Optional(command, "itemCode" + suffix, "");
            string account = Optional(command, "accNo" + suffix, "");
            string description = Optional(command, "lineDescription" + suffix, "");
            if (i > 1 && String.IsNullOrWhiteSpace(item) && String.IsNullOrWhiteSpace(account) && String.IsNullOrWhiteSpace(description)) continue;
            if (String.IsNullOrWhiteSpace(item) && String.IsNullOrWhiteSpace(account)) return true;
        }
        return false;
    }

    /// <summary>
    /// An explicit line account beats the default. When every line already has an item or an
    /// account, "" is returned and the default sales code is never requested.
    /// </summary>
    private string GetSalesInvoicingPostingAccountCode(IDictionary<string, object> command, object salesCommand)
    {
        string lineAccount = FindFirstExplicitInvoicingLineAccount(command);
        if (!String.IsNullOrWhiteSpace(lineAccount)) return lineAccount;
        if (!SalesInvoicingNeedsPostingAccountDefault(command)) return "";
        try
        {
            return GetDefaultSalesCode(salesCommand);
        }
        catch (InvalidOperationException ex)
        {
            // Only this exact message is wrapped in a hint naming the line fields, with the
            // original kept as the inner exception. Other InvalidOperationExceptions are rethrown
            // unchanged.
            if (ex.Message == "TelroNex did not return a default sales account code.") throw new InvalidOperationException("TelroNex did not return a default sales account code. Send lines[].accountNo or lines[].accNo for service/account sales lines, or set the TelroNex default sales account.", ex);
            throw;
        }
    }

    /// <summary>
    /// Any failure building the inquiry or reading GLMastTable returns "", which leaves the caller
    /// on the default purchase code.
    /// </summary>
    private string FindPurchaseInvoicingPostingAccount(string defaultPurchaseCode)
    {
        DataTable accounts = null;
        try
        {
            object inquiry = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
            accounts = GetProperty(inquiry, "GLMastTable") as DataTable;
        }
        catch
        {
            return "";
        }
        if (accounts == null) return "";

        // Search order: the default account if it is a posting type with no children, then the
        // first posting-type child of the default, then the first posting-type account anywhere in
        // table order. For example, a default "PUR" of type PL with child "PUR-01" of type EP
        // yields "PUR-01".
        DataRow defaultRow = FindRowByText(accounts, new[] { "AccNo" }, defaultPurchaseCode);
        if (defaultRow != null && IsPurchasePostingAccount(defaultRow) && !HasChildAccounts(accounts, defaultPurchaseCode)) return defaultPurchaseCode;

        foreach (DataRow row in accounts.Rows)
            if (StringEquals(RowText(row, "ParentAccNo"), defaultPurchaseCode) && IsPurchasePostingAccount(row)) return RowText(row, "AccNo");

        foreach (DataRow row in accounts.Rows)
            if (IsPurchasePostingAccount(row)) return RowText(row, "AccNo");

        return "";
    }

    /// <summary>
    /// Parent codes are compared without regard to case, so "pur" counts as a child of "PUR".
    /// </summary>
    private static bool HasChildAccounts(DataTable table, string accNo)
    {
        foreach (DataRow row in table.Rows)
            if (StringEquals(RowText(row, "ParentAccNo"), accNo)) return true;
        return false;
    }

    /// <summary>
    /// Rows with a blank AccNo never qualify. The type test is case-insensitive and accepts only
    /// EP, PL or CO.
    /// </summary>
    private static bool IsPurchasePostingAccount(DataRow row)
    {
        string accNo = RowText(row, "AccNo");
        if (String.IsNullOrWhiteSpace(accNo)) return false;
        string accType = RowText(row, "AccType").ToUpperInvariant();
        return accType == "EP" || accType == "PL" || accType == "CO";
    }

    /// <summary>
    /// Runs after the detail lines exist and redirects rows whose AccNo is blank or equals the
    /// default purchase code. Rows with any other explicit account are left alone.
    /// </summary>
    private static void ApplyPurchaseInvoicingPostingAccountFallback(object document, string defaultPurchaseCode, string postingAccountCode)
    {
        // Does nothing when no posting code was found or it equals the default, since there is
        // nothing to redirect.
        if (String.IsNullOrWhiteSpace(postingAccountCode) || StringEquals(defaultPurchaseCode, postingAccountCode)) return;
        DataTable details = FindDetailTable(document);
        if (details == null || !details.Columns.Contains("AccNo")) return;
        foreach (DataRow row in details.Rows)
        {
            string account = Convert.ToString(row["AccNo"]);
            if (String.IsNullOrWhiteSpace(account) || StringEquals(account, defaultPurchaseCode)) row["AccNo"] = postingAccountCode;
        }
    }

    private static string RowText(DataRow row, string columnName)
    {
        // Returns "" for a null row or a missing column. A DBNull cell also converts to "".
        return row == null || !row.Table.Columns.Contains(columnName) ? "" : Convert.ToString(row[columnName]);
    }

    private static bool StringEquals(string left, string right)
    {
        // Ordinal and case-insensitive comparison; two nulls compare equal.
        return String.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private void AddInvoicingPaymentDetails(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> payments = InvoicingPaymentObjects(command);
        // A missing or empty payment list leaves the document's existing payment details
        // untouched.
        if (payments == null || payments.Count == 0) return;

        // Existing payment details are cleared only when replacements are about to be added.
        InvokeNoArgIfExists(document, "ClearPaymentDetails");
        decimal total = 0;
        foreach (IDictionary<string, object> payment in payments)
        {
            AddInvoicingPaymentDetail(document, payment);
            total += LineDecimal(payment, "paymentAmount", "paymentAmt", "amount");
        }
        // CashPayment is the sum of the sent amounts, so 40 and 60.5 set it to 100.5.
        SetPropertyIfExists(document, "CashPayment", total);
    }

    /// <summary>
    /// Reads payment rows back into result under "paymentLines". When no separate host exists, only
    /// DataTablePayment is read. Otherwise PaymentDTLTable, PaymentTable and then the document's
    /// DataTablePayment are tried in turn, each only while result has no "paymentLines" key yet.
    /// </summary>
    private static void AddInvoicingPaymentLineItems(IDictionary<string, object> result, object document)
    {
        object host = FindInvoicingPaymentHost(document);
        if (host == null || ReferenceEquals(host, document))
        {
            AddNamedTableItems(result, "paymentLines", GetProperty(document, "DataTablePayment") as DataTable);
            return;
        }
        AddNamedTableItems(result, "paymentLines", GetProperty(host, "PaymentDTLTable") as DataTable);
        if (!result.ContainsKey("paymentLines")) AddNamedTableItems(result, "paymentLines", GetProperty(host, "PaymentTable") as DataTable);
        if (!result.ContainsKey("paymentLines")) AddNamedTableItems(result, "paymentLines", GetProperty(document, "DataTablePayment") as DataTable);
    }

    private void AddInvoicingPaymentDetail(object document, IDictionary<string, object> payment)
    {
        object host = FindInvoicingPaymentHost(document);
        // Without a host, the exception lists the document's payment-related members so the
        // available API can be seen in the error.
        if (host == null) throw new MissingMethodException(document.GetType().FullName, "Cash Purchase payment detail API is not exposed by this TelroNex SDK. Available payment members: " + DescribePaymentMembers(document));

        // NewDetail is preferred over AddPaymentDetail; both must be public and parameterless.
        MethodInfo addPayment = host.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null) ?? host.GetType().GetMethod("AddPaymentDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addPayment == null) throw new MissingMethodException(host.GetType().FullName, "NewDetail() or AddPaymentDetail()");

        object detail = Invoke(addPayment, host, null);
        ApplyInvoicingPaymentValues(detail, payment);
    }

    private static object FindInvoicingPaymentHost(object document)
    {
        // The document is its own host when it exposes either method directly. Otherwise the first
        // readable, non-indexed property whose name contains "Pay" in any case, and whose value
        // has either method, is used.
        if (HasNoArgMethod(document, "AddPaymentDetail") || HasNoArgMethod(document, "NewDetail")) return document;
        foreach (PropertyInfo property in document.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            if (property.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) < 0 &&
                property.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) < 0) continue;
            object value = null;
            // Getter exceptions are swallowed so that one failing property does not stop the
            // search.
            try { value = property.GetValue(document, null); } catch { }
            // Null values, strings and DataTables are skipped, since none of them can host payment
            // rows.
            if (value == null || value is string || value is DataTable) continue;
            if (HasNoArgMethod(value, "NewDetail") || HasNoArgMethod(value, "AddPaymentDetail")) return value;
        }
        return null;
    }

    private static bool HasNoArgMethod(object target, string methodName)
    {
        // Only a public instance overload with no parameters counts; overloads with arguments give
        // false, and so does a null target.
        return target != null && target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null) != null;
    }

    private void ApplyInvoicingPaymentValues(object detail, IDictionary<string, object> payment)
    {
        // PaymentMethod is always set and falls back to GetFirstPaymentMethod(). That call runs
        // even when the payment names a method, because the argument is evaluated first.
        SetProperty(detail, "PaymentMethod", LineOptional(payment, GetFirstPaymentMethod(), "paymentMethod", "method", "code"));
        SetPropertyIfLineValueIfExists(detail, "PaymentBy", payment, "paymentBy");
        SetPropertyIfLineValueIfExists(detail, "ChequeNo", payment, "chequeNo", "chequeNumber", "referenceNo");
        SetPropertyIfLineValueIfExists(detail, "BankCharge", payment, "bankCharge");
        SetPropertyIfLineValueIfExists(detail, "BankChargeTaxCode", payment, "bankChargeTaxCode");
        SetPropertyIfLineValueIfExists(detail, "BankChargeProjNo", payment, "bankChargeProjNo", "bankChargeProjectNo");
        SetPropertyIfLineValueIfExists(detail, "BankChargeDeptNo", payment, "bankChargeDeptNo", "bankChargeDepartmentNo");
        SetPaymentDetailAmount(detail, LineDecimal(payment, "paymentAmount", "paymentAmt", "amount"));
        ApplyNativeDetailFields(detail, payment);
        // EndEdit is optional here, unlike for invoicing details.
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    private static void SetPaymentDetailAmount(object detail, decimal amount)
    {
        // Only the first writable name in this order is set. A detail with both PaymentAmt and
        // Amount gets just PaymentAmt.
        foreach (string propertyName in new[] { "PaymentAmt", "PaymentAmount", "ActualPaymentAmount", "Amount", "LocalPaymentAmt" })
        {
            PropertyInfo property = detail.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                SetProperty(detail, propertyName, amount);
                return;
            }
        }
        // Throws MissingMemberException with a member listing when none of the candidate names is
        // writable.
        throw new MissingMemberException(detail.GetType().FullName, "Payment amount field. Available members: " + DescribePaymentMembers(detail));
    }

    /// <summary>
    /// Builds a diagnostic string. Matching methods are shown with parameter counts and matching
    /// properties with type names. Non-null property values are also searched with a wider keyword
    /// set, and "(none)" is returned when nothing matches.
    /// </summary>
    private static string DescribePaymentMembers(object document)
    {
        Type type = document.GetType();
        List<string> members = new List<string>();
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (method.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) >= 0)
                members.Add(method.Name + "(" + method.GetParameters().Length + ")");
        }
        foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0 || property.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                members.Add(property.Name + ":" + property.PropertyType.FullName);
                object value = null;
                // Getter exceptions are ignored so that building the description cannot itself
                // fail on a property.
                try { value = property.GetValue(document, null); } catch { }
                if (value != null)
                {
                    foreach (MethodInfo method in value.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (method.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("Detail", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0)
                            members.Add(property.Name + "." + method.Name + "(" + method.GetParameters().Length + ")");
                    }
                    foreach (PropertyInfo nested in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        if (nested.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0 || nested.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) >= 0 || nested.Name.IndexOf("Amount", StringComparison.OrdinalIgnoreCase) >= 0 || nested.Name.IndexOf("Cheque", StringComparison.OrdinalIgnoreCase) >= 0 || nested.Name.IndexOf("Method", StringComparison.OrdinalIgnoreCase) >= 0)
                            members.Add(property.Name + "." + nested.Name + ":" + nested.PropertyType.FullName);
                }
            }
        }
        return members.Count == 0 ? "(none)" : String.Join(", ", members.ToArray());
    }

    private static List<IDictionary<string, object>> InvoicingPaymentObjects(IDictionary<string, object> command)
    {
        object value;
        // "payments" is preferred; "paymentLines" is read only when "payments" is missing or null.
        // Without either key the result is null.
        if (!command.TryGetValue("payments", out value) || value == null)
        {
            if (!command.TryGetValue("paymentLines", out value) || value == null) return null;
        }
        // A string is rejected explicitly because it would otherwise pass the IEnumerable check as
        // a sequence of characters.
        if (value is string) throw new FormatException("Cash Sale payments must be an array.");
        System.Collections.IEnumerable list = value as System.Collections.IEnumerable;
        if (list == null) throw new FormatException("Cash Sale payments must be an array.");
        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object item in list)
        {
            IDictionary<string, object> row = item as IDictionary<string, object>;
            // Every element must be an IDictionary<string, object>, and one bad element rejects
            // the whole list. An empty array yields an empty list.
            if (row == null) throw new FormatException("Each Cash Sale payment row must be an object.");
            result.Add(row);
        }
        return result;
    }
}
