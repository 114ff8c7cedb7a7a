/*
 * Checks what PerformTransaction and ApiClass do without a working terminal: input that cannot be
 * parsed, where the port comes from, how the amount is written into the request in any culture,
 * and how parseResponse turns terminal answers into failures. The facts that call ApiClass point
 * the config at a path with no device first.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OngoIntegration.Tests
{
    public class TransactionTests
    {
        [Fact]
        public void EmptyAmountFailsWithTheParseErrorAndIsLogged()
        {
            string input = Caller.Input("", "2");
            JObject answer = Caller.Perform(input);
            Assert.Equal("failure", (string)answer["status"]);
            // The reason is the message of the FormatException that double.Parse throws on an
            // empty string, and the raw input line is logged.
            Assert.Equal(Assert.Throws<FormatException>(() => double.Parse("")).Message, (string)answer["reason"]);
            Assert.Contains(input, Caller.Log());
        }

        [Fact]
        public void PortComesFromTheConfigAndHashAsksWmi()
        {
            // The failure reason names this path, which shows that the port is read from the
            // config.
            Caller.SetPort(Caller.MissingPort);
            JObject answer = Caller.Perform(Caller.Input("1.15", "2"));
            Assert.Equal("failure", (string)answer["status"]);
            Assert.Contains(Caller.MissingPort, (string)answer["reason"]);

            // With # as the port, the reason names System.Management instead of a path.
            Caller.SetPort("#");
            answer = Caller.Perform(Caller.Input("1.15", "2"));
            Assert.Equal("failure", (string)answer["status"]);
            Assert.Contains("System.Management", (string)answer["reason"]);
        }

        [Fact]
        public void SaleOf115IsSentAs115InAnyCulture()
        {
            Caller.SetPort(Caller.MissingPort);
            // getRequestString writes type|invoice|amount in hundredths between the markers, so
            // 1.15 becomes 115 with no separator.
            ApiClass ongo = new ApiClass(new RequestBody("RPOS7", "1.15", "2", "INV001", "", false));
            Assert.Equal("<STXN>2|INV001|115<ETXN>", ongo.getRequestString("2"));

            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses the comma as its decimal separator, so "1.15" read in this culture would
            // not give 1.15; the request must still hold 115.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ongo = new ApiClass(new RequestBody("RPOS7", "1.15", "2", "INV001", "", false));
                Assert.Equal("<STXN>2|INV001|115<ETXN>", ongo.getRequestString("2"));

                JObject input = JObject.Parse(Caller.Input("0", "2"));
                // The amount is sent as a JSON number, not a string, and must still end up as
                // "115".
                input["Amount"] = 1.15;
                OngoIntegrationClass caller = new OngoIntegrationClass();
                caller.PerformTransaction(input.ToString());
                Assert.Equal("115", caller.requestBody.amount);
            }
            finally
            {
                // Restores the culture so that later tests are not affected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TerminalFailureAnswersAreFailures()
        {
            Caller.SetPort(Caller.MissingPort);
            ApiClass ongo = new ApiClass(new RequestBody("RPOS7", "1.15", "2", "INV001", "", false));

            // An answer with no ~ fields: the reason is "Check ONGO Device" and the error is the
            // whole text between the markers.
            JObject error = ongo.parseResponse("<STXN>ERROR~51<ETXN>", "2");
            Assert.Equal("failure", (string)error["status"]);
            Assert.Equal("Check ONGO Device", (string)error["reason"]);
            Assert.Equal("ERROR~51", (string)error["message"]["error"]);

            // A ten-field answer with code 05 is still split into named fields such as CODE and
            // INVOICE_NO but marked failure; its error text uses a different case.
            JObject declined = ongo.parseResponse("<STXN>05~11/12/2026~10:00:00~1~2~3~4~XXXX1234~NAME~INV001<ETXN>", "2");
            Assert.Equal("failure", (string)declined["status"]);
            Assert.Equal("05", (string)declined["message"]["CODE"]);
            Assert.Equal("INV001", (string)declined["message"]["INVOICE_NO"]);
            Assert.Equal("Check Ongo Device", (string)declined["message"]["error"]);

            JObject noFields = ongo.parseResponse("<STXN>BUSY<ETXN>", "2");
            Assert.Equal("failure", (string)noFields["status"]);
            Assert.Equal("BUSY", (string)noFields["message"]["error"]);
        }
    }
}
