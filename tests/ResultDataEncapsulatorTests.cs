/*
 * Fills a result set through ResultDataEncapsulator and round-trips its Data through
 * BinaryFormatter. Metadata, column names and rows must all survive the copy, and Clear then
 * empties columns and rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using SSA.CoreData;
using Xunit;

namespace SSA.Remoting.Tests
{
    public class ResultDataEncapsulatorTests
    {
        [Fact]
        public void RowsFillTheColumnsAndTheDataSerializes()
        {
            ResultDataEncapsulator results = new ResultDataEncapsulator();
            results.SetMetadata(new Dictionary<string, string> { { "rig", "A7" } });
            results.SetColumns(new List<string> { "load", "latency" });
            // Values match columns by position, so "4ms" is read back under "latency".
            results.AppendRow(new List<string> { "10", "4ms" });

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, results.Data);
            stream.Position = 0;
            // The assertions below read the deserialized copy, not the encapsulator's own objects.
            IResultData copy = (IResultData)formatter.Deserialize(stream);
            Assert.Equal("A7", copy.Metadata["rig"]);
            Assert.Equal(new[] { "load", "latency" }, copy.Columns);
            Assert.Equal("4ms", Assert.Single(copy.Rows).GetValue("latency"));

            results.Clear();
            Assert.Empty(results.Data.Rows);
            Assert.Empty(results.Data.Columns);
        }
    }
}
