/*
 * Takes an uploaded spreadsheet of order rows, checks it, and if every row is clean, posts the
 * orders to a commission service. The POST Index action saves the upload to disk. GetOrdersList
 * maps the header row to column positions and turns each data row into an OrderHistoryResult.
 * ProcessOrders runs only when no result carries a message. Every outcome, including caught
 * exceptions, is shown through the GET Index action, and GetFileById offers a sample workbook.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using ExcelDataReader;
using Microsoft.AspNetCore.Hosting;
using ExcelTest.OT.Models;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using LP.CommissionEngine.Domain.OT;
using LP.Utilities;

namespace ExcelTest.OT.Controllers;

public class OrdersController : Controller
{
    /// <summary>
    /// Header texts the first row must contain; matching is exact and case-sensitive, so a header
    /// written "orderid" is not found.
    /// </summary>
    private const string _orderIdColName = "OrderID";
    private const string _fdnColName = "FDN";
    private const string _accountIdColName = "AccountID";
    private const string _userIdColName = "UserID";
    private const string _planNameColName = "PlanName";
    private const string _planCodeColName = "PlanCode";
    private const string _planPriceColName = "PlanPrice";
    private const string _dateTimeColName = "DateTime";
    private const string _billAccountNoColName = "BillAccountNo";


    /// <summary>
    /// The POST action also calls this directly to render its results; a null list becomes an empty
    /// one so the view always gets a list.
    /// </summary>
    [HttpGet]
    public IActionResult Index(List<OrderHistoryResult> orders = null)
    {
        orders = orders == null ? new List<OrderHistoryResult>() : orders;
        return View(orders);
    }

    /// <summary>
    /// Saves the upload under the content root's files folder, validates it and posts it. Any
    /// exception, such as a missing upload, a missing folder, an unreadable workbook or a failed
    /// service call, becomes one extra result. That result holds the exception text and an empty
    /// OrderHistory so the view has an object to show.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Index(IFormFile file, [FromServices] Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment)
    {
        List<OrderHistoryResult> result = new List<OrderHistoryResult>();

        try
        {
            // A new GUID plus the client's extension gives each stored copy a unique name, so an
            // upload named orders.xlsx is saved as the GUID followed by .xlsx.
            var uploadFileName = Guid.NewGuid() + Path.GetExtension(file.FileName);
            var spreadsheetPath = Path.Combine(hostingEnvironment.ContentRootPath, "files", uploadFileName);
            #region
            using (FileStream fileStream = System.IO.File.Create(spreadsheetPath))
            {
                file.CopyTo(fileStream);
                fileStream.Flush();
            }
            #endregion

            result = GetOrdersList(spreadsheetPath);
            // One message on any row, or the single header-error row, stops the whole upload;
            // nothing is posted unless every row is clean.
            List<OrderHistoryResult> ordersResWithErrorMsg = result.FindAll(x => !string.IsNullOrEmpty(x.Messages));
            if (ordersResWithErrorMsg.Any())
            {
                return Index(result);
            }
            // Reached only when all rows passed; if this throws, the list keeps every row and the
            // catch appends the error row after them.
            await ProcessOrders(result);
        }
        catch (Exception ex)
        {
            result.Add(new OrderHistoryResult() { Messages = ex.Message, OrderHistory = new OrderHistory() });
        }
        return Index(result);

    }

    /// <summary>
    /// Sends every order in the list; the caller has already made sure that none of them carries a
    /// message.
    /// </summary>
    private async Task ProcessOrders(List<OrderHistoryResult> ordersResults)
    {
        List<OrderHistory> orders = ordersResults.Select(x => x.OrderHistory).ToList();
        // Serializing and reading the result back as dictionaries turns each OrderHistory into a
        // map from property name to value, which is the shape sent as the request body.
        var json = JsonConvert.SerializeObject(orders);

        List<Dictionary<string, string>> orderHistoryObj = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json);

        string calculationEndPoint = "Commmission/ProcessHistoryData";

        Dictionary<string, string> headerParams = new Dictionary<string, string>();
        var apiKey = Environment.GetEnvironmentVariable("ApiKey");
        headerParams.Add("api-key", apiKey);
        var extendedServiceUrl = Environment.GetEnvironmentVariable("BackendAPIs_ServiceHost_URL");

        // Only the service host is checked; when it is missing or empty the method throws before
        // any request, and the POST action shows that text as a message.
        if (string.IsNullOrEmpty(extendedServiceUrl))
        {
            throw new Exception("ExtendedServicesURL Emvironment variable is NULL");
        }
        string parameters = "?commissionType=HbbOrderHistory";
        // Posts the order maps to the endpoint on the service host, with the commission type in
        // the query string, the api-key header, and Basic as the last argument.
        await RESTAPIWrapper.Call<List<EvaluationResult>>(extendedServiceUrl, calculationEndPoint, "", parameters, orderHistoryObj, RESTAPIWrapper.RESTType.POST, headerParams, "Basic");
    }
    /// <summary>
    /// Reads the first worksheet, taking row one as headers and each later row as one result. If
    /// any required header is missing, it returns a single result that lists every missing column
    /// instead of row results.
    /// </summary>
    private List<OrderHistoryResult> GetOrdersList(string spreadsheetPath)
    {
        List<OrderHistory> ordersResult = new List<OrderHistory>();
        List<OrderHistoryResult> returnResult = new List<OrderHistoryResult>();
        #region Read Excel

        // Makes code-page encodings available, which ExcelDataReader needs on .NET Core to read
        // older binary workbooks.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        using (var stream = System.IO.File.Open(spreadsheetPath, FileMode.Open, FileAccess.Read))
        {
            // CreateReader picks the workbook format from the stream; only the first sheet is
            // read, because NextResult is never called.
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                int orderIdIndex = -1;
                int fdnIndex = -1;
                int userIdIndex = -1;
                int planNameIndex = -1;
                int planCodeIndex = -1;
                int planPriceIndex = -1;
                int dateTimeIndex = -1;
                int accountIdIndex = -1;
                int billAccountNoIndex = -1;

                // Consumes the header row, so the while loop below starts at the first data row.
                reader.Read();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string cellValue = reader.GetValue(i)?.ToString();

                    // Cells with other text or no value match no case and are ignored; if a header
                    // appears twice, the later column wins.
                    switch (cellValue)
                    {
                        case _orderIdColName:
                            orderIdIndex = i;
                            break;
                        case _fdnColName:
                            fdnIndex = i;
                            break;
                        case _userIdColName:
                            userIdIndex = i;
                            break;
                        case _planNameColName:
                            planNameIndex = i;
                            break;
                        case _planCodeColName:
                            planCodeIndex = i;
                            break;
                        case _planPriceColName:
                            planPriceIndex = i;
                            break;
                        case _dateTimeColName:
                            dateTimeIndex = i;
                            break;
                        case _accountIdColName:
                            accountIdIndex = i;
                            break;
                        case _billAccountNoColName:
                            billAccountNoIndex = i;
                            break;

                    }
                }
                List<string> errorMsgList = new List<string>();
                OrderHistoryResult orderHistoryResult = new OrderHistoryResult();
                if (orderIdIndex < 0)
                {
                    errorMsgList.Add("OrderID column is not found");
                }
                if (fdnIndex < 0)
                {
                    errorMsgList.Add("FDN column is not found");
                }
                if (userIdIndex < 0)
                {
                    errorMsgList.Add("UserID column is not found");
                }
                if (planNameIndex < 0)
                {
                    errorMsgList.Add("PlanName column is not found");
                }
                if (planCodeIndex < 0)
                {
                    errorMsgList.Add("PlanCode column is not found");
                }
                if (planPriceIndex < 0)
                {
                    errorMsgList.Add("PlanPrice column is not found");
                }
                if (dateTimeIndex < 0)
                {
                    errorMsgList.Add("DateTime column is not found");
                }
                if (accountIdIndex < 0)
                {
                    errorMsgList.Add("AccountID column is not found");
                }
                if (billAccountNoIndex < 0)
                {
                    errorMsgList.Add("BillAccountNo column is not found");
                }
                // Messages are joined with " , ", so missing FDN and UserID columns give "FDN
                // column is not found , UserID column is not found".
                if(errorMsgList.Any())
                {
                    returnResult.Add(new OrderHistoryResult()
                    {
                        Messages = string.Join(" , ", errorMsgList),
                        OrderHistory = new OrderHistory()
                    });
                    return returnResult;
                }
                // Every data row yields a result, valid or not, so the view can show each row with
                // its own messages.
                while (reader.Read())
                {
                    errorMsgList = new List<string>();
                    orderHistoryResult = new OrderHistoryResult();
                    // Reading stops at the first row whose OrderID cell is empty, so trailing
                    // blank rows end the loop and any rows after such a row are not read.
                    if (reader.GetValue(orderIdIndex) == null)
                        break;
                    // Reads row values
                    var orderId = reader.GetValue(orderIdIndex).ToString();
                    if (string.IsNullOrEmpty(orderId))
                        errorMsgList.Add("OrderID field should be number");

                    var fdn = reader.GetValue(fdnIndex)?.ToString();
                    if (string.IsNullOrEmpty(fdn))
                        errorMsgList.Add("FDN field should have value");

                    var accountIdValue = reader.GetValue(accountIdIndex)?.ToString();
                    if (string.IsNullOrEmpty(accountIdValue))
                        errorMsgList.Add("AccountID field should have value");

                    var userId = reader.GetValue(userIdIndex)?.ToString();
                    if (string.IsNullOrEmpty(userId))
                        errorMsgList.Add("UserID field should have value");

                    var planCode = reader.GetValue(planCodeIndex)?.ToString();
                    if (string.IsNullOrEmpty(planCode))
                        errorMsgList.Add("PlanCode field should have value");

                    var planName = reader.GetValue(planNameIndex)?.ToString();
                    if (string.IsNullOrEmpty(planName))
                        errorMsgList.Add("PlanName field should have value");

                    // Parsing uses the current culture. Text such as "12.5" gives 12.5, while text
                    // that fails leaves planPrice at 0 and adds a message.
                    if (!double.TryParse(reader.GetValue(planPriceIndex)?.ToString(), out double planPrice))
                        errorMsgList.Add("PlanPrice field should be number");

                    // Date cells and date text are parsed in the current culture; when parsing
                    // fails, dateTime keeps its default value, which is still formatted below.
                    if (!System.DateTime.TryParse(reader.GetValue(dateTimeIndex)?.ToString(), out System.DateTime dateTime))
                        errorMsgList.Add("DateTime field should be a valid date try dd/MM/YYYY format");

                    var billAccountNo = reader.GetValue(billAccountNoIndex)?.ToString();
                    if (string.IsNullOrEmpty(billAccountNo))
                        errorMsgList.Add("BillAccountNo field should have value");

                    // The order is built even when the row has errors, so the view can show what
                    // was read next to the messages.
                    var order = new OrderHistory()
                    {
                        OrderId = orderId,
                        FDN = fdn,
                        PlanCode = planCode,
                        PlanName = planName,
                        PlanPrice = planPrice,
                        UserID = userId,
                        AccountID = accountIdValue,
                        DateTime = dateTime.ToString("dd/MM/yyyy"),
                        BillAccountNo = billAccountNo
                    };
                    orderHistoryResult.OrderHistory = order;
                    // An empty string here marks the row as valid, which is what the POST action
                    // checks before posting.
                    orderHistoryResult.Messages = string.Join(" , ", errorMsgList);

                    returnResult.Add(orderHistoryResult);
                    if (errorMsgList.Count == 0)
                        ordersResult.Add(order);
                }
            }
        }
        #endregion

        return returnResult;
    }

    /// <summary>
    /// Returns the sample workbook from wwwroot/samples under the process's working directory as a
    /// download, or 404 when the file is absent.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetFileById()
    {
        var path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "samples", "hbbOrderHistory.xlsx");
        if (System.IO.File.Exists(path))
        {
            return File(System.IO.File.OpenRead(path), "application/octet-stream", Path.GetFileName(path));
        }
        return NotFound();
    }
}
