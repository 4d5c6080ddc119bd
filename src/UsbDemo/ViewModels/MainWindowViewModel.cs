/*
 * Backs the main window of the tag test station. One view model owns the serial port, the test
 * limits, the command-by-command test run, the daily result log and the firmware-upgrade flow. A
 * test run is a queue of text commands in TestContentInfos. UpdateSendData sends the first unsent
 * entry and marks it pending; Serial_Received parses the tag's reply, logs checked values through
 * ShowMessageTestLogInfo and calls UpdateSendData again, until the queue is empty and the log file
 * is closed. Limits are read from appSettings by LoadConfig, turned into low/high bounds when a
 * run starts, and written back by SaveConfig after validation. For upgrades, Upload points the
 * shared serialPort field at an OtaUart receiver, and OtaUart_OnOtaMessage updates the per-port
 * TagUart rows and reopens the test port when the upgrade ends; serial and timer callbacks hop
 * onto the UI thread through the dispatcher before touching bound collections.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UsbDemo.Entitiy;
using UsbDemo.Tools;

namespace UsbDemo.ViewModels
{
    /// <summary>
    /// Derives from Prism BindableBase, so properties set through SetProperty raise PropertyChanged
    /// only when the new value differs from the stored one; the WPF bindings depend on that
    /// notification to refresh.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        private string _title = "UWB定位标签产测上位机";

        /// <summary>
        /// 窗口标题
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Accumulates the ASCII text read by Serial_Received until a CRLF-ended reply is complete;
        /// it is emptied once the reply has been logged and taken for parsing.
        /// </summary>
        string StrReceiveData = string.Empty;
        /// <summary>
        /// One-second timer for the upgrade timeout; its Elapsed handler compares the clock with
        /// LastDateTime and gives up after 60 seconds.
        /// </summary>
        System.Timers.Timer TimeOutCheckTimer;
        /// <summary>
        /// The single port object shared by test mode and upgrade mode. InitIniData and
        /// InitUpdateData each replace it with a new SerialPort, and it stays null until one of
        /// them runs, so every use either goes through IsSerialPortOpen or sits in a try block.
        /// </summary>
        SerialPort serialPort;
        private IDialogService _dialogService;
        /// <summary>
        /// Writer for the daily test log. ExcuteBeginTest opens it, ShowMessageTestLogInfo writes
        /// each result line to it, and UpdateSendData closes it and sets it to null once the
        /// command queue is empty.
        /// </summary>
        StreamWriter wr = null;
        #region 配置文件
        /// <summary>
        /// Drives AssembleTestTimerSendCommand, which turns the timer off again once no command is
        /// left in the unsent state.
        /// </summary>
        System.Timers.Timer TestTimer;
        private readonly IConfiguration _configuration;

        private ObservableCollection<string> _ComList;

        public ObservableCollection<string> ComList
        {
            get { return _ComList; }
            set { SetProperty(ref _ComList, value); }
        }

        /// <summary>
        /// Text copies of the appSettings entries, bound to the settings form. Each measured
        /// quantity has a target value and a matching Error field that holds its allowed tolerance.
        /// </summary>
        private string _Charge_vol;
        private string _Charge_volError;
        private string _Charge_cur;
        private string _Charge_curError;
        private string _DisCharge_vol;
        private string _DisCharge_volError;
        private string _Discharge_cur;
        private string _Discharge_curError;
        private string _Bat_vol;
        private string _Bat_volError;
        private string _Acceleration;
        private string _AccelerationError;
        private string _Distance;
        private string _DistanceError;
        private string _RSSI;
        private string _RSSIError;
        /// <summary>
        /// Acceptance windows derived at the start of every run as target plus or minus tolerance.
        /// They stay 0 until ExcuteBeginTest has run once, and the reply parser compares readings
        /// against them inclusively.
        /// </summary>
        private double Charge_volHigh = 0D;
        private double Charge_volLow = 0D;
        private double Charge_curHigh = 0D;
        private double Charge_curLow = 0D;
        private double DisCharge_volHigh = 0D;
        private double DisCharge_volLow = 0D;
        private double Discharge_curHigh = 0D;
        private double Discharge_curLow = 0D;
        private double Bat_volHigh = 0D;
        private double Bat_volLow = 0D;
        private double AccelerationHigh = 0D;
        private double AccelerationLow = 0D;
        private double DistanceHigh = 0D;
        private double DistanceLow = 0D;
        private double RSSIHigh = 0D;
        private double RSSILow = 0D;

        /// <summary>
        /// Result lines shown in the test panel. ShowMessageTestLogInfo adds to it, and it is
        /// cleared only through the confirm dialog of ClearTestMessageCommand.
        /// </summary>
        private ObservableCollection<LogInfo> _TestLogInfos = new ObservableCollection<LogInfo>();
        /// <summary>
        /// Per-run copy of the result lines. It is recreated at every run start, and UpdateSendData
        /// scans it for failure markers to decide the final status line.
        /// </summary>
        private ObservableCollection<LogInfo> _TestLogFlag = new ObservableCollection<LogInfo>();
        /// <summary>
        /// Raw traffic and connection messages. Serial_Received empties it completely whenever it
        /// reaches 100 entries.
        /// </summary>
        private ObservableCollection<LogInfo> _LogInfos = new ObservableCollection<LogInfo>();
        private bool _BoolBeginTestIsEnabled = true;
        private ObservableCollection<TestContentModel> _TestContentInfos = new ObservableCollection<TestContentModel>();
        private int _SelectedBandRateIndex = 9;
        private int _SelectedComNameIndex = 0;
        private string _IdCodeInput;
        private string _SnCodeInput;
        private string _IdCode;
        private string _SnCode;
        private string _SelectedComName;
        private int _SelectedBaudRate;
        private bool _IsOpenCloseSerialPortBtnChecked = false;
        private ObservableCollection<UpdateData> _UpdateDataList;
        private string _ProgressBarVisibility = "Collapsed";
        /// <summary>
        /// Maps a two-digit month to one character (1–9, then A–C for October to December), so the
        /// month takes a single position in the generated SN.
        /// </summary>
        private Dictionary<string, string> MonthDic = new Dictionary<string, string>();

        private ObservableCollection<int> _BaudRateList;
        /// <summary>
        /// 配置文件
        /// </summary>
        public string Charge_vol { get => _Charge_vol; set => SetProperty(ref _Charge_vol, value); }
        public string Charge_volError { get => _Charge_volError; set => SetProperty(ref _Charge_volError, value); }
        public string Charge_cur { get => _Charge_cur; set => SetProperty(ref _Charge_cur, value); }
        public string Charge_curError { get => _Charge_curError; set => SetProperty(ref _Charge_curError, value); }
        public string DisCharge_vol { get => _DisCharge_vol; set => SetProperty(ref _DisCharge_vol, value); }
        public string DisCharge_volError { get => _DisCharge_volError; set => SetProperty(ref _DisCharge_volError, value); }
        public string Discharge_cur { get => _Discharge_cur; set => SetProperty(ref _Discharge_cur, value); }
        public string Discharge_curError { get => _Discharge_curError; set => SetProperty(ref _Discharge_curError, value); }
        public string Bat_vol { get => _Bat_vol; set => SetProperty(ref _Bat_vol, value); }
        public string Bat_volError { get => _Bat_volError; set => SetProperty(ref _Bat_volError, value); }
        public string Acceleration { get => _Acceleration; set => SetProperty(ref _Acceleration, value); }
        public string AccelerationError { get => _AccelerationError; set => SetProperty(ref _AccelerationError, value); }
        public string Distance { get => _Distance; set => SetProperty(ref _Distance, value); }
        public string DistanceError { get => _DistanceError; set => SetProperty(ref _DistanceError, value); }
        public string RSSI { get => _RSSI; set => SetProperty(ref _RSSI, value); }
        public string RSSIError { get => _RSSIError; set => SetProperty(ref _RSSIError, value); }



        /// <summary>
        /// Opened once per instance. LoadConfig reads from this object and SaveConfig writes into
        /// it, and config.Save persists the changes to the executable's own .config file.
        /// </summary>
        System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        /// <summary>
        /// 波特率列表
        /// </summary>
        public ObservableCollection<int> BaudRateList
        {
            get
            {
                return _BaudRateList;
            }
            set
            {
                SetProperty(ref _BaudRateList, value);
            }
        }

        /// <summary>
        /// Result rows from the server query. The property setter raises QuaryInfos by hand and
        /// only when a different collection is assigned.
        /// </summary>
        public ObservableCollection<Unique> _QuaryInfos;

        public ObservableCollection<Unique> QuaryInfos
        {
            get
            {
                return _QuaryInfos;
            }
            set
            {
                if (_QuaryInfos != value)
                {
                    _QuaryInfos = value;
                    RaisePropertyChanged("QuaryInfos");
                }
            }
        }
        public ObservableCollection<LogInfo> TestLogInfos
        {
            get { return _TestLogInfos; }
            set { SetProperty(ref _TestLogInfos, value); }
        }
        public ObservableCollection<LogInfo> TestLogFlag
        {
            get { return _TestLogFlag; }
            set { SetProperty(ref _TestLogFlag, value); }
        }
        public ObservableCollection<LogInfo> LogInfos
        {
            get { return _LogInfos; }
            set { SetProperty(ref _LogInfos, value); }
        }

        private int progressBarValue;

        /// <summary>
        /// Percentage shown during the packet upgrade; the setter raises a notification on every
        /// assignment, including an unchanged value.
        /// </summary>
        public int ProgressBarValue
        {
            get { return progressBarValue; }
            set
            {
                progressBarValue = value;
                RaisePropertyChanged("ProgressBarValue");
            }
        }



        #endregion
        #region 界面输入
        public int SelectedBandRateIndex { get => _SelectedBandRateIndex; set => SetProperty(ref _SelectedBandRateIndex, value); }
        public int SelectedComNameIndex { get => _SelectedComNameIndex; set => SetProperty(ref _SelectedComNameIndex, value); }
        public string IdCodeInput { get => _IdCodeInput; set => SetProperty(ref _IdCodeInput, value); }
        public string SnCodeInput { get => _SnCodeInput; set => SetProperty(ref _SnCodeInput, value); }

        public string IdCode { get => _IdCode; set => SetProperty(ref _IdCode, value); }
        public string SnCode { get => _SnCode; set => SetProperty(ref _SnCode, value); }

        public string SelectedComName { get => _SelectedComName; set => SetProperty(ref _SelectedComName, value); }
        /// <summary>
        /// Baud rate for the test-mode port, used by both InitIniData and InitUpdateData.
        /// SelectedBaudRate, by contrast, is the rate handed to OtaUart.
        /// </summary>
        public int SelectedSelfBaudRate { get => _SelectedBaudRate; set => SetProperty(ref _SelectedBaudRate, value); }
        public bool IsOpenCloseSerialPortBtnChecked { get => _IsOpenCloseSerialPortBtnChecked; set => SetProperty(ref _IsOpenCloseSerialPortBtnChecked, value); }

        public ObservableCollection<TestContentModel> TestContentInfos { get => _TestContentInfos; set => SetProperty(ref _TestContentInfos, value); }
        public ObservableCollection<UpdateData> UpdateDataList { get => _UpdateDataList; set => SetProperty(ref _UpdateDataList, value); }

        public bool BoolBeginTestIsEnabled { get => _BoolBeginTestIsEnabled; set => SetProperty(ref _BoolBeginTestIsEnabled, value); }

        public string FwFileName { get => _FwFileName; set => SetProperty(ref _FwFileName, value); }
        public string ProgressBarVisibility { get => _ProgressBarVisibility; set => SetProperty(ref _ProgressBarVisibility, value); }
        public string ShortFwFileName { get => _ShortFwFileName; set => SetProperty(ref _ShortFwFileName, value); }





        /// <summary>
        /// Stream under wr. It is opened in append mode so that several runs on the same day add to
        /// one file.
        /// </summary>
        FileStream fs = null;

        private string _FwFileName;
        private string _ShortFwFileName;

        public ICommand SelectedFwFileCommand
        {
            // Like the other ICommand properties below, each read builds a new DelegateCommand.
            // The commands hold no state of their own and simply call into the view model.
            get => new DelegateCommand(() => { SelectedFwFile(); });
        }

        private readonly EventBus eventBus;

        private ObservableCollection<TagUart> _tagList;
        /// <summary>
        /// Baud choices for the upgrade panel, with 115200 preselected through _selectedBaudRate;
        /// this list is separate from BaudRateList.
        /// </summary>
        private ObservableCollection<int> _baudRate = new ObservableCollection<int>() { 1200, 2400, 4800, 9600, 38400, 57600, 115200, 230400, 460800, 921600 };
        private int _selectedBaudRate = 115200;
        private ObservableCollection<string> _portNames;
        private string _firmwareFilename;
        private OtaUart otaUart;
        /// <summary>
        /// Maps a port name to the TagUart row whose upgrade is running. OTA events look rows up
        /// here by e.PortName, so an event for a port missing from the map throws inside the
        /// dispatcher call.
        /// </summary>
        private Dictionary<string, TagUart> TagUartWorkerDic = new Dictionary<string, TagUart>();

        public ObservableCollection<TagUart> TagList
        {
            get { return _tagList; }
            set { SetProperty(ref _tagList, value); }
        }

        public ObservableCollection<int> BaudRate
        {
            get { return _baudRate; }
            set { SetProperty(ref _baudRate, value); }
        }

        public int SelectedBaudRate
        {
            get { return _selectedBaudRate; }
            set { SetProperty(ref _selectedBaudRate, value); }
        }

        public ObservableCollection<string> PortNames
        {
            get { return _portNames; }
            set { SetProperty(ref _portNames, value); }
        }

        public string FirmwareFilename
        {
            get { return _firmwareFilename; }
            set { SetProperty(ref _firmwareFilename, value); }
        }

        public DelegateCommand SelectFirmware { get; private set; }

        public DelegateCommand<IList> UploadFirmware { get; private set; }

        public DelegateCommand ComSelectedCommand { get; set; }

        /// <summary>
        /// Builds the default SN and ID, fills the port and baud lists, loads the limits and
        /// prepares the upgrade commands. It does not open a serial port; that waits for the
        /// open/close toggle.
        /// </summary>
        public MainWindowViewModel(EventBus _eventBus, IDialogService dialogService, IConfiguration configuration)
        {
            MonthDic.Add("01", "1");
            MonthDic.Add("02", "2");
            MonthDic.Add("03", "3");
            MonthDic.Add("04", "4");
            MonthDic.Add("05", "5");
            MonthDic.Add("06", "6");
            MonthDic.Add("07", "7");
            MonthDic.Add("08", "8");
            MonthDic.Add("09", "9");
            MonthDic.Add("10", "A");
            MonthDic.Add("11", "B");
            MonthDic.Add("12", "C");
            // The SN is 15 characters: "0000700", a two-digit year, one month character from
            // MonthDic, and "01000". In November this gives "0000700" + yy + "B" + "01000".
            // AndOneCommand later increments the last four characters as hex.
            SnCode = "0000700" + DateTime.Now.ToString("yy") + MonthDic[DateTime.Now.ToString("MM")] + "01000";
            IdCode = "20400000";
            eventBus = _eventBus;
            _dialogService = dialogService;
            // Takes the first listed port as the default; with no ports found, SelectedComName
            // stays null and the upgrade row below gets a null PortName.
            ComList = new ObservableCollection<string>(UsbDemo.Tools.SerialPortHelper.GetLocalComList());
            if (ComList.Count > 0)
            {
                SelectedComName = ComList.First();
            }
            BaudRateList = new ObservableCollection<int>(UsbDemo.Tools.SerialPortHelper.GetLocalBandRateList());
            if (BaudRateList.Count > 0)
            {
                SelectedSelfBaudRate = BaudRateList.First();
            }
            IsOpenCloseSerialPortBtnChecked = false;
            _configuration = configuration;
            // Every appSettings key read by LoadConfig must exist. A missing key makes
            // Settings[key] null, and reading .Value then throws here in the constructor.
            LoadConfig();
            Assembly assembly = Assembly.GetEntryAssembly();
            Title = "UWB定位标签产测上位机" + string.Format("  版本号: {0}", assembly.GetName().Version);
            TimeOutCheckTimer = new System.Timers.Timer();
            // Only the handler and the interval are set here; nothing shown in this class turns
            // the timer on, and both the timeout path and FinishUpdate turn it off.
            TimeOutCheckTimer.Elapsed += (s, e) => TimerOutChecker(s, e);
            TimeOutCheckTimer.Interval = 1000;
            TagList = new ObservableCollection<TagUart>();
            // The upgrade list starts with one preselected row for the default port.
            // ComSelectedChange rebuilds it the same way when the port choice changes.
            TagList.Add(new TagUart() { PortName = SelectedComName, ProgressValue = 0, IsSelected = true, ProgressMax = 100 });
            SelectFirmware = new DelegateCommand(SelectFile);
            UploadFirmware = new DelegateCommand<IList>(Upload);
            ComSelectedCommand = new DelegateCommand(ComSelectedChange);
        }

        private void ComSelectedChange()
        {
            // A new collection, rather than clearing the old one, so the bound list and any
            // earlier selection are dropped together.
            TagList = new ObservableCollection<TagUart>();
            TagList.Add(new TagUart() { PortName = SelectedComName, ProgressValue = 0, IsSelected = true, ProgressMax = 100 });
        }

        /// <summary>
        /// 升级超时检查
        /// </summary>
        private void TimerOutChecker(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, so the check and the UI updates are marshalled onto
            // the dispatcher. Once more than 60 s have passed since LastDateTime, it hides the
            // progress bar, stops the timer, removes the mask and reports a timeout.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if ((DateTime.Now - LastDateTime).TotalSeconds > 60)
                {
                    ProgressBarVisibility = "Collapsed";
                    TimeOutCheckTimer.Enabled = false;
                    eventBus.Mask(false, "");
                    MessageBox.Show("升级超时");
                }
            }));
        }

        /// <summary>
        /// 固件升级
        /// </summary>
        /// <param name="slist">选中的串口</param>
        private async void Upload(IList slist)
        {
            // For each selected row, creates an OtaUart for that port, reopens the shared port for
            // upgrade traffic, sends "+++" and starts the upgrade. Any exception ends in a single
            // error box that also shows the stack trace.
            try
            {
                // Starting afresh means OTA events from an earlier batch no longer find their row
                // in the map.
                TagUartWorkerDic.Clear();
                if (string.IsNullOrEmpty(FirmwareFilename))
                {
                    MessageBox.Show("未选择固件文件");
                    return;
                }
                if (slist.Count <= 0)
                {
                    MessageBox.Show("未选择升级串口");
                    return;
                }
                List<TagUart> selectedList = slist.Cast<TagUart>().ToList();
                for (int i = 0; i < selectedList.Count; i++)
                {
                    TagUart tagUart = selectedList.ElementAt(i);
                    otaUart = new OtaUart(tagUart.PortName, SelectedBaudRate, FirmwareFilename);
                    otaUart.OnOtaMessage += OtaUart_OnOtaMessage;
                    // The test-mode port, if one was opened, must be released before
                    // InitUpdateData opens a new SerialPort on the same name; otherwise the open
                    // fails and InitUpdateData returns false, a result that is ignored here.
                    serialPort?.Close();
                    // Opens the row's port and routes its received data to the OtaUart just
                    // created. With several rows selected, each pass replaces both otaUart and the
                    // port, so the port ends up tied to the last one.
                    InitUpdateData(tagUart.PortName);
                    if (otaUart.Init())
                    {
                        // The "+++" string goes out over the shared port object through
                        // OtaUart.Send and is awaited before the row is registered and StartOta is
                        // called.
                        await otaUart.Send(serialPort, "+++\r\n");
                        // Dictionary.Add throws on a repeated port name. Two selected rows with
                        // the same PortName would therefore abort the loop through the catch
                        // below.
                        TagUartWorkerDic.Add(tagUart.PortName, tagUart);
                        otaUart.StartOta();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("升级失败" + ex.Message + ex.StackTrace + ex.Source);
            }
        }

        private void OtaUart_OnOtaMessage(object sender, OtaUartEventArgs e)
        {
            // Each message type has its own handler, and every handler updates the TagUart row
            // through the dispatcher because these events are raised off the UI thread.
            switch (e.Type)
            {
                case OtaMessageType.Error:
                    OtaError(e);
                    break;
                case OtaMessageType.Info:
                    OtaInfo(e);
                    break;
                case OtaMessageType.Progress:
                    OtaProgressSet(e);
                    break;
                case OtaMessageType.StepForward:
                    OtaStepForward(e);
                    break;
                case OtaMessageType.Finished:
                    OtaFinished(e);
                    break;
            }
            // After a finish or an error, the port goes back to test mode: InitIniData creates a
            // fresh port on SelectedComName with Serial_Received attached.
            if (e.Type == OtaMessageType.Finished || e.Type == OtaMessageType.Error)
            {
                serialPort.Close();
                InitIniData();
            }
        }

        private void OtaFinished(OtaUartEventArgs e)
        {
            // Marks the port's row as done (Status 1). When the number of this batch's rows with
            // Status 1 equals the number of ports still in the worker map, IsCanChange is set true
            // to re-enable the controls.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TagUartWorkerDic[e.PortName].Status = 1;
                TagUartWorkerDic[e.PortName].Msg = string.Empty;
                // Example: two ports upgrading, and the first finishes. One row has Status 1
                // against a map count of 2, so the controls stay locked until the second port also
                // reports Finished.
                int count = TagUartWorkerDic.Values.Where(taguart => taguart.Status == 1).Count();
                if (count == TagUartWorkerDic.Count)
                {
                    IsCanChange = true;
                }
            }));
        }

        private void OtaStepForward(OtaUartEventArgs e)
        {
            // A new upgrade stage: the controls are locked, e.Value becomes the bar's maximum, and
            // progress and status are reset for that stage.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (IsCanChange) IsCanChange = false;
                TagUartWorkerDic[e.PortName].ProgressMax = e.Value;
                TagUartWorkerDic[e.PortName].ProgressValue = 0;
                TagUartWorkerDic[e.PortName].Status = 0;
                TagUartWorkerDic[e.PortName].Msg = e.Message;
            }));
        }

        private void OtaProgressSet(OtaUartEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Each Progress event advances the bar by exactly one step, whatever e.Value
                // holds, so ProgressMax set at StepForward must equal the number of Progress
                // events in that stage.
                TagUartWorkerDic[e.PortName].ProgressValue++;
            }));
        }

        private void OtaInfo(OtaUartEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TagUartWorkerDic[e.PortName].Msg = e.Message;
            }));
        }

        private void OtaError(OtaUartEventArgs e)
        {
            // The failed port's row keeps its message but is dropped from the worker map before
            // counting. The remaining finished rows are then compared with the smaller map, so one
            // error can release the controls once all others are done.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TagUartWorkerDic[e.PortName].Status = 0;
                TagUartWorkerDic[e.PortName].Msg = e.Message;
                TagUartWorkerDic.Remove(e.PortName);
                int count = TagUartWorkerDic.Values.Where(taguart => taguart.Status == 1).Count();
                if (count == TagUartWorkerDic.Count)
                {
                    IsCanChange = true;
                }
            }));
        }

        /// <summary>
        /// 选择固件文件
        /// </summary>
        private void SelectFile()
        {
            // Only sets FirmwareFilename for the OTA panel. Unlike SelectedFwFile, it checks
            // neither the port state nor the file header.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "OTA Bin文件|*.bin";
            if (openFileDialog.ShowDialog() == true)
            {
                FirmwareFilename = openFileDialog.FileName;
            }
        }

        private void InitPorts()
        {
            // Lists every system port except COM1 that can actually be opened, then builds one
            // unselected upgrade row per usable port, replacing the current TagList.
            PortNames = new ObservableCollection<string>();
            string[] names = SerialPort.GetPortNames();
            foreach (string name in names)
            {
                // COM1 is excluded by name before probing, so it never appears even when it is
                // free.
                if (name == "COM1")
                {
                    continue;
                }
                if (IsPortCanUsed(name))
                {
                    PortNames.Add(name);
                }
            }
            TagList = new ObservableCollection<TagUart>();
            foreach (string portName in PortNames)
            {
                TagList.Add(new TagUart() { PortName = portName, ProgressValue = 0, IsSelected = false, ProgressMax = 100 });
            }
        }

        private bool IsPortCanUsed(string name)
        {
            // Probes a port by opening and closing it. A port held by another program, or by this
            // view model's own serialPort, fails to open and is reported as unusable; the reason
            // goes only to the console.
            bool canUse = false;
            try
            {
                SerialPort port = new SerialPort(name);
                port.Open();
                if (port.IsOpen)
                {
                    port.Close();
                    canUse = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                canUse = false;
            }
            return canUse;
        }


        private void SelectedFwFile()
        {
            // The file picker appears only while the test port is open. A chosen file must pass
            // CheckUpdateFile before its name is shown.
            if (IsSerialPortOpen())
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Tag标签程序(*.bin)|*.bin";
                if (openFileDialog.ShowDialog() == true)
                {
                    if (File.Exists(openFileDialog.FileName))
                    {
                        //检查选定升级文件
                        if (!CheckUpdateFile(openFileDialog.FileName))
                        {
                            MessageBox.Show("升级文件不是标准标签文件");
                            return;
                        }
                        else
                        {
                            // Splits the path display over two lines at the midpoint; a
                            // 40-character path gets "\r\n" inserted after its 20th character.
                            // ShortFwFileName keeps just the file name.
                            int pos = openFileDialog.FileName.Length / 2;
                            FwFileName = openFileDialog.FileName.Insert(pos, "\r\n");
                            ShortFwFileName = openFileDialog.SafeFileName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enables the upgrade controls. OtaStepForward clears it, and OtaFinished or OtaError set
        /// it again once every running port has ended.
        /// </summary>
        private bool _IsCanChange = true;

        public bool IsCanChange { get => _IsCanChange; set => SetProperty(ref _IsCanChange, value); }

        /// <summary>
        /// 检查升级文件是不是标签文件
        /// </summary>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        private bool CheckUpdateFile(string FilePath)
        {
            // Reads the whole file, but only the first four bytes are used; a file shorter than
            // four bytes is rejected. The file is closed when the check returns.
            using FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            using BinaryReader TestFileHeader = new BinaryReader(fileStream);
            int length = (int)fileStream.Length;
            byte[] buffer = TestFileHeader.ReadBytes(length);
            if (buffer.Length < 4) return false;
            string strFileHeader = string.Empty;
            // Concatenates the four bytes as uppercase two-digit hex without separators; for
            // example the bytes 0A 1B 2C 3D become "0A1B2C3D".
            for (int i = 0; i <= 3; i++)
            {
                if (string.IsNullOrEmpty(strFileHeader))
                {
                    strFileHeader = buffer[i].ToString("X2");
                }
                else strFileHeader += buffer[i].ToString("X2");
            }
            // The header must equal one of four fixed uppercase strings exactly; any other header
            // rejects the file.
            if (strFileHeader.Equals("FB0636FB")
                || strFileHeader.Equals("FB0232FB")
                || strFileHeader.Equals("FB0434FB")
                || strFileHeader.Equals("FB0535FB"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 读取原有配置文件
        /// </summary>
        public void LoadConfig()
        {
            // Copies the 16 appSettings values into the bound string properties. SaveConfig calls
            // it after saving to refresh the form, QurayCofigCommand calls it to throw away
            // unsaved edits, and ExcuteBeginTest calls it so that a run always uses the saved
            // values rather than unsaved form input.
            Charge_vol = config.AppSettings.Settings["Charge_vol"].Value;
            Charge_volError = config.AppSettings.Settings["Charge_volError"].Value;
            Charge_cur = config.AppSettings.Settings["Charge_cur"].Value;
            Charge_curError = config.AppSettings.Settings["Charge_curError"].Value;
            DisCharge_vol = config.AppSettings.Settings["DisCharge_vol"].Value;
            DisCharge_volError = config.AppSettings.Settings["DisCharge_volError"].Value;
            Discharge_cur = config.AppSettings.Settings["Discharge_cur"].Value;
            Discharge_curError = config.AppSettings.Settings["Discharge_curError"].Value;
            Bat_vol = config.AppSettings.Settings["Bat_vol"].Value;
            Bat_volError = config.AppSettings.Settings["Bat_volError"].Value;
            Acceleration = config.AppSettings.Settings["Acceleration"].Value;
            AccelerationError = config.AppSettings.Settings["AccelerationError"].Value;
            Distance = config.AppSettings.Settings["Distance"].Value;
            DistanceError = config.AppSettings.Settings["DistanceError"].Value;
            RSSI = config.AppSettings.Settings["RSSI"].Value;
            RSSIError = config.AppSettings.Settings["RSSIError"].Value;


        }

        /// <summary>
        /// 保存并修改配置文件
        /// </summary>
        public void SaveConfig()
        {
            if (!IsPositiveNumber(Charge_vol.ToString()) || string.IsNullOrEmpty(Charge_vol.ToString()))
            {
                MessageBox.Show("充电电压 Charge_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Charge_volError.ToString()) || string.IsNullOrEmpty(Charge_volError.ToString()))
            {
                MessageBox.Show("充电电压 Charge_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Charge_cur.ToString()) || string.IsNullOrEmpty(Charge_cur.ToString()))
            {
                MessageBox.Show("充电电流Charge_cur\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Charge_curError.ToString()) || string.IsNullOrEmpty(Charge_curError.ToString()))
            {
                MessageBox.Show("充电电流Charge_cur误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(DisCharge_vol.ToString()) || string.IsNullOrEmpty(DisCharge_vol.ToString()))
            {
                MessageBox.Show("系统电压DisCharge_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(DisCharge_volError.ToString()) || string.IsNullOrEmpty(DisCharge_volError.ToString()))
            {
                MessageBox.Show("系统电压DisCharge_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Discharge_cur.ToString()) || string.IsNullOrEmpty(Discharge_cur.ToString()))
            {
                MessageBox.Show("静态电流Discharge_cur\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Discharge_curError.ToString()) || string.IsNullOrEmpty(Discharge_curError.ToString()))
            {
                MessageBox.Show("静态电流Discharge_cur误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Bat_vol.ToString()) || string.IsNullOrEmpty(Bat_vol.ToString()))
            {
                MessageBox.Show("电池电压Bat_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Bat_volError.ToString()) || string.IsNullOrEmpty(Bat_volError.ToString()))
            {
                MessageBox.Show("电池电压Bat_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Acceleration.ToString()) || string.IsNullOrEmpty(Acceleration.ToString()))
            {
                MessageBox.Show("加速度传感器Acceleration\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(AccelerationError.ToString()) || string.IsNullOrEmpty(AccelerationError.ToString()))
            {
                MessageBox.Show("加速度传感器Acceleration误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(Distance.ToString()) || string.IsNullOrEmpty(Distance.ToString()))
            {
                MessageBox.Show("UWB测距距离Distance\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(DistanceError.ToString()) || string.IsNullOrEmpty(DistanceError.ToString()))
            {
                MessageBox.Show("UWB测距距离Distance误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPosOrNegNumber(RSSI.ToString()) || string.IsNullOrEmpty(RSSI.ToString()))
            {
                MessageBox.Show("UWB RSSI\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!IsPositiveNumber(RSSIError.ToString()) || string.IsNullOrEmpty(RSSIError.ToString()))
            {
                MessageBox.Show("UWB RSSI误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Reached only when every field passed. The values go into the in-memory
                // configuration first and are persisted together by config.Save.
                config.AppSettings.Settings["Charge_vol"].Value = Charge_vol.ToString();
                config.AppSettings.Settings["Charge_volError"].Value = Charge_volError.ToString();
                config.AppSettings.Settings["Charge_cur"].Value = Charge_cur.ToString();
                config.AppSettings.Settings["Charge_curError"].Value = Charge_curError.ToString();
                config.AppSettings.Settings["DisCharge_vol"].Value = DisCharge_vol.ToString();
                config.AppSettings.Settings["DisCharge_volError"].Value = DisCharge_volError.ToString();
                config.AppSettings.Settings["Discharge_cur"].Value = Discharge_cur.ToString();
                config.AppSettings.Settings["Discharge_curError"].Value = Discharge_curError.ToString();
                config.AppSettings.Settings["Bat_vol"].Value = Bat_vol.ToString();
                config.AppSettings.Settings["Bat_volError"].Value = Bat_volError.ToString();
                config.AppSettings.Settings["Acceleration"].Value = Acceleration.ToString();
                config.AppSettings.Settings["AccelerationError"].Value = AccelerationError.ToString();
                config.AppSettings.Settings["Distance"].Value = Distance.ToString();
                config.AppSettings.Settings["DistanceError"].Value = DistanceError.ToString();
                config.AppSettings.Settings["RSSI"].Value = RSSI.ToString();
                config.AppSettings.Settings["RSSIError"].Value = RSSIError.ToString();


                config.Save();//记得,没有此语句不会成功的
                LoadConfig();//保存成功后对文本框重新加载初始数值
                MessageBox.Show("数据保存完成", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            }

        }

        /// <summary>
        /// 正负数字 
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool IsPosOrNegNumber(string str)
        {
            // Returns true when every character is a minus sign, a dot or a Unicode numeric
            // character. Neither the position nor the count of '-' and '.' is checked, and an
            // empty string returns true, which is why SaveConfig also tests IsNullOrEmpty.
            foreach (char c in str)
            {
                if (c.Equals('-')) continue;
                if (c.Equals('.')) continue;
                if (!Char.IsNumber(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// 正数 
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool IsPositiveNumber(string str)
        {
            foreach (char c in str)
            {
                if (c.Equals('.')) continue;
                if (!Char.IsNumber(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// 保存测试配置项命令
        /// </summary>
        public ICommand SaveCofigCommand
        {
            // Persists the limits after validation; QurayCofigCommand below discards edits by
            // reloading.
            get => new DelegateCommand(() => { SaveConfig(); });
        }

        /// <summary>
        /// 取消修改测试保存测试配置项命令
        /// </summary>
        public ICommand QurayCofigCommand
        {
            get => new DelegateCommand(() => { LoadConfig(); });
        }

        /// <summary>
        /// 查询产线生成的SN和ID命令
        /// </summary>
        public ICommand QuaryDataInfoCommand
        {
            get => new DelegateCommand(() => { ExcuteQuaryDataInfos(SnCodeInput, IdCodeInput); });
        }


        private void ExcuteQuaryDataInfos(string SnCodeInput, string IdCodeInput)
        {
            try
            {
                // The result list is replaced before the request, so the grid is empty whenever
                // the server returns nothing or the call throws.
                QuaryInfos = new ObservableCollection<Unique>();
                DataInfo dataInfo = new DataInfo()
                {
                    SnCodeInput = SnCodeInput,
                    IdCodeInput = IdCodeInput,
                };
                string strJson = JsonConvert.SerializeObject(dataInfo);
                // Posts the two typed codes as JSON to the QuaryDataInfos endpoint through
                // HttpHelper and expects a JSON array of Unique back.
                string strResult = HttpHelper.HttpPost("QuaryDataInfos", strJson);
                List<Unique> uniques = JsonConvert.DeserializeObject<List<Unique>>(strResult);
                // A null deserialisation, such as a response of "null", leaves QuaryInfos as the
                // empty collection created above.
                if (uniques == null) return;
                if (uniques.Count != 0)
                {
                    foreach (var item in uniques)
                    {
                        QuaryInfos.Add(item);
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so a network or JSON failure propagates out of the command.
                throw;
            }
        }

        /// <summary>
        /// 打开对应的文件地址命令
        /// </summary>
        public ICommand OpenTestMessageToTxtFileCommand
        {
            get => new DelegateCommand(() => { OpenFileDir(); });
        }

        private void OpenFileDir()
        {
            // Opens Explorer on the Log folder beside the executable, the same folder
            // ExcuteBeginTest writes its daily files into.
            string StrLogFileDir = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
            System.Diagnostics.Process.Start("Explorer.exe", StrLogFileDir); //打开目录
        }

        /// <summary>
        /// 导出文件命令
        /// </summary>
        public ICommand ExportTestMessageToTxtFileCommand
        {
            get => new DelegateCommand(() => { ExportTestLogToTxt(); });
        }

        private void ExportTestLogToTxt()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "文本文件|*.txt";
            saveFileDialog.FileName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            if (saveFileDialog.ShowDialog() == true)
            {
                File.WriteAllLines(saveFileDialog.FileName, TestLogInfos.Select(x => x.Message));
            }
        }

        /// <summary>
        /// 清空消息命令
        /// </summary>
        public ICommand ClearInfoMessageCommand
        {
            get => new DelegateCommand(() =>
            {
                // Asks through the dialog registered as "Dialog"; only an OK result empties the
                // raw traffic list, and any other result leaves it untouched.
                var dialogParameters = new DialogParameters();
                dialogParameters.Add("Title", "提示");
                dialogParameters.Add("Message", "是否确认清空数据");
                dialogParameters.Add("Brush", Brushes.Red);
                _dialogService.ShowDialog("Dialog", dialogParameters, callback =>
                {
                    if (callback.Result == ButtonResult.OK)
                    {
                        LogInfos.Clear();
                    }
                    else { }
                });
            });
        }

        /// <summary>
        /// 清空测试数据命令
        /// </summary>
        public ICommand ClearTestMessageCommand
        {
            get => new DelegateCommand(() =>
            {
                // Same confirmation flow as ClearInfoMessageCommand, but clears the test result
                // panel instead of the traffic list.
                var dialogParameters = new DialogParameters();
                dialogParameters.Add("Title", "提示");
                dialogParameters.Add("Message", "是否确认清空数据");
                dialogParameters.Add("Brush", Brushes.Red);
                _dialogService.ShowDialog("Dialog", dialogParameters, callback =>
                {
                    if (callback.Result == ButtonResult.OK)
                    {
                        TestLogInfos.Clear();
                    }
                    else { }
                });
            });
        }
        /// <summary>
        /// 获取ID命令
        /// </summary>
        public ICommand ReadIdCodeCommand
        {
            // Clearing TestContentInfos first means that reply handlers guarded by a null check
            // (SNID=, MACID=) do not try to advance a test queue.
            get => new DelegateCommand(() => { TestContentInfos = null; ExcuteReadId(); });
        }

        private void ExcuteReadId()
        {
            try
            {
                // The record carries a new Guid, the current time, and fixed literal codes rather
                // than the SnCode and IdCode properties.
                Unique unique = new Unique()
                {
                    Id = Guid.NewGuid(),
                    SnCode = "34567",
                    IdCode = "123456",
                    CreatedTime = System.DateTime.Now,
                    UpdatedTime = System.DateTime.Now
                };

                string strJson = JsonConvert.SerializeObject(unique);
                string strResult = HttpHelper.HttpPost("AddUpdateUnique", strJson);
                ApiResult apiResult = JsonConvert.DeserializeObject<ApiResult>(strResult);
                // Any response code other than 200 triggers the dialog. A null ApiResult from an
                // empty body skips it silently.
                if (apiResult != null && apiResult.Code != 200)
                {
                    var dialogParameters = new DialogParameters();
                    dialogParameters.Add("Title", "提示");
                    dialogParameters.Add("Message", "保存失败，\r\n对应关系已经存在");
                    dialogParameters.Add("Brush", Brushes.Red);
                    _dialogService.ShowDialog("Dialog", dialogParameters, callback =>
                    {
                        if (callback.Result == ButtonResult.OK)
                        {

                        }
                        else { }
                    });

                };
            }
            catch (Exception)
            {
                throw;
            }



        }

        /// <summary>
        /// 获取产线ID码命令
        /// </summary>
        public ICommand ReadSnCodeCommand
        {
            get => new DelegateCommand(() =>
            {
                // Drops the test queue so that the SNID= reply only updates SnCode. It then
                // switches the tag into command mode and queries the SN; the sleeps run on the UI
                // thread and freeze the window for about 350 ms.
                TestContentInfos = null;
                //读取SnCodeID命令
                string StrSendData = "+++";
                ExcuteSendData(StrSendData);
                // The 200 ms pause gives the tag time to handle "+++" before the AT command
                // arrives.
                Thread.Sleep(200);
                StrSendData = "AT+SNID?";
                ExcuteSendData(StrSendData);
                Thread.Sleep(150);
            }
            );
        }

        /// <summary>
        /// 保存设置产线ID码命令
        /// </summary>
        public ICommand SaveCommand
        {
            get => new DelegateCommand(() =>
            {
                //设置SnCodeID命令
                string StrSendData = "+++";
                // Writes the current SN and ID to the tag outside a test run. Because
                // TestContentInfos is left as it is, an ERR reply to either write can advance
                // whatever queue entry is still pending.
                ExcuteSendData(StrSendData);
                Thread.Sleep(200);
                StrSendData = "AT+SNID=" + SnCode;
                ExcuteSendData(StrSendData);
                Thread.Sleep(150);
                StrSendData = "AT+MACID=" + IdCode;
                ExcuteSendData(StrSendData);
                Thread.Sleep(150);
            });
        }

        /// <summary>
        /// 产线ID自加操作命令
        /// </summary>
        public ICommand AndOneCommand
        {
            get => new DelegateCommand(() =>
            {
                // Increments the last four SN characters as a hex number and keeps the first 11
                // unchanged. With the default suffix "1000", the result is "1001"; after "1009"
                // comes "100A". "X" formatting has no padding, so the suffix stays four characters
                // only within 1000–FFFF.
                string endChar = SnCode.Substring(11, 4);
                string strEndDigit16 = (Convert.ToInt32(endChar, 16) + 1).ToString("X");
                SnCode = SnCode.Substring(0, 11) + strEndDigit16;
                // The ID is treated as one hex number: "20400000" becomes "20400001", and
                // "204000FF" becomes "20400100".
                string strIdCode = (Convert.ToInt32(IdCode, 16) + 1).ToString("X");
                IdCode = strIdCode.ToString();
            });
        }
        /// <summary>
        /// 刷新本地串口命令
        /// </summary>
        public ICommand RefreshComPortCommand
        {
            get => new DelegateCommand(() => { ExcuteRefreshComPort(); });
        }

        private void ExcuteRefreshComPort()
        {
            // Rebuilds the port list and selects the first entry by index; with no ports the index
            // and SelectedComName keep their old values.
            string[] strComPort = UsbDemo.Tools.SerialPortHelper.GetLocalComList();
            ComList = new ObservableCollection<string>(strComPort);
            if (ComList.Count > 0)
            {
                SelectedComNameIndex = 0;
            }


        }

        /// <summary>
        /// 开始测试命令
        /// </summary>
        public ICommand BeginTestCommand
        {
            get => new DelegateCommand(() => { ExcuteBeginTest(); });
        }
        #endregion
        /// <summary>
        /// 标签断电命令
        /// </summary>
        public ICommand TagOffPowerCommand
        {
            get => new DelegateCommand(() =>
            {
                // Sends the power-off command only while the port is open; ExcuteSendData does
                // nothing otherwise.
                String StrSendData = "AT+TagPowerOff";
                ExcuteSendData(StrSendData);
            });
        }

        /// <summary>
        /// Reference time for TimerOutChecker's 60-second upgrade timeout.
        /// </summary>
        private DateTime LastDateTime = DateTime.Now;


        /// <summary>
        /// 开始测试
        /// </summary>
        private void ExcuteBeginTest()
        {
            //首先判断是否连接
            if (!IsSerialPortOpen()) return;
            try
            {
                #region 初始化日志文件信息

                // Reloads from the saved configuration, so any unsaved edits in the settings form
                // are replaced before the bounds are computed.
                LoadConfig();
                Charge_volHigh = Convert.ToDouble(Charge_vol) + Convert.ToDouble(Charge_volError);
                Charge_volLow = Convert.ToDouble(Charge_vol) - Convert.ToDouble(Charge_volError);
                Charge_curHigh = Convert.ToDouble(Charge_cur) + Convert.ToDouble(Charge_curError);
                Charge_curLow = Convert.ToDouble(Charge_cur) - Convert.ToDouble(Charge_curError);

                DisCharge_volHigh = Convert.ToDouble(DisCharge_vol) + Convert.ToDouble(DisCharge_volError);
                DisCharge_volLow = Convert.ToDouble(DisCharge_vol) - Convert.ToDouble(DisCharge_volError);
                Discharge_curHigh = Convert.ToDouble(Discharge_cur) + Convert.ToDouble(Discharge_curError);
                Discharge_curLow = Convert.ToDouble(Discharge_cur) - Convert.ToDouble(Discharge_curError);
                Bat_volHigh = Convert.ToDouble(Bat_vol) + Convert.ToDouble(Bat_volError);
                Bat_volLow = Convert.ToDouble(Bat_vol) - Convert.ToDouble(Bat_volError);
                AccelerationHigh = Convert.ToDouble(Acceleration) + Convert.ToDouble(AccelerationError);
                AccelerationLow = Convert.ToDouble(Acceleration) - Convert.ToDouble(AccelerationError);
                DistanceHigh = Convert.ToDouble(Distance) + Convert.ToDouble(DistanceError);
                DistanceLow = Convert.ToDouble(Distance) - Convert.ToDouble(DistanceError);

                // RSSI targets may be negative: "-70" with tolerance "5" gives a window of −75 to
                // −65.
                RSSIHigh = Convert.ToDouble(RSSI) + Convert.ToDouble(RSSIError);
                RSSILow = Convert.ToDouble(RSSI) - Convert.ToDouble(RSSIError);
                #endregion

                // The folder is created on demand; files inside it are named TestLog plus yyyyMMdd
                // plus .txt, one per calendar day.
                string StrLogFileDir = AppDomain.CurrentDomain.BaseDirectory + @"Log";
                if (!Directory.Exists(StrLogFileDir))
                {
                    Directory.CreateDirectory(StrLogFileDir);
                }
                string StrLogFileName = StrLogFileDir + "\\TestLog" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
                //产生文件流
                fs = new FileStream(StrLogFileName, FileMode.Append);
                // The writer stays open for the whole run, because ShowMessageTestLogInfo writes
                // to it on every result. UpdateSendData closes it when the queue empties.
                wr = new StreamWriter(fs);
                // A fresh list per run, so the final OK/ERROR decision only sees lines logged
                // since this run began.
                TestLogFlag = new ObservableCollection<LogInfo>();
                //禁用按钮
                BoolBeginTestIsEnabled = false;
                // ReadIdCodeCommand and ReadSnCodeCommand set TestContentInfos to null, so it may
                // need recreating here.
                if (TestContentInfos == null)
                {
                    TestContentInfos = new ObservableCollection<TestContentModel>();
                }
                TestContentInfos.Clear();
                // Queue order is the test order. Every entry starts as "未发送", and UpdateSendData
                // always picks the first entry still in that state.
                int SeqNum = 1;

                // The queue holds 15 commands: command mode, SN and ID writes, an ID read-back,
                // charge, discharge, battery, motion sensor, UWB ranging, three LEDs, key, buzzer
                // and vibrator.
                string StrSendData = "+++";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+SNID=" + SnCode;
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+MACID=" + IdCode;
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+MACID?";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+CHARGE?";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+DISCHARGE";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+BAT?";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+GSENSOR";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+UWB";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+LEDRED";//灯光
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+LEDBLUE";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+LEDGREEN";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+KEY";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+BUZZER";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });

                StrSendData = "AT+VIBRATOR";
                TestContentInfos.Add(new TestContentModel() { SeqNum = SeqNum++, TestMessage = StrSendData, TestStatus = "未发送" });
                // Sends only the first command. Every later one is sent from Serial_Received once
                // the reply to the pending command has been handled.
                UpdateSendData();
            }
            catch (Exception ex)
            {
                // A failure before sending, such as an unparsable limit or a log file locked by
                // another program, is reported in the traffic panel. BoolBeginTestIsEnabled may
                // already be false at that point.
                LogInfos.Add(new LogInfo()
                {
                    DateTime = System.DateTime.Now,
                    Message = "信息发送失敗:失敗原因:" + ex.Message + "错误"
                });
            }

        }
        /// <summary>
        /// 更新发送过程
        /// </summary>
        private void UpdateSendData()
        {
            // Step function of the run. When nothing is left in "未发送", it writes the final status,
            // re-enables Start and closes the log. Otherwise it marks the next entry "待发送" and
            // sends it. A call that already runs on the UI thread, as from Serial_Received,
            // executes synchronously inside Invoke.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                //下发结束
                if ((TestContentInfos.ToList().Where(x => x.TestStatus.Equals("未发送"))).Count() == 0)
                {
                    // A failed check is logged with the "[ERROR]" prefix, so one such line
                    // anywhere in the run makes the summary "Status:ERROR".
                    LogInfo TestFlag = TestLogFlag.Where(x => x.Message.Contains("ERROR")).FirstOrDefault();
                    if (TestFlag != null)
                    {
                        ShowMessageTestLogInfo(true, "", "Status:ERROR\r\n\r\n");
                    }
                    else ShowMessageTestLogInfo(true, "", "Status:OK\r\n\r\n");
                    //启用按钮
                    BoolBeginTestIsEnabled = true;

                    // After the writer is closed and set to null, any later ShowMessageTestLogInfo
                    // call would have no writer, so results may only be logged while a run is
                    // open.
                    wr.Flush();
                    wr.Close();
                    wr = null;
                }
                else
                {
                    // Only one entry is pending at a time. Reply handlers find it by the "待发送"
                    // state and set it to "已发送" before calling back here.
                    var Item = TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).FirstOrDefault();
                    Item.TestStatus = "待发送";
                    // Runs on the UI thread, so this 100 ms spacing between commands also pauses
                    // the window.
                    Thread.Sleep(100);
                    string StrSendData = Item.TestMessage;
                    ExcuteSendData(StrSendData);
                }
            }));
        }
        private void AssembleTestTimerSendCommand(object source, System.Timers.ElapsedEventArgs e)
        {
            // Timer-driven sequencing: each tick takes the next unsent entry, marks it sent
            // immediately without waiting for a reply, and sends "+++" followed by the command.
            // When the queue is empty it stops TestTimer and adds the summary line to the panel
            // only.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                //下发结束
                if ((TestContentInfos.ToList().Where(x => x.TestStatus.Equals("未发送"))).Count() == 0)
                {
                    TestTimer.Enabled = false;
                    LogInfo TestFlag = TestLogFlag.Where(x => x.Message.Contains("Error")).FirstOrDefault();
                    if (TestFlag != null)
                    {
                        TestLogInfos.Add(new LogInfo()
                        {
                            DateTime = System.DateTime.Now,
                            Message = "Status:Error"
                        });
                    }
                    else TestLogInfos.Add(new LogInfo()
                    {
                        DateTime = System.DateTime.Now,
                        Message = "Status:OK"
                    });
                }
                else
                {
                    var Item = TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).FirstOrDefault();
                    Item.TestStatus = "已发送";
                    // The sleeps between "+++" and the command give the tag time to enter command
                    // mode; both block the dispatcher thread.
                    Thread.Sleep(200);

                    //发送对应的指令
                    string StrSendData = "+++";
                    ExcuteSendData(StrSendData);
                    Thread.Sleep(100);
                    StrSendData = Item.TestMessage;
                    ExcuteSendData(StrSendData);
                }
            }));
        }
        /// <summary>
        /// 执行发送数据
        /// </summary>
        /// <param name="StrSendData">发送的消息</param>
        private void ExcuteSendData(string StrSendData)
        {
            //首先判断是否连接
            if (IsSerialPortOpen())
            {
                // Every command ends in CR LF and is encoded as ASCII, so any non-ASCII character
                // in SnCode or IdCode goes out as '?'. With the port closed, the command is
                // dropped without any log entry.
                Byte[] bSendData = Encoding.ASCII.GetBytes(StrSendData + "\r\n");
                serialPort.Write(bSendData, 0, bSendData.Length);
                LogInfos.Add(new LogInfo()
                {
                    DateTime = System.DateTime.Now,
                    Message = "发送数据:" + StrSendData
                });
            }

        }



        /// <summary>
        /// 判断串口是否已打开
        /// </summary>
        public bool IsSerialPortOpen()
        {
            // Null-safe check used before every command write and before opening the firmware
            // picker.
            if (serialPort != null && serialPort.IsOpen) { return true; }
            else return false;
        }
        /// <summary>
        /// 打开/关闭串口命令
        /// </summary>
        public ICommand OpenCloseSerialPortCommand
        {
            get => new DelegateCommand(() => { ExcuteOpenAndClose(); });
        }

        /// <summary>
        /// 打开关闭串口
        /// </summary>
        private void ExcuteOpenAndClose()
        {
            //判断打开关闭
            if (IsOpenCloseSerialPortBtnChecked)
            {
                // Runs with the toggle already switched: checked means open a new port on the
                // selected name and baud rate, unchecked means close. The log message reads the
                // name and rate from the port object itself.
                if (!InitIniData())
                {
                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "建立串口连接失败" });
                }
                else LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "串口:" + serialPort.PortName + "已连接,波特率:" + serialPort.BaudRate.ToString() });

            }
            else
            {
                // A successful close also flushes and closes an open run log, so a run cut short
                // still keeps the lines written so far, and Start is enabled again.
                if (!CloseSerialPort())
                {
                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "关闭串口连接失败" });
                }
                else
                {
                    if (wr != null)
                    {
                        wr.Flush();
                        wr.Close();
                    }
                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "串口:" + serialPort.PortName + "已关闭" });
                    //启用按钮
                    BoolBeginTestIsEnabled = true;
                }
            }
        }
        #region 串口其他函数
        /// <summary>
        /// 关闭串口
        /// </summary>
        /// <returns>是否关闭成功</returns>
        private bool CloseSerialPort()
        {
            try
            {
                // Any exception from Close, including a null serialPort when no port was ever
                // opened, is turned into false.
                serialPort.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// 初始化SerialPort对象
        /// </summary>
        private bool InitIniData()
        {
            // Builds a fresh 8-N-1 port with one-second read and write timeouts and
            // Serial_Received as its receive handler. It is used when the user opens the port and
            // again after an upgrade ends.
            serialPort = new SerialPort();
            serialPort.PortName = SelectedComName;
            serialPort.BaudRate = SelectedSelfBaudRate;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.ReadTimeout = 1000;
            serialPort.WriteTimeout = 1000;
            // A threshold of 1 raises DataReceived as soon as any byte is buffered, so one reply
            // may arrive over several events.
            serialPort.ReceivedBytesThreshold = 1;
            serialPort.RtsEnable = false;
            serialPort.DataReceived += Serial_Received;
            try
            {
                //打开串口
                serialPort.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 初始化升级用SerialPort对象
        /// </summary>
        private bool InitUpdateData(string portName)
        {
            // Same settings as InitIniData, but on the given port, and received data goes to the
            // current otaUart's handler, so otaUart must be assigned before this is called, as
            // Upload does.
            serialPort = new SerialPort();
            serialPort.PortName = portName;
            serialPort.BaudRate = SelectedSelfBaudRate;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.ReadTimeout = 1000;
            serialPort.WriteTimeout = 1000;
            serialPort.ReceivedBytesThreshold = 1;
            serialPort.RtsEnable = false;
            serialPort.DataReceived += otaUart._sp_DataReceived;
            try
            {
                //打开串口
                serialPort.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// 界面显示串口接收的消息
        /// </summary>
        /// <param name="Flag"></param>
        /// <param name="StrTip"></param>
        /// <param name="s"></param>
        private void ShowMessageTestLogInfo(bool Flag, string StrTip, string s)
        {
            // Three formats. With Flag set and an empty StrTip the text is logged as it is, used
            // for headers and the final status. With Flag set and a tip the line is
            // "[OK]tip:value", and with Flag cleared it is "[ERROR]tip:value"; for example, a
            // failing charge voltage of 5.5V logs "[ERROR]Charge_vol:5.5V". Each line goes to the
            // panel, the file and TestLogFlag.
            if (Flag)
            {
                if (string.IsNullOrEmpty(StrTip))
                {
                    string str = s;
                    TestLogInfos.Add(new LogInfo()
                    {
                        DateTime = DateTime.Now,
                        Message = str
                    });
                    // wr must be open here, so this method is only valid between ExcuteBeginTest
                    // and the end of the queue.
                    wr.WriteLine(str);
                    TestLogFlag.Add(new LogInfo()
                    {
                        DateTime = DateTime.Now,
                        Message = str
                    });
                }
                else
                {
                    string str = "[OK]" + StrTip + ":" + s;
                    TestLogInfos.Add(new LogInfo()
                    {
                        DateTime = DateTime.Now,
                        Message = str
                    });
                    wr.WriteLine(str);
                    TestLogFlag.Add(new LogInfo()
                    {
                        DateTime = DateTime.Now,
                        Message = str
                    });
                }
            }
            else
            {
                string str = "[ERROR]" + StrTip + ":" + s;
                TestLogInfos.Add(new LogInfo()
                {
                    DateTime = DateTime.Now,
                    Message = str
                });
                wr.WriteLine(str);
                TestLogFlag.Add(new LogInfo()
                {
                    DateTime = DateTime.Now,
                    Message = str
                });
            }
            // Each logged line lets the panel repaint and then waits one second, so a reply
            // carrying three values holds the UI thread for about three seconds.
            DoEvents();
        }
        public void DoEvents()
        {
            // The frame ends when a Background-priority callback runs, which happens only after
            // pending higher-priority work such as rendering, so the nested PushFrame returns once
            // the screen is up to date.
            DispatcherFrame frame = new DispatcherFrame();
            // DispatcherPriority设置为Background是为了等上面的界面处理完
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate (object f) { ((DispatcherFrame)f).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
            // The extra one-second sleep comes after the nested frame and blocks the calling
            // thread, which is the UI thread for every caller in this class.
            Thread.Sleep(1000);
        }


        private void ExcuteUpdateSendData()
        {
            //首先判断是否连接
            if (IsSerialPortOpen())
            {
                // Sends one packet per call: the first UpdateData still in "未发送". It updates the
                // progress first, marks the packet "待发送" and writes it. The call returns without
                // effect when the port is closed or nothing is left to send.
                UpdateData firstData = UpdateDataList.Where(x => x.SendFlag.Equals("未发送")).FirstOrDefault();
                if (firstData == null)
                {
                    return;
                }
                // Progress is the share of packets already in "已发送", rounded to two decimals and
                // scaled. With 3 of 8 sent, 0.375 rounds to 0.38, and the bar shows 38.
                double sentCount = UpdateDataList.Where(x => x.SendFlag.Equals("已发送")).ToList().Count;
                double totalCount = UpdateDataList.Count;
                double result = Math.Round((float)sentCount / totalCount, 2) * 100;
                ProgressBarValue = (int)result;
                DoEvents();
                byte[] bSendData = firstData.BarraySendData;
                firstData.SendFlag = "待发送";
                try
                {
                    // A failed write is treated as a lost device: the bar is hidden, an error box
                    // shown, the timeout timer stopped and the mask removed. The packet stays
                    // "待发送".
                    serialPort.Write(bSendData, 0, bSendData.Length);

                }
                catch (Exception)
                {
                    ProgressBarVisibility = "Collapsed";
                    DoEvents();
                    MessageBox.Show("设备已断开，升级失败");
                    TimeOutCheckTimer.Enabled = false;
                    //关闭遮罩
                    eventBus.Mask(false, "");
                    DoEvents();
                    return;
                }
                Thread.Sleep(150);

                // The log shows each byte in decimal followed by a space; for example 0x01 0xFF
                // becomes "1 255 ".
                string StrData = string.Empty;
                foreach (var item in bSendData)
                {
                    StrData += item.ToString();
                    StrData += " ";
                }
                LogInfos.Add(new LogInfo()
                {
                    DateTime = System.DateTime.Now,
                    Message = "待发送:" + StrData + "\r\n"
                });

            }
        }
        /// <summary>
        /// 处理串口接收到的数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Serial_Received(object sender, SerialDataReceivedEventArgs e)
        {
            // Raised on a SerialPort worker thread, so all reading and parsing runs inside a
            // dispatcher Invoke. In the parsing part, each recognised reply line logs its values
            // and moves the pending queue entry to "已发送" before asking UpdateSendData for the next
            // command.
            byte[] receivedData = new byte[0];
            string StrData = string.Empty;
            int readByteNum = 0;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Reads whatever is buffered, as ASCII text, until the accumulated text holds a
                // CRLF; a chunk containing NUL, or exactly "EXIT", ends the loop early. With nothing
                // left to read, a partial line stays in StrReceiveData for the next event.
                do
                {
                    readByteNum = serialPort.BytesToRead;
                    if (readByteNum == 0) return;
                    //读取数据转化为byte数组
                    receivedData = new byte[serialPort.BytesToRead];
                    serialPort.Read(receivedData, 0, receivedData.Length);
                    StrData = Encoding.ASCII.GetString(receivedData);
                    if (StrData.Contains("\0") || StrData.Equals("EXIT")) break;
                    StrReceiveData += StrData;
                } while (!StrReceiveData.Contains("\r\n"));
                LogInfos.Add(new LogInfo()
                {
                    DateTime = DateTime.Now,
                    Message = "接收数据:" + StrReceiveData
                });

                var PendingItem = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                if (StrReceiveData.Contains("AT MODE OK") && PendingItem != null)
                {
                    PendingItem.TestStatus = "已发送";
                    UpdateSendData();
                }
                StrData = StrReceiveData.Replace("AT MODE OK\r\n ", "");
                StrReceiveData = string.Empty;
                // The traffic list is not trimmed item by item; at 100 entries it is emptied
                // completely.
                if (LogInfos.Count >= 100)
                    LogInfos.Clear();
                // Byte 6 anywhere turns the whole text into "ACK". Byte 21 without byte 24 turns
                // it into "NAK". One trailing CR LF is then removed.
                if (!string.IsNullOrEmpty(StrData))
                {
                    if (StrData.Contains((char)6)) StrData = "ACK";
                    if (StrData.Contains((char)21) && !StrData.Contains((char)24)) StrData = "NAK";
                    if (StrData.Length >= 2 && StrData.Substring(StrData.Length - 2, 2).Equals("\r\n"))
                        StrData = StrData.Substring(0, StrData.Length - 2);
                }
                // One segment per CRLF-ended line, so the exact Equals("OK") and Equals("ERR") tests
                // also match a line that follows another.
                string[] strSplit = StrData.Split("\r\n");
                string StrParams = string.Empty;

                // Branches are independent ifs, so one line can trigger several branches. Each
                // branch that advances the queue assumes a pending entry exists, except the SNID=,
                // MACID=, OK and ERR branches, which check first.
                for (int i = 0; i < strSplit.Length; i++)
                {
                    // A charge reply starts a new block in the log: a timestamp line and an ID
                    // header line come first, then each comma-separated name=value pair is
                    // checked. A line such as "Charge_vol=5.01V,Charge_cur=300mA" tests 5.01
                    // against the voltage window and 300 against the current window.
                    if (strSplit[i].Contains("Charge_vol"))
                    {
                        ShowMessageTestLogInfo(true, "", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        ShowMessageTestLogInfo(true, "", "*******************ID:" + IdCode + "******************");
                        string[] strSplitTest = strSplit[i].Split(',');
                        foreach (string item in strSplitTest)
                        {
                            string[] StrParamNames = item.Split('=');
                            if (StrParamNames[0].Equals("LED"))
                            {
                                if (StrParamNames[1].Equals("OK"))
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }
                            }
                            if (StrParamNames[0].Equals("Charge_vol"))
                            {
                                // The unit suffix is stripped before parsing, using the current
                                // culture. Replace is case-sensitive, so "5.0v" would not lose its
                                // unit and double.Parse would throw.
                                double ChargeParams = double.Parse(StrParamNames[1].Replace("V", ""));
                                if (ChargeParams >= Charge_volLow && ChargeParams <= Charge_volHigh)
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }
                            }
                            if (StrParamNames[0].Equals("Charge_cur"))
                            {
                                double ChargeParams = double.Parse(StrParamNames[1].Replace("mA", ""));
                                if (ChargeParams >= Charge_curLow && ChargeParams <= Charge_curHigh)
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }
                            }
                        }
                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        // Advancing here sends the next queued command before the remaining
                        // segments of this same reply are examined.
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }


                    // The tag's reply overwrites IdCode, so the SaveCommand and AndOneCommand that
                    // follow work from the value the tag reports.
                    if (strSplit[i].Contains("MACID="))
                    {
                        StrData = strSplit[i].Split('=')[1];
                        IdCode = StrData;
                        //修改状态
                        if (TestContentInfos != null)
                        {
                            var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }
                    // The text after the first '=' replaces SnCode and is logged as FreqLevel.
                    // Split('=')[1] drops anything after a second '='.
                    if (strSplit[i].Contains("FreqLevel="))
                    {
                        StrData = strSplit[i].Split('=')[1];
                        SnCode = StrData;
                        //保存参数
                        ShowMessageTestLogInfo(true, "FreqLevel", StrData);
                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // Battery values are logged as OK without any range check. Any pair not named
                    // Bat_vol is logged under the label Bat_rate.
                    if (strSplit[i].Contains("Bat_vol=") && strSplit[i].Contains("Bat_rate="))
                    {
                        string[] strSplitTest = strSplit[i].Split(',');
                        foreach (string item in strSplitTest)
                        {
                            string[] StrParamNames = item.Split('=');
                            if (StrParamNames[0].Equals("Bat_vol"))
                            {
                                ShowMessageTestLogInfo(true, "Bat_vol", StrParamNames[1]);
                            }
                            else
                            {

                                ShowMessageTestLogInfo(true, "Bat_rate", StrParamNames[1]);
                            }
                        }

                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // Outside a test run (TestContentInfos null) the reply only updates SnCode.
                    // During a run it is also logged and advances the queue.
                    if (strSplit[i].Contains("SNID="))
                    {
                        StrData = strSplit[i].Split('=')[1];
                        SnCode = StrData;
                        if (TestContentInfos != null)
                        {
                            //保存参数
                            ShowMessageTestLogInfo(true, "SNID", StrData);
                            //修改状态
                            var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }
                    // The work mode is logged as reported, without validation, and the queue
                    // advances.
                    if (strSplit[i].Contains("WORKMODE="))
                    {
                        StrData = strSplit[i].Split('=')[1];
                        ShowMessageTestLogInfo(true, "WORKMODE", StrData);
                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // Discharge voltage and current are checked against their windows after "V"
                    // and "mA" are stripped. Pairs with other names are ignored.
                    if (strSplit[i].Contains("Discharge_vol") && strSplit[i].Contains("Discharge_cur="))
                    {
                        string[] strSplitTest = strSplit[i].Split(',');
                        foreach (string item in strSplitTest)
                        {
                            string[] StrParamNames = item.Split('=');
                            if (StrParamNames[0].Equals("Discharge_vol"))
                            {
                                double Dischargeress = double.Parse(StrParamNames[1].Replace("V", ""));
                                if (Dischargeress >= DisCharge_volLow && Dischargeress <= DisCharge_volHigh)
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }

                            }
                            if (StrParamNames[0].Equals("Discharge_cur"))
                            {
                                double Dischargeress = double.Parse(StrParamNames[1].Replace("mA", ""));
                                if (Dischargeress >= Discharge_curLow && Dischargeress <= Discharge_curHigh)
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }
                            }
                        }


                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // Ranging replies carry a distance in "cm" and an RSSI in "dbm"; both are
                    // checked inclusively. With an RSSI window of −75 to −65, "RSSI=-70dbm"
                    // passes.
                    if (strSplit[i].Contains("Distance") && strSplit[i].Contains("RSSI"))
                    {
                        string[] strSplitTest = strSplit[i].Split(',');
                        foreach (string item in strSplitTest)
                        {
                            string[] StrParamNames = item.Split('=');
                            if (StrParamNames[0].Equals("Distance"))
                            {
                                double Distanceress = double.Parse(StrParamNames[1].Replace("cm", ""));
                                if (Distanceress >= DistanceLow && Distanceress <= DistanceHigh)
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }
                            }
                            if (StrParamNames[0].Equals("RSSI"))
                            {
                                double RSSIress = double.Parse(StrParamNames[1].Replace("dbm", ""));
                                if (RSSIress >= RSSILow && RSSIress <= RSSIHigh)
                                {
                                    ShowMessageTestLogInfo(true, StrParamNames[0], StrParamNames[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, StrParamNames[0], StrParamNames[1]);
                                }
                            }
                        }


                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // The whole line is logged under the label PANID without any check.
                    if (strSplit[i].Contains("tag=") && strSplit[i].Contains("anchor="))
                    {
                        StrData = strSplit[i];
                        //保存参数
                        ShowMessageTestLogInfo(true, "PANID", StrData);
                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // The value after the first '=' loses its "g" suffix and is tested against the
                    // acceleration window. The original text, including the unit, is what gets
                    // logged.
                    if (strSplit[i].Contains("Acceleration="))
                    {
                        StrData = strSplit[i].Split('=')[1];
                        double Accelerationss = double.Parse(StrData.Replace("g", ""));
                        //保存参数
                        if (Accelerationss >= AccelerationLow && Accelerationss <= AccelerationHigh)
                        {
                            ShowMessageTestLogInfo(true, "Acceleration", StrData);
                        }
                        else
                        {
                            ShowMessageTestLogInfo(false, "Acceleration", StrData);
                        }

                        //修改状态
                        var Item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // Logs a waiting notice only; the pending command stays pending until a later
                    // OK or ERR arrives.
                    if (strSplit[i].Contains("LATER"))
                    {
                        ShowMessageTestLogInfo(true, "", "等待按键........");
                    }
                    // A bare OK closes the pending command. For the buzzer and the vibrator the
                    // operator confirms through the dialog, and the answer decides OK or ERROR. SN
                    // and ID writes and the ID read-back are not logged. Any other command is
                    // logged as passed.
                    if (strSplit[i].Equals("OK"))
                    {
                        StrData = strSplit[i].ToString();
                        var Item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        // With nothing pending, return leaves the whole dispatcher action, so any
                        // segments after this one in the same reply are not processed.
                        if (Item == null) return;
                        // The dialog callback records the operator's answer, and the queue
                        // advances afterwards at the end of this branch. An unconfirmed beep is
                        // therefore logged as "[ERROR]BUZZER:OK".
                        if (Item.TestMessage.Contains("BUZZER"))
                        {
                            var dialogParameters = new DialogParameters();
                            dialogParameters.Add("Title", "提示");
                            dialogParameters.Add("Message", "蜂鸣器响了吗？");
                            dialogParameters.Add("Brush", Brushes.Red);
                            _dialogService.ShowDialog("Dialog", dialogParameters, callback =>
                            {
                                if (callback.Result == ButtonResult.OK)
                                {
                                    ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), StrData);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), StrData);
                                }
                            });
                        }
                        else if (Item.TestMessage.Contains("VIBRATOR"))
                        {
                            var dialogParameters = new DialogParameters();
                            dialogParameters.Add("Title", "提示");
                            dialogParameters.Add("Message", "振动器振了吗？");
                            dialogParameters.Add("Brush", Brushes.Red);
                            _dialogService.ShowDialog("Dialog", dialogParameters, callback =>
                            {
                                if (callback.Result == ButtonResult.OK)
                                {
                                    ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), StrData);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), StrData);
                                }
                            });
                        }
                        else if (!Item.TestMessage.Contains("AT+SNID=")
                            && !Item.TestMessage.Contains("AT+MACID=")
                            && !Item.TestMessage.Contains("AT+MACID?"))
                        {
                            //保存参数
                            ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), StrData);
                        }
                        //修改状态
                        Item.TestStatus = "已发送";
                        // Every OK moves to the next command, including after an operator's
                        // negative answer.
                        UpdateSendData();
                    }
                    // An ERR reply fails the pending command, with two exceptions. For AT+KEY the
                    // operator decides whether to give up or retry. A rejected SN or ID write
                    // advances without any log entry.
                    if (strSplit[i].Equals("ERR"))
                    {
                        StrData = strSplit[i].ToString();
                        var Item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        if (Item == null) return;
                        // OK in this dialog means the operator did press the key: the test is
                        // logged as failed and the run moves on. Any other answer resends AT+KEY
                        // and leaves it pending.
                        if (Item.TestMessage.Equals("AT+KEY"))
                        {
                            var dialogParameters = new DialogParameters();
                            dialogParameters.Add("Title", "提示");
                            dialogParameters.Add("Message", "按键是否被按下？");
                            dialogParameters.Add("Brush", Brushes.Red);
                            _dialogService.ShowDialog("Dialog", dialogParameters, callback =>
                            {
                                if (callback.Result == ButtonResult.OK)
                                {
                                    ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), StrData);
                                    Item.TestStatus = "已发送";
                                    UpdateSendData();
                                }
                                else
                                {
                                    // The retry keeps the entry in "待发送", so the next OK or ERR
                                    // reply is matched against the same key test.
                                    Thread.Sleep(100);
                                    string StrSendData = Item.TestMessage;
                                    ExcuteSendData(StrSendData);
                                }
                            });
                        }
                        else if (Item.TestMessage.Contains("AT+SNID="))
                        {
                            // A write rejected by the tag is not counted as a failure: no
                            // "[ERROR]" line is added, so it does not affect the final status.
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                        else if (Item.TestMessage.Contains("AT+MACID="))
                        {
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                        else
                        {
                            //保存参数
                            ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), StrData);
                            //修改状态
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }
                }
            }));

        }

        /// <summary>
        /// Ends the packet upgrade: removes the mask, shows a full bar long enough to repaint,
        /// hides the bar, reports completion and stops the timeout timer.
        /// </summary>
        private void FinishUpdate()
        {
            //关闭遮罩
            eventBus.Mask(false, "");
            ProgressBarValue = 100;
            DoEvents();
            ProgressBarVisibility = "Collapsed";
            MessageBox.Show("升级完成");
            TimeOutCheckTimer.Enabled = false;
        }
    }
}
