internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Creates or updates one master record through reflection, so the data-access type and its
    /// new, get and save method names all come from the caller. On update the record is loaded by
    /// accNo and must exist; on create a fresh entity gets AccNo from the command. Requested fields
    /// are applied and the record saved, then reloaded, and each requested write is checked against
    /// the reloaded copy. Missing methods or an unknown accNo on update throw; a save that returns
    /// marks "saved" true even when verification fails.
    /// </summary>
    private System.Collections.Generic.IDictionary<string, object> SaveArapMaster(
      System.Collections.Generic.IDictionary<string, object> command,
      bool update,
      string name,
      string dataAccessType,
      string newMethodName,
      string getMethodName,
      string saveMethodName,
      string defaultControlAccount)
    {
      object access = CreateDataAccess(dataAccessType);
      string accNo = Required(command, "accNo");
      // The warm-up runs before both the get and the new path, whatever the value of update.
      WarmupArapMasterData(access);
      object entity;

      if (update)
      {
        // Only a public instance method taking exactly one string matches; any other overload
        // leads to MissingMethodException.
        System.Reflection.MethodInfo getMethod = access.GetType().GetMethod(
          getMethodName,
          System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
          null,
          new System.Type[1]{ typeof (string)},
          null);
        if (getMethod == null)
          throw new System.MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
        entity = Invoke(getMethod, access, new object[1]{ accNo });
        if (entity == null)
          throw new System.InvalidOperationException(name + " was not found: " + accNo);
      }
      else
      {
        // The new method must be public, instance and parameterless, and AccNo is set right after
        // it returns, so a created record is keyed by the command's accNo.
        System.Reflection.MethodInfo newMethod = access.GetType().GetMethod(newMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        if (newMethod == null)
          throw new System.MissingMethodException(access.GetType().FullName, newMethodName + "()");
        entity = Invoke(newMethod, access, null);
        SetProperty(entity, "AccNo", accNo);
      }
      // Collects one entry per command key that was present and non-empty, in call order;
      // VerifyArapMasterWrites later turns these into verified, notPersisted or notMapped results.
      System.Collections.Generic.List<TelroNexSdkClient.ArapMasterWrite> requestedWrites = new System.Collections.Generic.List<TelroNexSdkClient.ArapMasterWrite>();
      ApplyArapMasterField(entity, command, requestedWrites, "companyName", "CompanyName");
      ApplyArapMasterField(entity, command, requestedWrites, "desc2", "Desc2");
      ApplyArapMasterField(entity, command, requestedWrites, "address1", "Address1");
      ApplyArapMasterField(entity, command, requestedWrites, "address2", "Address2");
      ApplyArapMasterField(entity, command, requestedWrites, "address3", "Address3");
      ApplyArapMasterField(entity, command, requestedWrites, "address4", "Address4");
      // Two command spellings feed the same candidates. If a command carries both, the second call
      // overwrites the first and both are recorded, so with postCode "1000" and postcode "2000"
      // the read-back "2000" leaves the first entry in notPersisted.
      ApplyArapMasterField(entity, command, requestedWrites, "postCode", "PostCode", "PostalCode", "ZipCode");
      ApplyArapMasterField(entity, command, requestedWrites, "postcode", "PostCode", "PostalCode", "ZipCode");
      ApplyArapMasterField(entity, command, requestedWrites, "phone1", "Phone1");
      ApplyArapMasterField(entity, command, requestedWrites, "phone2", "Phone2");
      ApplyArapMasterField(entity, command, requestedWrites, "fax1", "Fax1", "Fax");
      ApplyArapMasterField(entity, command, requestedWrites, "emailAddress", "EmailAddress");
      ApplyArapMasterField(entity, command, requestedWrites, "currencyCode", "CurrencyCode");
      ApplyArapMasterField(entity, command, requestedWrites, "taxCode", "TaxCode");
      ApplyArapMasterField(entity, command, requestedWrites, "taxEntityID", "TaxEntityID");
      // Like the postcode pair, taxEntityID and taxEntityId both target TaxEntityID, so differing
      // values for the two keys make verification fail.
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
      // For name "debtor" this reads key "debtorType" into DebtorType; any other name, for example
      // "creditor", reads "creditorType" into CreditorType.
      ApplyArapMasterField(entity, command, requestedWrites, name + "Type", name == "debtor" ? "DebtorType" : "CreditorType");
      ApplyArapMasterField(entity, command, requestedWrites, "area", "Area");
      // The same debtor test picks the agent field: salesAgent to SalesAgent for "debtor",
      // otherwise purchaseAgent to PurchaseAgent.
      ApplyArapMasterField(entity, command, requestedWrites, name == "debtor" ? "salesAgent" : "purchaseAgent", name == "debtor" ? "SalesAgent" : "PurchaseAgent");
      ApplyArapMasterField(entity, command, requestedWrites, "displayTerm", "DisplayTerm");
      ApplyArapMasterField(entity, command, requestedWrites, "priceCategory", "PriceCategory");
      ApplyArapMasterField(entity, command, requestedWrites, "creditLimit", "CreditLimit");
      ApplyArapMasterField(entity, command, requestedWrites, "overdueLimit", "OverdueLimit");
      ApplyArapMasterField(entity, command, requestedWrites, "statementType", "StatementType");
      ApplyArapMasterField(entity, command, requestedWrites, "allowExceedCreditLimit", "AllowExceedCreditLimit");
      // ControlAccount is set on every create, and on update only when the command carries it, but
      // never added to requestedWrites, so read-back verification never checks it.
      if (!update || Has(command, "controlAccount"))
        SetProperty(entity, "ControlAccount", Optional(command, "controlAccount", defaultControlAccount));
      ApplyArapMasterField(entity, command, requestedWrites, "isActive", "IsActive");
      // Runs after all mapped fields are set; its report is merged into the result only at the
      // end, against the reloaded record.
      NativeFieldWriteReport nativeFieldWriteReport = ApplyNativeMasterFields(entity, command);
      System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterChildWrite> requestedChildRows = ApplyArapMasterChildRows(entity, command, accNo);
      // Copies the child rows into a new List owned by this method; that one list is passed to the
      // UDF step and later to VerifyArapMasterChildRows.
      requestedChildRows = (System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterChildWrite>) new System.Collections.Generic.List<TelroNexSdkClient.ArapMasterChildWrite>((System.Collections.Generic.IEnumerable<TelroNexSdkClient.ArapMasterChildWrite>) requestedChildRows);
      ApplyUdfWrites(entity, command, requestedChildRows, "userDefinedFields");
      // The save overload is matched on the entity's runtime type plus a string, and the string
      // passed is the configured user.
      System.Reflection.MethodInfo saveMethod = access.GetType().GetMethod(saveMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new System.Type[2]{ entity.GetType(), typeof (string)}, null);
      if (saveMethod == null)
        throw new System.MissingMethodException(access.GetType().FullName, saveMethodName + "(" + entity.GetType().Name + ",string)");
      Invoke(saveMethod, access, new object[2]{ entity, this.config.User});
      // Verification prefers a fresh read by accNo. If the get method is missing or returns null,
      // it falls back to the in-memory entity that was just written.
      object verified = ReloadArapMaster(access, getMethodName, accNo) ?? entity;
      System.Collections.Generic.IDictionary<string, object> verification = VerifyArapMasterWrites(verified, requestedWrites, command);
      System.Collections.Generic.IDictionary<string, object> childRowVerification = VerifyArapMasterChildRows(verified, requestedChildRows);
      verification["childRows"] = childRowVerification;
      // Both verification dictionaries must report true; the casts depend on "ok" always being
      // stored as a bool, which both verifiers do.
      bool writeOk = (bool) verification["ok"] && (bool) childRowVerification["ok"];
      System.Collections.Generic.Dictionary<string, object> result = new System.Collections.Generic.Dictionary<string, object>()
      {
        {
          "ok",
          writeOk
        },
        {
          "name",
          name
        },
        {
          "saved",
          true
        },
        {
          "updated",
          update
        },
        {
          "message",
          writeOk ? "Saved and requested mapped fields verified." : "Saved, but one or more requested fields were not mapped or did not persist in TelroNex read-back."
        },
        {
          "accNo",
          GetPropertyText(verified, "AccNo")
        },
        {
          "companyName",
          GetPropertyText(verified, "CompanyName")
        },
        {
          "controlAccount",
          GetPropertyText(verified, "ControlAccount")
        },
        {
          "taxEntityID",
          GetPropertyText(verified, "TaxEntityID")
        },
        {
          "isActive",
          GetPropertyText(verified, "IsActive")
        },
        {
          "writeVerification",
          verification
        }
      };
      // Native field results are added last and read from the same verified object as the other
      // result fields.
      AddNativeFieldWriteResult((System.Collections.Generic.IDictionary<string, object>) result, nativeFieldWriteReport, verified);
      return (System.Collections.Generic.IDictionary<string, object>) result;
    }

    /// <summary>
    /// Calls the parameterless GetAccNoAndCompanyNames when the data-access type has one and
    /// discards its result; without it the method simply returns.
    /// </summary>
    private static void WarmupArapMasterData(object access)
    {
      System.Reflection.MethodInfo warmup = access.GetType().GetMethod("GetAccNoAndCompanyNames", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
      if (warmup == null)
        return;
      Invoke(warmup, access, null);
    }

    /// <summary>
    /// Unlike the update path in SaveArapMaster, a missing get method gives null here instead of
    /// throwing, which lets the caller fall back to the unsaved entity.
    /// </summary>
    private static object ReloadArapMaster(object access, string getMethodName, string accNo)
    {
      System.Reflection.MethodInfo getMethod = access.GetType().GetMethod(getMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new System.Type[1]
      {
        typeof (string)
      }, null);
      return getMethod == null ? null : Invoke(getMethod, access, new object[1]
      {
        accNo
      });
    }

    /// <summary>
    /// Writes one command value to the first matching property and records the attempt. Absent keys
    /// and empty values are skipped with no record. Candidate names are tried in order, ignoring
    /// case, and the first writable one wins. If none match, the write is still recorded with an
    /// empty property name so verification can list it as notMapped.
    /// </summary>
    private static void ApplyArapMasterField(object entity, System.Collections.Generic.IDictionary<string, object> command, System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterWrite> requestedWrites, string commandName, params string[] propertyNames)
    {
      if (!Has(command, commandName))
        return;
      string expectedValue = Optional(command, commandName, "");
      if (string.IsNullOrEmpty(expectedValue))
        return;
      string propertyName = "";
      foreach (string name in propertyNames)
      {
        // Case is ignored, so the candidates "Website" and "WebSite" resolve to the same property;
        // a read-only match is passed over and the next candidate is tried.
        System.Reflection.PropertyInfo property = entity.GetType().GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (!((System.Reflection.MemberInfo) property == (System.Reflection.MemberInfo) null) && property.CanWrite)
        {
          property.SetValue(entity, ConvertForProperty(property.PropertyType, expectedValue), null);
          // Stores the declared name rather than the candidate spelling, so the later read-back
          // uses the property's exact name.
          propertyName = property.Name;
          break;
        }
      }
      // All candidate names go into the record, so a notMapped result can show what was tried.
      requestedWrites.Add(new TelroNexSdkClient.ArapMasterWrite(commandName, expectedValue, propertyName, propertyNames));
    }

    /// <summary>
    /// Sorts each requested write into one of three lists. Entries with no mapped property are
    /// notMapped, and the rest are read back and compared. "ok" is true only when notMapped and
    /// notPersisted are both empty, which also holds when no writes were requested.
    /// </summary>
    private static System.Collections.Generic.IDictionary<string, object> VerifyArapMasterWrites(object entity, System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterWrite> requestedWrites, System.Collections.Generic.IDictionary<string, object> command)
    {
      System.Collections.Generic.List<object> verified = new System.Collections.Generic.List<object>();
      System.Collections.Generic.List<object> notPersisted = new System.Collections.Generic.List<object>();
      System.Collections.Generic.List<object> notMapped = new System.Collections.Generic.List<object>();
      foreach (TelroNexSdkClient.ArapMasterWrite requestedWrite in (System.Collections.Generic.IEnumerable<TelroNexSdkClient.ArapMasterWrite>) requestedWrites)
      {
        if (string.IsNullOrEmpty(requestedWrite.PropertyName))
        {
          notMapped.Add(requestedWrite.ToResult(""));
        }
        else
        {
          string propertyText = GetPropertyText(entity, requestedWrite.PropertyName);
          // The comparison uses the text form of the read-back value, so a property that formats
          // differently from the command text lands in notPersisted.
          if (ArapMasterValueMatches(requestedWrite.ExpectedValue, propertyText))
            verified.Add(requestedWrite.ToResult(propertyText));
          else
            notPersisted.Add(requestedWrite.ToResult(propertyText));
        }
      }
      return (System.Collections.Generic.IDictionary<string, object>) new System.Collections.Generic.Dictionary<string, object>()
      {
        {
          "ok",
          notMapped.Count == 0 && notPersisted.Count == 0
        },
        {
          "verified",
          verified
        },
        {
          "notMapped",
          notMapped
        },
        {
          "notPersisted",
          notPersisted
        }
      };
    }

    /// <summary>
    /// Null becomes empty, both sides are trimmed, and the comparison ignores case, so " Acme "
    /// matches "ACME" and null matches "".
    /// </summary>
    private static bool ArapMasterValueMatches(string expected, string actual)
    {
      return string.Equals((expected ?? "").Trim(), (actual ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
    }
}
