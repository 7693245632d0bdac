using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Obdalia.Int.Pub.Common.DataObjects
{
    /// <summary>
    /// Base of the data objects: a DataSet holding the dsoTable properties that its subclass
    /// declares, each named like its property.
    /// </summary>
    public abstract class dsoDataObject : DataSet
    {
        protected dsoDataObject()
        {
            DataSetName = GetType().Name;
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (typeof(DataTable).IsAssignableFrom(property.PropertyType))
                {
                    DataTable table = (DataTable)property.GetValue(this);
                    table.TableName = property.Name;
                    Tables.Add(table);
                }
            }
        }
    }

    /// <summary>
    /// A typed table of a data object: a DataTable whose columns are the properties of its row
    /// type TRow, read through typed rows. Rows hides the deleted rows; DeletedRows holds them
    /// until they are cleared.
    /// </summary>
    public class dsoTable<TRow> : DataTable, IEnumerable<TRow> where TRow : droRow, new()
    {
        public dsoTable()
        {
            foreach (PropertyInfo property in typeof(TRow).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                DataColumn column = Columns.Add(property.Name, type);
                if (type == property.PropertyType)
                {
                    column.DefaultValue = type == typeof(string) ? string.Empty : Activator.CreateInstance(type);
                }
            }
        }

        public new dsoRows<TRow> Rows
        {
            get { return new dsoRows<TRow>(this, false); }
        }

        public dsoRows<TRow> DeletedRows
        {
            get { return new dsoRows<TRow>(this, true); }
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        public TRow this[int index]
        {
            get { return Rows[index]; }
        }

        /// <summary>True while a row has changes not yet accepted; false accepts them all.</summary>
        public bool Modified
        {
            get { return Rows.Any(row => row.Modified); }
            set
            {
                if (!value)
                {
                    AcceptChanges();
                }
            }
        }

        public void Add(TRow row)
        {
            Rows.Add(row);
        }

        public void Delete(TRow row)
        {
            row.Row.Delete();
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            return Rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The rows of a dsoTable, current or deleted, as typed rows.
    /// </summary>
    public class dsoRows<TRow> : IEnumerable<TRow> where TRow : droRow, new()
    {
        private readonly DataTable _table;
        private readonly bool _deleted;

        internal dsoRows(DataTable table, bool deleted)
        {
            _table = table;
            _deleted = deleted;
        }

        private List<DataRow> DataRows
        {
            get { return _table.Rows.Cast<DataRow>().Where(row => (row.RowState == DataRowState.Deleted) == _deleted).ToList(); }
        }

        public int Count
        {
            get { return DataRows.Count; }
        }

        public TRow this[int index]
        {
            get { return new TRow { Row = DataRows[index] }; }
        }

        /// <summary>Adds a copy of a row made with new or taken from another table.</summary>
        public void Add(TRow row)
        {
            DataRow newRow = _table.NewRow();
            foreach (DataColumn column in _table.Columns)
            {
                if (row.Row.Table.Columns.Contains(column.ColumnName))
                {
                    newRow[column] = row.Row[column.ColumnName];
                }
            }
            _table.Rows.Add(newRow);
        }

        /// <summary>Removes the rows from the table for good.</summary>
        public void Clear()
        {
            foreach (DataRow row in DataRows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    row.AcceptChanges();
                }
                else
                {
                    _table.Rows.Remove(row);
                }
            }
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            return DataRows.Select(row => new TRow { Row = row }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A typed row: its properties read and write the columns of the same name. A row made with
    /// new stands alone until a table's Add copies it.
    /// </summary>
    public abstract class droRow
    {
        private DataRow _row;

        internal DataRow Row
        {
            get
            {
                if (_row == null)
                {
                    _row = ((DataTable)Activator.CreateInstance(typeof(dsoTable<>).MakeGenericType(GetType()))).NewRow();
                }
                return _row;
            }
            set { _row = value; }
        }

        /// <summary>True when the row has changes not yet accepted.</summary>
        public bool Modified
        {
            get { return Row.RowState == DataRowState.Modified; }
        }

        protected T Get<T>([CallerMemberName] string column = null)
        {
            object value = Row[column];
            return value == DBNull.Value ? default(T) : (T)value;
        }

        protected void Set(object value, [CallerMemberName] string column = null)
        {
            Row[column] = value ?? DBNull.Value;
        }
    }
}
