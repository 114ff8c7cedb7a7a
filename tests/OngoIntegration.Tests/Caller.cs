using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The library keeps its answer in static fields and reads one config file: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OngoIntegration.Tests
{
    // The point-of-sale program's part, as the example does it.
    public static class Caller
    {
        /// <summary>
        /// Nothing creates this path, so opening it fails and the error names it.
        /// </summary>
        public static readonly string MissingPort = Path.Combine(Path.GetTempPath(), "ongo-missing-port");

        public static string Input(string amount, string type, string invoice = "INV001", string refundId = "")
        {
            // isUI is false, so every call takes the serial path and no window opens.
            return new JObject { ["ProductName"] = "RPOS7", ["Amount"] = amount, ["TransactionType"] = type, ["isUI"] = false, ["Pos_ref_no"] = invoice, ["RefundId"] = refundId }.ToString(Formatting.None);
        }

        public static JObject Perform(string input)
        {
            return JObject.Parse(new OngoIntegrationClass().PerformTransaction(input));
        }

        public static void SetPort(string port)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "OngoIntegration.config");
            // Only replaces the value; the portNo key must already be in the copied config. Each
            // new ApiClass reads the file again.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "key=\"portNo\" value=\"[^\"]*\"", "key=\"portNo\" value=\"" + port + "\""));
        }

        public static string Log()
        {
            // Today's file, named by clsLogs's rule for "ONGO".
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", "ONGO_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
        }
    }
}
