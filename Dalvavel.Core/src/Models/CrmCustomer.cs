/*
 * Plain property bag for one customer record. Numbers default to 0 and strings to empty.
 */
namespace Dalvavel.Core.Models
{
    public class CrmCustomer
    {
        public int Idx { get; set; }
        public int OrderType { get; set; }
        public int CuMng { get; set; }
        public string CuMngName { get; set; } = "";
        public string CuName { get; set; } = "";
        public string CuPhone { get; set; } = "";
        public string CuEmail { get; set; } = "";
        public string CuZip { get; set; } = "";
        public string CuAddr1 { get; set; } = "";
        public string CuAddr2 { get; set; } = "";
        public string CuBirth { get; set; } = "";
        /// <summary>
        /// CuBirthType, CuNaviMap, CashType, CreditType and CstType are bare int codes with no
        /// range checked here.
        /// </summary>
        public int CuBirthType { get; set; }
        public string CuCarKind { get; set; } = "";
        public string CuNaviCom { get; set; } = "";
        public string CuNaviModel { get; set; } = "";
        public int CuNaviMap { get; set; }
        /// <summary>
        /// CuCost and CuPrice are independent; nothing here derives one from the other.
        /// </summary>
        public int CuCost { get; set; }
        public int CuPrice { get; set; }
        public int CashType { get; set; }
        public int CreditType { get; set; }
        public int CstType { get; set; }
        public string CuMemo { get; set; } = "";
        /// <summary>
        /// Kept as text, so any date format passes through unparsed.
        /// </summary>
        public string CuDate { get; set; } = "";
    }
}
