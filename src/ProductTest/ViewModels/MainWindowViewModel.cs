/*
 * Drives a production-test station for a tag device over a serial port, as a Prism view model
 * behind a WPF window. Test commands, pass windows built from AppSettings, and the device's text
 * replies all meet in Serial_Received, which parses each reply line, logs pass or fail through
 * ShowMessageTestLogInfo, marks the pending command done and calls UpdateSendData to send the next
 * one. A firmware upgrade is built in full into UpdateDataList by UpdateFw, then sent one frame
 * per device acknowledgement, with a one-second timer that aborts after 60 silent seconds. The
 * port must be opened with OpenCloseSerialPortCommand before anything is sent, and results can
 * only be logged after ExcuteBeginTest has opened the log writer.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using UsbDemo.Entitiy;
using UsbDemo.Tools;
using System.Windows.Media;
using Prism.Services.Dialogs;
using System.Configuration;
using Microsoft.Extensions.Configuration;

namespace ProductTest.ViewModels
{
    /// <summary>
    /// State shared by commands, the timer and the serial callback is touched on the WPF dispatcher
    /// thread: timer and serial callbacks marshal through Application.Current.Dispatcher.Invoke, so
    /// handlers run one at a time, and any Thread.Sleep or DoEvents inside them stalls the window
    /// for its duration.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Time of the last serial read, or of the upgrade start; TimerOutChecker measures the
        /// 60-second limit from it, so every received chunk pushes the upgrade deadline back.
        /// </summary>
        DateTime LastDateTime = DateTime.Now;
        #region 自动获取控件
        /// <summary>
        /// Built in the constructor with a 1000 ms interval but left disabled until UpdateFwCommand
        /// enables it; finishing, timing out, a failed write and a refused transfer each disable it
        /// again.
        /// </summary>
        private System.Timers.Timer TimeOutCheckTimer; //定时检查升级超时
        /// <summary>
        /// Only referenced in AssembleTestTimerSendCommand, which disables it once no unsent
        /// command remains.
        /// </summary>
        private System.Timers.Timer TestTimer; //定时发送测试指令
        #endregion
        #region 初始化数据
        /// <summary>
        /// The constructor replaces this default with the same text plus the entry assembly's
        /// version number.
        /// </summary>
        string _title = "产测上位机";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        //发送数据
        private SerialPort serialPort;
        /// <summary>
        /// Accumulates received text across DataReceived events until a line ending or a control
        /// byte ends the frame; Serial_Received empties it after each complete frame, so a partial
        /// reply survives until the next event adds to it.
        /// </summary>
        string StrReceiveData = string.Empty;

        /// <summary>
        /// Prism dialog service used to show the view registered as "Dialog"; callers treat
        /// ButtonResult.OK as the operator's yes.
        /// </summary>
        private readonly IDialogService _dialogService;


        
        #region DataGrid绑定
        //串口号下拉列表
        private ObservableCollection<string> _ComList;
        /// <summary>
        /// Filled from SerialPortHelper.GetLocalComList in the constructor and again by
        /// RefreshComPortCommand; each refresh replaces the whole collection rather than editing
        /// it.
        /// </summary>
        public ObservableCollection<string> ComList
        {
            get { return _ComList; }
            set { SetProperty(ref _ComList, value); }
        }
        #endregion
        /// <summary>
        /// _TestLogInfos holds the formatted test results shown to the operator, _TestLogFlag is a
        /// per-run copy of the same lines that UpdateSendData scans for "ERROR" to decide the final
        /// verdict, and _LogInfos is the raw send and receive traffic log.
        /// </summary>
        ObservableCollection<LogInfo> _TestLogInfos = new ObservableCollection<LogInfo>();
        ObservableCollection<LogInfo> _TestLogFlag = new ObservableCollection<LogInfo>();

        ObservableCollection<LogInfo> _LogInfos = new ObservableCollection<LogInfo>();
        public ObservableCollection<LogInfo> TestLogInfos
        {
            get
            {
                return _TestLogInfos;
            }
            set { SetProperty(ref _TestLogInfos, value); }
        }
        /// <summary>
        /// ExcuteBeginTest replaces this with an empty collection at each run, so the final OK or
        /// ERROR verdict reflects only the current run's lines.
        /// </summary>
        public ObservableCollection<LogInfo> TestLogFlag
        {
            get
            {
                return _TestLogFlag;
            }
            set { SetProperty(ref _TestLogFlag, value); }
        }
        /// <summary>
        /// Serial_Received clears it once it holds 100 or more entries, so the traffic log stays
        /// bounded while data flows.
        /// </summary>
        public ObservableCollection<LogInfo> LogInfos
        {
            get
            {
                return _LogInfos;
            }
            set { SetProperty(ref _LogInfos, value); }
        }
        //发送框复选判断
        bool _BoolBeginTestIsEnabled = true;
        /// <summary>
        /// Set false when ExcuteBeginTest starts a sequence; set true again when UpdateSendData
        /// finds no unsent command left, or when the port is closed.
        /// </summary>
        public bool BoolBeginTestIsEnabled
        {
            get { return _BoolBeginTestIsEnabled; }
            set { SetProperty(ref _BoolBeginTestIsEnabled, value); }
        }

        //发送内容输入框
        ObservableCollection<TestContentModel> _TestContentInfos = new ObservableCollection<TestContentModel>();
        /// <summary>
        /// The ordered test script; each item's TestStatus moves from 未发送 (not sent) to 待发送
        /// (pending) when UpdateSendData sends it, then to 已发送 (done) when its reply is parsed.
        /// ReadIdCodeCommand and ReadSnCodeCommand set it to null, which the reply branches that
        /// null-check it treat as no script running.
        /// </summary>
        public ObservableCollection<TestContentModel> TestContentInfos
        {
            get { return _TestContentInfos; }
            set { SetProperty(ref _TestContentInfos, value); }
        }
        private IConfiguration _configuration;

        #region 年限
        /// <summary>
        /// Pass window for the charge-voltage reading, computed in ExcuteBeginTest as Charge_vol
        /// plus and minus Charge_volError; both bounds stay 0 until a test run starts.
        /// </summary>
        double Charge_volHigh = 0;
        double Charge_volLow = 0;



        #region 电池
        string _Charge_vol = string.Empty;
        public string Charge_vol
        {
            get { return _Charge_vol; }
            set { SetProperty(ref _Charge_vol, value); }
        }
        string _Charge_volError = string.Empty;
        public string Charge_volError
        {
            get { return _Charge_volError; }
            set { SetProperty(ref _Charge_volError, value); }
        }
        /// <summary>
        /// Pass window for the charge-current reply, which Serial_Received compares after removing
        /// "mA".
        /// </summary>
        double Charge_curHigh = 0;
        double Charge_curLow = 0;


        #endregion
        #region 充电
        string _Charge_cur = string.Empty;
        public string Charge_cur
        {
            get { return _Charge_cur; }
            set { SetProperty(ref _Charge_cur, value); }
        }
        string _Charge_curError = string.Empty;
        public string Charge_curError
        {
            get { return _Charge_curError; }
            set { SetProperty(ref _Charge_curError, value); }
        }
        #endregion
        #region 系统电压
        /// <summary>
        /// Pass window for the reply key Discharge_vol (note the lower-case c in the reply),
        /// compared after removing "V".
        /// </summary>
        double DisCharge_volHigh = 0;
        double DisCharge_volLow = 0;
        string _DisCharge_vol = string.Empty;
        public string DisCharge_vol
        {
            get { return _DisCharge_vol; }
            set { SetProperty(ref _DisCharge_vol, value); }
        }
        string _DisCharge_volError = string.Empty;
        public string DisCharge_volError
        {
            get { return _DisCharge_volError; }
            set { SetProperty(ref _DisCharge_volError, value); }
        }
        #endregion

        #region 静态电流
        /// <summary>
        /// Pass window for the reply key Discharge_cur, compared after removing "mA".
        /// </summary>
        double Discharge_curHigh = 0;
        double Discharge_curLow = 0;
        string _Discharge_cur = string.Empty;
        public string Discharge_cur
        {
            get { return _Discharge_cur; }
            set { SetProperty(ref _Discharge_cur, value); }
        }
        string _Discharge_curError = string.Empty;
        public string Discharge_curError
        {
            get { return _Discharge_curError; }
            set { SetProperty(ref _Discharge_curError, value); }
        }
        #endregion

        #region 电池电压
        /// <summary>
        /// Bounds computed at test start from Bat_vol and Bat_volError, the same way as the other
        /// windows.
        /// </summary>
        double Bat_volHigh = 0;
        double Bat_volLow = 0;
        string _Bat_vol = string.Empty;
        public string Bat_vol
        {
            get { return _Bat_vol; }
            set { SetProperty(ref _Bat_vol, value); }
        }
        string _Bat_volError = string.Empty;
        public string Bat_volError
        {
            get { return _Bat_volError; }
            set { SetProperty(ref _Bat_volError, value); }
        }

        #endregion

        #region 加速度传感器
        /// <summary>
        /// Pass window for the Acceleration= reply, compared after removing "g", e.g. "0.98g" is
        /// tested as 0.98.
        /// </summary>
        double AccelerationHigh = 0;
        double AccelerationLow = 0;
        string _Acceleration = string.Empty;
        public string Acceleration
        {
            get { return _Acceleration; }
            set { SetProperty(ref _Acceleration, value); }
        }
        string _AccelerationError = string.Empty;
        public string AccelerationError
        {
            get { return _AccelerationError; }
            set { SetProperty(ref _AccelerationError, value); }
        }
        #endregion

        #region 测距
        /// <summary>
        /// Pass window for the Distance reply, compared after removing "cm".
        /// </summary>
        double DistanceHigh = 0;
        double DistanceLow = 0;
        string _Distance = string.Empty;
        public string Distance
        {
            get { return _Distance; }
            set { SetProperty(ref _Distance, value); }
        }
        string _DistanceError = string.Empty;
        public string DistanceError
        {
            get { return _DistanceError; }
            set { SetProperty(ref _DistanceError, value); }
        }
        #endregion


        #region RSSI距离
        /// <summary>
        /// RSSI is the only limit allowed a minus sign (SaveConfig validates it with
        /// IsPosOrNegNumber), so e.g. RSSI "-65" with error "5" gives a window of -70 to -60,
        /// compared with the reply value after "dbm" is removed.
        /// </summary>
        double RSSIHigh = 0;
        double RSSILow = 0;
        string _RSSI = string.Empty;
        public string RSSI
        {
            get { return _RSSI; }
            set { SetProperty(ref _RSSI, value); }
        }
        string _RSSIError = string.Empty;
        public string RSSIError
        {
            get { return _RSSIError; }
            set { SetProperty(ref _RSSIError, value); }
        }
        #endregion

        #endregion
        //波特率
        private ObservableCollection<int> _BaudRateList;
        /// <summary>
        /// Filled from SerialPortHelper.GetLocalBandRateList in the constructor; its first entry
        /// becomes SelectedBaudRate.
        /// </summary>
        public ObservableCollection<int> BaudRateList
        {
            get { return _BaudRateList; }
            set { SetProperty(ref _BaudRateList, value); }
        }


        #region 数据查询
        FileStream fs;
        StreamWriter wr;
        public ObservableCollection<UsbDemo.Entitiy.Unique> _QuaryInfos;
        /// <summary>
        /// Rows returned by the HTTP query in ExcuteQuaryDataInfos; the grid shows whatever
        /// collection is assigned here.
        /// </summary>
        public ObservableCollection<UsbDemo.Entitiy.Unique> QuaryInfos
        {
            get { return _QuaryInfos; }
            // Raises the change notification by name only when a different collection instance is
            // assigned; adding rows to the current one relies on the collection's own
            // notifications.
            set
            {
                if (_QuaryInfos != value)
                {
                    _QuaryInfos = value;
                    RaisePropertyChanged("QuaryInfos");
                }

            }
        }
        #endregion
        int progressBarValue;
        /// <summary>
        /// Percent 0 to 100: ExcuteUpdateSendData sets it from the share of frames already
        /// acknowledged, and FinishUpdate forces it to 100. The setter raises a notification even
        /// when the value is unchanged.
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
        //波特率选择


        int _SelectedBandRateIndex = 9;
        public int SelectedBandRateIndex
        {
            get { return _SelectedBandRateIndex; }
            set { SetProperty(ref _SelectedBandRateIndex, value); }
        }
        //串口选择

        int _SelectedComNameIndex = 1;
        /// <summary>
        /// ExcuteRefreshComPort resets it to 0 whenever the refreshed port list is non-empty.
        /// </summary>
        public int SelectedComNameIndex
        {
            get { return _SelectedComNameIndex; }
            set { SetProperty(ref _SelectedComNameIndex, value); }
        }
      

        #endregion
        #region 输入框绑定
        //输入框ID
        string _IdCodeInput;
        /// <summary>
        /// Filter values sent as SnCodeInput and IdCodeInput by QuaryDataInfoCommand; either may be
        /// null or empty and is serialized as is.
        /// </summary>
        public string IdCodeInput
        {
            get { return _IdCodeInput; }
            set { SetProperty(ref _IdCodeInput, value); }
        }
        //输入框ID
        string _SnCodeInput;
        public string SnCodeInput
        {
            get { return _SnCodeInput; }
            set { SetProperty(ref _SnCodeInput, value); }
        }
        //绑定IdCode
        string _IdCode;
        /// <summary>
        /// Starts at "20400000"; AndOneCommand increments it as an integer, SaveCommand and the
        /// test script write it to the device with AT+MACID=, and a MACID= reply from the device
        /// overwrites it.
        /// </summary>
        public string IdCode
        {
            get { return _IdCode; }
            set { SetProperty(ref _IdCode, value); }
        }
        //绑定SnCode
        string _SnCode;
        /// <summary>
        /// Built in the constructor; AndOneCommand increments its last four characters, SaveCommand
        /// and the test script write it with AT+SNID=, and FreqLevel= or SNID= replies overwrite it
        /// with the device's value.
        /// </summary>
        public string SnCode
        {
            get { return _SnCode; }
            set { SetProperty(ref _SnCode, value); }
        }
        //绑定SnCode
        string _SelectedComName;
        /// <summary>
        /// Port name InitIniData opens; set to the first listed port in the constructor and left
        /// null when no ports are found.
        /// </summary>
        public string SelectedComName
        {
            get { return _SelectedComName; }
            set { SetProperty(ref _SelectedComName, value); }
        }
        //绑定SnCode
        int _SelectedBaudRate;
        public int SelectedBaudRate
        {
            get { return _SelectedBaudRate; }
            set { SetProperty(ref _SelectedBaudRate, value); }
        }

        //打开关闭串口按钮
        bool _IsOpenCloseSerialPortBtnChecked;
        /// <summary>
        /// Bound to the open and close toggle; ExcuteOpenAndClose reads the already-toggled value,
        /// so true means the port should be opened now and false means it should be closed.
        /// </summary>
        public bool IsOpenCloseSerialPortBtnChecked
        {
            get { return _IsOpenCloseSerialPortBtnChecked; }
            set { SetProperty(ref _IsOpenCloseSerialPortBtnChecked, value); }
        }
        #endregion
        #region 升级界面

        //升级文件集合

        ObservableCollection<UpdateData> _UpdateDataList;
        /// <summary>
        /// Every frame of one upgrade, built up front by UpdateFw. Each frame's SendFlag moves from
        /// 未发送 to 待发送 when it is written and to 已发送 when it is acknowledged; a refused transfer
        /// blanks every flag, so no later ACK, NAK or send finds a frame to act on.
        /// </summary>
        public ObservableCollection<UpdateData> UpdateDataList
        {
            get { return _UpdateDataList; }
            set { SetProperty(ref _UpdateDataList, value); }

        }

        //升级文件路径
        string _FwFileName;
        /// <summary>
        /// Full path with a line break inserted at its middle for display; UpdateFw removes the
        /// break before opening the file, and an empty value makes UpdateFwCommand stop with a
        /// prompt.
        /// </summary>
        public string FwFileName
        {
            get { return _FwFileName; }
            set { SetProperty(ref _FwFileName, value); }

        }
        //升级文件路径
        string _ProgressBarVisibility = "Collapsed";
        /// <summary>
        /// Holds "Visible" only while an upgrade is in progress; finishing, timing out, a failed
        /// write and a refused transfer each set it back to "Collapsed".
        /// </summary>
        public string ProgressBarVisibility
        {
            get { return _ProgressBarVisibility; }
            set { SetProperty(ref _ProgressBarVisibility, value); }

        }

        string _ShortFwFileName;
        /// <summary>
        /// File name without its directory; UpdateFw ASCII-encodes it into the first frame's data
        /// area.
        /// </summary>
        public string ShortFwFileName
        {
            get { return _ShortFwFileName; }
            set { SetProperty(ref _ShortFwFileName, value); }

        }
        #endregion
        #region 头部处理命令

        /// <summary>
        /// 选择托盘显示图命令
        /// </summary>
        public ICommand SelectedFwFileCommand
        {
            get
            {
                // Every command property here builds a new DelegateCommand on each get, with no
                // CanExecute, so availability is checked inside the handler, here by
                // IsSerialPortOpen in SelectedFwFile.
                return new DelegateCommand(() =>
                {
                    SelectedFwFile();
                });
            }
        }
        #endregion
        #region 构造函数
        /// <summary>
        /// Used only to call Mask: with true and a busy message when an upgrade starts, and with
        /// false and an empty message whenever it ends.
        /// </summary>
        private readonly EventBus eventBus;
        /// <summary>
        /// The executable's own .config file, opened once when the view model is built; LoadConfig
        /// and SaveConfig read and write its AppSettings through this same object.
        /// </summary>
        System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        /// <summary>
        /// Maps a two-digit month to one character, 01 to 09 becoming 1 to 9 and 10 to 12 becoming
        /// A to C, so the month takes a single position in the serial number.
        /// </summary>
        Dictionary<string, string> MonthDic = new Dictionary<string, string>();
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
            // Default serial number: the 7-character prefix "0000700", the two-digit year, one
            // month character, then "01" and "000", 15 characters in all. AndOneCommand depends on
            // this layout when it treats characters 11 to 14 as a counter.
            SnCode = "0000700" + System.DateTime.Now.ToString("yy")+MonthDic[System.DateTime.Now.ToString("MM")] +"01" + "000";
            IdCode = "20400000";
            this.eventBus = _eventBus;
            this._dialogService = dialogService;
            // The first port and the first baud rate are preselected only when their lists are
            // non-empty; with no ports found, SelectedComName stays null.
            ComList = new ObservableCollection<string>(SerialPortHelper.GetLocalComList());
            if (ComList.Count > 0)
            {
                SelectedComName = ComList.First();
            }
            BaudRateList = new ObservableCollection<int>(SerialPortHelper.GetLocalBandRateList());
            if (BaudRateList.Count > 0)
            {
                SelectedBaudRate = BaudRateList.First();
            }
            IsOpenCloseSerialPortBtnChecked = false;
            _configuration = configuration;
            // Runs in the constructor so the limit fields show saved values at startup; it throws
            // if any of its AppSettings keys is missing from the config file.
            LoadConfig();
            Assembly assembly = Assembly.GetEntryAssembly();
            // Version comes from the entry assembly's name metadata, formatted after two spaces.
            Title = "产测上位机" + string.Format("  版本号: {0}", assembly.GetName().Version);
            TimeOutCheckTimer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // TimerOutChecker does its work inside Dispatcher.Invoke.
            TimeOutCheckTimer.Elapsed += (object s, ElapsedEventArgs e) => TimerOutChecker(s, e);
            TimeOutCheckTimer.Interval = 1000;
        }
        #endregion
        #region 处理方法
        /// <summary>
        /// Runs once a second while enabled. After more than 60 seconds since LastDateTime, meaning
        /// since the upgrade started or since the last serial read, it hides the progress bar,
        /// disables itself, clears the busy mask and tells the operator the upgrade timed out;
        /// UpdateDataList is left untouched.
        /// </summary>
        private void TimerOutChecker(object source, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (((DateTime.Now - LastDateTime).TotalSeconds > 60))
                {
                    ProgressBarVisibility = "Collapsed";
                    ///Handle Of Timeout
                    TimeOutCheckTimer.Enabled = false;
                    eventBus.Mask(false, "");

                    MessageBox.Show("升级超时");
                }
            });
        }

        /// <summary>
        /// 选择升级文件
        /// </summary>
        void SelectedFwFile()
        {
            // With the port closed the command silently does nothing, so a file can only be chosen
            // while connected.
            if (IsSerialPortOpen())
            {
                Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
                fileDialog.Filter = "Tag标签程序(*.bin)|*.bin";
                bool? dlgReturnValue = fileDialog.ShowDialog();
                // Cancelling the dialog, or picking a file that no longer exists, leaves the
                // previous FwFileName and ShortFwFileName as they were.
                if (dlgReturnValue == true && File.Exists(fileDialog.FileName))
                {

                    // A rejected file also keeps the previous selection, since the method returns
                    // before either property is assigned.
                    if (!CheckUpdateFile(fileDialog.FileName))
                    {
                        MessageBox.Show("升级文件不是标准标签文件");
                        return;
                    }

                    // Break position is half the path length rounded down, e.g. a 31-character
                    // path gets "\r\n" inserted before its 16th character; UpdateFw removes it
                    // again before opening the file.
                    int pos = fileDialog.FileName.Length / 2;
                    FwFileName = fileDialog.FileName.Insert(pos, "\r\n");

                    ShortFwFileName = fileDialog.SafeFileName;
                }

            }
        }


        /// <summary>
        /// 升级文件合法性检查
        /// </summary>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        bool CheckUpdateFile(string FilePath)
        {
            using FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            using BinaryReader reader = new BinaryReader(fileStream);
            // Reads the whole file only to examine its first four bytes. The int cast limits this
            // to files under 2 GB, and a file shorter than four bytes makes readBuff[i] throw
            // IndexOutOfRangeException.
            int nFileLen = (int)fileStream.Length;
            byte[] readBuff = reader.ReadBytes(nFileLen);
            string header = string.Empty;
            for (int i = 0; i <=3; i++)
            {
                // Builds an 8-character upper-case hex string from bytes 0 to 3 in file order; the
                // ternary only skips the empty start value, so it gives the same result as plain
                // concatenation.
                header = string.IsNullOrEmpty(header) ? readBuff[i].ToString("X2") : header + readBuff[i].ToString("X2");
            }
            // Only these four exact header patterns are accepted; any other first four bytes
            // reject the file.
            if (header.Equals("FB0636FB") || header.Equals("FB0232FB") || header.Equals("FB0434FB") || header.Equals("FB0535FB"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 开始升级命令
        /// </summary>
        public ICommand UpdateFwCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Upgrading needs an open port and a chosen file; otherwise the command
                    // returns without starting the timer or the mask.
                    if (IsSerialPortOpen())
                    {
                        if (string.IsNullOrEmpty(FwFileName))
                        {
                            MessageBox.Show("请先选择标签升级文件");
                            return;
                        }
                        // LastDateTime is reset before the timer is enabled; with a stale value
                        // the first tick could already exceed 60 seconds and abort at once.
                        LastDateTime = DateTime.Now;
                        TimeOutCheckTimer.Enabled = true;
                        eventBus.Mask(true, "升级中，请暂停操作.....");
                        // UpdateFw runs synchronously on the UI thread, including its DoEvents
                        // second and its sleeps.
                        UpdateFw(FwFileName);
                    }
                });
            }
        }

        /// <summary>
        /// 生成升级文件列表
        /// </summary>
        /// <param name="fwFileName"></param>
        public void UpdateFw(string fwFileName)
        {
            // Shows the bar, then lets DoEvents render it before the file work starts; DoEvents
            // also blocks for one second.
            ProgressBarVisibility = "Visible";
            DoEvents();

            UpdateDataList = new ObservableCollection<UpdateData>();
            List<Byte> SendByteList = new List<byte>();
            List<Byte> CrcByteList = new List<byte>();
            // UpdateSeqNum numbers the list entries 1, 2, 3 and so on in build order, and it is
            // the key of the final OrderBy; SeqNo is the one-byte sequence value written inside
            // each frame.
            int UpdateSeqNum = 1;

            #region 读取升级文件


            using FileStream fileStream = new FileStream(fwFileName.Replace("\r\n", ""), FileMode.Open, FileAccess.Read);
            using BinaryReader reader = new BinaryReader(fileStream);
            // The length is cast to int and the whole file is held in memory, so every block below
            // is cut from readBuff.
            int nFileLen = (int)fileStream.Length;
            byte[] readBuff = reader.ReadBytes(nFileLen);

            #endregion

            #region 读取升级文件
            SendByteList = new List<byte>();
            CrcByteList = new List<byte>();
            int SeqNo = 0;
            Byte fun = 0x01;
            byte[] buff;
            byte[] blockBuff;
            // Each numbered frame carries its sequence byte followed by 255 minus it, so the two
            // always sum to 255, e.g. sequence 3 is sent as 3 then 252.
            Byte seqByte = SerialPortHelper.Uint16ToSingleByte(SeqNo);
            Byte seqComplementByte = SerialPortHelper.Uint16ToSingleByte(255 - SeqNo);

            // Frame 0's data starts with the file name; Encoding.ASCII turns any non-ASCII
            // character in the name into '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(ShortFwFileName);
            //末尾加个0，代表字符串结束
            bytes = SerialPortHelper.AppandOrDeleteZeroToEndByte(bytes);

            // BitConverter.GetBytes(int) gives four bytes in the machine's byte order, least
            // significant first on x86 and x64, e.g. a 2500-byte file gives C4 09 00 00.
            byte[] byteslength = BitConverter.GetBytes(nFileLen);
            //末尾加个0，代表字符串结束
            byteslength = SerialPortHelper.AppandOrDeleteZeroToEndByte(byteslength);
            // The helper gets the name and length bytes, a target size of 128 and the fill byte
            // 0x00; its result is appended after them, so frame 0's data area is name, length,
            // then fill.
            byte[] RestLengthByte = SerialPortHelper.AppandRestLength(bytes, byteslength, 128, 0x00);

            // Frame 0 layout: function byte 0x01, sequence 0, its complement 255, the data area,
            // then two CRC bytes.
            SendByteList.Add(fun);
            SendByteList.Add(seqByte);
            SendByteList.Add(seqComplementByte);

            // The CRC input is only the data area; the function and sequence bytes are never
            // included.
            CrcByteList.AddRange(bytes);
            CrcByteList.AddRange(byteslength);
            CrcByteList.AddRange(RestLengthByte);

            SendByteList.AddRange(bytes);
            SendByteList.AddRange(byteslength);
            SendByteList.AddRange(RestLengthByte);

            // The two CRC bytes are appended in the reverse of the order CRC16_modbus returns
            // them.
            buff = SerialPortHelper.CRC16_modbus(CrcByteList.ToArray()).Reverse().ToArray();


            SendByteList.AddRange(buff);
            UpdateDataList.Add(new UpdateData() { SeqNum = UpdateSeqNum, BarraySendData = SendByteList.ToArray(), SendFlag = "未发送" });
            UpdateSeqNum++;
            SeqNo++;


            // Number of 1024-byte blocks, rounded up: 2500 bytes gives 2 full blocks and 452 left
            // over, so 3 blocks; exactly 2048 gives 2. An empty file gives 0, leaving only the
            // header, end and closing frames.
            int nLen = nFileLen % 1024 == 0 ? nFileLen / 1024 : nFileLen / 1024 + 1;
            for (int j = 1; j <= nLen; j++)
            {
                // SeqNo wraps before it is used so it always fits one byte: the data blocks take
                // sequences 1 to 255, then the next block goes out as 0 again.
                if (SeqNo == 256)
                {
                    SeqNo = 0;
                }

                fun = 0x02;
                seqByte = SerialPortHelper.Uint16ToSingleByte(SeqNo);
                seqComplementByte = SerialPortHelper.Uint16ToSingleByte(255 - SeqNo);


                // Block j covers file bytes (j - 1) * 1024 up to j * 1024; only the last block can
                // come out shorter than 1024.
                blockBuff = readBuff.Skip((j - 1) * 1024).Take(1024).ToArray();

                SendByteList = new List<byte>();
                CrcByteList = new List<byte>();
                SendByteList.Add(fun);
                SendByteList.Add(seqByte);
                SendByteList.Add(seqComplementByte);
                SendByteList.AddRange(blockBuff);
                CrcByteList.AddRange(blockBuff);

                // A short last block is handed to the helper with target size 1024 and fill byte
                // 0x1A, and the fill it returns is part of both the frame and the CRC input.
                if (blockBuff.Length < 1024)
                {

                    RestLengthByte = SerialPortHelper.AppandRestLength(blockBuff, null, 1024, 0x1A);
                    SendByteList.AddRange(RestLengthByte);
                    CrcByteList.AddRange(RestLengthByte);
                }

                buff = SerialPortHelper.CRC16_modbus(CrcByteList.ToArray()).Reverse().ToArray();
                SendByteList.AddRange(buff);
                UpdateDataList.Add(new UpdateData() { SeqNum = UpdateSeqNum, BarraySendData = SendByteList.ToArray(), SendFlag = "未发送" });
                UpdateSeqNum++;
                SeqNo++;
            }
            #endregion

            #region 发送升级结束报文

            // Two identical one-byte 0x04 frames follow the data, with no sequence or CRC; the NAK
            // handler counts a NAK to a 0x04 frame as accepted and moves on to the next frame.
            SendByteList = new List<byte>();
            fun = 0x04;
            SendByteList.Add(fun);
            UpdateDataList.Add(new UpdateData() { SeqNum = UpdateSeqNum, BarraySendData = SendByteList.ToArray(), SendFlag = "未发送" });
            UpdateSeqNum++;
            SeqNo++;

            SendByteList = new List<byte>();
            fun = 0x04;
            SendByteList.Add(fun);
            UpdateDataList.Add(new UpdateData() { SeqNum = UpdateSeqNum, BarraySendData = SendByteList.ToArray(), SendFlag = "未发送" });
            UpdateSeqNum++;
            SeqNo++;
            #endregion

            #region  发送EOT报文


            // The closing frame reuses function 0x01 and sequence 0 with a data area made only of
            // 0x00 fill, plus its CRC.
            SeqNo = 0;
            SendByteList = new List<byte>();
            fun = 0x01;
            SendByteList.Add(fun);
            seqByte = SerialPortHelper.Uint16ToSingleByte(SeqNo);
            seqComplementByte = SerialPortHelper.Uint16ToSingleByte(255 - SeqNo);
            RestLengthByte = SerialPortHelper.AppandRestLength(null, null, 128, 0x00);
            SendByteList = new List<byte>();
            CrcByteList = new List<byte>();
            SendByteList.Add(fun);
            SendByteList.Add(seqByte);
            SendByteList.Add(seqComplementByte);

            SendByteList.AddRange(RestLengthByte);
            CrcByteList.AddRange(RestLengthByte);
            buff = SerialPortHelper.CRC16_modbus(CrcByteList.ToArray()).Reverse().ToArray();

            SendByteList.AddRange(buff);
            UpdateDataList.Add(new UpdateData() { SeqNum = UpdateSeqNum, BarraySendData = SendByteList.ToArray(), SendFlag = "未发送" });
            // Re-sorts by UpdateSeqNum, which is already ascending, and assigns a new collection.
            // A 2500-byte file ends up with 7 entries: 1 header, 3 blocks, 2 end frames and 1
            // closing frame.
            UpdateDataList = new ObservableCollection<UpdateData>(UpdateDataList.OrderBy(x => x.SeqNum));
            #endregion
            // No frame is sent here: "+++" and then "AT+IAP" ask the device to start the transfer,
            // and its reply containing "AT+IAP:" makes Serial_Received send the first frame.
            Thread.Sleep(50);
            string StrSendData = "+++";
            ExcuteSendData(StrSendData);
            Thread.Sleep(200);
            StrSendData = "AT+IAP";
            ExcuteSendData(StrSendData);
        }



        #region 录入数据
        /// <summary>
        /// 加载配置信息
        /// </summary>
        public void LoadConfig()
        {
            #region 各项测试记录赋值
            // All 16 keys must exist in AppSettings: Settings[key] returns null for a missing key
            // and reading .Value then throws. Assigning the bound properties replaces whatever the
            // operator had typed.
            Charge_vol = config.AppSettings.Settings["Charge_vol"].Value.ToString();
            Charge_volError = config.AppSettings.Settings["Charge_volError"].Value.ToString();
            Charge_cur = config.AppSettings.Settings["Charge_cur"].Value.ToString();
            Charge_curError = config.AppSettings.Settings["Charge_curError"].Value.ToString();
            DisCharge_vol = config.AppSettings.Settings["DisCharge_vol"].Value.ToString();
            DisCharge_volError = config.AppSettings.Settings["DisCharge_volError"].Value.ToString();
             Discharge_cur  = config.AppSettings.Settings["Discharge_cur"].Value.ToString();
             Discharge_curError = config.AppSettings.Settings["Discharge_curError"].Value.ToString();
             Bat_vol = config.AppSettings.Settings["Bat_vol"].Value.ToString();
             Bat_volError = config.AppSettings.Settings["Bat_volError"].Value.ToString();
             Acceleration = config.AppSettings.Settings["Acceleration"].Value.ToString();
             AccelerationError = config.AppSettings.Settings["AccelerationError"].Value.ToString();
             Distance = config.AppSettings.Settings["Distance"].Value.ToString();
             DistanceError = config.AppSettings.Settings["DistanceError"].Value.ToString();
             RSSI = config.AppSettings.Settings["RSSI"].Value.ToString();
             RSSIError = config.AppSettings.Settings["RSSIError"].Value.ToString();
            #endregion
        }
        /// <summary>
        /// 加载配置信息
        /// </summary>
        public void SaveConfig()
        {
            // Each field is checked for allowed characters first and for emptiness second; the
            // first field that fails shows its warning and the method returns before any key is
            // written, so a partly invalid form saves nothing.
            if (!IsPositiveNumber(Charge_vol.ToString()) || string.IsNullOrEmpty(Charge_vol.ToString()))
            {
                MessageBox.Show("充电电压 Charge_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Charge_volError.ToString()) || string.IsNullOrEmpty(Charge_volError.ToString()))
            {
                MessageBox.Show("充电电压 Charge_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Charge_cur.ToString()) || string.IsNullOrEmpty(Charge_cur.ToString()))
            {
                MessageBox.Show("充电电流Charge_cur\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Charge_curError.ToString()) || string.IsNullOrEmpty(Charge_curError.ToString()))
            {
                MessageBox.Show("充电电流Charge_cur误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(DisCharge_vol.ToString()) || string.IsNullOrEmpty(DisCharge_vol.ToString()))
            {
                MessageBox.Show("系统电压DisCharge_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(DisCharge_volError.ToString()) || string.IsNullOrEmpty(DisCharge_volError.ToString()))
            {
                MessageBox.Show("系统电压DisCharge_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Discharge_cur.ToString()) || string.IsNullOrEmpty(Discharge_cur.ToString()))
            {
                MessageBox.Show("静态电流Discharge_cur\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Discharge_curError.ToString()) || string.IsNullOrEmpty(Discharge_curError.ToString()))
            {
                MessageBox.Show("静态电流Discharge_cur误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Bat_vol.ToString()) || string.IsNullOrEmpty(Bat_vol.ToString()))
            {
                MessageBox.Show("电池电压Bat_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Bat_volError.ToString()) || string.IsNullOrEmpty(Bat_volError.ToString()))
            {
                MessageBox.Show("电池电压Bat_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Acceleration.ToString()) || string.IsNullOrEmpty(Acceleration.ToString()))
            {
                MessageBox.Show("加速度传感器Acceleration\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(AccelerationError.ToString()) || string.IsNullOrEmpty(AccelerationError.ToString()))
            {
                MessageBox.Show("加速度传感器Acceleration误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(Distance.ToString()) || string.IsNullOrEmpty(Distance.ToString()))
            {
                MessageBox.Show("UWB测距距离Distance\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(DistanceError.ToString()) || string.IsNullOrEmpty(DistanceError.ToString()))
            {
                MessageBox.Show("UWB测距距离Distance误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // RSSI is the only field allowed a minus sign; its error margin is still checked with
            // IsPositiveNumber.
            if (!IsPosOrNegNumber(RSSI.ToString()) || string.IsNullOrEmpty(RSSI.ToString()))
            {
                MessageBox.Show("UWB RSSI\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IsPositiveNumber(RSSIError.ToString()) || string.IsNullOrEmpty(RSSIError.ToString()))
            {
                MessageBox.Show("UWB RSSI误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Values are written only after all 16 fields pass; Save writes the .config file and
            // LoadConfig reads it back into the bound fields.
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
            config.Save();
            LoadConfig();
            MessageBox.Show("数据保存完成", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Information);
        }

        public bool IsPosOrNegNumber(string str)
        {
            foreach (char c in str)
            {
                if (!c.Equals('-') && !c.Equals('.') && !char.IsNumber(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same character test without '-', so "0.1" passes and "-0.1" fails; an empty string also
        /// returns true here.
        /// </summary>
        public bool IsPositiveNumber(string str)
        {
            foreach (char c in str)
            {
                if (!c.Equals('.') && !char.IsNumber(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 保存头部配置命令
        /// </summary>
        public ICommand SaveCofigCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    SaveConfig();
                });
            }
        }

        /// <summary>
        /// 保存头部配置命令
        /// </summary>
        public ICommand QurayCofigCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Reloading from the file discards any unsaved edits in the limit fields.
                    LoadConfig();
                });
            }
        }
        
        #endregion
        #region 数据查询
        /// <summary>
        /// 保存头部配置命令
        /// </summary>
        public ICommand QuaryDataInfoCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    ExcuteQuaryDataInfos(SnCodeInput, IdCodeInput);
                });
            }
        }

        /// <summary>
        /// Posts both filters as JSON to the "QuaryDataInfos" route through HttpHelper and adds
        /// each returned Unique to QuaryInfos. The grid is emptied before the request, so a null or
        /// empty reply leaves it empty; any exception, including a JSON error, passes out of the
        /// command because the catch only rethrows.
        /// </summary>
        void ExcuteQuaryDataInfos(string SnCodeInput, string IdCodeInput)
        {
            try
            {
                QuaryInfos = new ObservableCollection<UsbDemo.Entitiy.Unique>();
                string JsonData = JsonConvert.SerializeObject(new DataInfo() { SnCodeInput = SnCodeInput , IdCodeInput = IdCodeInput });
                var jsonResult = HttpHelper.HttpPost("QuaryDataInfos", JsonData);
                List<Unique> uniques = JsonConvert.DeserializeObject<List<Unique>>(jsonResult); //获取请求后替换的值

                if (uniques == null)
                {
                    return;
                }
                if (uniques.Count > 0)
                {
                    foreach (var item in uniques)
                    {
                        QuaryInfos.Add(item);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region 显示测试信息
        /// <summary>
        /// 打开目录
        /// </summary>
        public ICommand OpenTestMessageToTxtFileCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    OpenFileDir();
                });
            }
        }

        void OpenFileDir()
        {
            string directoryPath = System.AppDomain.CurrentDomain.BaseDirectory + "Log\\";
            System.Diagnostics.Process.Start("Explorer.exe", directoryPath);
        }
        /// <summary>
        /// 保存数据到txt中
        /// </summary>
        public ICommand ExportTestMessageToTxtFileCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    ExportTestLogToTxt();
                });
            }
        }

        void ExportTestLogToTxt()
        {

        }

        /// <summary>
        /// 清空数据
        /// </summary>
        public ICommand ClearInfoMessageCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    DialogParameters dp = new DialogParameters();
                    dp.Add("Title", "提示");
                    dp.Add("Message", "是否确认清空数据");
                    dp.Add("Brush", Brushes.Red);
                    _dialogService.ShowDialog("Dialog", dp, callback =>
                    {
                        if (callback.Result == ButtonResult.OK)
                        {
                            LogInfos.Clear();
                        }
                    });
                });
            }
        }



        /// <summary>
        /// 清空数据
        /// </summary>
        public ICommand ClearTestMessageCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    DialogParameters dp = new DialogParameters();
                    dp.Add("Title", "提示");
                    dp.Add("Message", "是否确认清空数据");
                    dp.Add("Brush", Brushes.Red);
                    _dialogService.ShowDialog("Dialog", dp, callback =>
                    {
                        if (callback.Result == ButtonResult.OK)
                        {
                            TestLogInfos.Clear();
                        }
                    });
                });
            }
        }
        #endregion
        #region 读取SnCode
        /// <summary>
        /// 读取IdCode
        /// </summary>
        public ICommand ReadIdCodeCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    //发送结束以后，将指令保存
                    TestContentInfos = null;
                    // TestContentInfos is cleared before the call, so reply branches that
                    // null-check the script, such as MACID= and SNID=, only update fields without
                    // advancing a test.
                    ExcuteReadId();
                });
            }
        }
        
        void ExcuteReadId()
        {
            try
            {
              
                // Posts one Unique record with a new Guid, SnCode "34567", IdCode "123456" and
                // both timestamps set to now, to the "AddUpdateUnique" route.
                string JsonData = JsonConvert.SerializeObject(new Unique() { Id =Guid.NewGuid(), SnCode="34567", IdCode="123456",CreatedTime=DateTime.Now,UpdatedTime=DateTime.Now});
                var jsonResult = HttpHelper.HttpPost("AddUpdateUnique", JsonData);
                ApiResult apiResult = JsonConvert.DeserializeObject<ApiResult>(jsonResult); //获取请求后替换的值
                if (apiResult != null)
                {
                    // Only a parsed result with a Code other than 200 shows the failure dialog; a
                    // null result shows nothing.
                    if (apiResult.Code != 200)
                    {
                        DialogParameters dp = new DialogParameters();
                        dp.Add("Title", "提示");
                        dp.Add("Message", "保存失败，\r\n对应关系已经存在");
                        dp.Add("Brush", Brushes.Red);
                        _dialogService.ShowDialog("Dialog", dp, callback =>
                        {
                            if (callback.Result == ButtonResult.OK)
                            {
                                return;
                            }
                        });
                    }
                }
                
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 读取SnCode
        /// </summary>
        public ICommand ReadSnCodeCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    //发送结束以后，将指令保存
                    TestContentInfos = null;
                    // With the script cleared, the SNID= reply only refreshes SnCode on screen;
                    // its log call sits inside the null check, so nothing goes to the test log.
                    string StrSendData = "+++";
                    ExcuteSendData(StrSendData);
                    Thread.Sleep(200);
                    StrSendData = "AT+SNID?";
                    ExcuteSendData(StrSendData);
                    Thread.Sleep(150);
                });
            }
        }
        /// <summary>
        /// 保存SnCode到FLASH
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Writes SnCode and IdCode to the device as three paced commands, "+++", a 200
                    // ms wait, then each AT write followed by 150 ms; every sleep blocks the UI
                    // thread.
                    string StrSendData = "+++";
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
        }
        /// <summary>
        /// IdCode和SnCode+1
        /// </summary>
        public ICommand AndOneCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Treats characters 11 to 14 as a counter: the default ends in "01000", so
                    // they are "1000", which becomes 1001 and is rejoined to the first 11
                    // characters. Convert.ToInt32 throws if those characters are not digits, and
                    // Substring throws if SnCode is shorter than 15.
                    int NewSnCode = Convert.ToInt32(SnCode.Substring(11, 4)) + 1;
                    SnCode = SnCode.Substring(0, 11) + NewSnCode.ToString();
                    // The ID is incremented as a whole integer, e.g. "20400000" becomes
                    // "20400001".
                    int NewIdCode = Convert.ToInt32(IdCode) + 1;
                    IdCode = NewIdCode.ToString();
                });
            }
        }

        #endregion
        #region 串口号
        /// <summary>
        /// 刷新串口列表
        /// </summary>
        public ICommand RefreshComPortCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    ExcuteRefreshComPort();
                });
            }
        }

        void ExcuteRefreshComPort()
        {
            // The new list replaces the old one, and index 0 is selected only when at least one
            // port was found.
            ComList = new ObservableCollection<string>(SerialPortHelper.GetLocalComList());
            if (ComList.Count > 0)
            {
                SelectedComNameIndex = 0;
            }
        }
        #endregion
        #region 开始测试
        /// <summary>
        /// 开始测试
        /// </summary>
        public ICommand BeginTestCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    ExcuteBeginTest();
                });
            }
        }

        /// <summary>
        /// 标签关闭电源
        /// </summary>
        public ICommand TagOffPowerCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Sent on its own, without the "+++" prefix that the other command groups send
                    // first.
                    string StrSendData = "AT+TagPowerOff";
                    ExcuteSendData(StrSendData);
                });
            }
        }


        void ExcuteBeginTest()
        {
            //实现打开串口
            if (IsSerialPortOpen())
            {
                try
                {
                    #region 更新试验数据
                    // Limits are reloaded from the file first, so edits not yet saved are ignored
                    // when the windows are built.
                    LoadConfig();
                    Charge_volHigh = Convert.ToDouble(Charge_vol) + Convert.ToDouble(Charge_volError); //最高值
                    Charge_volLow = Convert.ToDouble(Charge_vol) - Convert.ToDouble(Charge_volError); //最低值
                    Charge_curHigh = Convert.ToDouble(Charge_cur) + Convert.ToDouble(Charge_curError); //最高值
                    Charge_curLow = Convert.ToDouble(Charge_cur) - Convert.ToDouble(Charge_curError); //最低值
                    DisCharge_volHigh = Convert.ToDouble(DisCharge_vol) + Convert.ToDouble(DisCharge_volError); //最高值
                    DisCharge_volLow = Convert.ToDouble(DisCharge_vol) - Convert.ToDouble(DisCharge_volError); //最低值
                    Discharge_curHigh = Convert.ToDouble(Discharge_cur) + Convert.ToDouble(Discharge_curError); //最高值
                    Discharge_curLow = Convert.ToDouble(Discharge_cur) - Convert.ToDouble(Discharge_curError); //最低值
                    Bat_volHigh = Convert.ToDouble(Bat_vol) + Convert.ToDouble(Bat_volError); //最高值
                    Bat_volLow = Convert.ToDouble(Bat_vol) - Convert.ToDouble(Bat_volError); //最低值
                    AccelerationHigh = Convert.ToDouble(Acceleration) + Convert.ToDouble(AccelerationError); //最高值
                    AccelerationLow = Convert.ToDouble(Acceleration) - Convert.ToDouble(AccelerationError); //最低值
                    DistanceHigh = Convert.ToDouble(Distance) + Convert.ToDouble(DistanceError); //最高值
                    DistanceLow = Convert.ToDouble(Distance) - Convert.ToDouble(DistanceError); //最低值
                    RSSIHigh = Convert.ToDouble(RSSI) + Convert.ToDouble(RSSIError); //最高值
                    RSSILow = Convert.ToDouble(RSSI) - Convert.ToDouble(RSSIError); //最低值
                    #endregion
                    // Results go to a daily file named TestLog plus the date as yyyyMMdd with a
                    // .txt extension, in a Log folder beside the executable, opened in append
                    // mode.
                    string logFilePath = System.AppDomain.CurrentDomain.BaseDirectory + "Log";

                    if (!Directory.Exists(logFilePath))
                    {
                        Directory.CreateDirectory(logFilePath);
                    }
                    string logFileName = logFilePath + "\\TestLog" + System.DateTime.Now.ToString("yyyyMMdd") + ".txt";

                    // Closes a writer left over from a previous run, for example one cut short
                    // before UpdateSendData closed it, before opening a new stream.
                    wr?.Close();
                    fs = new FileStream(logFileName, FileMode.Append);
                    wr = new StreamWriter(fs);
                    //开始删除数据
                    TestLogFlag = new ObservableCollection<LogInfo>();
                    //发送框复选判断
                    BoolBeginTestIsEnabled = false;
                    //发送内容输入框
                    if (TestContentInfos == null)
                    {
                        TestContentInfos = new ObservableCollection<TestContentModel>();
                    }
                    TestContentInfos.Clear();

                    // The script has 15 commands in fixed order; the first, "+++", is completed by
                    // the device's "AT MODE OK" reply and the rest by their parsed replies.
                    int flagnum = 1;
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "+++", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+SNID=" + SnCode, TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+MACID=" + IdCode, TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+MACID?", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+CHARGE?", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+DISCHARGE", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+BAT?", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+GSENSOR", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+UWB", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+LEDRED", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+LEDBLUE", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+LEDGREEN", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+KEY", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+BUZZER", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel() { SeqNum = flagnum++, TestMessage = "AT+VIBRATOR", TestStatus = "未发送" });
                    // Sends only the first command; each later one is sent from Serial_Received
                    // once the reply to the pending one has been handled.
                    UpdateSendData();
                }
                catch (Exception ex)
                {
                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "信息发送失敗:失敗原因:" + ex.Message + "错误" });
                }
            }
        }


        /// <summary>
        /// Advances the script by one step on the dispatcher. Callers must first mark the current
        /// pending item done, since this only looks at unsent items. When none remain, it writes
        /// the final verdict, re-enables the begin button and flushes and closes the writer;
        /// otherwise it marks the first unsent item pending, waits 100 ms and sends it.
        /// </summary>
        void UpdateSendData()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                //集合中剩余记录

                if (TestContentInfos.ToList().Where(x => x.TestStatus.Equals("未发送")).ToList().Count() == 0)
                {
                    // The case-sensitive "ERROR" search matches the "[ERROR]" prefix that
                    // ShowMessageTestLogInfo writes for every failed check in this run.
                    if (TestLogFlag.Where(x => x.Message.Contains("ERROR")).FirstOrDefault() != null)
                    {
                        // The verdict goes through ShowMessageTestLogInfo with an empty tip, so it
                        // appears as raw text on screen, in the file and in TestLogFlag.
                        ShowMessageTestLogInfo(true, "", "Status:ERROR\r\n\r\n");
                    }
                    else
                    {
                        ShowMessageTestLogInfo(true, "", "Status:OK\r\n\r\n");
                    }
                    //发送按键使能
                    BoolBeginTestIsEnabled = true;
                    // After this close, result logging needs a new ExcuteBeginTest, which opens
                    // the next writer.
                    wr.Flush();
                    wr.Close();

                    return;
                }
                var Item = TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).FirstOrDefault();
                Item.TestStatus = "待发送";
                Thread.Sleep(100);
                string StrSendData = Item.TestMessage;
                ExcuteSendData(StrSendData);
            });
        }

        /// <summary>
        /// Timer-driven variant of stepping through the script: when nothing is unsent it disables
        /// TestTimer and adds a verdict straight to TestLogInfos, searching for "Error" in that
        /// case-sensitive spelling; otherwise it marks the first unsent item done at once and sends
        /// "+++" followed by that item's command.
        /// </summary>
        void AssembleTestTimerSendCommand(object source, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                //集合中剩余记录
                if (TestContentInfos.ToList().Where(x => x.TestStatus.Equals("未发送")).ToList().Count() == 0)
                {
                    TestTimer.Enabled = false;
                    if (TestLogFlag.Where(x => x.Message.Contains("Error")).FirstOrDefault() != null)
                    {
                        TestLogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "Status:Error" });
                    }
                    else
                    {
                        TestLogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "Status:OK" });
                    }
                    return;
                }
                else
                {
                    //获取列表中第一个状态是未发送的对象
                    //发一条后，报文状态设置为已发送
                    var Item = TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).FirstOrDefault();
                    // The item is marked done before anything is sent, so the next tick moves on
                    // whether or not the device replied.
                    Item.TestStatus = "已发送";


                    Thread.Sleep(200);
                    string StrSendData = "+++";
                    ExcuteSendData(StrSendData);

                    Thread.Sleep(100);
                    StrSendData = Item.TestMessage;
                    ExcuteSendData(StrSendData);
                }
            });
        }
        #endregion






        /// <summary>
        /// Appends CRLF, ASCII-encodes the text and writes it synchronously, then logs it; with the
        /// port closed the text is dropped without a log entry. A write failure, such as hitting
        /// the 1000 ms WriteTimeout, is not caught here.
        /// </summary>
        void ExcuteSendData(string StrSendData)
        {
            //实现打开串口
            if (IsSerialPortOpen())
            {
                byte[] buff = Encoding.ASCII.GetBytes(StrSendData + "\r\n");
                serialPort.Write(buff, 0, buff.Length);
                LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "发送数据:" + StrSendData });
            }
        }

        /// <summary>
        /// 判断是否连接串口
        /// </summary>
        /// <returns></returns>
        public bool IsSerialPortOpen()
        {
            // True only for a port that exists and is open, so callers can use it before the first
            // connect, while serialPort is still null.
            if ((serialPort != null) && (serialPort.IsOpen))
            {
                return true;
            }
            return false;
        }

        public ICommand OpenCloseSerialPortCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    ExcuteOpenAndClose();
                });
            }
        }

        /// <summary>
        /// 打开/关闭串口
        /// </summary>
        void ExcuteOpenAndClose()
        {
            // The toggle has already flipped when this runs: checked means connect with the
            // current port and baud selections, unchecked means disconnect.
            if (IsOpenCloseSerialPortBtnChecked) //为ToggleButton=true的时候打开串口
            {
                if (!InitIniData())
                {
                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "建立串口连接失败" });
                    return;
                }
                LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "串口:" + serialPort.PortName + "已连接,波特率:" + serialPort.BaudRate });
            }
            else
            {
                // Closing also re-enables the begin button, so a test sequence interrupted by
                // disconnecting can be started again.
                if (!CloseSerialPort())
                {
                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "关闭串口连接失败" });
                    return;
                }
                LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "串口:" + serialPort.PortName + "已关闭" });
                //开启测试按钮
                BoolBeginTestIsEnabled = true;
            }
        }




        /// <summary>
        /// 关闭串口连接
        /// </summary>
        /// <returns></returns>
        bool CloseSerialPort()
        {
            try
            {
                serialPort.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// 连接串口
        /// </summary>
        /// <returns></returns>
        bool InitIniData()
        {
            // A new SerialPort is built on every connect from the current selections, with 8 data
            // bits, one stop bit, no parity and 1000 ms read and write timeouts. Failing to open,
            // for example because the port is busy or missing, returns false.
            serialPort = new SerialPort();
            serialPort.PortName = SelectedComName;
            serialPort.BaudRate = SelectedBaudRate;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.ReadTimeout = 1000;
            serialPort.WriteTimeout = 1000;
            serialPort.ReceivedBytesThreshold = 1;
            serialPort.RtsEnable = false;
            // With ReceivedBytesThreshold 1, DataReceived fires on a serial worker thread as soon
            // as any byte arrives, which is why Serial_Received marshals its work to the
            // dispatcher.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(Serial_Received);
            try
            {
                serialPort.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Formats one result line and writes it to the screen list, the open log file and
        /// TestLogFlag: a passing check with a tip gives e.g. "[OK]Charge_vol:4.20V", a failing one
        /// "[ERROR]Charge_vol:4.90V", and a passing call with an empty tip writes s unchanged. The
        /// writer must be open, and each call ends in DoEvents, costing about one second.
        /// </summary>
        private void ShowMessageTestLogInfo(bool Flag, string StrTip, string s)
        {
            if (Flag) //如果Flag为true则代表是OK
            {
                if (string.IsNullOrEmpty(StrTip))
                {
                    string StrMessage = s;
                    TestLogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = StrMessage });
                    wr.WriteLine(StrMessage);
                    TestLogFlag.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = StrMessage });
                }
                else
                {
                    // The tip and value are joined with a colon, so an empty tip on the failing
                    // branch still gives "[ERROR]:" followed by the value.
                    string StrMessage = "[OK]" + StrTip + ":" + s;
                    TestLogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = StrMessage });
                    wr.WriteLine(StrMessage);
                    TestLogFlag.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = StrMessage });
                }
            }
            else
            {
                //如果Flag为false则代表是ERROR
                string StrMessage = "[ERROR]" + StrTip + ":" + s;
                TestLogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = StrMessage });
                wr.WriteLine(StrMessage);
                TestLogFlag.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = StrMessage });
            }
            // Lets the new line render before the next reply line is processed, at the price of a
            // one-second pause.
            DoEvents();
        }


        /// <summary>
        /// Pushes a nested dispatcher frame that ends when a Background-priority callback runs, so
        /// queued work of higher priority, such as binding and render updates, is processed first;
        /// then it blocks the calling thread for one second. It must run on the dispatcher thread,
        /// since Dispatcher.CurrentDispatcher is that of the caller.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new
            DispatcherOperationCallback((f) =>
            {
                ((DispatcherFrame)f).Continue = false;

                return null;
            }), frame);
            Dispatcher.PushFrame(frame);
            Thread.Sleep(1000);
        }


        /// <summary>
        /// Sends the next unsent upgrade frame and marks it pending; it is called first on the
        /// device's "AT+IAP:" reply and then after each ACK, or after a NAK to a 0x04 frame. When
        /// no unsent frame is left it returns; the end of the upgrade is instead signalled by a
        /// reply line containing "Update".
        /// </summary>
        void ExcuteUpdateSendData()
        {
            if (IsSerialPortOpen())
            {
                var item = UpdateDataList.Where(x => x.SendFlag.Equals("未发送")).FirstOrDefault();
                if (item == null)
                {
                    return;
                }

                // Progress counts frames already acknowledged before this one is sent, e.g. 3 of 7
                // gives 0.428…, rounded to 0.43 and shown as 43.
                double SendedCount = UpdateDataList.Where(x => x.SendFlag.Equals("已发送")).ToList().Count();
                double TotalCount = UpdateDataList.Count();
                double SendProgress = Math.Round((float)SendedCount / TotalCount, 2) * 100;
                ProgressBarValue = (int)SendProgress;
                DoEvents();
                byte[] SendData = item.BarraySendData;
                // Marked pending before the write so the ACK or NAK branch in Serial_Received can
                // find this frame.
                item.SendFlag = "待发送";
                try
                {
                    serialPort.Write(SendData, 0, SendData.Length);
                }
                catch (Exception)
                {
                    // A failed write ends the upgrade UI the same way a timeout does: bar hidden,
                    // operator told the device is disconnected, timer stopped and mask cleared.
                    ProgressBarVisibility = "Collapsed";
                    DoEvents();
                    MessageBox.Show("设备已断开，升级失败");
                    TimeOutCheckTimer.Enabled = false;
                    eventBus.Mask(false, "");
                    DoEvents();
                    return;
                }
                // After the 150 ms pause the frame is logged as space-separated decimal byte
                // values.
                Thread.Sleep(150);
                string SendString = string.Empty;
                foreach (byte by in SendData)
                {
                    SendString += by.ToString();
                    SendString += " ";
                }
                LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "待发送:" + SendString + "\r\n" });
            }
        }


        /// <summary>
        /// Reads and parses device replies on the dispatcher thread, serving both the test script
        /// and the firmware upgrade; the same reply line is checked against every branch below.
        /// </summary>
        void Serial_Received(object sender, SerialDataReceivedEventArgs e)
        {

            byte[] receivedData = new byte[0];
            string s = string.Empty;
            int readByteNum = 0;
            // Everything, including port reads, happens inside Dispatcher.Invoke, so the serial
            // thread waits while replies are parsed and dialogs are shown.
            Application.Current.Dispatcher.Invoke(() =>
            {
                do
                {
                    LastDateTime = DateTime.Now;
                    readByteNum = serialPort.BytesToRead;
                    // This return leaves the whole dispatcher action, not only the loop, so a
                    // partial frame stays in StrReceiveData and is parsed only after more bytes
                    // arrive.
                    if (readByteNum == 0) return;
                    receivedData = new byte[serialPort.BytesToRead];
                    serialPort.Read(receivedData, 0, receivedData.Length);
                    s = Encoding.ASCII.GetString(receivedData);
                    StrReceiveData = StrReceiveData + s;

                    // A frame also ends early on a NUL in this chunk, a chunk that is exactly
                    // "EXIT", or one of the control bytes 0x06, 0x15 or 0x18 anywhere in the
                    // buffer, since upgrade replies may not end in CRLF.
                    if (s.Contains("\0") || (s.Equals("EXIT") || StrReceiveData.Contains((char)0x06) || StrReceiveData.Contains((char)0x15) || StrReceiveData.Contains((char)0x18)))
                    {
                        break;
                    }
                }
                while (!StrReceiveData.Contains("\r\n"));

                // The raw frame is logged before the "AT MODE OK" text is removed.
                LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "接收数据:" + StrReceiveData });

                // A reply of "AT MODE OK" completes the pending "+++" step and sends the next
                // command before the rest of the frame is parsed.
                var PendingItem = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                if (StrReceiveData.Contains("AT MODE OK") && PendingItem != null)
                {
                    PendingItem.TestStatus = "已发送";
                    UpdateSendData();
                }
                // Only "AT MODE OK" followed by CRLF and a space is removed; the same text without
                // the trailing space stays in s.
                s = StrReceiveData.Replace("AT MODE OK\r\n " , "");
                StrReceiveData = string.Empty;

                // The traffic log is cleared once it reaches 100 entries, before this frame's
                // cleaned text is added.
                if (LogInfos.Count >= 100)
                {
                    LogInfos.Clear();
                }
                  
                if (!String.IsNullOrEmpty(s))
                {
                       
                    // Any 0x06 turns the whole text into "ACK"; a 0x15 becomes "NAK" only when
                    // 0x18 is absent, so when both are present the raw text is kept, which is the
                    // only way the 0x15 check further down can match.
                    if (s.Contains((char)0x06))
                    {
                        s = "ACK";
                    }

                    if (s.Contains((char)0x15) && !s.Contains((char)0x18))
                    {
                        s = "NAK";
                    }

                    // One trailing CRLF is removed so that, e.g., "OK\r\n" becomes "OK" and
                    // matches the exact "OK" check below.
                    if (s.Length >= 2 && s.Substring(s.Length - 2, 2).Equals("\r\n"))
                    {
                        s = s.Substring(0, s.Length - 2);
                    }


                    LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "接收数据:" + s });
                }


                // Each line is tested against every branch in turn, so a single line can trigger
                // more than one; the Contains checks are case-sensitive, while "OK" and "ERR" must
                // match the whole line.
                string[] msgs = s.Split("\r\n");
                for (int i = 0; i < msgs.Length; i++)
                {
                    // Case-sensitive, so a "Discharge_vol" line (lower-case c) never enters this
                    // branch.
                    if (msgs[i].Contains("Charge_vol"))
                    {
                        ShowMessageTestLogInfo(true, "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        ShowMessageTestLogInfo(true, "", "*******************ID:" + IdCode  +"******************");
                        

                        // Comma-separated key=value pairs, e.g.
                        // "Charge_vol=4.20V,Charge_cur=350mA,LED=OK": "4.20V" loses the V and 4.20
                        // is compared with Charge_volLow and Charge_volHigh, "350mA" is compared
                        // as 350, and LED passes only when its value is exactly "OK".
                        var ArrMessages = msgs[i].Split(',');
                        foreach (var ArrMessage in ArrMessages)
                        {
                            var temp = ArrMessage.Split('=');
                            if (temp[0].Equals("LED"))
                            {
                                if (temp[1].Equals("OK"))
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                            if (temp[0].Equals("Charge_vol"))
                            {
                                // double.Parse uses the current culture and throws on malformed
                                // text, which ends this handler before the script advances.
                                double Charge_volData = double.Parse(temp[1].Replace("V", "")); //将字符串中的V替换成空字符串
                                if (Charge_volData >= Charge_volLow && Charge_volData <= Charge_volHigh)
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                            if (temp[0].Equals("Charge_cur"))
                            {
                                double Charge_volData = double.Parse(temp[1].Replace("mA", "")); //将字符串中的mA替换成空字符串
                                if (Charge_volData >= Charge_curLow && Charge_volData <= Charge_curHigh)
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                        }

                        // Advancing assumes a command is pending; all keys are logged first, then
                        // the script moves on once for the whole line.
                        var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item1.TestStatus = "已发送";
                        UpdateSendData();
                    }

                    // The value is the text after the first '=', e.g. "MACID=20400001" sets IdCode
                    // to "20400001"; the script advances only when one is running.
                    if (msgs[i].Contains("MACID="))
                    {
                        s = msgs[i].Split('=')[1];
                        IdCode = s;


                        if (TestContentInfos != null)
                        {
                            var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                            item1.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }

                    // The FreqLevel value is shown in the SnCode field and logged as passing
                    // before the script advances.
                    if (msgs[i].Contains("FreqLevel="))
                    {
                        s = msgs[i].Split('=')[1];
                        SnCode = s; //画面赋值

                        ShowMessageTestLogInfo(true, "FreqLevel", s);
                        var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item1.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // Every pair on this line is logged as passing; any key other than Bat_vol is
                    // labelled "Bat_rate".
                    if (msgs[i].Contains("Bat_vol=") && msgs[i].Contains("Bat_rate="))
                    {
                        var ArrMessages = msgs[i].Split(',');                      
                        foreach (var ArrMessage in ArrMessages)
                        {
                            var temp = ArrMessage.Split('=');                           
                            if (temp[0].Equals("Bat_vol"))
                            {
                                ShowMessageTestLogInfo(true, "Bat_vol", temp[1]);
                            }
                            else
                            {
                                ShowMessageTestLogInfo(true, "Bat_rate", temp[1]);
                            }
                        }
                        var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item1.TestStatus = "已发送";
                        UpdateSendData();
                    }

                    // Logging and advancing both sit inside the null check, so a read started by
                    // ReadSnCodeCommand only refreshes SnCode.
                    if (msgs[i].Contains("SNID="))
                    {
                        s = msgs[i].Split('=')[1];
                        SnCode = s; //画面赋值
                        if (TestContentInfos != null)
                        {
                            //画面赋值
                            ShowMessageTestLogInfo(true, "SNID", s);
                            var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                            item1.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }

                    // The WORKMODE value is logged as passing, then the script advances.
                    if (msgs[i].Contains("WORKMODE="))
                    {
                        s = msgs[i].Split('=')[1];
                        ShowMessageTestLogInfo(true, "WORKMODE", s);
                        var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item1.TestStatus = "已发送";
                        UpdateSendData();
                    }


                    // The device key is "Discharge_vol" while the limits are stored as
                    // DisCharge_vol; values lose "V" or "mA" before the window comparison.
                    if (msgs[i].Contains("Discharge_vol") && msgs[i].Contains("Discharge_cur="))
                    {

                        var ArrMessages = msgs[i].Split(',');
                        foreach (var ArrMessage in ArrMessages)
                        {
                            var temp = ArrMessage.Split('=');
                            if (temp[0].Equals("Discharge_vol"))
                            {
                                double Discharge_volData = double.Parse(temp[1].Replace("V", ""));
                                if (Discharge_volData >= DisCharge_volLow && Discharge_volData <= DisCharge_volHigh)
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                            if (temp[0].Equals("Discharge_cur"))
                            {
                                double Discharge_curData = double.Parse(temp[1].Replace("mA", ""));
                                if (Discharge_curData >= Discharge_curLow && Discharge_curData <= Discharge_curHigh)
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                        }
                        var item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item.TestStatus = "已发送";
                        UpdateSendData();
                    }

                    // Distance loses "cm" and RSSI loses "dbm" (lower case only) before
                    // comparison, e.g. "RSSI=-63dbm" is tested as -63.
                    if (msgs[i].Contains("Distance") && msgs[i].Contains("RSSI"))
                    {
                        var ArrMessages = msgs[i].Split(',');
                        foreach (var ArrMessage in ArrMessages)
                        {
                            var temp = ArrMessage.Split('=');
                            if (temp[0].Equals("Distance"))
                            {
                                double DistanceData = double.Parse(temp[1].Replace("cm", ""));
                                if (DistanceData >= DistanceLow && DistanceData <= DistanceHigh)
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                            if (temp[0].Equals("RSSI"))
                            {
                                double RSSIData = double.Parse(temp[1].Replace("dbm", ""));
                                if (RSSIData >= RSSILow && RSSIData <= RSSIHigh)
                                {
                                    ShowMessageTestLogInfo(true, temp[0], temp[1]);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, temp[0], temp[1]);
                                }
                            }
                        }
                        var item = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item.TestStatus = "已发送";
                        UpdateSendData();
                    }


                    // The whole line is logged under the label PANID with no value check.
                    if (msgs[i].Contains("tag=") && msgs[i].Contains("anchor="))
                    {
                        s = msgs[i];
                        ShowMessageTestLogInfo(true, "PANID", s);
                        var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item1.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // The value after '=' loses "g", e.g. "Acceleration=0.98g" is compared as
                    // 0.98; the original text "0.98g" is what gets logged.
                    if (msgs[i].Contains("Acceleration="))
                    {
                        s = msgs[i].Split('=')[1];
                        double AccelerationData = double.Parse(s.Replace("g", ""));
                        if (AccelerationData >= AccelerationLow && AccelerationData <= AccelerationHigh)
                        {
                            ShowMessageTestLogInfo(true, "Acceleration", s);
                        }
                        else
                        {
                            ShowMessageTestLogInfo(false, "Acceleration", s);
                        }
                        var item1 = TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        item1.TestStatus = "已发送";
                        UpdateSendData();
                    }                
                    // Logs a waiting note only; the pending command stays pending until its OK or
                    // ERR line arrives.
                    if (msgs[i].Contains("LATER"))
                    {
                        ShowMessageTestLogInfo(true, "", "等待按键........");
                    }
                    
                    // The whole line must be "OK"; it completes whatever command is pending.
                    if (msgs[i].Equals("OK"))
                    {
                        s = msgs[i].ToString();
                        var Item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        if (Item == null)
                        {
                            // With nothing pending this return leaves the entire handler, so later
                            // lines of the same frame are not parsed.
                            return;
                        }
                        // For the buzzer and vibrator steps the device's OK is not enough: the
                        // operator's dialog answer decides whether the step is logged as passing
                        // or failing.
                        if (Item.TestMessage.Contains("BUZZER"))
                        {
                            DialogParameters dp = new DialogParameters();
                            dp.Add("Title", "提示");
                            dp.Add("Message", "蜂鸣器响了吗？");
                            dp.Add("Brush", Brushes.Red);
                            _dialogService.ShowDialog("Dialog", dp, callback =>
                            {
                                if (callback.Result == ButtonResult.OK)
                                {
                                    ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), s);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), s);
                                }
                            });
                        }
                        else if (Item.TestMessage.Contains("VIBRATOR"))
                        {
                            DialogParameters dp = new DialogParameters();
                            dp.Add("Title", "提示");
                            dp.Add("Message", "振动器振了吗？");
                            dp.Add("Brush", Brushes.Red);
                            _dialogService.ShowDialog("Dialog", dp, callback =>
                            {

                                if (callback.Result == ButtonResult.OK)
                                {
                                    ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), s);
                                }
                                else
                                {
                                    ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), s);
                                }
                            });
                        }
                        else if (Item.TestMessage.Contains("AT+SNID="))
                        {
                        }
                        else if (Item.TestMessage.Contains("AT+MACID="))
                        {
                        }
                        else
                        {
                            // Other commands pass with "AT+" removed from the label, e.g.
                            // "AT+LEDRED" is logged as "[OK]LEDRED:OK"; the SNID= and MACID= write
                            // steps above log nothing.
                            ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), s);
                        }
                        Item.TestStatus = "已发送";
                        UpdateSendData();
                    }
                    // The whole line must be "ERR"; the pending command decides what happens next.
                    if (msgs[i].Equals("ERR"))
                    {
                        s = msgs[i].ToString();
                        var Item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
                        if (Item == null)
                        {
                            return;
                        }

                        // For AT+KEY an ERR reply asks the operator whether the key was pressed.
                        if (Item.TestMessage.Equals("AT+KEY"))
                        {
                            DialogParameters dp = new DialogParameters();
                            dp.Add("Title", "提示");
                            dp.Add("Message", "按键是否被按下？");
                            dp.Add("Brush", Brushes.Red);
                            _dialogService.ShowDialog("Dialog", dp, callback =>
                            {
                                
                                // A yes logs the key step as failing and advances; any other
                                // answer sends AT+KEY again and leaves it pending, so the device
                                // is asked once more.
                                if (callback.Result == ButtonResult.OK)
                                {
                                    ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), s);
                                Item.TestStatus = "已发送";
                                UpdateSendData();
                            }
                                else
                                {
                                    Thread.Sleep(100);
                                    string SendData = Item.TestMessage;
                                    ExcuteSendData(SendData);
                                }
                            });
                        
                        }
                        else if (Item.TestMessage.Contains("AT+SNID="))
                        {
                            // ERR replies to the SNID= and MACID= write steps advance the script
                            // without logging a failure.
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
                            ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), s);
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }

                    // The device's "AT+IAP:" reply to the AT+IAP request triggers sending the
                    // first upgrade frame.
                    if (msgs[i].Contains("AT+IAP:"))
                    {
                        ExcuteUpdateSendData();
                    }


                    // Any line containing "ACK" marks the pending upgrade frame acknowledged, logs
                    // it and sends the next; with no frame pending this return leaves the entire
                    // handler.
                    if (msgs[i].Contains("ACK"))
                    {
                        var item = UpdateDataList.Where(x => x.SendFlag.Equals("待发送")).FirstOrDefault();
                        if (item == null)
                        {
                            return;
                        }
                        byte[] SendData = item.BarraySendData;
                        item.SendFlag = "已发送";
                        string SendString = string.Empty;
                        foreach (byte by in SendData)
                        {
                            SendString += by.ToString();
                            SendString += " ";
                        }
                        LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "已发送:" + SendString + "\r\n" });
                        ExcuteUpdateSendData();
                    }
                    // A NAK to a one-byte 0x04 frame counts as acceptance and the next frame is
                    // sent; a NAK to any other frame rewrites the same bytes at once, keeping it
                    // pending.
                    if (msgs[i].Contains("NAK"))
                    {
                        var item = UpdateDataList.Where(x => x.SendFlag.Equals("待发送")).FirstOrDefault();
                        if (item == null)
                        {
                            return;
                        }
                        byte[] SendData = item.BarraySendData;
                        if (SendData[0] == 0x04)
                        {
                            item.SendFlag = "已发送";
                            string SendString = string.Empty;
                            foreach (byte by in SendData)
                            {
                                SendString += by.ToString();
                                SendString += " ";
                            }
                            LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "已发送:" + SendString + "\r\n" });
                            ExcuteUpdateSendData();
                        }
                        else
                        {
                            // This resend is written directly to the port, outside the try/catch
                            // that ExcuteUpdateSendData wraps around its own write.
                            serialPort.Write(SendData, 0, SendData.Length);
                            string SendString = string.Empty;
                            foreach (byte by in SendData)
                            {
                                SendString += by.ToString();
                                SendString += " ";
                            }
                            LogInfos.Add(new LogInfo() { DateTime = System.DateTime.Now, Message = "待重复发送" + SendString + "\r\n" });
                        }
                    }
                    // Reached only when the frame held 0x15 together with 0x18 and no 0x06, since
                    // otherwise s was replaced by "ACK" or "NAK" above.
                    if (msgs[i].Contains((char)0x15))
                    {
                        ProgressBarVisibility = "Collapsed";
                        DoEvents();
                        MessageBox.Show("升级文件获取失败");
                        TimeOutCheckTimer.Enabled = false;
                        eventBus.Mask(false, "");
                        // Blanking every flag stops the transfer: the unsent, pending and sent
                        // lookups no longer match any frame.
                        foreach (var item in UpdateDataList)
                        {
                            item.SendFlag = "";
                        }
                    }
                    // Any line containing "Update" ends the upgrade; "TagUpdate" already contains
                    // it.
                    if (msgs[i].Contains("TagUpdate") || msgs[i].Contains("Update"))
                    {
                        FinishUpdate();
                    }
                }
            });
        }

        /// <summary>
        /// Ends a successful upgrade: clears the busy mask, shows 100 percent and lets DoEvents
        /// render it, hides the bar, tells the operator, and stops the timeout timer once the
        /// message box is closed.
        /// </summary>
        void FinishUpdate()
        {
            eventBus.Mask(false, "");
            ProgressBarValue = 100;
            DoEvents();
            ProgressBarVisibility = "Collapsed";
            MessageBox.Show("升级完成");
            TimeOutCheckTimer.Enabled = false;

        }
        #endregion

    }
}
