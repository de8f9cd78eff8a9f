// Stand-in for the accounting product's TelroNex.UDF.UDFTable and UDFType: the user-defined fields
// of one table, added and saved as UDF_<field> columns of the table with their definitions in
// UDFDefinition.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using TelroNex.Data;
using TelroNex.UDF.Data;

namespace TelroNex.UDF
{
    public enum UDFType
    {
        Boolean,
        Char,
        Date,
        Decimal,
        Integer,
        Memo,
        String,
        Text
    }

    public class UDFTable
    {
        private readonly StandInStore store;
        private readonly string tableName;
        private readonly List<UDFField> fields = new List<UDFField>();

        /// <summary>
        /// Refuses a table the book does not have.
        /// </summary>
        public UDFTable(string tableName, DBSetting dbSetting)
        {
            store = dbSetting.Store;
            UDFDA udf = UDFDA.Create(dbSetting);
            this.tableName = udf.TableName(tableName);
            DataTable defined = udf.GetUDF(tableName);
            foreach (DataRow row in defined.Rows)
                fields.Add(new UDFField(Convert.ToString(row["FieldName"]), (UDFType)Enum.Parse(typeof(UDFType), Convert.ToString(row["Type"]), true), Convert.ToString(row["Caption"]))
                {
                    Description = Convert.ToString(row["Description"]),
                    TextProperties = { Size = Convert.ToInt32(row["Size"]) }
                });
        }

        /// <summary>
        /// Null for a field the table does not have; names ignore case.
        /// </summary>
        public UDFField this[string fieldName]
        {
            get { return fields.FirstOrDefault(field => string.Equals(field.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// A field name is a letter followed by letters, digits or underscores; a field the table
        /// has already is refused.
        /// </summary>
        public UDFField Add(string fieldName, UDFType type, string caption)
        {
            if (!Regex.IsMatch(fieldName ?? "", "^[A-Za-z][A-Za-z0-9_]*$")) throw new ArgumentException("UDF field name must be a letter followed by letters, digits or underscores: " + fieldName);
            if (this[fieldName] != null) throw new InvalidOperationException("UDF field already exists: " + tableName + "." + fieldName);
            var field = new UDFField(fieldName, type, caption) { Description = caption };
            fields.Add(field);
            return field;
        }

        /// <summary>
        /// Adds the UDF_ column of each new field to the table and writes every definition.
        /// </summary>
        public void Save()
        {
            DataTable columns = store.EmptyTable(tableName);
            DataTable definitions = store.EmptyTable("UDFDefinition");
            foreach (UDFField field in fields)
            {
                if (!columns.Columns.Contains("UDF_" + field.FieldName)) columns.Columns.Add("UDF_" + field.FieldName, typeof(string));
                definitions.Rows.Add(tableName, field.FieldName, field.Type.ToString(), field.Caption, field.Description, field.TextProperties.Size);
            }
            store.Save(columns);
            store.Save(definitions);
        }
    }

    /// <summary>
    /// The definition of one user-defined field.
    /// </summary>
    public class UDFField
    {
        internal UDFField(string fieldName, UDFType type, string caption)
        {
            FieldName = fieldName;
            Type = type;
            Caption = caption;
            TextProperties = new UDFTextProperties { Size = 50 };
        }

        public string FieldName { get; private set; }
        public UDFType Type { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public UDFTextProperties TextProperties { get; private set; }
    }

    public class UDFTextProperties
    {
        public int Size { get; set; }
    }
}
