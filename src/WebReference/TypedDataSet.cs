using System;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Velneto.RISr2.Datastore.WebReference
{
    /// <summary>
    /// What every typed data set repeats: its name is its class name, and its tables are the
    /// table properties that the class declares.
    /// </summary>
    public abstract class TypedDataSet : System.Data.DataSet
    {
        protected TypedDataSet()
        {
            DataSetName = GetType().Name;
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (property.GetValue(this) is DataTable table)
                    Tables.Add(table);
            }
        }
    }

    /// <summary>
    /// What every typed table repeats: one column for each property that its row class declares,
    /// typed as that property, and rows created as that class.
    /// </summary>
    public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
    {
        protected TypedTable(string tableName, string primaryKey = null)
        {
            TableName = tableName;
            foreach (PropertyInfo property in typeof(TRow).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                Columns.Add(property.Name, property.PropertyType);
            if (primaryKey != null)
                PrimaryKey = new[] { Columns[primaryKey] };
        }

        /// <summary>
        /// The column named as the calling XYZColumn property, less its "Column" ending.
        /// </summary>
        protected DataColumn Column([CallerMemberName] string property = null)
        {
            return Columns[property.Substring(0, property.Length - "Column".Length)];
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return (DataRow)Activator.CreateInstance(typeof(TRow), builder);
        }
    }

    /// <summary>
    /// What every typed row repeats: the value of the column named as the calling property.
    /// </summary>
    public abstract class TypedRow(DataRowBuilder builder) : DataRow(builder)
    {
        protected T Get<T>([CallerMemberName] string column = null)
        {
            return (T)this[column];
        }
    }
}
