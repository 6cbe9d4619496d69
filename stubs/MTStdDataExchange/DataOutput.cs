// Stand-in for the maker's MTStdDataExchange.DataOutput: writes the standard XML files (folders created) and JSON.
using MTStdDataExchange.Common;
using MTStdDataExchange.Entity;

namespace MTStdDataExchange.DataOutput
{
    public static class MTCommonDataOutput
    {
        public static void TaskOutput(string file, MT_TASK_ALL data) { MTStdXml.Write(file, data); }

        public static void ScaleInfoOutput(string file, MT_SCALE_ALL data) { MTStdXml.Write(file, data); }

        public static void CommandDataOutput(string file, MT_CMD_ALL data) { MTStdXml.Write(file, data); }

        public static void ResultOutput(string file, MT_RESULT_ALL data) { MTStdXml.Write(file, data); }
    }

    public static class MTStdDataOutput
    {
        public static void DataOutput<T>(string file, MT_CMD_Data<T> data) { MTStdXml.Write(file, data); }

        public static void DataOutputTo<T>(MT_CMD_Data<T> data, ref string xml) { xml = MTStdXml.WriteTo(data); }
    }

    public static class MTStdDataOutputJson
    {
        public static void DataOutputTo<T>(T data, ref string json) { json = Newtonsoft.Json.JsonConvert.SerializeObject(data); }
    }
}
