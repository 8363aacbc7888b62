/*
 * Window showing the firmware package import run by the FWCheckManager singleton, which also
 * serves as its DataContext. Progress and result events from the manager update the status text,
 * the progress bar's value and colour, and a detail text. Selecting a list entry replaces the
 * detail text with that entry's details. Handlers are attached in the constructor and removed when
 * the window closes.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


using UClassLibrary;
using DorroVan.Fup;
using DorroVan.FileTransfer;
using System.ComponentModel;

namespace DorroVan
{
    /// <summary>
    /// Interaction logic for FupInfoWindow.xaml
    /// </summary>
    public partial class FupInfoWindow : Window
    {
        System.Windows.Media.Brush m_normalBrush;
        System.Windows.Media.Brush m_errorBrush;

        public FupInfoWindow()
        {
            this.DataContext = FWCheckManager.Instance;
            FWCheckManager.Instance.ImportProgressEvent += OnFupValidatorProgress;
            FWCheckManager.Instance.ImportResultEvent += OnFupValidatorResult;
            this.InitializeComponent();
        }

        private void OnFupValidatorProgress(uint progress)
        {
            // Below 100 the window shows Loading, the manager's LastError and the normal colour.
            // At 100 only the value moves, so the status text and colour set by the result handler
            // stay.
            if (progress < 100)
            {
                m_StatusTextbox.Text = "Loading";
                m_FupTextDetail.Text = FWCheckManager.Instance.LastError;
                m_LoadingProgressBar.Foreground = m_normalBrush;
            }
            m_LoadingProgressBar.Value = progress;
        }
        private void OnFupValidatorResult(bool success, string message)
        {
            // Selecting the first entry raises OnListViewSelectionChanged, which fills the detail
            // text before the failure branch below checks it.
            fupListView.SelectedIndex = 0;
            if (success)
            {
                m_StatusTextbox.Text = "Imported";
                m_LoadingProgressBar.Foreground = m_normalBrush;
            }
            else
            {
                m_StatusTextbox.Text = "Import failed";
                m_LoadingProgressBar.Foreground = m_errorBrush;
                // The failure message is shown only when the selected entry left no details, so
                // entry details take precedence.
                if (string.IsNullOrWhiteSpace(m_FupTextDetail.Text))
                    m_FupTextDetail.Text = message;
            }
        }

        private void OnListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView list = sender as ListView;
            if (list != null)
            {
                FtpInformation info = list.SelectedItem as FtpInformation;
                // With no selection, or an item that is not an FtpInformation, the detail text is
                // cleared.
                m_FupTextDetail.Text = info != null ? info.FupDetails : string.Empty;
            }
        }

        /// <summary>
        /// Captures the normal brush before anything changes it. It then replays the current import
        /// state so a window opened after the import finished shows the result, and one opened
        /// while it runs shows it loading.
        /// </summary>
        private void OnWindowInitialized(object sender, EventArgs e)
        {
            fupListView.SelectedIndex = 0;
            m_normalBrush = m_LoadingProgressBar.Foreground;
            // The application resources must define myErrorColor as a Color for this cast to
            // succeed.
            m_errorBrush = new System.Windows.Media.SolidColorBrush((Color)Application.Current.Resources["myErrorColor"]);
            if (FWCheckManager.Instance.IsRunning)
            {
                OnFupValidatorProgress(0);
                return;
            }
            OnFupValidatorResult(FWCheckManager.Instance.MupReady, FWCheckManager.Instance.LastError);
            // Sets the bar full. At 100 the progress handler leaves the status text and colour
            // chosen by the result call above.
            OnFupValidatorProgress(100);
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Without detaching, the singleton would keep a reference to this closed window
            // through these handlers.
            FWCheckManager.Instance.ImportProgressEvent -= OnFupValidatorProgress;
            FWCheckManager.Instance.ImportResultEvent -= OnFupValidatorResult;
        }
    }
}
