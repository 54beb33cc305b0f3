// Stand-in for the maker's commission engine service (not to be had): takes the rows the upload pages post,
// prints them and answers one EvaluationResult per row received.
using LP.CommissionEngine.Domain.OT;
using Microsoft.AspNetCore.Mvc;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/Commmission/ProcessHistoryData", (string commissionType, [FromHeader(Name = "api-key")] string? apiKey, List<Dictionary<string, string?>> rows) =>
{
    Console.WriteLine($"commissionType: {commissionType}, api-key: {apiKey}, rows: {rows.Count}");
    foreach (var row in rows)
    {
        Console.WriteLine(string.Join(", ", row.Select(x => $"{x.Key}: {x.Value}")));
    }
    return rows.Select(x => new EvaluationResult()).ToList();
});

app.Run();
