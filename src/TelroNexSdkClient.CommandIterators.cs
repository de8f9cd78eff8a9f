/*
 * Lazy iterators turn a loosely typed command dictionary into contact rows and split text values.
 * ArArContactRows reads the "contacts" entry through CommandObjectList. Only when that list yields
 * nothing does it build one contact from flat command keys, picking the first present alias for
 * each field. CommandObjectList and SplitDelimitedValues yield nothing on null or blank input
 * instead of throwing.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;

internal sealed partial class TelroNexSdkClient
{
    private enum ArapNoteKind
    {
        ARCreditNote,
        ARDebitNote,
        APCreditNote,
        APDebitNote,
    }

    /// <summary>
    /// Callback shape for reporting, per field, the expected value, whether a write was attempted
    /// and the reason.
    /// </summary>
    private delegate void UdfWriteRecorder(string field, string expected, bool attempted, string reason);

    private static IEnumerable<IDictionary<string, object?>> ArArContactRows(IDictionary<string, object?>? command)
    {
        bool hasContacts = false;
        foreach (IDictionary<string, object?> contact in CommandObjectList(command, "contacts"))
        {
            hasContacts = true;
            yield return contact;
        }

        // Explicit "contacts" entries take precedence, so flat keys are ignored once any listed
        // contact was yielded.
        if (hasContacts || !HasArapCommandAny(command, "contactPerson", "contactName", "contact", "attention", "mobilePhone", "mobile", "directPhone", "emailAddress", "email"))
        {
            yield break;
        }

        string attention = FirstArapCommandText(command, "contactPerson", "contactName", "contact", "attention");
        // A name is required: a command with only a phone or email passes the check above but
        // still yields no contact.
        if (string.IsNullOrWhiteSpace(attention))
        {
            yield break;
        }

        yield return new Dictionary<string, object?>
        {
            ["name"] = attention,
            ["department"] = FirstArapCommandText(command, "contactDepartment", "department"),
            ["designation"] = FirstArapCommandText(command, "contactDesignation", "designation", "title"),
            ["mobilePhone"] = FirstArapCommandText(command, "mobilePhone", "mobile", "phone2"),
            ["directPhone"] = FirstArapCommandText(command, "directPhone", "phone1", "phone"),
            ["directFax"] = FirstArapCommandText(command, "directFax", "fax1", "fax"),
            ["emailAddress"] = FirstArapCommandText(command, "contactEmailAddress", "contactEmail", "emailAddress", "email"),
            ["note"] = FirstArapCommandText(command, "contactNote", "note", "remark"),
            ["includeInContactInfo"] = "true",
        };
    }

    private static IEnumerable<IDictionary<string, object?>> CommandObjectList(IDictionary<string, object?>? command, string key)
    {
        // Strings are excluded because a string is itself IEnumerable and would otherwise be
        // walked as characters.
        if (command is null || !command.TryGetValue(key, out object? value) || value is null || value is string)
        {
            yield break;
        }

        // A single object is treated as a one-item list.
        if (value is IDictionary<string, object?> direct)
        {
            yield return direct;
            yield break;
        }

        if (value is not IEnumerable enumerable)
        {
            yield break;
        }

        foreach (object? item in enumerable)
        {
            // Items that are not dictionaries, such as numbers or nulls, are skipped without
            // error.
            if (item is IDictionary<string, object?> child)
            {
                yield return child;
            }
        }
    }

    private static IEnumerable<string> SplitDelimitedValues(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // For example, "a; b,,c\n " splits to "a", " b", "c" and " ". Trimming then gives "a", "b"
        // and "c", and the whitespace-only part is dropped.
        foreach (string part in value!.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = part.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            yield return trimmed;
        }
    }
}
