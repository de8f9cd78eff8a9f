/*
 * Creates or updates a debtor or creditor master record through a data-access object whose methods
 * are found by reflection, copies command values onto it, saves it, then reloads it and reports
 * which requested fields persisted. SaveArapMaster drives the whole flow. ApplyArapMasterField
 * turns each non-blank command value into a property write and records it in a shared list. After
 * the save, VerifyArapMasterWrites checks that list against the reloaded entity, and the child-row
 * check is merged into the same report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Returns a result whose "ok" is true only when both the master-field and child-row
    /// verifications pass. "saved" is set to true whenever the save call returns, so a verification
    /// failure still reports the record as saved.
    /// </summary>
    private IDictionary<string, object> SaveArapMaster(
        IDictionary<string, object> command,
        bool update,
        string name,
        string dataAccessType,
        string newMethodName,
        string getMethodName,
        string saveMethodName,
        string defaultControlAccount
    ) {
        object access = CreateDataAccess(dataAccessType);
        string accNo = Required(command, "accNo");
        // The warmup runs before the entity is fetched or created, on the same access object that
        // is later used for get, save and reload.
        WarmupArapMasterData(access);
        object entity;
        if (update) {
            // Update looks for a public instance getter taking one string. A missing method or a
            // null result throws, so an update never falls back to creating the record.
            MethodInfo getMethod = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
            if (getMethod == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
            entity = Invoke(getMethod, access, accNo);
            if (entity == null) throw new InvalidOperationException(name + " was not found: " + accNo);
        } else {
            // Create needs a public parameterless factory on the access object. AccNo comes from
            // the command, not from the factory.
            MethodInfo newMethod = access.GetType().GetMethod(newMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(access.GetType().FullName, newMethodName + "()");
            entity = Invoke(newMethod, access);
            SetProperty(entity, "AccNo", accNo);
        }
        List<ArapMasterWrite> requestedWrites = new List<ArapMasterWrite>();
        ApplyArapMasterField(entity, command, requestedWrites, "companyName", "CompanyName");
        ApplyArapMasterField(entity, command, requestedWrites, "desc2", "Desc2");
        ApplyArapMasterField(entity, command, requestedWrites, "address1", "Address1");
        ApplyArapMasterField(entity, command, requestedWrites, "address2", "Address2");
        ApplyArapMasterField(entity, command, requestedWrites, "address3", "Address3");
        ApplyArapMasterField(entity, command, requestedWrites, "address4", "Address4");
        // Both spellings are read. If a command carries postCode "A1" and postcode "B2", the
        // property ends as "B2", and the postCode entry is reported as notPersisted because
        // verification compares it with the stored "B2".
        ApplyArapMasterField(entity, command, requestedWrites, "postCode", "PostCode", "PostalCode", "ZipCode");
        ApplyArapMasterField(entity, command, requestedWrites, "postcode", "PostCode", "PostalCode", "ZipCode");
        ApplyArapMasterField(entity, command, requestedWrites, "phone1", "Phone1");
        ApplyArapMasterField(entity, command, requestedWrites, "phone2", "Phone2");
        ApplyArapMasterField(entity, command, requestedWrites, "fax1", "Fax1", "Fax");
        ApplyArapMasterField(entity, command, requestedWrites, "emailAddress", "EmailAddress");
        ApplyArapMasterField(entity, command, requestedWrites, "currencyCode", "CurrencyCode");
        ApplyArapMasterField(entity, command, requestedWrites, "taxCode", "TaxCode");
        ApplyArapMasterField(entity, command, requestedWrites, "taxEntityID", "TaxEntityID");
        ApplyArapMasterField(entity, command, requestedWrites, "taxEntityId", "TaxEntityID");
        ApplyArapMasterField(entity, command, requestedWrites, "attention", "Attention", "Contact", "ContactPerson");
        ApplyArapMasterField(entity, command, requestedWrites, "contactPerson", "Attention", "Contact", "ContactPerson");
        ApplyArapMasterField(entity, command, requestedWrites, "website", "Website", "WebSite", "WebURL", "URL", "HomePage");
        ApplyArapMasterField(entity, command, requestedWrites, "webUrl", "Website", "WebSite", "WebURL", "URL", "HomePage");
        ApplyArapMasterField(entity, command, requestedWrites, "registrationNo", "RegistrationNo", "RegisterNo", "RegNo", "CompanyRegNo", "BusinessRegNo", "BRN", "ROCNo", "IdentityNo");
        ApplyArapMasterField(entity, command, requestedWrites, "registerNo", "RegistrationNo", "RegisterNo", "RegNo", "CompanyRegNo", "BusinessRegNo", "BRN", "ROCNo", "IdentityNo");
        ApplyArapMasterField(entity, command, requestedWrites, "taxRegisterNo", "TaxRegisterNo", "TaxRegNo", "GSTRegisterNo", "SSTRegisterNo");
        ApplyArapMasterField(entity, command, requestedWrites, "businessNature", "BusinessNature", "NatureOfBusiness");
        ApplyArapMasterField(entity, command, requestedWrites, "remark1", "Remark1");
        ApplyArapMasterField(entity, command, requestedWrites, "remark2", "Remark2");
        // With name "debtor" this reads "debtorType" into DebtorType. Any other name reads
        // name+"Type" into CreditorType, so a creditor call expects "creditorType".
        ApplyArapMasterField(entity, command, requestedWrites, name + "Type", name == "debtor" ? "DebtorType" : "CreditorType");
        ApplyArapMasterField(entity, command, requestedWrites, "area", "Area");
        ApplyArapMasterField(entity, command, requestedWrites, name == "debtor" ? "salesAgent" : "purchaseAgent", name == "debtor" ? "SalesAgent" : "PurchaseAgent");
        ApplyArapMasterField(entity, command, requestedWrites, "displayTerm", "DisplayTerm");
        ApplyArapMasterField(entity, command, requestedWrites, "priceCategory", "PriceCategory");
        ApplyArapMasterField(entity, command, requestedWrites, "creditLimit", "CreditLimit");
        ApplyArapMasterField(entity, command, requestedWrites, "overdueLimit", "OverdueLimit");
        ApplyArapMasterField(entity, command, requestedWrites, "statementType", "StatementType");
        ApplyArapMasterField(entity, command, requestedWrites, "allowExceedCreditLimit", "AllowExceedCreditLimit");
        // ControlAccount is set on every create, falling back to defaultControlAccount when the
        // command lacks controlAccount, and on update only when the command carries it. An update
        // without controlAccount keeps the stored value. It is not added to requestedWrites and is
        // never verified.
        if (!update || Has(command, "controlAccount")) SetProperty(entity, "ControlAccount", Optional(command, "controlAccount", defaultControlAccount));
        // isActive is applied after ControlAccount and before the native, child-row and
        // user-defined field writes.
        ApplyArapMasterField(entity, command, requestedWrites, "isActive", "IsActive");
        NativeFieldWriteReport nativeWrite = ApplyNativeMasterFields(entity, command);
        IList<ArapMasterChildWrite> childWrites = ApplyArapMasterChildRows(entity, command, accNo);
        // The child writes are copied into a new List before ApplyUdfWrites receives them, and
        // that same copy is what VerifyArapMasterChildRows checks later.
        childWrites = new List<ArapMasterChildWrite>(childWrites);
        ApplyUdfWrites(entity, command, childWrites, "userDefinedFields");
        // The save overload must match exactly the entity's runtime type and a string. config.User
        // is passed as that string.
        MethodInfo saveMethod = access.GetType().GetMethod(saveMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { entity.GetType(), typeof(string) }, null);
        if (saveMethod == null) throw new MissingMethodException(access.GetType().FullName, saveMethodName + "(" + entity.GetType().Name + ",string)");
        Invoke(saveMethod, access, entity, config.User);
        // If no reload is possible, verification falls back to the in-memory entity and only
        // compares it with the values just set on it.
        object verified = ReloadArapMaster(access, getMethodName, accNo) ?? entity;
        IDictionary<string, object> masterWriteVerification = VerifyArapMasterWrites(verified, requestedWrites, command);
        IDictionary<string, object> childRowVerification = VerifyArapMasterChildRows(verified, childWrites);
        masterWriteVerification["childRows"] = childRowVerification;
        bool writeOk = (bool)masterWriteVerification["ok"] && (bool)childRowVerification["ok"];
        var result = new Dictionary<string, object>{
            {"ok", writeOk},
            {"name", name},
            {"saved", true},
            {"updated", update},
            {"message", writeOk ? "Saved and requested mapped fields verified." : "Saved, but one or more requested fields were not mapped or did not persist in TelroNex read-back."},
            {"accNo", GetPropertyText(verified, "AccNo")},
            {"companyName", GetPropertyText(verified, "CompanyName")},
            {"controlAccount", GetPropertyText(verified, "ControlAccount")},
            {"taxEntityID", GetPropertyText(verified, "TaxEntityID")},
            {"isActive", GetPropertyText(verified, "IsActive")},
            {"writeVerification", masterWriteVerification}
        };
        // Native field results are added to the response after it is built, using the reloaded
        // entity.
        AddNativeFieldWriteResult(result, nativeWrite, verified);
        return result;
    }

    /// <summary>
    /// Calls an optional parameterless GetAccNoAndCompanyNames if the access type has one. When it
    /// is absent, nothing happens and no error is raised.
    /// </summary>
    private static void WarmupArapMasterData(object access) {
        MethodInfo warmup = access.GetType().GetMethod("GetAccNoAndCompanyNames", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (warmup != null) {
            // The returned dictionary is intentionally not used by the command.
            Invoke(warmup, access);
        }
    }

    /// <summary>
    /// Returns null either when the getter is missing or when it finds nothing. The caller handles
    /// both cases the same way.
    /// </summary>
    private static object ReloadArapMaster(object access, string getMethodName, string accNo) {
        MethodInfo getMethod = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        return getMethod == null ? null : Invoke(getMethod, access, accNo);
    }

    /// <summary>
    /// Fields that are absent or blank are skipped and never recorded, so they are not verified.
    /// Otherwise the first candidate property that exists (matched ignoring case) and is writable
    /// receives the converted value, and the loop stops there. If no candidate qualifies, the write
    /// is still recorded with an empty property name, which later lands in notMapped.
    /// </summary>
    private static void ApplyArapMasterField(
        object entity,
        IDictionary<string, object> command,
        IList<ArapMasterWrite> requestedWrites,
        string commandName,
        params string[] propertyNames
    ) {
        if (!Has(command, commandName)) return;
        string expectedValue = Optional(command, commandName, "");
        if (string.IsNullOrEmpty(expectedValue)) {
            // Blank values leave the entity default/unchanged.
            return;
        }
        string mappedProperty = "";
        foreach (string propertyName in propertyNames) {
            PropertyInfo target = entity.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (target == null || !target.CanWrite) continue;
            target.SetValue(entity, ConvertForProperty(target.PropertyType, expectedValue), null);
            // The name is taken from the PropertyInfo rather than the candidate string, so a
            // case-insensitive match is recorded under the property's real casing.
            mappedProperty = target.Name;
            break;
        }
        requestedWrites.Add(new ArapMasterWrite(commandName, expectedValue, mappedProperty, propertyNames));
    }

    /// <summary>
    /// Sorts each recorded write into one of three buckets: verified, notPersisted or notMapped.
    /// "ok" is true only when notPersisted and notMapped are both empty, so an empty write list
    /// also yields ok.
    /// </summary>
    private static IDictionary<string, object> VerifyArapMasterWrites(
        object entity,
        IList<ArapMasterWrite> requestedWrites,
        IDictionary<string, object> command
    ) {
        var verified = new List<object>();
        var notPersisted = new List<object>();
        var notMapped = new List<object>();
        foreach (ArapMasterWrite requested in requestedWrites) {
            // An empty property name means ApplyArapMasterField found no writable target, so
            // nothing is read back and the actual value is reported as "".
            if (string.IsNullOrEmpty(requested.PropertyName)) {
                notMapped.Add(requested.ToResult(""));
                continue;
            }
            string actualValue = GetPropertyText(entity, requested.PropertyName);
            if (ArapMasterValueMatches(requested.ExpectedValue, actualValue)) {
                verified.Add(requested.ToResult(actualValue));
            } else {
                notPersisted.Add(requested.ToResult(actualValue));
            }
        }
        return new Dictionary<string, object> {
            {"ok", notMapped.Count == 0 && notPersisted.Count == 0},
            {"verified", verified},
            {"notMapped", notMapped},
            {"notPersisted", notPersisted}
        };
    }

    /// <summary>
    /// Treats null as empty, trims both sides and ignores case, so " abc " matches "ABC". The
    /// comparison is purely textual, so "5000" and "5000.00" do not match.
    /// </summary>
    private static bool ArapMasterValueMatches(string expected, string actual) {
        return string.Equals((expected ?? "").Trim(), (actual ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
