/*
 * Dialog that records the chosen outcome. Uninstall sets the allow code, Cancel sets the
 * user-canceled code, and a one-shot 60-second timer sets the timeout code if neither button is
 * clicked. Each path stops the timer and closes the window, and the caller reads ReturnCode
 * afterwards.
 */
using System.Timers;
using System.Windows;
using TallaVik.Antivirus.CustomerAccessControlApp.Enums;

namespace TallaVik.Antivirus.CustomerAccessControlApp
{
    public partial class MainWindow : Window
    {
        private readonly TimeSpan _timeoutTimeSpan = TimeSpan.FromSeconds(60);

        private readonly System.Timers.Timer _timeoutTimer;

        internal CacAppExitCodes ReturnCode { get; private set; }

        public MainWindow()
        {
            InitializeComponent();

            _timeoutTimer = new System.Timers.Timer(_timeoutTimeSpan.TotalMilliseconds);
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Elapsed += TimeoutTimerElapsed;
            _timeoutTimer.Start();
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            CancelButton.Focus();
        }

        private void Uninstall_OnClick(object sender, RoutedEventArgs e)
        {
            ReturnCode = CacAppExitCodes.AllowAction;
            DestroyTimeoutTimer();
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            ReturnCode = CacAppExitCodes.DenyActionUninstallUserCanceled;
            DestroyTimeoutTimer();
            Close();
        }

        private void TimeoutTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            ReturnCode = CacAppExitCodes.DenyActionUninstallDialogTimeout;
            DestroyTimeoutTimer();
            // Elapsed runs on a thread-pool thread, so closing the window must be marshalled to
            // the UI thread.
            Dispatcher.Invoke(Close);
        }

        private void DestroyTimeoutTimer()
        {
            // Detaching the handler and disposing stops the timer once a result has been chosen.
            _timeoutTimer.Elapsed -= TimeoutTimerElapsed;
            _timeoutTimer.Dispose();
        }
    }
}
