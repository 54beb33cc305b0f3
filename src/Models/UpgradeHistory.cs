/*
 * Describes one plan change for an account: old and new plan name, code and price, with
 * transaction id, user and DateTime kept as text.
 */
namespace ExcelTest.OT.Models {
    public class UpgradeHistory
    {
        public string TransactionID { get; set; }

        public string Msisdn { get; set; }

        public string AccountID { get; set; }

        public string OldPlanName { get; set; }

        public string OldPlanCode { get; set; }
        public double OldPlanPrice { get; set; }

        public string NewPlanName { get; set; }

        public string NewPlanCode { get; set; }

        public string UserID { get; set; }
        public double NewPlanPrice { get; set; }

        public string DateTime { get; set; }

    }
}
