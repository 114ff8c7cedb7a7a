/*
 * Drives a payment terminal over a serial port. The constructor takes the port name from the
 * config file or, failing that, from a WMI query. doOperation frames a request and writes it;
 * outside UI mode it then blocks in CheckStatus, polling for a reply. The reply arrives on the
 * serial port's DataReceived thread in sp_DataReceived, which reads up to the end marker, parses
 * it through parseResponse and parseSuccessResponse, and publishes the outcome. Results pass
 * through static fields shared by all instances: respJO holds the JSON outcome and response the
 * raw reply. Waiters treat a non-empty response as completion, so callers clear response before
 * each operation.
 */
using System;
using System.Management;
using System.Threading;
using System.IO.Ports;
using payConnectDatalayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.IO;
using System.Configuration;

namespace OngoIntegration
{
    public class ApiClass
    {
        public const string START_TRANSACTION = "<STXN>";
        public const string END_TRANSACTION = "<ETXN>";
        private const string ONGOErrorMSG = "Check ONGO Device";
        public const string DIVIDER = "|";
        /// <summary>
        /// Raw framed reply, where empty means no reply yet. sp_DataReceived sets it only after
        /// respJO, so a waiter that sees it non-empty also finds the parsed result in respJO.
        /// </summary>
        public static string response = "";
        private RequestBody requestBody;
        private SerialPort port;
        /// <summary>
        /// Outcome of the latest operation as status, reason and message. It is written by the
        /// constructor, the reply handler, CheckStatus and the callers, and readers get whichever
        /// value was written last.
        /// </summary>
        public static JObject respJO;
        public string COM = "";
        public static int failedCount = 0;
        /// <summary>
        /// Kept static so the reply handler, which runs on another thread, parses the reply by the
        /// same type that was sent.
        /// </summary>
        public static string requestType = "";

        public ApiClass(RequestBody requestBody)
        {
            this.requestBody = requestBody;
            COM = getComFromConfig();
            // A configured port name is used unless it is empty or contains '#'; in those cases
            // the system's serial ports are searched instead.
            if (string.IsNullOrEmpty(COM) || COM.Contains("#"))
            {
                COM = GetComOfDevice();
            }

            // With no port name, port stays null, doOperation returns false, and the failure
            // stored in respJO below is what callers report.
            if (!COM.Equals(String.Empty))
            {
                port = new SerialPort(COM, 9600, Parity.None, 8, StopBits.Two);
                port.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);
            }
            else
            {
                respJO = new JObject(new JProperty("status", "failure"), new JProperty("reason", "Could not connect to ONGO device, Make sure the drivers are installed properly"), new JProperty("message", new JObject(new JProperty("error", "Could not connect to ONGO device, Make sure the drivers are installed properly"))));
            }
        }

        private string getComFromConfig()
        {
            // The collection's indexer returns null for a missing key, so an absent portNo makes
            // this line throw.
            return getAppSettings()["portNo"].Value;
        }

        // The appSettings of OngoIntegration.config, beside the assembly.
        internal static KeyValueConfigurationCollection getAppSettings()
        {
            return ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "OngoIntegration.config"))).AppSettings.Settings;
        }

        private static string GetComOfDevice()
        {
            // Returns the DeviceID of the first serial port whose description matches the fixed
            // string, ignoring case, or an empty string if none matches.
            SelectQuery query = new SelectQuery("Select * from Win32_SerialPort");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject serialPort in searcher.Get())
            {
                if (serialPort["Description"].ToString().ToUpper().Equals("DATECS VIRTUAL SERIAL PORT"))
                {
                    return serialPort["DeviceID"].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns false only when no port was found. Otherwise it returns true whether or not a
        /// reply came, so callers read the outcome from respJO. In UI mode it returns right after
        /// writing, and the caller must poll response itself.
        /// </summary>
        public bool doOperation(string type)
        {
            if (port != null)
            {
                requestType = type;
                // An unknown type yields an empty request string, which is still written.
                string requestString = getRequestString(type);

                if (!port.IsOpen)
                {
                    port.Open();
                }

                log("ONGO request : " + requestString);
                
                port.Write(requestString);
                
                port.BaseStream.Flush();
                if (!requestBody.IsUI)
                {
                    CheckStatus();
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public void closePort()
        {
            try
            {
                port.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Polls every five seconds, adding one to the count per pass. It ends as soon as response
        /// is non-empty, or gives up once the count exceeds 20, that is after 21 sleeps or about
        /// 105 seconds, and then writes a timeout failure. Closing the port on timeout makes the
        /// reply handler's read loop throw and return without touching respJO.
        /// </summary>
        private void CheckStatus()
        {
            failedCount = 0;
            try
            {
                while (true)
                {
                    Thread.Sleep(5000);
                    failedCount++;
                    if (response.Length > 0)
                    {
                        port.Close();
                        break;
                    }
                    if (failedCount > 20)
                    {
                        port.Close();
                        respJO = new JObject(new JProperty("status", "failure"), new JProperty("reason", "Response not yet received from ONGO device"), new JProperty("message", new JObject(new JProperty("error", "Response not yet received from ONGO device"))));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs on a serial-port thread, not the caller's. It keeps reading until the accumulated
        /// text contains the end marker in any letter case, because one event may deliver only part
        /// of the reply.
        /// </summary>
        private  void sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string received = "";

            try
            {
                while (!received.ToLower().Contains(END_TRANSACTION.ToLower()))
                {
                    received += port.ReadExisting();
                }
            }
            catch (Exception ex)
            {
                // The port was closed or failed before the end marker: the waiting side gives the result.
                return;
            }
            
            log("ONGO response : " + received);

            try
            {
                // Trimmed so the end marker sits at the very end before parseResponse cuts it off
                // by position. A parse exception, such as a reply with too few fields, becomes a
                // failure carrying the exception message.
                respJO = parseResponse(received.Trim(), requestType);
                port.Close();
            }
            catch (Exception ex)
            {
                respJO = new JObject(new JProperty("status", "failure"), new JProperty("reason", ex.Message ), new JProperty("message", new JObject(new JProperty("error", ex.Message))));
            }
            // Set last, after respJO, because waiters stop as soon as this is non-empty. It is set
            // even when parsing failed.
            response = received;
        }

        /// <summary>
        /// Cuts the six-character start and end markers by position, so the reply must begin and
        /// end with them: '&lt;STXN&gt;00~A~B&lt;ETXN&gt;' becomes '00~A~B'. Any of the listed
        /// error words, or a body without '~', gives failure with the whole body as the error.
        /// Otherwise the first '~' field decides: '00' is success and anything else failure, and
        /// the fields are mapped in both cases.
        /// </summary>
        public JObject parseResponse(string res, string type)
        {
            res = res.Remove(0, START_TRANSACTION.Length);
            res = res.Remove(res.Length - END_TRANSACTION.Length, END_TRANSACTION.Length);

            // Local object shadowing the static respJO; the caller stores the returned value.
            JObject respJO = new JObject();

            if (res.ToUpper().Contains("ERROR") || !res.Contains("~") || res.ToUpper().Contains("TRANSACTION FAILED") || res.ToUpper().Contains("TRANSACTION CANCELLED") || res.ToUpper().Contains("CHIP MALFUNCTION"))
            {
                respJO["status"] = "failure"; 
                respJO["reason"] = ONGOErrorMSG;
                respJO["message"] = new JObject(new JProperty("error", res));
            }
            else
            {
                bool success = false;
                String[] resarray = res.Split(new[] { '~' }, StringSplitOptions.None);
                if (resarray[0].Equals("00"))
                {
                    respJO["status"] = "success";
                    respJO["reason"] = "";
                    success = true;
                }
                else
                {
                    respJO["status"] = "failure";
                    respJO["reason"] = ONGOErrorMSG;
                }
                respJO["message"] = parseSuccessResponse(res,type,success);
            }

            return respJO;
        }

        /// <summary>
        /// Maps the '~'-separated fields by position for each request type. Types 2, 4 and 8 expect
        /// ten fields, type 3 expects five, and types 6 and 7 keep the whole body under status. An
        /// unknown type returns an empty object. Too few fields throw IndexOutOfRangeException,
        /// which sp_DataReceived turns into a failure.
        /// </summary>
        private JObject parseSuccessResponse(string res, string type, bool success)
        {
            JObject resJO = new JObject();
            string[] resarray = res.Split(new[] { '~' }, StringSplitOptions.None);
            switch (type)
            {
                case "2":
                    resJO["CODE"] = resarray[0];
                    resJO["DATE"] = resarray[1];
                    resJO["TIME"] = resarray[2];
                    resJO["STR_SET_RRN"] = resarray[3];
                    resJO["STR_SET_AUTH_CODE"] = resarray[4];
                    resJO["STR_SET_BATCH_NUMBER"] = resarray[5];
                    resJO["STRRSPSTAN"] = resarray[6];
                    resJO["CARD_NO"] = resarray[7];
                    resJO["CUST_NAME"] = resarray[8];
                    resJO["INVOICE_NO"] = resarray[9];
                    if (!success)
                    {
                        resJO["error"] = "Check Ongo Device";
                    }
                    break;

                case "3":
                    resJO["CODE"] = resarray[0];
                    resJO["STR_SET_RRN"] = resarray[1];
                    resJO["TRNAMOUNT"] = resarray[2];
                    resJO["CARD_NO"] = resarray[3];
                    resJO["CUST_NAME"] = resarray[4];
                    if (!success)
                    {
                        resJO["error"] = "Check Ongo Device";
                    }
                    break;

                case "4":
                    resJO["CODE"] = resarray[0];
                    resJO["DATE"] = resarray[1];
                    resJO["TIME"] = resarray[2];
                    resJO["STR_SET_RRN"] = resarray[3];
                    resJO["STR_SET_AUTH_CODE"] = resarray[4];
                    resJO["STR_SET_BATCH_NUMBER"] = resarray[5];
                    resJO["STRRSPSTAN"] = resarray[6];
                    resJO["CARD_NO"] = resarray[7];
                    resJO["CUST_NAME"] = resarray[8];
                    resJO["INVOICE_NO"] = resarray[9];
                    if (!success)
                    {
                        resJO["error"] = "Check Ongo Device";
                    }
                    break;

                case "6":
                    resJO["status"] = res;
                    if (!success)
                    {
                        resJO["error"] = "Check Ongo Device";
                    }
                    break;

                case "7":
                    resJO["status"] = res;
                    if (!success)
                    {
                        resJO["error"] = "Check Ongo Device";
                    }
                    break;

                case "8":
                    resJO["CODE"] = resarray[0];
                    resJO["DATE"] = resarray[1];
                    resJO["TIME"] = resarray[2];
                    resJO["STR_SET_RRN"] = resarray[3];
                    resJO["STR_SET_AUTH_CODE"] = resarray[4];
                    resJO["STR_SET_BATCH_NUMBER"] = resarray[5];
                    resJO["STRRSPSTAN"] = resarray[6];
                    resJO["CARD_NO"] = resarray[7];
                    resJO["CUST_NAME"] = resarray[8];
                    resJO["INVOICE_NO"] = resarray[9];
                    if (!success)
                    {
                        resJO["error"] = "Check Ongo Device";
                    }
                    break;
            }
            
            return resJO;
        }

        /// <summary>
        /// Frames the request as start marker, '|'-separated values, end marker. For example,
        /// transType '2', invoiceNo 'A1' and amount '1050' give
        /// '&lt;STXN&gt;2|A1|1050&lt;ETXN&gt;'. Callers pass requestBody.transType as type, so the
        /// switch value is also the first field. Type 8 leaves a trailing '|' before the end
        /// marker.
        /// </summary>
        public string getRequestString(string type)
        {
            String requestString = "";

            switch (type)
            {
                case "2":
                    requestString = START_TRANSACTION + requestBody.transType + DIVIDER + requestBody.invoiceNo + DIVIDER + requestBody.amount + END_TRANSACTION;
                    break;

                case "3":
                    requestString = START_TRANSACTION + requestBody.transType + DIVIDER + requestBody.refundId + END_TRANSACTION;
                    break;

                case "4":
                    requestString = START_TRANSACTION + requestBody.transType + DIVIDER + requestBody.invoiceNo + DIVIDER + requestBody.amount + END_TRANSACTION;
                    break;

                case "6":
                    requestString = START_TRANSACTION + requestBody.transType + DIVIDER + "LastSettlementSummary" + END_TRANSACTION;
                    break;
                case "7":
                    requestString = START_TRANSACTION + requestBody.transType + DIVIDER + "LastSettlementDetails" + END_TRANSACTION;
                    break;
                case "8":
                    requestString = START_TRANSACTION + requestBody.transType + DIVIDER + requestBody.invoiceNo + DIVIDER + END_TRANSACTION;
                    break;
            }
            
            return requestString;
        }

        /// <summary>
        /// Creates a logger for each message under the ONGO name and swallows any logging
        /// exception, so logging cannot interrupt a transaction.
        /// </summary>
        public static void log(string msg)
        {
            try
            {
                clsLogs logs = new clsLogs("ONGO");
                logs.info(msg);
            }
            catch (Exception e)
            {

            }
        }
    }
}
