/*
 * Takes a JSON request, builds a RequestBody and returns the outcome as a JSON string. With isUI
 * false it runs the terminal operation on the calling thread through ApiClass. Otherwise it shows
 * the sales control in a modal window on a separate STA thread and blocks, polling every 100 ms,
 * until that window closes. Either way the result is read from ApiClass.respJO, and any exception,
 * including one from a missing input key, is returned as a failure object.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OngoIntegration
{
    public class OngoIntegrationClass
    {
        public RequestBody requestBody { get; set; }
        public SQLModel sqlmodel;
        /// <summary>
        /// Volatile so the polling loop sees the write made on the window thread. It and res are
        /// static, shared by all instances, and reset by the constructor.
        /// </summary>
        private static volatile Boolean Notclosed = true;
        private static JObject res;

        public OngoIntegrationClass()
        {
            Notclosed = true;
            res = new JObject();
        }

        public string PerformTransaction(string jsonIp)
        {
            try
            {
                JObject jo = JObject.Parse(jsonIp);
                ApiClass.log(jsonIp);

                // SelectToken returns null for a missing key, so ToString throws here, and the
                // outer catch reports that as a failure.
                string prdName = jo.SelectToken("ProductName").ToString();
                sqlmodel = new SQLModel(prdName);
                // Invariant culture keeps '.' as the decimal separator, matching the invariant
                // parse in RequestBody.
                string amt = ((JValue)jo.SelectToken("Amount")).ToString(CultureInfo.InvariantCulture);
                string tranType = jo.SelectToken("TransactionType").ToString();
                string isUserInterFace = jo.SelectToken("isUI").ToString();
                string invoiceNo = jo.SelectToken("Pos_ref_no").ToString();
                string refundId = jo.SelectToken("RefundId").ToString();
                // Convert.ToBoolean accepts only 'true' or 'false' in any letter case and throws
                // on anything else.
                requestBody = new RequestBody(prdName, amt, tranType,invoiceNo, refundId, Convert.ToBoolean( isUserInterFace));

                if (isUserInterFace.ToUpper() == "FALSE")
                {
                    try
                    {
                        ApiClass ongo = new ApiClass(requestBody);
                        ApiClass.response = "";
                        if (!ongo.doOperation(requestBody.transType))
                        {
                            ApiClass.respJO = new JObject(new JProperty("status", "failure"), new JProperty("reason", "Could not connect to ONGO device, Make sure the drivers are installed properly"), new JProperty("message", new JObject(new JProperty("error", "Could not connect to ONGO device, Make sure the drivers are installed properly"))));
                        }
                    }
                    catch (Exception ex)
                    {
                        res["status"] = "failure";
                        res["reason"] = ex.Message;
                        res["message"] = new JObject(new JProperty("error", ex.Message));
                        ApiClass.respJO = res;
                    }

                    ApiClass.log(ApiClass.respJO.ToString());
                    res = ApiClass.respJO;
                    
                }
                else
                {
                    // WPF windows need a single-threaded apartment thread.
                    Thread t = new Thread(show);
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    
                    while(Notclosed) Thread.Sleep(100);
                    
                }
            }
            catch (Exception e)
            {
                res["status"] = "failure";
                res["reason"] = e.Message;
                res["message"] = new JObject(new JProperty("error", e.Message));
                return res.ToString();
            }

            ApiClass.log(res.ToString());
            return res.ToString();
        }

        /// <summary>
        /// ShowDialog blocks until the sales control closes the window. Only then is respJO read,
        /// and clearing Notclosed releases the waiting caller.
        /// </summary>
        public void show()
        {
            sales sales = new sales(requestBody);

            Window window = new Window
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.None,
                Title = "EvveVo ONGO Integration",
                ResizeMode = ResizeMode.NoResize,
                Height = 400, 
                Width = 400,
                SizeToContent = SizeToContent.Manual,
                Content = sales
            };
            window.ShowDialog();
            res = ApiClass.respJO;
            ApiClass.log("final resp = " + res.ToString());
            Notclosed = false;
        }
    }
}
