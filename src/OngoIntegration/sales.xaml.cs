/*
 * WPF control, shown modally by OngoIntegrationClass.show, that runs one sale or refund. It fills
 * its fields from the RequestBody on load. The Pay button or F1 starts a BackgroundWorker that
 * calls ApiClass and polls for the reply, while Escape or Cancel ends with a cancellation.
 * Outcomes are written to ApiClass.respJO before the window closes, because the caller reads
 * respJO as soon as ShowDialog returns.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Threading;

namespace OngoIntegration
{
    /// <summary>
    /// Interaction logic for sales.xaml
    /// </summary>
    public partial class sales : UserControl
    {
        private BackgroundWorker worker;
        /// <summary>
        /// Messages by index: 0 for cancel, 1 for an unsupported type, 2 for a timeout.
        /// </summary>
        private readonly string[] defaultResult = { "Transaction cancelled by User", "Invalid Transaction Type", "Response not yet received from ONGO device" };
        private readonly string[] amountlbl = {"Amount", "RefundID"};
        private readonly string[] paybtnlbl = { "Pay", "Refund" };
        public readonly string appname = "Ongo Payment";
        public RequestBody requestBody { get; set; }
        public sales(RequestBody requestBody)
        {
            this.requestBody = requestBody;
            InitializeComponent();
            lbl_appname.Content = appname;
        }

        /// <summary>
        /// loadData runs before the worker exists, so it may close the window but cannot start the
        /// worker. Keys are hooked on the host window so they work wherever focus is.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            loadData();
            window.KeyDown += HandleKeyPress;
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            btnPay.Focus();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                setResultAndClose(false, defaultResult[0]);
            }
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Runs on a pool thread. In UI mode doOperation returns at once, so this loop does the
        /// waiting: twenty five-second polls, about 100 seconds, checking for cancellation after
        /// each sleep. A cancel therefore takes effect within five seconds. If doOperation returns
        /// false, respJO already holds the constructor's connection failure.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cleared first, because a leftover reply would end the poll at once.
            ApiClass.response = "";
            ApiClass ongo = null;
            try
            {
                ongo = new ApiClass(requestBody);
                if (ongo.doOperation(requestBody.transType))
                {
                    for (int i = 0; i < 20; i++)
                    {
                        Thread.Sleep(5000);
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        if (ApiClass.response.Length > 0)
                        {
                            break;
                        }
                        else if (i == 19)
                        {
                            setResultAndClose(false, defaultResult[2]);
                        }
                    }
                    ongo.closePort();
                }
            }
            catch (Exception ex)
            {
                setResultAndClose(false, ex.Message);
            }
            finally
            {
                ongo = null;
            }
        }

        private void loadData()
        {
            switch (requestBody.transType)
            {
                case "2":
                    // The amount is in minor units, so '1050' shows as '10.50'.
                    txtamount.Text = string.Format("{0:0.00}", Convert.ToDouble(requestBody.amount, CultureInfo.InvariantCulture) / 100);
                    lblAmount.Text = amountlbl[0];
                    btnPay.Content = paybtnlbl[0];
                    break;
                case "3":
                    txtamount.Text = requestBody.refundId;
                    lblAmount.Text = amountlbl[1];
                    btnPay.Content = paybtnlbl[1];
                    break;
                default:
                    // Any type other than 2 or 3 closes the window at once with the
                    // unsupported-type failure.
                    setResultAndClose(false, defaultResult[1]);
                    break;
            }
        }
        // Process Keyboard keys
        void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                setResultAndClose(false, defaultResult[0]);
            if (e.Key == Key.F1)
                btnPay_Click(sender, e);
        }

        private void setResultAndClose(Boolean sts, string message, string reason = "")
        {
            ApiClass.respJO = new JObject(new JProperty("status", sts ? "success" : "failure"), new JProperty("message", new JObject(new JProperty("error", message))), new JProperty("reason", reason));
            
            // Dispatcher.Invoke lets the worker thread call this too. respJO is set before closing
            // because show() reads it right after ShowDialog returns.
            this.Dispatcher.Invoke(new Action(() => Window.GetWindow(Parent).Close()), DispatcherPriority.Send);
           
        }

        private void btnPay_Click(object sender, RoutedEventArgs e)
        {
            if (!worker.IsBusy)
            {
                btnPay.IsEnabled = false;
                lbltxnprogress.Visibility = Visibility.Visible;
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// While the worker runs, cancellation is only requested; worker_RunWorkerCompleted then
        /// stores the cancel result and closes the window.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (worker.IsBusy)
            {
                worker.CancelAsync();
            }
            else
                setResultAndClose(false, defaultResult[0]);
        }
    }
}
