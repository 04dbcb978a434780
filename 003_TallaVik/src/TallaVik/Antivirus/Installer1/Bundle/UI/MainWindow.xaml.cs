/*
 * Runs the installer's WPF window, which has install, uninstall and progress pages and shows one
 * at a time by switching their Visibility. The constructor picks the first page from the
 * bootstrapper singleton's CurrentAction and the autoInstall flag, so the bootstrapper must have
 * set both before it builds the window. The buttons move to the progress page and call
 * Engine.Plan, and the bootstrapper's OnPlanComplete handler then calls Apply. Cancel is handed to
 * the bootstrapper.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using TallaVik.Antivirus.Installer1.Bundle.UI.Properties;
using WixToolset.BootstrapperApplicationApi;

namespace TallaVik.Antivirus.Installer1.Bundle.UI
{
   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public partial class MainWindow : Window
   {
      /// <summary>
      /// True only for an install with the agreement skipped. The progress page shows at once, and
      /// planning starts on Loaded instead of from the install button.
      /// </summary>
      private readonly bool _autoInstall;
      public MainWindow(bool autoInstall = false)
      {
         _autoInstall = autoInstall;

         InitializeComponent();

         // Uninstall takes priority, so autoInstall has no effect here.
         if (TallaVikBootstrapper.Instance.CurrentAction == LaunchAction.Uninstall)
         {
            InstallPage.Visibility = Visibility.Collapsed;
            UninstallPage.Visibility = Visibility.Visible;
         }
         else
         {
            // If autoInstall is true, hide install page and show progress page.
            if (_autoInstall)
            {
               InstallPage.Visibility = Visibility.Collapsed;
               ProgressPage.Visibility = Visibility.Visible;
            }
         }
      }

      /// <summary>
      /// Planning from Loaded means the window already has a handle when OnPlanComplete reads it
      /// for Engine.Apply.
      /// </summary>
      private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
      {
         this.Topmost = false;
         if (_autoInstall && TallaVikBootstrapper.Instance.CurrentAction != LaunchAction.Uninstall)
         {
            TallaVikBootstrapper.Instance.Engine.Plan(TallaVikBootstrapper.Instance.CurrentAction);
         }
      }

      private void InstallButton_Click(object sender, RoutedEventArgs e)
      {
         InstallPage.Visibility = Visibility.Collapsed;
         ProgressPage.Visibility = Visibility.Visible;
         TallaVikBootstrapper.Instance.Engine.Plan(TallaVikBootstrapper.Instance.CurrentAction);
      }

      private void UninstallButton_Click(object sender, RoutedEventArgs e)
      {
         UninstallPage.Visibility = Visibility.Collapsed;
         ProgressPage.Visibility = Visibility.Visible;

         ActionText.Text = "Uninstalling";
         TallaVikBootstrapper.Instance.Engine.Plan(TallaVikBootstrapper.Instance.CurrentAction);
      }

      /// <summary>
      /// DragMove needs the left button held down, so other buttons are ignored.
      /// </summary>
      private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         if (e.ChangedButton == MouseButton.Left)
         {
            this.DragMove();
         }
      }

      private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
      {
         System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
         e.Handled = true;
      }

      /// <summary>
      /// During apply this only sets a flag, which the bootstrapper's progress and MSI message
      /// handlers pass to the engine.
      /// </summary>
      private void CancelButton_Click(object sender, RoutedEventArgs e)
      {
         TallaVikBootstrapper.Instance.Cancel();
      }
   }
}
