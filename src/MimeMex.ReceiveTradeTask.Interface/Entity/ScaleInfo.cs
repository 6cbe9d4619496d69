/*
 * Extends the standard scale information with two integer settings that are read from and written
 * to XML under the element names ONLYCHANGEPRICE and DECIMAILDIGITS.
 */
using System.Xml.Serialization;

namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// LOT-1的电子秤基本信息类。
    /// </summary>
    public class ScaleInfo : MTStdDataExchange.Entity.MTStdScaleInfo
    {
        /// <summary>
        /// 只变单价
        /// </summary>
        [XmlElement("ONLYCHANGEPRICE")]
        public int OnlyChangePrice
        {
            get { return this._OnlyChangePrice; }
            set { this._OnlyChangePrice = value; }
        }
        private int _OnlyChangePrice;

        /// <summary>
        /// 小数点位数
        /// </summary>
        [XmlElement("DECIMAILDIGITS")]
        public int DecimalDigits
        {
            get { return this._DecimalDigits; }
            set { this._DecimalDigits = value; }
        }
        /// <summary>
        /// XmlSerializer sets only the elements it finds, so a file without DECIMAILDIGITS keeps
        /// this default of 2.
        /// </summary>
        private int _DecimalDigits = 2;
    }
}
