/*
 * Validates an uploaded workbook of postpaid rows and, if every row is clean, posts them to the
 * commission service with commission type PostpaidHistory. The POST Index action stores the
 * upload, and GetOrdersList maps headers to column positions and turns each data row into a
 * PostpaiedHistoryResult. ProcessOrders runs only when no result carries a message. Rows here have
 * Msisdn instead of FDN and no BillAccountNo, and results and caught errors are shown through the
 * GET Index action.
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
using LP.Utilities;
using LP.CommissionEngine.Domain.OT;

namespace ExcelTest.OT.Controllers
{
    public class PostpaiedsController : Controller
    {
        /// <summary>
        /// Required header texts; each must match a first-row cell exactly, including letter case,
        /// so "Msisdn" is found but "MSISDN" is not.
        /// </summary>
        private const string _orderIdColName = "OrderID";
        private const string _msisdnColName = "Msisdn";
        private const string _accountIdColName = "AccountID";
        private const string _userIdColName = "UserID";
        private const string _planNameColName = "PlanName";
        private const string _planCodeColName = "PlanCode";
        private const string _planPriceColName = "PlanPrice";
        private const string _dateTimeColName = "DateTime";

        /// <summary>
        /// Renders the results list and is also called directly by the POST action; a null list
        /// becomes an empty one.
        /// </summary>
        [HttpGet]
        public IActionResult Index(List<PostpaiedHistoryResult> orders = null)
        {
            orders = orders == null ? new List<PostpaiedHistoryResult>() : orders;
            return View(orders);
        }

        /// <summary>
        /// Stores the upload, validates it and sends it on. Anything that throws inside the try
        /// becomes an extra result with the exception text and an empty PostpaiedHistory. This
        /// covers a missing file, a missing files folder, an unreadable workbook and the service
        /// call.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Index(IFormFile file, [FromServices] Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnvironment)
        {
            List<PostpaiedHistoryResult> result = new List<PostpaiedHistoryResult>();

            try
            {
                // The stored name is a fresh GUID plus the upload's extension, so uploads that
                // share a name never collide on disk.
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
                // Any message, whether from a single row or from the header check, means nothing
                // is posted and the list is shown as is.
                List<PostpaiedHistoryResult> ordersResWithErrorMsg = result.FindAll(x => !string.IsNullOrEmpty(x.Messages));
                if (ordersResWithErrorMsg.Any())
                {
                    return Index(result);
                }
                // If the post fails, the rows already read stay in the list and the error result
                // is added after them.
                await ProcessOrders(result);
            }
            catch (Exception ex)
            {
                result.Add(new PostpaiedHistoryResult() { Messages = ex.Message, PostpaiedHistory = new PostpaiedHistory() });
            }
            return Index(result);

        }

        /// <summary>
        /// Builds the request body from all rows and posts it; the caller guarantees that no row
        /// has a message.
        /// </summary>
        private async Task ProcessOrders(List<PostpaiedHistoryResult> ordersResults)
        {
            List<PostpaiedHistory> orders = ordersResults.Select(x => x.PostpaiedHistory).ToList();
            var json = JsonConvert.SerializeObject(orders);

            // The JSON round trip reshapes each PostpaiedHistory into a dictionary keyed by
            // property name, such as "Msisdn".
            List<Dictionary<string, string>> orderHistoryObj = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json);

            string calculationEndPoint = "Commmission/ProcessHistoryData";

            Dictionary<string, string> headerParams = new Dictionary<string, string>();
            var apiKey = Environment.GetEnvironmentVariable("ApiKey");
            headerParams.Add("api-key", apiKey);
            var extendedServiceUrl = Environment.GetEnvironmentVariable("BackendAPIs_ServiceHost_URL");

            // A missing or empty service host throws here, before any request is made, and the
            // POST action reports the exception text.
            if (string.IsNullOrEmpty(extendedServiceUrl))
            {
                throw new Exception("ExtendedServicesURL Emvironment variable is NULL");
            }
            // Only this commission type differs from OrdersController; the endpoint, headers and
            // Basic argument are the same.
            string parameters = "?commissionType=PostpaidHistory";
            await RESTAPIWrapper.Call<List<EvaluationResult>>(extendedServiceUrl, calculationEndPoint, "", parameters, orderHistoryObj, RESTAPIWrapper.RESTType.POST, headerParams, "Basic");
        }
        /// <summary>
        /// Reads the first sheet: row one gives the column positions, and every following row gives
        /// one result until a row with an empty OrderID cell. A missing required header
        /// short-circuits with one result that lists each missing column.
        /// </summary>
        private List<PostpaiedHistoryResult> GetOrdersList(string spreadsheetPath)
        {
            List<PostpaiedHistory> ordersResult = new List<PostpaiedHistory>();
            List<PostpaiedHistoryResult> returnResult = new List<PostpaiedHistoryResult>();
            #region Read Excel

            // Registers code-page encodings, which ExcelDataReader requires on .NET Core for older
            // binary workbooks.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using (var stream = System.IO.File.Open(spreadsheetPath, FileMode.Open, FileAccess.Read))
            {
                // The reader picks the format from the stream contents; NextResult is never
                // called, so later sheets are ignored.
                using (var reader = ExcelReaderFactory.CreateReader(stream))
                {
                    // -1 stands for a header not yet found; the header scan overwrites it with the
                    // zero-based column position, so Msisdn in the third column gives 2.
                    int orderIdIndex = -1;
                    int msisdnIndex = -1;
                    int accountIdIndex = -1;
                    int userIdIndex = -1;
                    int planNameIndex = -1;
                    int planCodeIndex = -1;
                    int planPriceIndex = -1;
                    int dateTimeIndex = -1;

                    // This first Read moves onto the header row; the while loop's Read then starts
                    // at the first data row.
                    reader.Read();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string cellValue = reader.GetValue(i)?.ToString();

                        // A null or unexpected cell falls through without effect; a repeated
                        // header leaves the position of its last occurrence.
                        switch (cellValue)
                        {
                            case _orderIdColName:
                                orderIdIndex = i;
                                break;
                            case _msisdnColName:
                                msisdnIndex = i;
                                break;
                            case _accountIdColName:
                                accountIdIndex = i;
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

                        }
                    }
                    List<string> errorMsgList = new List<string>();
                    PostpaiedHistoryResult orderHistoryResult = new PostpaiedHistoryResult();

                    if (orderIdIndex < 0)
                    {
                        errorMsgList.Add("OrderID column is not found");
                    }
                    if (msisdnIndex < 0)
                    {
                        errorMsgList.Add("Msisdn column is not found");
                    }
                    if (accountIdIndex < 0)
                    {
                        errorMsgList.Add("AccountID column is not found");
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

                    // With Msisdn and PlanCode missing, the single message reads "Msisdn column is
                    // not found , PlanCode column is not found".
                    if (errorMsgList.Any())
                    {
                        returnResult.Add(new PostpaiedHistoryResult()
                        {
                            Messages = string.Join(" , ", errorMsgList),
                            PostpaiedHistory = new PostpaiedHistory()
                        });
                        return returnResult;
                    }
                    // Each row gets a fresh message list and result object, so messages never
                    // carry over from the row before.
                    while (reader.Read())
                    {
                        errorMsgList = new List<string>();
                        orderHistoryResult = new PostpaiedHistoryResult();
                        // An empty OrderID cell ends the sheet, so reading stops there even if
                        // filled rows follow.
                        if (reader.GetValue(orderIdIndex) == null)
                            break;
                        // Reads row values
                        var orderId = reader.GetValue(orderIdIndex).ToString();
                        if (string.IsNullOrEmpty(orderId))
                            errorMsgList.Add("OrderID field should be number");

                        var msisdn = reader.GetValue(msisdnIndex)?.ToString();
                        if (string.IsNullOrEmpty(msisdn))
                        {
                            errorMsgList.Add("Msisdn field should be number");
                        }
                        var accountIdValue = reader.GetValue(accountIdIndex)?.ToString();
                        if (string.IsNullOrEmpty(accountIdValue))
                            errorMsgList.Add("AccountID field should have value");

                        var planName = reader.GetValue(planNameIndex)?.ToString();
                        if (string.IsNullOrEmpty(planName))
                            errorMsgList.Add("PlanName field should be number");

                        var planCode = reader.GetValue(planCodeIndex)?.ToString();
                        if (string.IsNullOrEmpty(planCode))
                            errorMsgList.Add("PlanCode field should have value");

                        // On failure planPrice stays 0 and the row gets a message; whether text
                        // parses depends on the current culture's number format.
                        if (!double.TryParse(reader.GetValue(planPriceIndex)?.ToString(), out double planPrice))
                        {
                            errorMsgList.Add("PlanPrice field should have value");
                        }
                        var userIdValue = reader.GetValue(userIdIndex)?.ToString();
                        if (string.IsNullOrEmpty(userIdValue))
                            errorMsgList.Add("UserID field should have value");


                        // A date cell arrives as a DateTime whose text is parsed back in the
                        // current culture; if parsing fails, the default value is still formatted
                        // into the row.
                        if (!System.DateTime.TryParse(reader.GetValue(dateTimeIndex)?.ToString(), out System.DateTime dateTime))
                            errorMsgList.Add("DateTime field should be a valid date try dd/MM/YYYY format");

                        // The row object is filled even when messages exist, so the view can show
                        // the read values beside them.
                        var order = new PostpaiedHistory()
                        {
                            AccountID = accountIdValue,
                            Msisdn = msisdn,
                            OrderID = orderId,
                            PlanCode = planCode,
                            PlanName = planName,
                            PlanPrice = planPrice,
                            UserID = userIdValue,
                            DateTime = dateTime.ToString("dd/MM/yyyy")
                        };
                        orderHistoryResult.PostpaiedHistory = order;
                        // Empty when the row passed; the POST action relies on this to decide
                        // whether to post.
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
        /// Streams postpaiedHistory.xlsx from wwwroot/samples under the working directory as an
        /// attachment, or returns 404 if it is absent.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetFileById()
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "samples", "postpaiedHistory.xlsx");
            if (System.IO.File.Exists(path))
            {
                return File(System.IO.File.OpenRead(path), "application/octet-stream", Path.GetFileName(path));
            }
            return NotFound();
        }
    }

    
    
}
