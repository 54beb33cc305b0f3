/*
 * Pairs a PostpaiedHistory with its validation messages; empty Messages marks a valid row.
 */
namespace ExcelTest.OT.Models
{
    public class PostpaiedHistoryResult
    {
        public PostpaiedHistory? PostpaiedHistory { get; set; }

        public string? Messages { get; set; }
    }
}
