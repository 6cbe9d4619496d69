// Stand-in for the maker's MTStdDataExchange.DataInput: reads the standard XML files and strings.
using MTStdDataExchange.Common;
using MTStdDataExchange.Entity;

namespace MTStdDataExchange.DataInput
{
    public static class MTCommonDataInput
    {
        public static MT_TASK_ALL TaskInput(string file) { return MTStdXml.Read<MT_TASK_ALL>(file); }

        public static MT_TASK_ALL TaskInputFrom(string xml) { return MTStdXml.ReadFrom<MT_TASK_ALL>(xml); }

        public static MT_SCALE_ALL ScaleInfoInput(string file) { return MTStdXml.Read<MT_SCALE_ALL>(file); }

        public static MT_SCALE_ALL<T> ScaleInfoInput<T>(string file) where T : MTStdScaleInfo { return MTStdXml.Read<MT_SCALE_ALL<T>>(file); }

        public static MT_SCALE_ALL ScaleInfoInputFrom(string xml) { return MTStdXml.ReadFrom<MT_SCALE_ALL>(xml); }

        public static MT_CMD_ALL CommandInput(string file) { return MTStdXml.Read<MT_CMD_ALL>(file); }

        public static MT_CMD_ALL CommandInputFrom(string xml) { return MTStdXml.ReadFrom<MT_CMD_ALL>(xml); }

        public static MT_RESULT_ALL ResultInput(string file) { return MTStdXml.Read<MT_RESULT_ALL>(file); }
    }

    public static class MTStdDataInput
    {
        public static MT_CMD_Data<T> DataInput<T>(string file) { return MTStdXml.Read<MT_CMD_Data<T>>(file); }

        public static MT_CMD_Data<T> DataInputFrom<T>(string xml) { return MTStdXml.ReadFrom<MT_CMD_Data<T>>(xml); }
    }
}
