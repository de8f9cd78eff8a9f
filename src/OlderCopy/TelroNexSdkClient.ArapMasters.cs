internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Creates or updates one debtor or creditor record through SDK methods found by reflection,
    /// saves it, reads it back and reports which requested fields held. Only a "debtor" name
    /// selects debtor fields; any other name selects creditor ones.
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
      WarmupArapMasterData(access);
      object obj;

      if (update)
      {
        // Looking the method up by its exact (string) signature avoids an ambiguous match when the
        // access type has overloads with the same name.
        System.Reflection.MethodInfo getMethod = access.GetType().GetMethod(
          getMethodName,
          System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
          (System.Reflection.Binder) null,
          new System.Type[1]{ typeof (string)},
          (System.Reflection.ParameterModifier[]) null);
        if ((object) getMethod == null)
          throw new System.MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
        obj = Invoke((System.Reflection.MethodBase) getMethod, access, new object[1]{ (object) accNo });
        // A null from the getter is treated as "record does not exist", so an update never falls
        // through to creating a new record.
        if (obj == null)
          throw new System.InvalidOperationException(name + " was not found: " + accNo);
      }
      else
      {
        System.Reflection.MethodInfo newMethod = access.GetType().GetMethod(newMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, (System.Reflection.Binder) null, System.Type.EmptyTypes, (System.Reflection.ParameterModifier[]) null);
        if ((object) newMethod == null)
          throw new System.MissingMethodException(access.GetType().FullName, newMethodName + "()");
        obj = Invoke((System.Reflection.MethodBase) newMethod, access, (object[]) null);
        // AccNo is set straight after creation, before any other field. On update it is left as
        // loaded.
        SetProperty(obj, "AccNo", (object) accNo);
      }
      System.Collections.Generic.List<TelroNexSdkClient.ArapMasterWrite> requestedWrites = new System.Collections.Generic.List<TelroNexSdkClient.ArapMasterWrite>();
      ApplyArapMasterField(obj, command, requestedWrites, "companyName", "CompanyName");
      ApplyArapMasterField(obj, command, requestedWrites, "desc2", "Desc2");
      ApplyArapMasterField(obj, command, requestedWrites, "address1", "Address1");
      ApplyArapMasterField(obj, command, requestedWrites, "address2", "Address2");
      ApplyArapMasterField(obj, command, requestedWrites, "address3", "Address3");
      ApplyArapMasterField(obj, command, requestedWrites, "address4", "Address4");
      ApplyArapMasterField(obj, command, requestedWrites, "postCode", "PostCode", "PostalCode", "ZipCode");
      // Both spellings map to the same property. If a command carries both, the later value is the
      // one saved, and the earlier write is reported as not persisted unless the two values match.
      ApplyArapMasterField(obj, command, requestedWrites, "postcode", "PostCode", "PostalCode", "ZipCode");
      ApplyArapMasterField(obj, command, requestedWrites, "phone1", "Phone1");
      ApplyArapMasterField(obj, command, requestedWrites, "phone2", "Phone2");
      ApplyArapMasterField(obj, command, requestedWrites, "fax1", "Fax1", "Fax");
      ApplyArapMasterField(obj, command, requestedWrites, "emailAddress", "EmailAddress");
      ApplyArapMasterField(obj, command, requestedWrites, "currencyCode", "CurrencyCode");
      ApplyArapMasterField(obj, command, requestedWrites, "taxCode", "TaxCode");
      ApplyArapMasterField(obj, command, requestedWrites, "taxEntityID", "TaxEntityID");
      ApplyArapMasterField(obj, command, requestedWrites, "taxEntityId", "TaxEntityID");
      ApplyArapMasterField(obj, command, requestedWrites, "attention", "Attention", "Contact", "ContactPerson");
      ApplyArapMasterField(obj, command, requestedWrites, "contactPerson", "Attention", "Contact", "ContactPerson");
      ApplyArapMasterField(obj, command, requestedWrites, "website", "Website", "WebSite", "WebURL", "URL", "HomePage");
      ApplyArapMasterField(obj, command, requestedWrites, "webUrl", "Website", "WebSite", "WebURL", "URL", "HomePage");
      ApplyArapMasterField(obj, command, requestedWrites, "registrationNo", "RegistrationNo", "RegisterNo", "RegNo", "CompanyRegNo", "BusinessRegNo", "BRN", "ROCNo", "IdentityNo");
      ApplyArapMasterField(obj, command, requestedWrites, "registerNo", "RegistrationNo", "RegisterNo", "RegNo", "CompanyRegNo", "BusinessRegNo", "BRN", "ROCNo", "IdentityNo");
      ApplyArapMasterField(obj, command, requestedWrites, "taxRegisterNo", "TaxRegisterNo", "TaxRegNo", "GSTRegisterNo", "SSTRegisterNo");
      ApplyArapMasterField(obj, command, requestedWrites, "businessNature", "BusinessNature", "NatureOfBusiness");
      ApplyArapMasterField(obj, command, requestedWrites, "remark1", "Remark1");
      ApplyArapMasterField(obj, command, requestedWrites, "remark2", "Remark2");
      // The command key follows the name, e.g. "debtorType" when name is "debtor".
      ApplyArapMasterField(obj, command, requestedWrites, name + "Type", name == "debtor" ? "DebtorType" : "CreditorType");
      ApplyArapMasterField(obj, command, requestedWrites, "area", "Area");
      ApplyArapMasterField(obj, command, requestedWrites, name == "debtor" ? "salesAgent" : "purchaseAgent", name == "debtor" ? "SalesAgent" : "PurchaseAgent");
      ApplyArapMasterField(obj, command, requestedWrites, "displayTerm", "DisplayTerm");
      ApplyArapMasterField(obj, command, requestedWrites, "priceCategory", "PriceCategory");
      ApplyArapMasterField(obj, command, requestedWrites, "creditLimit", "CreditLimit");
      ApplyArapMasterField(obj, command, requestedWrites, "overdueLimit", "OverdueLimit");
      ApplyArapMasterField(obj, command, requestedWrites, "statementType", "StatementType");
      ApplyArapMasterField(obj, command, requestedWrites, "allowExceedCreditLimit", "AllowExceedCreditLimit");
      // ControlAccount is set on every create, and on update only when the command carries it, but
      // never added to requestedWrites, so read-back verification never checks it.
      if (!update || Has(command, "controlAccount"))
        SetProperty(obj, "ControlAccount", (object) Optional(command, "controlAccount", defaultControlAccount));
      ApplyArapMasterField(obj, command, requestedWrites, "isActive", "IsActive");
      NativeFieldWriteReport nativeFieldWriteReport = ApplyNativeMasterFields(obj, command);
      System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterChildWrite> requestedChildRows = ApplyArapMasterChildRows(obj, command, accNo);
      // The child rows are copied into a List owned by this method, whatever collection
      // ApplyArapMasterChildRows returned, before the list is passed on.
      requestedChildRows = (System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterChildWrite>) new System.Collections.Generic.List<TelroNexSdkClient.ArapMasterChildWrite>((System.Collections.Generic.IEnumerable<TelroNexSdkClient.ArapMasterChildWrite>) requestedChildRows);
      ApplyUdfWrites(obj, command, requestedChildRows, "userDefinedFields");
      // The save overload is matched on the entity's runtime type plus a string, which receives
      // the configured user.
      System.Reflection.MethodInfo method = access.GetType().GetMethod(saveMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, (System.Reflection.Binder) null, new System.Type[2]{ obj.GetType(), typeof (string)}, (System.Reflection.ParameterModifier[]) null);
      if ((object) method == null)
        throw new System.MissingMethodException(access.GetType().FullName, saveMethodName + "(" + obj.GetType().Name + ",string)");
      Invoke((System.Reflection.MethodBase) method, access, (object[]) new object[2]{ obj, (object) this.config.User});
      // If the getter is missing or returns null, verification runs against the in-memory object
      // just saved. Every mapped field then matches trivially.
      object obj1 = ReloadArapMaster(access, getMethodName, accNo) ?? obj;
      System.Collections.Generic.IDictionary<string, object> verification = VerifyArapMasterWrites(obj1, requestedWrites, command);
      System.Collections.Generic.IDictionary<string, object> dictionary = VerifyArapMasterChildRows(obj1, requestedChildRows);
      verification["childRows"] = (object) dictionary;
      // "saved" is always true here because a failed save would already have thrown. "ok" reflects
      // only the field and child-row read-back.
      bool flag = (bool) verification["ok"] && (bool) dictionary["ok"];
      System.Collections.Generic.Dictionary<string, object> result = new System.Collections.Generic.Dictionary<string, object>()
      {
        {
          "ok",
          (object) flag
        },
        {
          "name",
          (object) name
        },
        {
          "saved",
          (object) true
        },
        {
          "updated",
          (object) update
        },
        {
          "message",
          (object) (flag ? "Saved and requested mapped fields verified." : "Saved, but one or more requested fields were not mapped or did not persist in TelroNex read-back.")
        },
        {
          "accNo",
          (object) GetPropertyText(obj1, "AccNo")
        },
        {
          "companyName",
          (object) GetPropertyText(obj1, "CompanyName")
        },
        {
          "controlAccount",
          (object) GetPropertyText(obj1, "ControlAccount")
        },
        {
          "taxEntityID",
          (object) GetPropertyText(obj1, "TaxEntityID")
        },
        {
          "isActive",
          (object) GetPropertyText(obj1, "IsActive")
        },
        {
          "writeVerification",
          (object) verification
        }
      };
      AddNativeFieldWriteResult((System.Collections.Generic.IDictionary<string, object>) result, nativeFieldWriteReport, obj1);
      return (System.Collections.Generic.IDictionary<string, object>) result;
    }

    /// <summary>
    /// Optional: this is invoked only when the access type exposes it, and its result is discarded.
    /// </summary>
    private static void WarmupArapMasterData(object access)
    {
      System.Reflection.MethodInfo method = access.GetType().GetMethod("GetAccNoAndCompanyNames", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, (System.Reflection.Binder) null, System.Type.EmptyTypes, (System.Reflection.ParameterModifier[]) null);
      if ((object) method == null)
        return;
      Invoke((System.Reflection.MethodBase) method, access, (object[]) null);
    }

    private static object ReloadArapMaster(object access, string getMethodName, string accNo)
    {
      System.Reflection.MethodInfo method = access.GetType().GetMethod(getMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, (System.Reflection.Binder) null, new System.Type[1]
      {
        typeof (string)
      }, (System.Reflection.ParameterModifier[]) null);
      return (object) method == null ? (object) null : Invoke((System.Reflection.MethodBase) method, access, (object[]) new object[1]
      {
        (object) accNo
      });
    }

    /// <summary>
    /// A missing or empty command value is skipped, so a field cannot be cleared this way. Property
    /// aliases are tried in order, case-insensitively, and the first writable one wins.
    /// property.Name records its real casing. If no alias is writable, the write is still recorded
    /// with an empty property name and later reported as not mapped.
    /// </summary>
    private static void ApplyArapMasterField(object entity, System.Collections.Generic.IDictionary<string, object> command, System.Collections.Generic.IList<TelroNexSdkClient.ArapMasterWrite> requestedWrites, string commandName, params string[] propertyNames)
    {
      if (!Has(command, commandName))
        return;
      string str = Optional(command, commandName, "");
      if (string.IsNullOrEmpty(str))
        return;
      string propertyName = "";
      foreach (string name in propertyNames)
      {
        System.Reflection.PropertyInfo property = entity.GetType().GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (!((System.Reflection.MemberInfo) property == (System.Reflection.MemberInfo) null) && property.CanWrite)
        {
          property.SetValue(entity, ConvertForProperty(property.PropertyType, (object) str), (object[]) null);
          propertyName = property.Name;
          break;
        }
      }
      requestedWrites.Add(new TelroNexSdkClient.ArapMasterWrite(commandName, str, propertyName, propertyNames));
    }

    /// <summary>
    /// Sorts each requested write into verified, notMapped or notPersisted. An empty request list
    /// yields ok = true.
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
          notMapped.Add((object) requestedWrite.ToResult(""));
        }
        else
        {
          string propertyText = GetPropertyText(entity, requestedWrite.PropertyName);
          if (ArapMasterValueMatches(requestedWrite.ExpectedValue, propertyText))
            verified.Add((object) requestedWrite.ToResult(propertyText));
          else
            notPersisted.Add((object) requestedWrite.ToResult(propertyText));
        }
      }
      return (System.Collections.Generic.IDictionary<string, object>) new System.Collections.Generic.Dictionary<string, object>()
      {
        {
          "ok",
          (object) (notMapped.Count == 0 && notPersisted.Count == 0)
        },
        {
          "verified",
          (object) verified
        },
        {
          "notMapped",
          (object) notMapped
        },
        {
          "notPersisted",
          (object) notPersisted
        }
      };
    }

    /// <summary>
    /// Compares after trimming, ordinal and case-insensitive, with null treated as empty. For
    /// example, " acme " matches "ACME".
    /// </summary>
    private static bool ArapMasterValueMatches(string expected, string actual)
    {
      return string.Equals((expected ?? "").Trim(), (actual ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
    }
}
