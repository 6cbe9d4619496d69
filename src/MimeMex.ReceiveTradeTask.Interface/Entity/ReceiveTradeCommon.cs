/*
 * Builds a dash-separated sequence string from six integers and a trade time: a two-digit payment
 * code, a six-digit scale number, a yyMMdd date, a 24-hour HHmmss time, the ticket and sub numbers
 * joined together, and a six-digit sequence number.
 */
using System;

namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 01任务公共类。
    /// </summary>
    public class ReceiveTradeCommon
    {
        /// <summary>
        /// 流水号计算。
        /// </summary>
        /// <param name="scaleno">电子秤号。</param>
        /// <param name="tradetime">交易时间。</param>
        /// <param name="ticketNo">交易号。</param>
        /// <param name="subNo">子包号。</param>
        /// <param name="seqNo">流水号。</param>
        /// <param name="payment">品类代码。</param>
        /// <returns>标准流水：30-100067-150509-235959-000001000001-000001。</returns>
        public static string GenerateSequenceNumber(int scaleno, DateTime tradetime, int ticketNo, int subNo, int seqNo,
            int payment)
        {
            // The format strings pad to a minimum width but never truncate. A scale number of
            // 1234567 gives seven digits and shifts every later field, and a negative payment of
            // -5 gives "-05", which adds a dash.
            string sFlowNo = payment.ToString("00");

            sFlowNo += "-" + scaleno.ToString("000000");

            sFlowNo += "-" + tradetime.ToString("yy");
            sFlowNo += tradetime.Month.ToString("00");
            sFlowNo += tradetime.Day.ToString("00");

            sFlowNo += "-" + tradetime.Hour.ToString("00");
            sFlowNo += tradetime.Minute.ToString("00");
            sFlowNo += tradetime.Second.ToString("00");

            // No separator goes between ticket and sub number, so ticket 42 and sub 3 give
            // "000042000003".
            sFlowNo += "-" + ticketNo.ToString("000000");
            sFlowNo += subNo.ToString("000000");

            sFlowNo += "-" + seqNo.ToString("000000");

            return sFlowNo;
        }
    }
}
