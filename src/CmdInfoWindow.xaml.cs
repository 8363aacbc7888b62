/*
 * Progress window for firmware update commands run by the FWUpdateManager singleton. It subscribes
 * to the manager's progress and property events to move the progress bar and to start or stop a
 * looping working animation while CommandRunning is true. Its buttons forward update,
 * error-clearing, flex-config and stop requests to the application's MainWindow. Closing while a
 * command runs only hides the window and keeps its event handlers attached.
 */
using DorroVan.Fup;
using System;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorroVan
{
    /// <summary>
    /// Interaction logic for CmdInfoWindow.xaml
    /// </summary>
    public partial class CmdInfoWindow : Window
    {
        public CmdInfoWindow()
        {
            this.DataContext = this;
            // The singleton outlives this window. These handlers are removed in OnWindowClosing.
            FupDistributor.CommandProgressEvent += OnFupDistributorProgress;
            FupDistributor.PropertyChanged += OnFupDistributorPropertyChanged;
            this.InitializeComponent();
            // Brings the animation in line with a command that may already be running when the
            // window is created.
            PlayWorkingAnimation(FupDistributor.CommandRunning);
        }

        public FWUpdateManager FupDistributor
        {
            get { return FWUpdateManager.Instance; }
        }
        public MainWindow MainWnd
        {
            get { return Application.Current.MainWindow as MainWindow; }
        }
        private void PlayWorkingAnimation(bool play)
        {
            try
            {
                if (play)
                {
                    // Playback restarts 100 ms in rather than at zero; OnAnimationMediaEnded
                    // rewinds to the same point, so the animation loops.
                    m_upgradeStateAnimation.Position = TimeSpan.FromMilliseconds(100);
                    m_upgradeStateAnimation.Play();
                }
                else
                {
                    m_upgradeStateAnimation.Stop();
                }
            }
            catch (Exception x)
            {
                // Animation errors are written to the console and not rethrown.
                Console.WriteLine(x.Message);
            }
        }

        private void OnFupDistributorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes from the manager are ignored.
            if (e.PropertyName == "CommandRunning")
                PlayWorkingAnimation(FupDistributor.CommandRunning);
        }
        private void OnFupDistributorProgress(double progress)
        {
            m_cmdProgressBar.Value = progress;
        }

        private void OnButtonFullUpdate(object sender, RoutedEventArgs e)
        {
            // MainWnd is null when the application's main window is not a MainWindow, and then the
            // button does nothing.
            if (MainWnd != null)
                MainWnd.StartPlantUpdate();
        }
        private void OnButtonLocalUpdate(object sender, RoutedEventArgs e)
        {
            if (MainWnd != null)
                MainWnd.StartUpdateCommand(false);
        }

        private void OnButtonClearErrors(object sender, RoutedEventArgs e)
        {
            if (MainWnd != null)
                MainWnd.ClearErrorsCommand();
        }

        private void OnButtonSetFlexConfig(object sender, RoutedEventArgs e)
        {
            if (MainWnd != null)
                MainWnd.SetFlexCommand();
        }

        private void OnButtonStopAutomation(object sender, RoutedEventArgs e)
        {
            if (MainWnd != null)
            {
                StyledMessageBox msgBox = new StyledMessageBox(MainWnd);
                // Automation stops only after the user confirms with Yes.
                if (msgBox.ShowConfirmStopAutomation() == MessageBoxResult.Yes) 
                    MainWnd.StopAutomation(false);
            }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While a command runs, closing a visible window is cancelled: the window is hidden
            // below and its handlers stay attached to the singleton.
            if (FupDistributor.CommandRunning && this.IsVisible)
            {
                e.Cancel = true;
            }
            else
            {
                FupDistributor.CommandProgressEvent -= OnFupDistributorProgress;
                FupDistributor.PropertyChanged -= OnFupDistributorPropertyChanged;
            }

            // Focus returns to the owner before hiding, whether the close was cancelled or not.
            if (this.Owner != null)
            {
                this.Owner.Activate();
            }
            this.Hide();
        }

        private void OnAnimationMediaEnded(object sender, RoutedEventArgs e)
        {
            m_upgradeStateAnimation.Position = TimeSpan.FromMilliseconds(100);
            m_upgradeStateAnimation.Play();
        }
    }
}
