/*
 * Dialog that lets the user pick a multicast device type, one of that type's models and an IP
 * address, and exposes the choices as notifying properties on the window itself. The caller fills
 * TypeList before the window loads. OnWindowLoaded then maps each listed type to its model list
 * from FupInfo. Changing the type combo looks that list up, replaces ModelList and preselects its
 * first model, and the model combo keeps Model in step. OK and Cancel set DialogResult, after
 * which the caller reads DevType, Model and IpAddress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using UClassLibrary;
using static UPTK_Extension.UPTK_Extension_Wrapper;

namespace DorroVan
{
    /// <summary>
    /// Interaction logic for AddDeviceWnd.xaml
    /// </summary>
    public partial class AddDeviceWnd : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays UNKNOWN_DEV_TYPE until a type is selected, and goes back to it when the type
        /// selection is cleared.
        /// </summary>
        private McastDevType m_devType = McastDevType.UNKNOWN_DEV_TYPE;
        private string m_model = string.Empty;
        private string m_ipAddress = string.Empty;
        private List<McastDevType> m_types = new List<McastDevType>();
        private List<string> m_models = new List<string>();

        /// <summary>
        /// Built in OnWindowLoaded from TypeList; it holds each type's model list as FupInfo
        /// returned it, and nothing here copies it.
        /// </summary>
        private Dictionary<McastDevType, List<string>> m_modelsMap;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, e.g. "Model" when called from the
        /// Model setter, so bindings on that property refresh.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public McastDevType DevType
        {
            get { return m_devType; }
            set { m_devType = value; NotifyPropertyChanged(); }
        }
        public string Model
        {
            get { return m_model; }
            set { m_model = value; NotifyPropertyChanged(); }
        }
        public string IpAddress
        {
            get { return m_ipAddress; }
            set { m_ipAddress = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Must be assigned before the window loads, because OnWindowLoaded reads it once to build
        /// the model map; types added by a later replacement get no entry in that map.
        /// </summary>
        public List<McastDevType> TypeList
        {
            get { return m_types; }
            set { m_types = value; NotifyPropertyChanged(); }
        }
        public List<string> ModelList
        {
            get { return m_models; }
            set { m_models = value; NotifyPropertyChanged(); }
        }

        public AddDeviceWnd()
        {
            InitializeComponent();
            // The window is its own binding source, so bindings resolve against the properties
            // below.
            this.DataContext = this;
            m_modelsMap = new Dictionary<McastDevType, List<string>>();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Any type without a case here, UNKNOWN_DEV_TYPE included, throws and stops the load;
            // this handler does not catch the exception.
            foreach (McastDevType type in TypeList)
            {
                List<string> models = null;
                switch (type)
                {
                    case McastDevType.ADP:
                        models = FupInfo.Models_ALLADP;
                        break;
                    case McastDevType.CALL_FORWARDER:
                        models = FupInfo.Models_ALLCFW;
                        break;
                    case McastDevType.CLOCK:
                        models = FupInfo.Models_ALLCLOCK;
                        break;
                    case McastDevType.CM:
                        models = FupInfo.Models_ALLCM;
                        break;
                    case McastDevType.GATEWAY:
                        models = FupInfo.Models_ALLGTW;
                        break;
                    case McastDevType.MCS:
                        models = FupInfo.Models_ALLMCS;
                        break;
                    case McastDevType.PACM:
                        models = FupInfo.Models_ALLPACM;
                        break;
                    case McastDevType.MIXED_DEVICE:
                        models = FupInfo.Models_ALLMIXED;
                        break;
                    case McastDevType.PEIP:
                        models = FupInfo.Models_ALLPEIP;
                        break;
                    case McastDevType.SERVER:
                        models = FupInfo.Models_ALLSRV;
                        break;
                    case McastDevType.SWB:
                        models = FupInfo.Models_ALLSWB;
                        break;
                    case McastDevType.VDP:
                        models = FupInfo.Models_ALLVDP;
                        break;
                    case McastDevType.LIFT_INTERFACE:
                        models = FupInfo.Models_ALLULI;
                        break;
                    default:
                        throw new Exception("Model list non found for devType " + type.ToString());
                }

                // Indexer assignment, so a type listed twice overwrites its entry instead of
                // failing.
                m_modelsMap[type] = models;
            }
        }
        private void OnComboTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The selected index is read as a position in TypeList, so the combo's items must
                // be in the same order as that list.
                int idx = ((ComboBox)sender).SelectedIndex;
                if (idx >= 0)
                {
                    DevType = TypeList[idx];
                    ModelList = m_modelsMap[DevType];
                }
                else
                {
                    DevType = McastDevType.UNKNOWN_DEV_TYPE;
                    ModelList = new List<string>();
                }

                // Setting index 0 also raises OnComboModelChanged, which sets Model to the same
                // first entry. An empty list clears both Model and the model selection.
                if (ModelList.Count > 0)
                {
                    Model = ModelList[0];
                    cmbModelChoice.SelectedIndex = 0;
                }
                else
                {
                    Model = string.Empty;
                    cmbModelChoice.SelectedItem = null;
                }
            }
            catch (Exception x)
            {
                // A failed map lookup or index is logged here rather than propagated.
                Utils.LogException(x);
            }
        }
        private void OnComboModelChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The index is read as a position in the current ModelList; -1, meaning no
                // selection, clears Model.
                int idx = ((ComboBox)sender).SelectedIndex;
                if (idx >= 0)
                    Model = ModelList[idx];
                else
                    Model = string.Empty;
            }
            catch (Exception x)
            {
                Utils.LogException(x);
            }
        }

        private void OnButtonOk(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true; the Cancel handler makes it return false.
            this.DialogResult = true;
        }
        private void OnButtonCancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
