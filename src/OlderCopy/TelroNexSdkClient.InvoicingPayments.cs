/*
 * Builds TelroNex invoicing documents through reflection from a key/value command. It resolves the
 * command type of a transfer source document, adds detail lines from either a lines array or
 * numbered flat keys, chooses posting accounts for sales and purchase lines, and adds cash payment
 * rows. Detail and payment rows come from parameterless methods found by name, either on the
 * document or on a payment-holding object reached through one of its properties. They are then
 * filled by property name through helpers such as SetProperty and SetPropertyIfExists. The account
 * helpers return a code in the form AddInvoicingDetails takes as its default account, and the
 * purchase fallback rewrites detail-table rows that already exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Caps the flat-key line scan at ten slots. Slot 1 reads unsuffixed keys such as itemCode, and
    /// slots 2 to 10 read itemCode2 through itemCode10, so keys numbered above 10 are never read.
    /// </summary>
    private const int IntelligenceSuggestionLimit = 10;
    /// <summary>
    /// Loads the document a transfer copies from. It maps the source kind to a command type name,
    /// loads that type, creates a command and views fromDocNo, then throws when nothing comes back,
    /// so callers never receive null.
    /// </summary>
    private object ViewTransferSourceDocument(bool isSales, string transferFromName, string fromDocNo)
    {
        string fromCommandTypeName = TransferSourceCommandTypeName(isSales, transferFromName);
        Type commandType = TelroNexAssemblyLoader.RequireType(fromCommandTypeName);
        object fromCommand = CreateInvoicingCommand(commandType);
        object document = ViewDocument(commandType, fromCommand, fromDocNo);
        if (document == null)
        {
            throw new InvalidOperationException("TelroNex transfer source document was not found: " + fromDocNo);
        }
        return document;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Sales targets accept Quotation, AdvancedQuotation,
    /// SalesOrder, DeliveryOrder and Invoice, while other targets accept SalesOrder and the
    /// purchase kinds. Any other name throws ArgumentException, including null or a sales-only kind
    /// on the purchase side (e.g. Quotation with isSales false).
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
            // The accepted key is spelled GoodsReceiveNote while the type name uses
            // GoodsReceivedNote, so callers must send the key spelling shown here.
            if (transferFromName == "GoodsReceiveNote") return "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand";
            if (transferFromName == "PurchaseInvoice") return "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand";
        }
        throw new ArgumentException("Unsupported transfer source: " + transferFromName);
    }

    /// <summary>
    /// Returns true when some row got an item code or, for array input, when
    /// ApplyInvoicingCreateDetailValues reports it populated one. When a lines array exists, only
    /// it is used and the numbered keys are ignored. The AddDetail() lookup fails with
    /// MissingMethodException before any row is added.
    /// </summary>
    private bool AddInvoicingDetails(object document, IDictionary<string, object> command, bool isPurchase, string defaultAccountCode, bool forceItemAccount)
    {
        MethodInfo addDetailMethod = document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetailMethod == null) throw new MissingMethodException(document.GetType().FullName, "AddDetail()");
        bool populatedAnyLine = false;
        // Null means no lines array was sent. An empty array still takes this branch, adds nothing
        // and returns false.
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                // Every array entry gets its own AddDetail call before values are applied, even
                // when the apply step then reports nothing populated.
                object lineDetail = Invoke(addDetailMethod, document, null);
                if (ApplyInvoicingCreateDetailValues(document, lineDetail, line, command, defaultAccountCode, forceItemAccount))
                {
                    populatedAnyLine = true;
                }
            }
            return populatedAnyLine;
        }

        for (int i = 1; i <= IntelligenceSuggestionLimit; i++)
        {
            // For example, i = 3 reads itemCode3, accNo3, lineDescription3, qty3 and so on.
            string suffix = i == 1 ? "" : Convert.ToString(i, CultureInfo.InvariantCulture);
            string itemCode = Optional(command, "itemCode" + suffix, "");
            string accountCode = Optional(command, "accNo" + suffix, "");
            string description = Optional(command, "lineDescription" + suffix, "");
            // Slot 1 is always added, even when every key is blank. A later slot is skipped only
            // when item, account and description are all blank, so a slot carrying only qty3 is
            // ignored.
            if (i > 1 && string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(accountCode) && string.IsNullOrWhiteSpace(description)) continue;

            object detail = Invoke(addDetailMethod, document, null);
            // IsNullOrEmpty means a whitespace-only item code still takes the item branch and
            // counts as a populated line.
            if (!string.IsNullOrEmpty(itemCode))
            {
                populatedAnyLine = true;
                SetProperty(detail, "ItemCode", itemCode);
                // An explicit accNo wins. Without one, the default account is used only when
                // forceItemAccount is true. For example, an empty accNo with forceItemAccount
                // false gives "" and leaves AccNo untouched.
                string itemAccountCode = string.IsNullOrEmpty(accountCode) ? (forceItemAccount ? defaultAccountCode : "") : accountCode;
                if (!string.IsNullOrWhiteSpace(itemAccountCode))
                {
                    SetPropertyIfExists(detail, "AccNo", itemAccountCode);
                }
                SetPropertyIfCommandValueIfExists(detail, "UOM", command, "uom" + suffix);
                SetPropertyIfCommandValueIfExists(detail, "Location", command, "location" + suffix);
            }
            else
            {
                // On an account/service line, an empty accNo falls back to defaultAccountCode,
                // which may itself be empty. This branch never sets populatedAnyLine, so input
                // made only of account lines returns false.
                string resolvedAccountCode = string.IsNullOrEmpty(accountCode) ? defaultAccountCode : accountCode;
                PropertyInfo accNoProperty = detail.GetType().GetProperty("AccNo", BindingFlags.Instance | BindingFlags.Public);
                // Detail types without a writable AccNo cannot hold account lines, so the row is
                // rejected with a message asking for item fields instead.
                if (accNoProperty == null || !accNoProperty.CanWrite)
                {
                    throw new InvalidOperationException(document.GetType().Name + " detail does not support account/service lines. Send itemCode, uom, and location for this document type.");
                }
                SetProperty(detail, "AccNo", resolvedAccountCode);
            }
            SetPropertyIfCommandValueIfExists(detail, "Description", command, "lineDescription" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "Desc2", command, "lineDescription2" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "FurtherDescription", command, "furtherDescription" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "TaxCode", command, "taxCode" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "DeptNo", command, "deptNo" + suffix);
            SetPropertyIfCommandValueIfExists(detail, "ProjNo", command, "projNo" + suffix);
            // Fallbacks run after the per-slot department and project keys and before batch,
            // quantity and price are written.
            ApplyInvoicingDetailFallbacks(detail, command);
            SetPropertyIfCommandValueIfExists(detail, "BatchNo", command, "batchNo" + suffix);
            // Missing qty and unitPrice both default to "1", so a bare slot becomes one unit at
            // price 1. SubTotal is written only where the detail exposes it; for example, qty 3
            // and unitPrice 2.50 give 7.50.
            decimal qty = ParseDecimal(Optional(command, "qty" + suffix, "1"));
            decimal unitPrice = ParseDecimal(Optional(command, "unitPrice" + suffix, "1"));
            SetProperty(detail, "Qty", qty);
            SetProperty(detail, "UnitPrice", unitPrice);
            SetPropertyIfCommandValueIfExists(detail, "Discount", command, "discount" + suffix);
            SetPropertyIfExists(detail, "SubTotal", qty * unitPrice);
            // Native fields are applied after the computed values, so they can overwrite them.
            // EndEdit is then called through InvokeNoArg, unlike the IfExists variant used for
            // payment rows.
            ApplyNativeDetailFields(detail, command);
            InvokeNoArg(detail, "EndEdit");
        }
        return populatedAnyLine;
    }

    /// <summary>
    /// Prefers a posting account found in the GL table and falls back to the default purchase code
    /// itself when the lookup returns blank.
    /// </summary>
    private string GetPurchaseInvoicingPostingAccountCode(object purchaseCommand)
    {
        string defaultPurchaseCode = GetDefaultPurchaseCode(purchaseCommand);
        string postingAccount = FindPurchaseInvoicingPostingAccount(defaultPurchaseCode);
        return string.IsNullOrWhiteSpace(postingAccount) ? defaultPurchaseCode : postingAccount;
    }

    /// <summary>
    /// Checks each line in order under the alias keys accNo, accountNo, glAccount, postingAccountNo
    /// and AccNo. If no line has an account, or no array was sent, accNo through accNo10 are
    /// checked next, and "" is returned when all are blank.
    /// </summary>
    private static string FindFirstExplicitInvoicingLineAccount(IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                string accountCode = LineOptional(line, "", "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
                if (!string.IsNullOrWhiteSpace(accountCode)) return accountCode;
            }
        }

        for (int i = 1; i <= IntelligenceSuggestionLimit; i++)
        {
            string suffix = i == 1 ? "" : Convert.ToString(i, CultureInfo.InvariantCulture);
            string accountCode = Optional(command, "accNo" + suffix, "");
            if (!string.IsNullOrWhiteSpace(accountCode)) return accountCode;
        }
        return "";
    }

    /// <summary>
    /// True when some line has neither an item code nor an account, so it would need a default
    /// sales account. With a lines array, the array's answer is final and an empty array gives
    /// false. In flat mode, slot 1 counts even when fully blank, so a command with no line keys at
    /// all returns true.
    /// </summary>
    private static bool SalesInvoicingNeedsPostingAccountDefault(IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                string itemCode = LineOptional(line, "", "itemCode", "stockItemCode", "ItemCode");
                string accountCode = LineOptional(line, "", "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
                if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(accountCode)) return true;
            }
            return false;
        }

        for (int i = 1; i <= IntelligenceSuggestionLimit; i++)
        {
            string suffix = i == 1 ? "" : Convert.ToString(i, CultureInfo.InvariantCulture);
            string itemCode = Optional(command, "itemCode" + suffix, "");
            string accountCode = Optional(command, "accNo" + suffix, "");
            string description = Optional(command, "lineDescription" + suffix, "");
            if (i > 1 && string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(accountCode) && string.IsNullOrWhiteSpace(description)) continue;
            if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(accountCode)) return true;
        }
        return false;
    }

    /// <summary>
    /// An explicit line account wins. Otherwise the default sales code is fetched only when some
    /// line needs it, and "" is returned when every line has an item or an account.
    /// </summary>
    private string GetSalesInvoicingPostingAccountCode(IDictionary<string, object> command, object salesCommand)
    {
        string explicitAccount = FindFirstExplicitInvoicingLineAccount(command);
        if (!string.IsNullOrWhiteSpace(explicitAccount)) return explicitAccount;
        if (!SalesInvoicingNeedsPostingAccountDefault(command)) return "";

        try
        {
            return GetDefaultSalesCode(salesCommand);
        }
        catch (InvalidOperationException ex)
        {
            // Only this exact message is rewrapped with guidance. Any other
            // InvalidOperationException, or different text, propagates unchanged through throw.
            if (ex.Message == "TelroNex did not return a default sales account code.")
            {
                throw new InvalidOperationException("TelroNex did not return a default sales account code. Send lines[].accountNo or lines[].accNo for service/account sales lines, or set the TelroNex default sales account.", ex);
            }
            throw;
        }
    }

    /// <summary>
    /// Failing to create the inquiry or read GLMastTable yields "" instead of an error. The search
    /// order is: the default code, if it is a posting type with no children; then its first
    /// posting-type child; then the first posting-type row anywhere.
    /// </summary>
    private string FindPurchaseInvoicingPostingAccount(string defaultPurchaseCode)
    {
        DataTable accountTable = null;
        try
        {
            object account = CreateDbDataAccess("TelroNex.GL.AccountBalanceInquiry.AccountInquiry");
            accountTable = GetProperty(account, "GLMastTable") as DataTable;
        }
        catch
        {
            return "";
        }

        if (accountTable == null) return "";
        // For example, a default 500-000 of type EP with child 500-100 of type EP is skipped
        // because it has children, and 500-100 is returned by the next loop.
        DataRow defaultRow = FindRowByText(accountTable, new string[] { "AccNo" }, defaultPurchaseCode);
        if (defaultRow != null && IsPurchasePostingAccount(defaultRow))
        {
            if (!HasChildAccounts(accountTable, defaultPurchaseCode)) return defaultPurchaseCode;
        }

        foreach (DataRow row in accountTable.Rows)
        {
            if (StringEquals(RowText(row, "ParentAccNo"), defaultPurchaseCode) && IsPurchasePostingAccount(row))
            {
                return RowText(row, "AccNo");
            }
        }

        // This last resort ignores the default code and takes the first posting-type row in table
        // order.
        foreach (DataRow row in accountTable.Rows)
        {
            if (IsPurchasePostingAccount(row)) return RowText(row, "AccNo");
        }
        return "";
    }

    /// <summary>
    /// Parent matching is case-insensitive. A table without ParentAccNo reads "" for every row, so
    /// only an empty accNo could match.
    /// </summary>
    private static bool HasChildAccounts(DataTable table, string accNo)
    {
        foreach (DataRow row in table.Rows)
        {
            if (StringEquals(RowText(row, "ParentAccNo"), accNo)) return true;
        }
        return false;
    }

    /// <summary>
    /// A row qualifies when AccNo is non-blank and its uppercased AccType is exactly EP, PL or CO.
    /// A missing AccType column reads "" and fails.
    /// </summary>
    private static bool IsPurchasePostingAccount(DataRow row)
    {
        string accNo = RowText(row, "AccNo");
        if (string.IsNullOrWhiteSpace(accNo)) return false;
        string accountType = RowText(row, "AccType").ToUpperInvariant();
        return accountType == "EP" || accountType == "PL" || accountType == "CO";
    }

    /// <summary>
    /// Does nothing when no distinct posting account was found or when the detail table or its
    /// AccNo column is absent. Otherwise, rows whose AccNo is blank, DBNull (which converts to "")
    /// or equal to the default code, compared case-insensitively, receive the posting account.
    /// </summary>
    private static void ApplyPurchaseInvoicingPostingAccountFallback(object document, string defaultPurchaseCode, string postingAccountCode)
    {
        if (string.IsNullOrWhiteSpace(postingAccountCode) || StringEquals(defaultPurchaseCode, postingAccountCode)) return;
        DataTable detailTable = FindDetailTable(document);
        if (detailTable == null || !detailTable.Columns.Contains("AccNo")) return;
        foreach (DataRow row in detailTable.Rows)
        {
            string accountCode = Convert.ToString(row["AccNo"]);
            if (string.IsNullOrWhiteSpace(accountCode) || StringEquals(accountCode, defaultPurchaseCode))
            {
                row["AccNo"] = postingAccountCode;
            }
        }
    }

    /// <summary>
    /// A null row or missing column reads as "" instead of throwing.
    /// </summary>
    private static string RowText(DataRow row, string columnName)
    {
        return row == null || !row.Table.Columns.Contains(columnName) ? "" : Convert.ToString(row[columnName]);
    }

    /// <summary>
    /// Ordinal and case-insensitive; two nulls compare equal.
    /// </summary>
    private static bool StringEquals(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without payments, or with an empty array, the document is left untouched, including any
    /// existing payment rows. Otherwise existing details are cleared where supported, and each
    /// entry adds one row. CashPayment, if present, receives the sum of the entry amounts; for
    /// example, 40 and 60 give 100.
    /// </summary>
    private void AddInvoicingPaymentDetails(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> payments = InvoicingPaymentObjects(command);
        if (payments == null || payments.Count == 0) return;

        InvokeNoArgIfExists(document, "ClearPaymentDetails");
        decimal totalPayment = 0;
        foreach (IDictionary<string, object> payment in payments)
        {
            AddInvoicingPaymentDetail(document, payment);
            totalPayment += LineDecimal(payment, "paymentAmount", "paymentAmt", "amount");
        }
        SetPropertyIfExists(document, "CashPayment", totalPayment);
    }

    /// <summary>
    /// When the document hosts payments itself, or no host is found, its DataTablePayment is used.
    /// For a separate host, PaymentDTLTable, PaymentTable and then the document's DataTablePayment
    /// are tried, stopping at the first one that puts paymentLines into result.
    /// </summary>
    private static void AddInvoicingPaymentLineItems(IDictionary<string, object> result, object document)
    {
        object host = FindInvoicingPaymentHost(document);
        if (host == null || object.ReferenceEquals(host, document))
        {
            AddNamedTableItems(result, "paymentLines", GetProperty(document, "DataTablePayment") as DataTable);
            return;
        }

        AddNamedTableItems(result, "paymentLines", GetProperty(host, "PaymentDTLTable") as DataTable);
        if (!result.ContainsKey("paymentLines"))
        {
            AddNamedTableItems(result, "paymentLines", GetProperty(host, "PaymentTable") as DataTable);
        }
        if (!result.ContainsKey("paymentLines"))
        {
            AddNamedTableItems(result, "paymentLines", GetProperty(document, "DataTablePayment") as DataTable);
        }
    }

    /// <summary>
    /// A host is looked up for every entry, and NewDetail() is preferred over AddPaymentDetail() on
    /// it. A missing host throws, with a listing of the document's payment-related members in the
    /// message.
    /// </summary>
    private void AddInvoicingPaymentDetail(object document, IDictionary<string, object> payment)
    {
        object paymentHost = FindInvoicingPaymentHost(document);
        if (paymentHost == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "Cash Purchase payment detail API is not exposed by this TelroNex SDK. Available payment members: " + DescribePaymentMembers(document));
        }
        MethodInfo addPaymentMethod = paymentHost.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
            ?? paymentHost.GetType().GetMethod("AddPaymentDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addPaymentMethod == null) throw new MissingMethodException(paymentHost.GetType().FullName, "NewDetail() or AddPaymentDetail()");
        object detail = Invoke(addPaymentMethod, paymentHost, null);
        ApplyInvoicingPaymentValues(detail, payment);
    }

    /// <summary>
    /// The document itself wins when it has a parameterless AddPaymentDetail or NewDetail.
    /// Otherwise the first readable, non-indexed public property whose name contains Pay, which
    /// also covers Payment, and whose value has such a method is used, in reflection order.
    /// Throwing getters and null, string or DataTable values are skipped, and null is returned when
    /// nothing matches.
    /// </summary>
    private static object FindInvoicingPaymentHost(object document)
    {
        if (HasNoArgMethod(document, "AddPaymentDetail") || HasNoArgMethod(document, "NewDetail")) return document;

        foreach (PropertyInfo property in document.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            if (property.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) < 0
                && property.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) < 0) continue;
            object value = null;
            try { value = property.GetValue(document, null); }
            catch { }
            if (value == null || value is string || value is DataTable) continue;
            if (HasNoArgMethod(value, "NewDetail") || HasNoArgMethod(value, "AddPaymentDetail")) return value;
        }
        return null;
    }

    /// <summary>
    /// Only a public instance method with no parameters counts; overloads that take arguments
    /// don't, and a null target gives false.
    /// </summary>
    private static bool HasNoArgMethod(object target, string methodName)
    {
        return target != null && target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null) != null;
    }

    private void ApplyInvoicingPaymentValues(object detail, IDictionary<string, object> payment)
    {
        // PaymentMethod is always set, from paymentMethod, method or code, or else from
        // GetFirstPaymentMethod(). The fields below are copied only when the entry carries them.
        SetProperty(detail, "PaymentMethod", LineOptional(payment, GetFirstPaymentMethod(), "paymentMethod", "method", "code"));
        SetPropertyIfLineValueIfExists(detail, "PaymentBy", payment, "paymentBy");
        SetPropertyIfLineValueIfExists(detail, "ChequeNo", payment, "chequeNo", "chequeNumber", "referenceNo");
        SetPropertyIfLineValueIfExists(detail, "BankCharge", payment, "bankCharge");
        SetPropertyIfLineValueIfExists(detail, "BankChargeTaxCode", payment, "bankChargeTaxCode");
        SetPropertyIfLineValueIfExists(detail, "BankChargeProjNo", payment, "bankChargeProjNo", "bankChargeProjectNo");
        SetPropertyIfLineValueIfExists(detail, "BankChargeDeptNo", payment, "bankChargeDeptNo", "bankChargeDepartmentNo");

        SetPaymentDetailAmount(detail, LineDecimal(payment, "paymentAmount", "paymentAmt", "amount"));
        ApplyNativeDetailFields(detail, payment);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Writes to the first writable name in this order and no other. For example, a row with a
    /// read-only PaymentAmt and a writable Amount receives the value in Amount. If none is
    /// writable, it throws with a member listing.
    /// </summary>
    private static void SetPaymentDetailAmount(object detail, decimal amount)
    {
        string[] names = new string[] { "PaymentAmt", "PaymentAmount", "ActualPaymentAmount", "Amount", "LocalPaymentAmt" };
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i];
            PropertyInfo property = detail.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite)
            {
                SetProperty(detail, name, amount);
                return;
            }
        }
        throw new MissingMemberException(detail.GetType().FullName, "Payment amount field. Available members: " + DescribePaymentMembers(detail));
    }

    /// <summary>
    /// Lists public methods and properties whose names contain Pay. For each such property with a
    /// non-null value, it also lists that value's members under broader name matches, formatted as
    /// Name(paramCount) or Name:TypeName. Getter failures are swallowed, and "(none)" is returned
    /// when nothing matches.
    /// </summary>
    private static string DescribePaymentMembers(object document)
    {
        Type type = document.GetType();
        List<string> candidates = new List<string>();
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (method.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0
                || method.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                candidates.Add(method.Name + "(" + method.GetParameters().Length + ")");
            }
        }
        foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0
                || property.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                candidates.Add(property.Name + ":" + property.PropertyType.FullName);
                object value = null;
                try { value = property.GetValue(document, null); }
                catch { }
                if (value != null)
                {
                    foreach (MethodInfo method in value.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (method.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0
                            || method.Name.IndexOf("Detail", StringComparison.OrdinalIgnoreCase) >= 0
                            || method.Name.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0
                            || method.Name.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0
                            || method.Name.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            candidates.Add(property.Name + "." + method.Name + "(" + method.GetParameters().Length + ")");
                        }
                    }
                    foreach (PropertyInfo nested in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (nested.Name.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0
                            || nested.Name.IndexOf("Pay", StringComparison.OrdinalIgnoreCase) >= 0
                            || nested.Name.IndexOf("Amount", StringComparison.OrdinalIgnoreCase) >= 0
                            || nested.Name.IndexOf("Cheque", StringComparison.OrdinalIgnoreCase) >= 0
                            || nested.Name.IndexOf("Method", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            candidates.Add(property.Name + "." + nested.Name + ":" + nested.PropertyType.FullName);
                        }
                    }
                }
            }
        }
        return candidates.Count == 0 ? "(none)" : string.Join(", ", candidates.ToArray());
    }

    /// <summary>
    /// Reads payments, falling back to paymentLines when that key is missing or null; both absent
    /// gives null.
    /// </summary>
    private static List<IDictionary<string, object>> InvoicingPaymentObjects(IDictionary<string, object> command)
    {
        object value;
        if (!command.TryGetValue("payments", out value) || value == null)
        {
            if (!command.TryGetValue("paymentLines", out value) || value == null)
            {
                return null;
            }
        }

        // A string is rejected explicitly because it is itself an IEnumerable of chars. Any
        // non-enumerable value, or any element that is not a dictionary, throws FormatException.
        if (value is string) throw new FormatException("Cash Sale payments must be an array.");
        IEnumerable enumerable = value as IEnumerable;
        if (enumerable == null) throw new FormatException("Cash Sale payments must be an array.");

        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            IDictionary<string, object> dictionary = item as IDictionary<string, object>;
            if (dictionary == null) throw new FormatException("Each Cash Sale payment row must be an object.");
            result.Add(dictionary);
        }
        return result;
    }
}
