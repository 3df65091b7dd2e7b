/*
 * A WPF window and its bound data model that install, remove and register a pass-through driver
 * under HKLM. The model's constructor does all detection once: it reads a file path from the
 * "Apps" value under SOFTWARE\PDX, looks for an existing device subkey whose name contains "5054",
 * and copies that subkey's values into bound properties. It also loads the XML at that path to
 * fill the software id list. The buttons call InstallDriver, RemoveDrver or SaveDriverSettings,
 * which share _hKeyOpenPort, _PDUInstDir and _Destination_Main_File. Install only downloads a file
 * and records its path; the registry entry is written only when SaveDriverSettings runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using System.Xml;
using System.ComponentModel;

namespace TorvaRen
{
    /// <summary>
    /// Interaction logic for J2534Manager.xaml
    /// </summary>
    public partial class J2534Manager : Window
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so registry detection and XML
        /// loading finish before InitializeComponent and before the window binds to the model.
        /// </summary>
        DataModelJ2534 _dataModel = new DataModelJ2534();
        public J2534Manager()
        {
            InitializeComponent();
            this.DataContext = _dataModel;
            
        }

        /// <summary>
        /// The same button uninstalls or installs depending on Installed_J2534, and the returned
        /// status string is shown as it is.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (_dataModel.Installed_J2534)
            {
                System.Windows.MessageBox.Show(_dataModel.RemoveDrver());
            }
            else
            {
                System.Windows.MessageBox.Show(_dataModel.InstallDriver());
            }
        }

        /// <summary>
        /// SaveDriverSettings returns false both for an empty hardware type or serial and for any
        /// exception while writing, so this message covers both cases.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (_dataModel.SaveDriverSettings())
            {
                System.Windows.MessageBox.Show("J2534 spesific Registry values written");
            }
            else
            {
                System.Windows.MessageBox.Show("please select valid Hardware Type and Serial");
            }
        }
    }

    public class DataModelJ2534 : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private bool _Installed_J2534 = false;
        public bool Installed_J2534
        {
            get { return _Installed_J2534; }
            // Events are raised only on a real change, and InstButtonText is notified too because
            // that computed caption has no setter of its own.
            private set { if (value != _Installed_J2534) { _Installed_J2534 = value; NotifyPropertyChanged("Installed_J2534"); NotifyPropertyChanged("InstButtonText"); } }
        }
        public string InstButtonText { get { if (Installed_J2534) return "Uninstall J2534 Driver"; else return "Install j2534 Driver"; } }

        private bool _Installed_PDU = false;
        public bool Installed_PDU
        {
            get { return _Installed_PDU; }
            private set { if (value != _Installed_PDU) { _Installed_PDU = value; NotifyPropertyChanged("Installed_PDU"); } }
        }
        private string _DetectionProgram = null;
        private string _serial5054 = null;
        /// <summary>
        /// Holds the name of the device subkey under the pass-through root; SaveDriverSettings
        /// deletes the subkey with this name and then replaces the name, and RemoveDrver deletes
        /// it.
        /// </summary>
        private string _PDUInstDir = null;
        private string _SelectedPDUDll = null;
        private string _SelectedHardwareType = null;
        public string SelectedPDUDll { get { return _SelectedPDUDll; } set { if (value != _SelectedPDUDll) { _SelectedPDUDll = value; NotifyPropertyChanged("SelectedPDUDll"); } } }
        public string SelectedHardwareType { get { return _SelectedHardwareType; } set { if (value != _SelectedHardwareType) { _SelectedHardwareType = value; NotifyPropertyChanged("SelectedHardwareType"); } } }

        /// <summary>
        /// Filled only in the constructor, before the window binds, so a plain List without change
        /// notification is enough here.
        /// </summary>
        private List<string> _SoftwareId = new List<string>();
        public List<string> PDUAPIDlls { get { return _SoftwareId; } }
        private RegistryKey _hKeyPDU = null;
        private RegistryKey _hKeyJ2534 = null;
        /// <summary>
        /// Non-null once a device subkey has been found or created; RemoveDrver, InstallDriver and
        /// SaveDriverSettings all branch on it.
        /// </summary>
        private RegistryKey _hKeyOpenPort = null;

        /// <summary>
        /// The path that SaveDriverSettings writes as FunctionLibrary, taken either from an
        /// existing registry value or from InstallDriver's download.
        /// </summary>
        private string _Destination_Main_File;
        private List<string> _HardwareType = new List<string>();
        public List<string> HardwareType { get { return _HardwareType; } }
        public string Serial5054 { get { return _serial5054; } set { if (value != _serial5054) { _serial5054 = value; NotifyPropertyChanged("Serial5054"); } } }
        public DataModelJ2534()
        {
            _HardwareType.Add("5054A");
            _HardwareType.Add("5054");
            // OpenSubKey returns null when the key is absent, and then all detection is skipped
            // and Installed_PDU is set to false.
            _hKeyPDU = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PDX");
            if (_hKeyPDU != null)
            {
                _DetectionProgram = (string)_hKeyPDU.GetValue("Apps");
            }
            if (_DetectionProgram != null)
            {
                // Opened writable and created if missing, and either step needs write access to
                // HKLM.
                _hKeyJ2534 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04", true);
                if (_hKeyJ2534 == null)
                {
                    _hKeyJ2534 = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PassThruSupport.04.04");
                }
                var SubKeys = _hKeyJ2534.GetSubKeyNames();
                // Every match overwrites the previous one, so the last matching name wins: with
                // subkeys "A-5054-1" and "B-5054-2", _PDUInstDir ends as "B-5054-2".
                for (int i = 0; i < SubKeys.Length; i++)
                {
                    string s = SubKeys[i];
                    if (s.Contains("5054"))
                    {
                        _PDUInstDir = s;
                        _hKeyOpenPort = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\" + s, true);
                    }
                }

                // The setters raise change events for the bound fields, but the driver counts as
                // installed only when the file named by FunctionLibrary exists.
                if (_hKeyOpenPort != null)
                {
                    Serial5054 = (string)_hKeyOpenPort.GetValue("SoftwareVersion");
                    string Main_File_Name = (string)_hKeyOpenPort.GetValue("FunctionLibrary");
                    SelectedPDUDll = (string)_hKeyOpenPort.GetValue("ConfigApplication");
                    SelectedHardwareType = (string)_hKeyOpenPort.GetValue("PSEUSBCableNumber");
                    if (File.Exists(Main_File_Name))
                    {
                        _Destination_Main_File = Main_File_Name;
                        Installed_J2534 = true;
                    }
                }
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external resources such as DTDs that the
                // document refers to.
                doc.XmlResolver = null;
                doc.Load(_DetectionProgram);
                // Only Display elements whose displayRule text is "tab" add their softwareId text.
                // Both child elements must be present, because a missing one makes
                // SelectSingleNode return null and the InnerText access throw.
                var xn = doc.SelectNodes("/Applications/Application/Display");
                foreach (XmlNode node in xn)
                {
                    if (node.SelectSingleNode("displayRule").InnerText == "tab")
                    {
                        _SoftwareId.Add(node.SelectSingleNode("softwareId").InnerText);
                    }
                }
                if (_SoftwareId.Count > 0)
                    Installed_PDU = true;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("PDUDll"));
            }
            else
                Installed_PDU = false;
        }
        /// <summary>
        /// Deletes the recorded library file and then the whole device subkey tree, and this works
        /// only if the constructor or a save set _hKeyOpenPort.
        /// </summary>
        public string RemoveDrver()
        {
            if (_hKeyOpenPort != null)
            {
                if (File.Exists(_Destination_Main_File))
                    File.Delete(_Destination_Main_File);
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\" + _PDUInstDir);
                Installed_J2534 = false;
                return "J2534 Driver Removed";
            }
            return "no Driver installed to remove";
        }
        public string InstallDriver()
        {
            var ProgramFiles = GetProgramFiles();
            
            var Destination_Directory_PDU = ProgramFiles + @"\MITEVEX Software\j2534Drivers";
            var Destination_Directory_Main = ProgramFiles + @"\MITEVEX Software\j2534Drivers\5054";


            var ODIS = "https://odisservice.z03.azurefd.net/J2534/";
            var FileName = "5054_setup.exe";

            // if our odis driver is already installed we only need to write the registry entries for oss j2534

            if (_hKeyOpenPort != null)
            {
                Serial5054 = (string)_hKeyOpenPort.GetValue("SoftwareVersion");
                string Main_File_Name = (string)_hKeyOpenPort.GetValue("FunctionLibrary");
                SelectedPDUDll = (string)_hKeyOpenPort.GetValue("ConfigApplication");
                if (File.Exists(Main_File_Name))
                {
                    _Destination_Main_File = Main_File_Name;
                    return "Driver already installed";
                }
            }
            // Creates the parent folder and then the nested device folder that will receive the
            // download.
            if (!Directory.Exists(Destination_Directory_PDU))
            {
                Directory.CreateDirectory(Destination_Directory_PDU);
            }
            if (!Directory.Exists(Destination_Directory_Main))
            {
                Directory.CreateDirectory(Destination_Directory_Main);
            }

            // On any download failure the exception message becomes the shown status, and
            // Installed_J2534 and _Destination_Main_File stay unchanged.
            try
            {
                Download(ODIS, Destination_Directory_Main, FileName);
            }
            catch (Exception ex)
            {
                return (ex.Message);
            }
            // The registry is not written here, so the path recorded below reaches FunctionLibrary
            // only when the save button is used afterwards.
            _Destination_Main_File = Destination_Directory_Main + @"\5054_setup.exe";

            Installed_J2534 = true;
            return "Driver Installed";
        }
        /// <summary>
        /// Replaces the device subkey with one named from a fixed prefix, the hardware type and the
        /// serial; for type "5054A" and serial "123" the subkey name ends in "-5054A-123" and Name
        /// is "5054A-123".
        /// </summary>
        public bool SaveDriverSettings()
        {
            if (string.IsNullOrEmpty(_SelectedHardwareType))
                return false;
            if (string.IsNullOrEmpty(_serial5054))
                return false;
            if (_hKeyOpenPort != null)
            {
                // Removes the previous subkey first, so a change of type or serial does not leave
                // the old entry behind.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\" + _PDUInstDir);
            }
            _PDUInstDir = "OSS-" + _SelectedHardwareType + "-" + _serial5054;
            try
            {
                // RegistryKey.SetValue throws ArgumentNullException for a null value, so an unset
                // _Destination_Main_File or _SelectedPDUDll is caught below and the method returns
                // false.
                _hKeyOpenPort = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\PassThruSupport.04.04\" + _PDUInstDir);
                _hKeyOpenPort.SetValue("FunctionLibrary", _Destination_Main_File, Microsoft.Win32.RegistryValueKind.String);
                _hKeyOpenPort.SetValue("Vendor", "OSS / TOPDON", Microsoft.Win32.RegistryValueKind.String);
                _hKeyOpenPort.SetValue("PSEUSBCableNumber", _SelectedHardwareType, Microsoft.Win32.RegistryValueKind.String);
                _hKeyOpenPort.SetValue("Name", _SelectedHardwareType + "-" + _serial5054, Microsoft.Win32.RegistryValueKind.String); 
                _hKeyOpenPort.SetValue("ConfigApplication", _SelectedPDUDll, Microsoft.Win32.RegistryValueKind.String);
                _hKeyOpenPort.SetValue("Comment", "", Microsoft.Win32.RegistryValueKind.String); 
                _hKeyOpenPort.SetValue("SoftwareVersion", _serial5054, Microsoft.Win32.RegistryValueKind.String);
                _hKeyOpenPort.SetValue("VendorIconString", "topdon", Microsoft.Win32.RegistryValueKind.String);
                // The capability flags are written as fixed constants on every save, and none of
                // them come from the user's input.
                _hKeyOpenPort.SetValue("ISO15765CHNMaximum", 1, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("J170012", 1, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("J178507", 1, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("J180012", 1, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("ISO157652016", 0, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("ISO157652016CHN", 0, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("ISO157652016PPSMask", 0, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("UnknownCapability1", 0, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("UnknownCapability2", 0, Microsoft.Win32.RegistryValueKind.DWord);
                _hKeyOpenPort.SetValue("UnknownCapability3", 0, Microsoft.Win32.RegistryValueKind.DWord);

                return true;
            }
            catch
            {
                return false;
            }
        }
        private static String GetProgramFiles()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so OsBit is 64 or 32.
            int OsBit = 8 * IntPtr.Size;
            // Returns the x86 folder for any 64-bit process or whenever that variable is set, and
            // falls back to ProgramFiles only when neither holds.
            if (OsBit == 64 || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramFiles(x86)")))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
                return Environment.GetEnvironmentVariable("ProgramFiles");

        }
        /// <summary>
        /// Deletes any earlier copy first so that the target is replaced. The URL is the base plus
        /// the file name, so the base must end in a slash. DownloadFile blocks the calling thread,
        /// and its exceptions reach InstallDriver's catch.
        /// </summary>
        private void Download(String url, String destinationFolder, String file)
        {
            if (File.Exists(destinationFolder + @"\" + file))
            {
                File.Delete(destinationFolder + @"\" + file);
            }

            var WebClient = new System.Net.WebClient();
            WebClient.DownloadFile(new Uri(url + file), destinationFolder + @"\" + file);
        }
    }
}
