/*
 * Builds one result table in memory through ResultDataFactory. Columns are set once, rows are
 * appended as lists of strings matched to those columns by position, and metadata is copied in key
 * by key. Clear swaps in a new, empty result and forgets the columns, so SetColumns must be called
 * again before AppendRow.
 */
using System;
using System.Collections.Generic;
using SSA.CoreData;

namespace SSA.Remoting
{
    /// <summary>
    /// This class creates a serializable ResultData object
    /// </summary>
    public class ResultDataEncapsulator
    {
        private ResultData data;
        private List<string> cols;

        /// <summary>
        /// The encapsulated Result Data
        /// </summary>
        public IResultData Data
        {
            get { return data; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ResultDataEncapsulator()
        {
            ResultDataFactory resultDataFactory = new ResultDataFactory();
            data = (ResultData)resultDataFactory.GetResultData();
            cols = null;
        }

        /// <summary>
        /// Sets the given metadata in the Result Data
        /// </summary>
        /// <param name="metadata">key-value pair of metadata</param>
        public void SetMetadata(Dictionary<string, string> metadata)
        {
            foreach (KeyValuePair<string,string> kv in metadata)
            {
                data.SetMetadata(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Sets the columns of the Result Data
        /// </summary>
        /// <param name="columns">columns of the table</param>
        public void SetColumns(List<string> columns)
        {
            // Column names are copied, so later changes to the caller's list do not change how
            // AppendRow maps values. Calling this twice adds the columns to the data again.
            cols = new List<string>(columns);
            foreach (String col in columns)
            {
                data.AddColumn(col);
            }
        }

        /// <summary>
        /// Add a row to the Result Data
        /// </summary>
        /// <param name="values">cells of the given row</param>
        public void AppendRow(List<string> values)
        {
            IResultRow row = data.CreateEmptyRow();
            int i = 0;
            foreach (string value in values)
            {
                // Values match columns by position: with columns [Name, Time] and values [a, 5],
                // Name gets a and Time gets 5. More values than columns throws, and AppendRow
                // before SetColumns fails because cols is null.
                row.SetValue(cols[i], value);
                i++;
            }

            data.AddRow(row);
        }

        /// <summary>
        /// Clear the Result Data
        /// </summary>
        public void Clear()
        {
            ResultDataFactory resultDataFactory = new ResultDataFactory();
            data = (ResultData)resultDataFactory.GetResultData();
            cols = null;
        }
    }
}
