/*
 * One order row read from an uploaded workbook; DateTime holds dd/MM/yyyy text, and PlanPrice is 0
 * when parsing failed.
 */
namespace ExcelTest.OT.Models;

public class OrderHistory
{
    public string OrderId { get; set; }

    public string FDN { get; set; }

    public string AccountID { get; set; }

    public string UserID { get; set; }
    

    public string PlanName { get; set; }
    public string PlanCode { get; set; }

    public double PlanPrice { get; set; }

    public string DateTime { get; set; }

    public string BillAccountNo { get; set; }
}
