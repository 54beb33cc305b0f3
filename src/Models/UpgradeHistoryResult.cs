/*
 * Pairs an UpgradeHistory with its Messages text.
 */
namespace ExcelTest.OT.Models {
    public class UpgradeHistoryResult
    {
        public string? Messages { get; set; }

        public UpgradeHistory? UpgradeHistory { get; set; }
    }
}
