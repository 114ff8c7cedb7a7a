/*
 * Runs transactions against a python process that serves a terminal on a pseudo-terminal path, and
 * checks both the JSON answer and the day's log. OngoDevice starts the process and blocks until
 * its first output line, so the port exists before a test writes it into the config through
 * Caller.SetPort; Dispose kills the process and deletes the path. DeviceTests shares one device
 * across its facts through the class fixture, while SlowLineTests starts a new device for each
 * sale, with a chosen pause.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OngoIntegration.Tests
{
    // The stand-in terminal (stubs/ongo_device.py) on a pseudo-terminal, for the tests of one class or one test.
    public class OngoDevice : IDisposable
    {
        /// <summary>
        /// Every OngoDevice in one test process gets this same path, so only one can be running at
        /// a time.
        /// </summary>
        public readonly string Port = Path.Combine(Path.GetTempPath(), "ongo-device-" + Environment.ProcessId);
        private readonly Process device;

        public OngoDevice() : this("0")
        {
        }

        // pause: the seconds between the two parts of each answer.
        internal OngoDevice(string pause)
        {
            // The script gets the path and the pause as its arguments; stdout is redirected so
            // that the constructor can wait on it.
            device = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ongo_device.py"), Port, pause }, RedirectStandardOutput = true });
            // Blocks until the script prints a line; the line's text is ignored.
            device.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kill, then WaitForExit, so the process is gone before its path is deleted;
            // File.Delete does nothing if the path is already gone.
            device.Kill();
            device.WaitForExit();
            File.Delete(Port);
        }
    }

    // Each transaction waits at least 5 s for the terminal.
    public class DeviceTests : IClassFixture<OngoDevice>
    {
        public DeviceTests(OngoDevice device)
        {
            // xUnit builds a new instance for each fact, so the config points at this device again
            // before every fact, even after another class changed it.
            Caller.SetPort(device.Port);
        }

        [Fact]
        public void SaleIsRefundedAndFoundByItsInvoice()
        {
            // Amount "1.15" with type 2 appears in the logged request as 115; the RRN from this
            // answer feeds the log pattern and the refund.
            JObject sale = Caller.Perform(Caller.Input("1.15", "2", "INV100"));
            Assert.Equal("success", (string)sale["status"]);
            Assert.Equal("INV100", (string)sale["message"]["INVOICE_NO"]);
            string rrn = (string)sale["message"]["STR_SET_RRN"];
            string log = Caller.Log();
            Assert.Contains("ONGO request : <STXN>2|INV100|115<ETXN>", log);
            Assert.Matches("ONGO response : <STXN>00~.*~" + rrn + "~.*<ETXN>", log);
            Assert.Contains(sale.ToString(), log);

            // The refund sends amount 0 and no invoice, only the sale's RRN as RefundId, yet the
            // answer carries the sale's 115.
            JObject refund = Caller.Perform(Caller.Input("0", "3", "", rrn));
            Assert.Equal("success", (string)refund["status"]);
            Assert.Equal("115", (string)refund["message"]["TRNAMOUNT"]);

            // Type 8 with only the invoice number finds the earlier sale, shown by its RRN.
            JObject found = Caller.Perform(Caller.Input("0", "8", "INV100"));
            Assert.Equal("success", (string)found["status"]);
            Assert.Equal(rrn, (string)found["message"]["STR_SET_RRN"]);
        }

        [Fact]
        public void Type4AnswersInTheSaleFields()
        {
            // Type 4 answers with the same INVOICE_NO field that a sale returns.
            JObject answer = Caller.Perform(Caller.Input("2.50", "4", "INV200"));
            Assert.Equal("success", (string)answer["status"]);
            Assert.Equal("INV200", (string)answer["message"]["INVOICE_NO"]);
        }

        [Fact]
        public void SettlementReportsHoldTheWholeAnswer()
        {
            // For types 6 and 7, message.status holds the raw text between the markers, as the log
            // shows.
            JObject summary = Caller.Perform(Caller.Input("0", "6", ""));
            Assert.Equal("success", (string)summary["status"]);
            Assert.Contains("ONGO response : <STXN>" + summary["message"]["status"] + "<ETXN>", Caller.Log());

            JObject details = Caller.Perform(Caller.Input("0", "7", ""));
            Assert.Equal("success", (string)details["status"]);
            Assert.Contains("ONGO response : <STXN>" + details["message"]["status"] + "<ETXN>", Caller.Log());
        }

        [Fact]
        public void RefundOfAnUnknownIdIsDeclined()
        {
            // A RefundId that no sale returned gives a failure with both the reason and the error
            // text set.
            JObject answer = Caller.Perform(Caller.Input("0", "3", "", "000000000000"));
            Assert.Equal("failure", (string)answer["status"]);
            Assert.Equal("Check ONGO Device", (string)answer["reason"]);
            Assert.Equal("TRANSACTION FAILED", (string)answer["message"]["error"]);
        }
    }

    // Answers that come in two parts, as on a slow line.
    public class SlowLineTests
    {
        private static JObject Sale(string pause, string invoice)
        {
            // The device is disposed only after Perform has returned its answer.
            using (OngoDevice device = new OngoDevice(pause))
            {
                Caller.SetPort(device.Port);
                return Caller.Perform(Caller.Input("1.15", "2", invoice));
            }
        }

        [Fact]
        public void AnswerInTwoPartsIsReadWhole()
        {
            // A 6 s pause places the second part after the first 5 s wait, and the sale still
            // succeeds, so reading goes on past one wait.
            JObject sale = Sale("6", "INV300");
            Assert.Equal("success", (string)sale["status"]);
            Assert.Equal("INV300", (string)sale["message"]["INVOICE_NO"]);
        }

        // Takes the whole wait for the terminal: 21 x 5 s.
        [Fact]
        public void AnswerThatNeverEndsFailsAfterTheWait()
        {
            // With a 1000 s pause the second part never arrives within the wait.
            JObject sale = Sale("1000", "INV301");
            Assert.Equal("failure", (string)sale["status"]);
            Assert.Equal("Response not yet received from ONGO device", (string)sale["reason"]);
        }
    }
}
