/*
 * Dialog that asks the user to rate the app. Showing it sends a usage event and records in the
 * config that it has been shown. The rate button opens the rating dialog and waits for it before
 * closing. The close button opens a feedback survey in the default browser, and the window closes
 * whichever button is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using HeicViewer.Utils;

namespace HeicViewer.Views
{
    /// <summary>
    /// Interaction logic for RateWindow.xaml
    /// </summary>
    public partial class RateWindow : Window
    {
        public RateWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GAManager.SendEvent("RateWin", "Show", "Times", 1, true);
            ConfigManager.SetRateShowed(true);
        }

        private async void rateBtn_Click(object sender, RoutedEventArgs e)
        {
            GAManager.SendEvent("RateWin", "RateBtn", "Times", 1, true);

            //显示Rating & Review 窗口
            await RateUtils.ShowRatingReviewDialog();

            Close();
        }

        private void closBtn_Click(object sender, RoutedEventArgs e)
        {
            GAManager.SendEvent("RateWin", "CloseBtn", "Times", 1, true);

            try
            {
                //填写调查问卷
                string url = "https://survey.example/feedback";
                // The survey goes through the shell so the default browser opens it; if launching
                // fails the error is ignored and the window still closes.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, CreateNoWindow = true });
            }
            catch (Exception)
            {
                //do nothing           
            }

            Close();
        }
    }
}
