/*
 * Holds one terminal request; the amount is converted to minor units, so '10.5' becomes '1050'.
 * G15 rounds away floating error: '0.29' times 100 is 28.999999999999996 and is written as '29'. A
 * non-numeric amount throws FormatException.
 */
using System;
using System.Globalization;

namespace OngoIntegration
{
    public class RequestBody
    {
        public string productname { get; set; }
        public string amount { get; set; }
        public string message { get; set; }
        public string status { get; set; }
        public string transType { get; set; }
        public string invoiceNo { get; set; }
        public string refundId { get; set; }
        public Boolean IsUI { get; set; }

        public RequestBody(string prdName, string amt, string transtype, string invoiceNo, string refundId, Boolean IsUI)
        {
            productname = prdName;
            amount = (double.Parse(amt, CultureInfo.InvariantCulture) * 100).ToString("G15", CultureInfo.InvariantCulture);
            transType = transtype;
            this.invoiceNo = invoiceNo;
            this.refundId = refundId;
            this.IsUI = IsUI;
        }
    }
}
