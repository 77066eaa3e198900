namespace EvvoTec.Component
{
    /// <summary>
    /// 同望 07 表（工料机预算单价表）的一行
    /// </summary>
    public class Toone_07Dto
    {
        public decimal SrNo { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal BudgetedPrice { get; set; }
        public string Remark { get; set; }
        public decimal QuotaPrice { get; set; }
    }
}
