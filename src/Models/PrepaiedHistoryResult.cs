/*
 * Pairs a PrepaiedHistory with its Messages text.
 */
namespace ExcelTest.OT.Models
{
    public class PrepaiedHistoryResult
    {
        public PrepaiedHistory? PrepaiedHistory { get; set; }

        public string? Messages { get; set; }
    }
}
