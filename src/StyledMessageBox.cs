/*
 * Shows modal WPF message boxes whose text comes from application resources and whose caption is
 * shared by every box. Each Show... method looks up a message by resource key and fills its "{0}"
 * and "{1}" markers by plain text replacement. It then picks the buttons and icon and calls the
 * private Show, which returns the button the user pressed. The ToString helper turns a
 * name-to-count map into bullet lines for the two confirmation dialogs. An instance holds only its
 * optional owner window, so one can be reused for any number of dialogs.
 */
using System;
using System.Collections.Generic;
using DorroVan.Converters;
using System.Windows;

namespace DorroVan
{
    internal class StyledMessageBox
    {
        /// <summary>
        /// Read once, on first use of this class. Application.Current and the "Belbedex" resource
        /// must already exist by then, or the type initializer throws and every later use of this
        /// class fails.
        /// </summary>
        static string captionText = Application.Current.Resources["Belbedex"].ToString();

        /// <summary>
        /// Window the boxes are owned by; null means each box is shown without an owner.
        /// </summary>
        Window m_owner;

        /// <summary>
        /// Omitting the owner leaves m_owner null, so Show falls back to the ownerless MessageBox
        /// overload.
        /// </summary>
        internal StyledMessageBox(Window owner = null)
        {
            m_owner = owner;
        }

        /// <summary>
        /// With an owner, the window is activated first and then passed as the box's owner, so the
        /// box belongs to that window rather than floating alone. The result is whichever button
        /// the user pressed, so callers compare it against the buttons they asked for (OK/Cancel or
        /// Yes/No).
        /// </summary>
        private MessageBoxResult Show(string text, MessageBoxButton btn, MessageBoxImage image)
        {
            if (m_owner != null)
            {
                m_owner.Activate();
                return MessageBox.Show(m_owner, text, captionText, btn, image);
            }
            else
                return MessageBox.Show(text, captionText, btn, image);
        }

        /// <summary>
        /// Builds one line per map entry in the map's enumeration order, each ending with
        /// Environment.NewLine, including the last. For example, {"Sensor": 3, "Panel": 1} gives "-
        /// 3 x Sensor", newline, "- 1 x Panel", newline. An empty map gives an empty string. This
        /// overloads object.ToString with a parameter and does not override it.
        /// </summary>
        private string ToString(Dictionary<string, int> selectionMap)
        {
            string ret = String.Empty;
            foreach (string key in selectionMap.Keys)
            {
                ret += "- " + selectionMap[key] + " x " + key + Environment.NewLine;
            }
            return ret;
        }

        internal MessageBoxResult ShowDuplicatedInstance()
        {
            // If a key is absent, the resource indexer yields null and the ToString call throws;
            // this holds for every lookup in this class.
            string msg = Application.Current.Resources["DuplicatedInstance"].ToString();
            // Hand is the same enum value as the error/stop icon, Exclamation is the warning icon
            // and Asterisk is the information icon.
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        internal MessageBoxResult ShowApplicationRunning(string processName)
        {
            // String.Replace swaps every "{0}" in the text, not just the first. Any other braces
            // in the resource text stay literal, unlike with string.Format.
            string msg = Application.Current.Resources["ApplicationRunning"].ToString().Replace("{0}", processName);
            return Show(msg, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowFirewallAlert()
        {
            string msg = Application.Current.Resources["FirewallAlert"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowBusyPorts(string busyPorts)
        {
            string msg = Application.Current.Resources["BusyPorts"].ToString().Replace("{0}", busyPorts);
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        internal MessageBoxResult ShowInitError(string error)
        {
            string msg = Application.Current.Resources["InitError"].ToString().Replace("{0}", error);
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        internal MessageBoxResult ShowIpervoiceResponseTimeout()
        {
            string msg = Application.Current.Resources["IpervoiceResponseTimeout"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowImportNotAllowed()
        {
            string msg = Application.Current.Resources["ImportNotAllowed"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowFupValidatorError(string error)
        {
            string msg = Application.Current.Resources["FupValidatorError"].ToString().Replace("{0}", error);
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowVersionInfo(string toolVersion, string uptkVersion)
        {
            // Replacements run in order. toolVersion goes in first, so if it contained the text
            // "{1}", that text would also be replaced by uptkVersion on the next call.
            string msg = Application.Current.Resources["VersionInfo"].ToString()
                .Replace("{0}", toolVersion).Replace("{1}", uptkVersion);
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Picks the help text for the given mode. Any mode not listed, such as UNDEFINED_MODE,
        /// leaves msg empty and shows a blank information box.
        /// </summary>
        internal MessageBoxResult ShowHelpDialog(MainWindow.eGuiMode guiMode)
        {
            string msg = String.Empty;
            if (guiMode == MainWindow.eGuiMode.DISABLED_MODE)
                msg = Application.Current.Resources["DisabledModeHelp"].ToString();
            else if (guiMode == MainWindow.eGuiMode.PASSIVE_MODE)
                msg = Application.Current.Resources["PassiveModeHelp"].ToString();
            else if (guiMode == MainWindow.eGuiMode.ACTIVE_MODE)
                msg = Application.Current.Resources["ActiveModeHelp"].ToString();
            else if (guiMode == MainWindow.eGuiMode.FULL_MODE)
                msg = Application.Current.Resources["FullModeHelp"].ToString();

            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// A null map shows the plant-wide confirmation. A map shows the per-device confirmation
        /// with the bullet list put in place of "{0}", so an empty map shows that text with nothing
        /// listed.
        /// </summary>
        internal MessageBoxResult ShowUpgradeConfirmation(Dictionary<string, int> selectionMap = null)
        {
            string msg;
            if (selectionMap == null)
                msg = Application.Current.Resources["PlantUpdateConfirmation"].ToString();
            else
                msg = Application.Current.Resources["DeviceUpdateConfirmation"].ToString().Replace("{0}", ToString(selectionMap));

            // Yes/No buttons, so a caller proceeds only on MessageBoxResult.Yes.
            return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        internal MessageBoxResult ShowAlertFromIdle()
        {
            string msg = Application.Current.Resources["AlertFromIdle"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAlertFromClearAbort()
        {
            string msg = Application.Current.Resources["AlertFromClearAbort"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAlertFromUpdate()
        {
            string msg = Application.Current.Resources["AlertFromUpdate"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAlertFromSetFlex()
        {
            string msg = Application.Current.Resources["AlertFromSetFlex"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// The map is required here; a null map makes ToString throw while enumerating Keys.
        /// </summary>
        internal MessageBoxResult ShowFlexConfigConfirmation(Dictionary<string, int> selectionMap)
        {
            string msg = Application.Current
                .Resources["FlexConfigConfirmation"].ToString().Replace("{0}", ToString(selectionMap));
            return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        internal MessageBoxResult ShowAskForFileImport(string upgradeFile)
        {
            // The file name or path is inserted as given, in place of every "{0}".
            string msg = Application.Current.Resources["AskForFileImport"].ToString().Replace("{0}", upgradeFile);
            return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        internal MessageBoxResult ShowConfirmStopAutomation()
        {
            string msg = Application.Current.Resources["ConfirmStopAutomation"].ToString();
            return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        internal MessageBoxResult ShowAskRemoveDevices()
        {
            string msg = Application.Current.Resources["AskRemoveDevices"].ToString();
            // Uses the warning icon rather than the question icon, though it still offers Yes and
            // No.
            return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAskSaveOnExit()
        {
            string msg = Application.Current.Resources["AskSaveOnExit"].ToString();
            return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        internal MessageBoxResult ShowNoNetworkSelected()
        {
            string msg = Application.Current.Resources["NoNetworkSelected"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowWorkingNetworkDisconnected()
        {
            string msg = Application.Current.Resources["WorkingNetworkDisconnected"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Each known mode sets both the text and the icon. UNDEFINED_MODE is treated as an error
        /// and DISABLED_MODE as a warning, while the three working modes use the information icon.
        /// </summary>
        internal MessageBoxResult ShowGuiModeMessage(MainWindow.eGuiMode guiMode)
        {
            string msg = String.Empty;
            // These defaults remain for any unmatched mode, giving an empty box with no icon.
            MessageBoxImage image = MessageBoxImage.None;
            if (guiMode == MainWindow.eGuiMode.UNDEFINED_MODE)
            {
                msg = Application.Current.Resources["UndefinedModeMessage"].ToString();
                image = MessageBoxImage.Hand;
            }
            else if (guiMode == MainWindow.eGuiMode.DISABLED_MODE)
            {
                msg = Application.Current.Resources["DisabledModeMessage"].ToString();
                image = MessageBoxImage.Exclamation;
            }
            else if (guiMode == MainWindow.eGuiMode.PASSIVE_MODE)
            {
                msg = Application.Current.Resources["PassiveModeMessage"].ToString();
                image = MessageBoxImage.Asterisk;
            }
            else if (guiMode == MainWindow.eGuiMode.ACTIVE_MODE)
            {
                msg = Application.Current.Resources["ActiveModeMessage"].ToString();
                image = MessageBoxImage.Asterisk;
            }
            else if (guiMode == MainWindow.eGuiMode.FULL_MODE)
            {
                msg = Application.Current.Resources["FullModeMessage"].ToString();
                image = MessageBoxImage.Asterisk;
            }

            return Show(msg, MessageBoxButton.OK, image);
        }

        internal MessageBoxResult ShowGuiModeSwitchFailed(MainWindow.eGuiMode targetGuiMode, MainWindow.eGuiMode currentGuiMode)
        {
            string msg = "";
            // A failed switch to passive mode has its own fixed text. Every other target mode uses
            // a shared text whose "{0}" is replaced by that mode's display name.
            if (targetGuiMode == MainWindow.eGuiMode.PASSIVE_MODE)
                msg = Application.Current.Resources["SwitchToPassiveModeFailed"].ToString();
            else
            {
                msg = Application.Current.Resources["GuiModeSwitchFailed"].ToString();
                // The binding converter is called directly, outside any binding, with a null
                // parameter and culture, and its result is cast to string.
                GuiModeStringConverter converter = new GuiModeStringConverter();
                string targetStr = (string)converter.Convert(targetGuiMode, typeof(string), null, null);
                msg = msg.Replace("{0}", targetStr);
            }
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowUPTKSocketBusy()
        {
            string msg = Application.Current.Resources["UPTKSocketBusy"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAbortedDownloadWarning()
        {
            string msg = Application.Current.Resources["AbortedDownloadWarning"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowRemoteMacNotFound()
        {
            string msg = Application.Current.Resources["RemoteMacNotFound"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAddDeviceError()
        {
            string msg = Application.Current.Resources["AddDeviceError"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowEndOfLifeDisclaimer()
        {
            string msg = Application.Current.Resources["EndOfLifeDisclaimer"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowAlertInternetUnavailable()
        {
            string msg = Application.Current.Resources["AlertInternetUnavailable"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowSoftwareUpdateAvailable(bool mandatory, string installedVer, string availableVer)
        {
            string msg;
            // A mandatory update offers OK/Cancel and an optional one offers Yes/No, so the caller
            // must test for OK or Yes depending on which it passed. In both texts "{0}" is the
            // available version and "{1}" the installed one, the reverse of the parameter order.
            if (mandatory)
            {
                msg = Application.Current.Resources["MandatoryUpdateAvailable"].ToString();
                msg = msg.Replace("{0}", availableVer);
                msg = msg.Replace("{1}", installedVer);
                return Show(msg, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            }
            else
            {
                msg = Application.Current.Resources["OptionalUpdateAvailable"].ToString();
                msg = msg.Replace("{0}", availableVer);
                msg = msg.Replace("{1}", installedVer);
                return Show(msg, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            }
        }

        internal MessageBoxResult ShowNetworkCheckWarning()
        {
            string msg = Application.Current.Resources["NetworkCheckWarning"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        internal MessageBoxResult ShowNetworkCheckError()
        {
            string msg = Application.Current.Resources["NetworkCheckError"].ToString();
            // Unlike the network-check warning above, this uses the error icon.
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        internal MessageBoxResult ShowMissingFupAlert(bool anyUpdatableDevice)
        {
            string msg;
            // Both branches use the same buttons and icon; only the resource text differs, chosen
            // by whether any device can still be updated.
            if (anyUpdatableDevice)
            {
                msg = Application.Current.Resources["MissingFupAlert_CanUpdate"].ToString();
                return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                msg = Application.Current.Resources["MissingFupAlert_NoUpdate"].ToString();
                return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        internal MessageBoxResult ShowPlantAlreadyUpdated()
        {
            // Information icon, since this reports a state rather than a problem.
            string msg = Application.Current.Resources["PlantAlreadyUpdated"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        internal MessageBoxResult ShowClearWarningAlert()
        {
            // OK only, so the result is always OK unless the box is closed some other way.
            string msg = Application.Current.Resources["ClearWarningAlert"].ToString();
            return Show(msg, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }
}
