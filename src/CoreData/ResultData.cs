/*
 * Defines result tables as named metadata, an ordered column list and rows of values by column
 * name, with a serializable in-memory implementation and a factory for empty tables. A row comes
 * from CreateEmptyRow, is filled with SetValue, and becomes part of the table only through AddRow.
 */
using System;
using System.Collections.Generic;

namespace SSA.CoreData
{
    /// <summary>
    /// A named configuration
    /// </summary>
    public interface IConfig
    {
        string GetValue(string key);
    }

    /// <summary>
    /// A result of an experiment
    /// </summary>
    public interface IResultBase
    {
    }

    /// <summary>
    /// A table of results with its metadata
    /// </summary>
    public interface IResultData : IResultBase
    {
        IDictionary<string, string> Metadata { get; }
        IList<string> Columns { get; }
        IList<IResultRow> Rows { get; }
    }

    /// <summary>
    /// A row of a result table, its values by column
    /// </summary>
    public interface IResultRow
    {
        void SetValue(string column, string value);
        string GetValue(string column);
    }

    [Serializable]
    public class ResultData : IResultData
    {
        private Dictionary<string, string> metadata = new Dictionary<string, string>();
        private List<string> columns = new List<string>();
        private List<IResultRow> rows = new List<IResultRow>();

        public IDictionary<string, string> Metadata
        {
            get { return metadata; }
        }

        public IList<string> Columns
        {
            get { return columns; }
        }

        public IList<IResultRow> Rows
        {
            get { return rows; }
        }

        public void SetMetadata(string key, string value)
        {
            // Setting a key again replaces its value.
            metadata[key] = value;
        }

        public void AddColumn(string name)
        {
            // Duplicate names are not rejected, and nothing ties these names to the keys that rows
            // use.
            columns.Add(name);
        }

        public IResultRow CreateEmptyRow()
        {
            // The row is not added to Rows, so pass it to AddRow.
            return new ResultRow();
        }

        public void AddRow(IResultRow row)
        {
            rows.Add(row);
        }
    }

    /// <summary>
    /// Marked serializable like ResultData, so a table holding these rows can be serialized
    /// together with its rows.
    /// </summary>
    [Serializable]
    class ResultRow : IResultRow
    {
        private Dictionary<string, string> values = new Dictionary<string, string>();

        public void SetValue(string column, string value)
        {
            values[column] = value;
        }

        public string GetValue(string column)
        {
            // Throws KeyNotFoundException for a column that was never set on this row.
            return values[column];
        }
    }

    public class ResultDataFactory
    {
        /// <summary>
        /// Returns a new empty ResultData
        /// </summary>
        public IResultData GetResultData()
        {
            return new ResultData();
        }
    }
}
