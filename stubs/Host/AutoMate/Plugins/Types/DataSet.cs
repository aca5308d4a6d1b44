// Stand-in for the host program's plug-in API.
using System;
using System.Collections.Generic;

namespace AutoMate.Plugins.Types
{
    /// <summary>
    /// A table a step hands to the task: named columns and rows of values in column order.
    /// </summary>
    public class DataSet
    {
        public DataSet(params String[] columns)
        {
            this.Columns = columns;
            this.Rows = new List<object[]>();
        }

        public String[] Columns { get; private set; }

        public List<object[]> Rows { get; private set; }

        public object[] CreateRow(params object[] values)
        {
            if (values.Length != this.Columns.Length)
                throw new ArgumentException("A row needs one value a column.");
            return values;
        }

        public object this[int row, String column]
        {
            get { return this.Rows[row][Array.IndexOf(this.Columns, column)]; }
        }
    }
}
