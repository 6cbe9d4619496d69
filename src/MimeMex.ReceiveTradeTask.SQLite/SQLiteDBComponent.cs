/*
 * Keeps received trades in an SQLite database, one row per trade with the trade stored as JSON.
 * Init must run first: it reads the settings, builds the connection string and runs the embedded
 * schema script. SaveData stores a trade under its scale, device and flow number. OutputData reads
 * the rows back per DeviceID. DeleteData removes rows by DeviceID and flow number, using the same
 * FlowNo so that it matches what was saved. Every SQL call opens its own connection, and failures
 * come back in the out exception with a false result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using MT.Common.AgentParams;
using MT.Framework.Configuration;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.DBComponent;
using MTStdDataExchange.DataOutput;
using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.SQLite
{
    /// <summary>
    /// SQLite settings: a section of the Receive Trade Task's settings file.
    /// </summary>
    public class SQLiteSettings
    {
        public bool Used { get; set; }

        /// <summary>
        /// Database file, relative to the program folder unless rooted.
        /// </summary>
        public string DatabaseFile { get; set; }
    }

    /// <summary>
    /// Keeps the received trades in an SQLite database (table Trade, Trade.sql).
    /// </summary>
    [Export(typeof(IDBComponent))]
    [ExportMetadata("ModuleType", "SQLite")]
    [ExportMetadata("ModuleID", "3B0E5D52-6C1A-4E43-9A51-7E0B6F2D8C14")]
    [ExportMetadata("ModuleName", "SQLite Database")]
    public class SQLiteDBComponent : AbstractDBComponent
    {
        /// <summary>
        /// Stays null when Used is false; Init returns before setting it.
        /// </summary>
        private string _connectionString;

        public override void Init(string file)
        {
            base.Init(file);
            var setting = ConfigManager.ReadConfig<SQLiteSettings>(file);
            this.Used = setting.Used;
            if (!this.Used) return;

            // Path.Combine returns DatabaseFile unchanged when it is rooted; "Data/trade.db"
            // becomes Data/trade.db under the program folder, and its folder is created.
            var dbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting.DatabaseFile);
            Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
            this._connectionString = "Data Source=" + dbFile;
            // The resource name must be exactly "Trade.sql"; otherwise GetManifestResourceStream
            // returns null and the StreamReader constructor throws. The script runs on every Init,
            // including against an existing database.
            using (var schema = new StreamReader(typeof(SQLiteDBComponent).Assembly.GetManifestResourceStream("Trade.sql")))
            {
                this.Execute(schema.ReadToEnd(), null);
            }
        }

        public override bool SaveData(MTStdScaleInfo scale, MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            try
            {
                // JSON keeps every character of a trade; the output task's XML check counts the trades XML can't carry.
                string json = "";
                MTStdDataOutputJson.DataOutputTo(data, ref json);
                // The "s" format (yyyy-MM-ddTHH:mm:ss) makes string order match time order, which
                // the ORDER BY in OutputData relies on. Whether OR REPLACE replaces a row depends
                // on the keys Trade.sql defines.
                this.Execute("INSERT OR REPLACE INTO Trade (ScaleID, DeviceID, FlowNo, TicketNo, ReceiveTime, Data) VALUES (@scale, @device, @flow, @ticket, @time, @data)",
                    new Dictionary<string, object>
                    {
                        { "@scale", scale.ScaleID }, { "@device", scale.DeviceID }, { "@flow", FlowNo(data) },
                        { "@ticket", data.TicketNo }, { "@time", DateTime.Now.ToString("s") }, { "@data", json }
                    });
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("SQLite Save Data Error: " + ex.Message, ErrorCodeEnum.SystemError, ex);
                return false;
            }
        }

        public override bool OutputData(MTStdScaleInfo scale, out MT_CMD_Data<MT_CMD_A046> trades, out ReceiveTradeException exception)
        {
            Dictionary<string, MT_CMD_Data<MT_CMD_A046>> all;
            var result = this.OutputData(new List<MTStdScaleInfo> { scale }, out all, out exception);
            // When the result is true, the list overload has added an entry for this scale's
            // DeviceID, so the lookup finds it.
            trades = result ? all[scale.DeviceID] : null;
            return result;
        }

        public override bool OutputData(List<MTStdScaleInfo> scales, out Dictionary<string, MT_CMD_Data<MT_CMD_A046>> trades, out ReceiveTradeException exception)
        {
            exception = null;
            trades = new Dictionary<string, MT_CMD_Data<MT_CMD_A046>>();
            try
            {
                using (var connection = new SqliteConnection(this._connectionString))
                {
                    connection.Open();
                    foreach (var scale in scales)
                    {
                        var list = new List<MT_CMD_A046>();
                        // Rows received in the same second are ordered by FlowNo.
                        using (var command = new SqliteCommand("SELECT Data FROM Trade WHERE DeviceID = @device ORDER BY ReceiveTime, FlowNo", connection))
                        {
                            command.Parameters.AddWithValue("@device", scale.DeviceID);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    list.Add(JsonConvert.DeserializeObject<MT_CMD_A046>(reader.GetString(0)));
                                }
                            }
                        }
                        // A scale with no rows still gets an entry, with an empty Items array. If
                        // two scales share a DeviceID, the later one overwrites the entry.
                        trades[scale.DeviceID] = new MT_CMD_Data<MT_CMD_A046> { Items = list.ToArray() };
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("SQLite Output Data Error: " + ex.Message, ErrorCodeEnum.SystemError, ex);
                return false;
            }
        }

        public override bool DeleteData(MTStdScaleInfo scale, MT_CMD_Data<MT_CMD_A046> trades, out ReceiveTradeException exception)
        {
            exception = null;
            try
            {
                // Each delete runs on its own connection, with no transaction around them, so rows
                // deleted before a failing item stay deleted.
                foreach (var item in trades.Items)
                {
                    this.Execute("DELETE FROM Trade WHERE DeviceID = @device AND FlowNo = @flow",
                        new Dictionary<string, object> { { "@device", scale.DeviceID }, { "@flow", FlowNo(item) } });
                }
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("SQLite Delete Data Error: " + ex.Message, ErrorCodeEnum.SystemError, ex);
                return false;
            }
        }

        /// <summary>
        /// The trade's flow number as the receive task keeps it: the last flow record, else the last payment, else the subtotal.
        /// </summary>
        private static string FlowNo(MT_CMD_A046 data)
        {
            // For example, Details with flow numbers "0007" and "0008" give "0008". With no
            // Details and no NoCashDetails, Total's flow number is used, and a null Total throws
            // inside the caller's try.
            if (data.Details != null && data.Details.Length > 0) return data.Details.Last().FlowNo;
            if (data.NoCashDetails != null && data.NoCashDetails.Length > 0) return data.NoCashDetails.Last().FlowNo;
            return data.Total.FlowNo;
        }

        private void Execute(string sql, Dictionary<string, object> parameters)
        {
            using (var connection = new SqliteConnection(this._connectionString))
            using (var command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                // A null parameters argument, as Init passes for the schema script, adds no
                // parameters.
                foreach (var parameter in parameters ?? new Dictionary<string, object>())
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
