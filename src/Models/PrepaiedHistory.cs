/*
 * Holds one row shaped like PostpaiedHistory, with the price as a number and DateTime as text.
 */
namespace ExcelTest.OT.Models
{
    public class PrepaiedHistory
    {
        public string OrderID { get; set; }

        public string Msisdn { get; set; }

        public string AccountID { get; set; }
        public string UserID { get; set; }

        public string PlanName { get; set; }
        public string PlanCode { get; set; }

        public double PlanPrice { get; set; }

        public string DateTime { get; set; }

    }
}
