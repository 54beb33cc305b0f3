/*
 * Pairs an order with its validation messages; empty Messages means the row passed.
 */
namespace ExcelTest.OT.Models {
    public class OrderHistoryResult
    {
        public OrderHistory? OrderHistory { get; set; }

        public string? Messages { get; set; }
    }
}
