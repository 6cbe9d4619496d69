// Stand-in for a scale's trade frame (a device): laid out as ReceiveTradeComponent and the scale plug-ins read it.
using System;
using System.Text;
using MT.Common.AgentParams;

namespace ScaleSim
{
    public static class TradeFrame
    {
        public static readonly string[] Kinds =
        {
            "rl00", "i15-old-flow", "i15-old-subtotal", "i15-new-flow", "i15-new-subtotal", "i15-nocash", "calteria-flow", "calteria-subtotal"
        };

        /// <summary>
        /// Header (15 bytes), 102 data bytes, CRC-16 high byte first: 119 bytes, the odd-length layout.
        /// Trade time 2026-12-11 10:20:30; prices in hundredths.
        /// </summary>
        public static byte[] Build(string kind, int scaleNo, uint flowNo)
        {
            if (Array.IndexOf(Kinds, kind) < 0) throw new ArgumentException("unknown kind " + kind);
            var data = new byte[102];
            Put(data, 0, flowNo);
            Put(data, 68, new byte[] { 11, 12, 26, 10, 20, 30 });   // day, month, year, hour, minute, second
            Put(data, 74, (ushort)7);                                // operator
            Put(data, 76, (ushort)scaleNo);
            data[83] = (byte)(kind.EndsWith("subtotal") ? 1 : kind == "i15-nocash" ? 6 : 0);

            if (kind.EndsWith("flow") || kind == "rl00")
            {
                Put(data, 4, 1234);                                   // PLU
                Put(data, 8, Encoding.ASCII.GetBytes("ART1234"));
                Put(data, 21, Encoding.ASCII.GetBytes("APPLES"));
                Put(data, 50, 1200);                                  // old price
                Put(data, 54, 1000);                                  // unit price
                Put(data, 58, 1500);                                  // weight
                Put(data, 62, 1500);                                  // total price
                if (kind.StartsWith("i15"))
                {
                    Put(data, 84, 20);                                // tare
                    Put(data, 89, new byte[] { 11, 12, 26, 10, 20, 31 }); // print time
                    Put(data, 96, Encoding.ASCII.GetBytes("SHOP1"));
                }
                else if (kind.StartsWith("calteria"))
                {
                    Put(data, 84, 42);                                // sub shop
                    Put(data, 88, 1520);                              // gross weight
                }
            }
            else if (kind == "i15-nocash")
            {
                Put(data, 4, Encoding.ASCII.GetBytes("CARD0001"));
                Put(data, 24, 1500);                                  // paid
                Put(data, 28, 8500);                                  // remaining
                data[32] = 1;                                         // sequence
                Put(data, 34, (short)2);                              // pay type
            }
            else if (kind.StartsWith("i15"))
            {
                Put(data, 4, 1500);                                   // real sum
                if (kind == "i15-old-subtotal")
                {
                    Put(data, 18, 1000);                              // cash
                    Put(data, 26, 500);                               // bank card
                    Put(data, 34, 300);                               // meal-card top-up
                    Put(data, 66, (short)2);                          // rounding
                }
                Put(data, 62, 1500);                                  // total sum
            }

            var frame = new byte[15 + data.Length + 2];
            frame[0] = 2;
            Put(frame, 1, (ushort)(frame.Length - 9));
            Put(frame, 3, (ushort)1);
            Put(frame, 5, (ushort)data.Length);
            frame[7] = 1;
            Put(frame, 8, (ushort)(kind.StartsWith("i15-old") ? 0x164 : 0x46));
            Put(frame, 12, (ushort)scaleNo);
            Array.Copy(data, 0, frame, 15, data.Length);
            var crc = Common.CalcCRC16(frame, 1, frame.Length - 3);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        private static void Put(byte[] buffer, int offset, byte[] value)
        {
            Array.Copy(value, 0, buffer, offset, value.Length);
        }

        private static void Put(byte[] buffer, int offset, int value) { Put(buffer, offset, BitConverter.GetBytes(value)); }

        private static void Put(byte[] buffer, int offset, uint value) { Put(buffer, offset, BitConverter.GetBytes(value)); }

        private static void Put(byte[] buffer, int offset, short value) { Put(buffer, offset, BitConverter.GetBytes(value)); }

        private static void Put(byte[] buffer, int offset, ushort value) { Put(buffer, offset, BitConverter.GetBytes(value)); }
    }
}
