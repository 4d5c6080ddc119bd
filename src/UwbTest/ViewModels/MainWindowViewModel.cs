/*
 * Runs a serial-port production test of a tag and a firmware upload from one view model. A test
 * run loads tolerances from the exe config and queues fifteen AT commands in TestContentInfos.
 * UpdateSendData sends the next unsent item. Serial_Received parses each reply line, checks
 * readings against Low/High windows, and logs OK or ERROR lines to the screen and to a daily file.
 * It then marks the item answered and calls UpdateSendData again. The one serialPort field is
 * shared by test mode (Serial_Received) and upload mode (the OtaUart handler), so Upload closes
 * and reopens it, and OtaUart_OnOtaMessage switches it back after a finish or an error.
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
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UsbDemo.Entitiy;
using UsbDemo.Tools;
using Entitiy = UsbDemo.Entitiy;

namespace UwbTest.ViewModels
{
    /// <summary>
    /// Holds all bindable state for the test, configuration, query and upload pages, and keeps one
    /// serial port and one log writer shared across them.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Checks for an upload timeout once per second while enabled; TimerOutChecker compares the
        /// clock against LastDateTime and gives up after 60 seconds.
        /// </summary>
        private System.Timers.Timer TimeOutCheckTimer;
        /// <summary>
        /// InitIniData and InitUpdateData each replace this with a new instance wired to a
        /// different DataReceived handler, so whichever ran last decides who parses incoming bytes.
        /// </summary>
        private SerialPort serialPort;
        private IDialogService _dialogService;
        private System.Timers.Timer TestTimer;
        private IConfiguration _configuration;
        /// <summary>
        /// Daily test-log writer, opened by ExcuteBeginTest and closed and set to null by
        /// UpdateSendData when the queue empties, so ShowMessageTestLogInfo can only write while a
        /// run is in progress.
        /// </summary>
        private StreamWriter wr;
        /// <summary>
        /// Start point for the 60-second timeout in TimerOutChecker; it takes the time at which the
        /// view model was built.
        /// </summary>
        private DateTime LastDateTime = DateTime.Now;
        private string _title = "UWB定位标签产测上位机";

        #region 窗体事件


        private ObservableCollection<string> _ComList;

        /// <summary>
        /// 界面title
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// 当前可用串口列表
        /// </summary>
        public ObservableCollection<string> ComList
        {
            get { return _ComList; }
            set { SetProperty(ref _ComList, value); }
        }


        /// <summary>
        ///充电电压
        /// </summary>
        private double Charge_volHigh;

        /// <summary>
        ///充电电压
        /// </summary>
        private double Charge_volLow;

        /// <summary>
        ///充电电压
        /// </summary>
        private string _Charge_vol;

        /// <summary>
        ///充电电压
        /// </summary>
        public string Charge_vol
        {
            get { return _Charge_vol; }
            set { SetProperty(ref _Charge_vol, value); }
        }



        /// <summary>
        ///充电电压
        /// </summary>
        private string _Charge_volError;

        /// <summary>
        ///充电电压
        /// </summary>
        public string Charge_volError
        {
            // Allowed deviation on both sides of Charge_vol; with Charge_vol 5 and an error of
            // 0.5, readings from 4.5 to 5.5 inclusive pass.
            get { return _Charge_volError; }
            set { SetProperty(ref _Charge_volError, value); }
        }





        /// <summary>
        ///充电电流
        /// </summary>
        private double Charge_curHigh;

        /// <summary>
        ///充电电流
        /// </summary>
        private double Charge_curLow;

        /// <summary>
        ///充电电流
        /// </summary>
        private string _Charge_cur;

        /// <summary>
        ///充电电流
        /// </summary>
        public string Charge_cur
        {
            // Nominal charge current; the reply value has its "mA" suffix removed before it is
            // compared with the window built from this and Charge_curError.
            get { return _Charge_cur; }
            set { SetProperty(ref _Charge_cur, value); }
        }

        /// <summary>
        ///充电电流
        /// </summary>
        private string _Charge_curError;

        /// <summary>
        ///充电电流
        /// </summary>
        public string Charge_curError
        {
            get { return _Charge_curError; }
            set { SetProperty(ref _Charge_curError, value); }
        }



        /// <summary>
        ///放电电压
        /// </summary>
        private double DisCharge_volHigh;

        /// <summary>
        ///放电电压
        /// </summary>
        private double DisCharge_volLow;

        /// <summary>
        ///放电电压
        /// </summary>
        private string _DisCharge_vol;

        /// <summary>
        ///放电电压
        /// </summary>
        public string DisCharge_vol
        {
            // Nominal discharge voltage; it pairs with DisCharge_volError to form the window that
            // Discharge_vol readings are checked against in Serial_Received.
            get { return _DisCharge_vol; }
            set { SetProperty(ref _DisCharge_vol, value); }
        }


        /// <summary>
        ///放电电压
        /// </summary>
        private string _DisCharge_volError;

        /// <summary>
        ///放电电压
        /// </summary>
        public string DisCharge_volError
        {
            get { return _DisCharge_volError; }
            set { SetProperty(ref _DisCharge_volError, value); }
        }




        /// <summary>
        ///放电电流
        /// </summary>
        private double Discharge_curHigh;

        /// <summary>
        ///放电电流
        /// </summary>
        private double Discharge_curLow;

        /// <summary>
        ///放电电流
        /// </summary>
        private string _Discharge_cur;

        /// <summary>
        ///放电电流
        /// </summary>
        public string Discharge_cur
        {
            // Nominal discharge current, compared after the "mA" suffix is stripped from the
            // Discharge_cur reading.
            get { return _Discharge_cur; }
            set { SetProperty(ref _Discharge_cur, value); }
        }

        /// <summary>
        ///放电电流
        /// </summary>
        private string _Discharge_curError;

        /// <summary>
        ///放电电流
        /// </summary>
        public string Discharge_curError
        {
            get { return _Discharge_curError; }
            set { SetProperty(ref _Discharge_curError, value); }
        }




        /// <summary>
        ///电池电压
        /// </summary>
        private double Bat_volHigh;

        /// <summary>
        ///电池电压
        /// </summary>
        private double Bat_volLow;

        /// <summary>
        ///电池电压
        /// </summary>
        private string _Bat_vol;

        /// <summary>
        ///电池电压
        /// </summary>
        public string Bat_vol
        {
            get { return _Bat_vol; }
            set { SetProperty(ref _Bat_vol, value); }
        }

        /// <summary>
        ///电池电压
        /// </summary>
        private string _Bat_volError;

        /// <summary>
        ///电池电压
        /// </summary>
        public string Bat_volError
        {
            get { return _Bat_volError; }
            set { SetProperty(ref _Bat_volError, value); }
        }



        /// <summary>
        ///加速度传感器
        /// </summary>
        private double AccelerationHigh;

        /// <summary>
        ///加速度传感器
        /// </summary>
        private double AccelerationLow;

        /// <summary>
        ///加速度传感器
        /// </summary>
        private string _Acceleration;

        /// <summary>
        ///加速度传感器
        /// </summary>
        public string Acceleration
        {
            // Nominal acceleration; the reply value loses its "g" before the comparison, so
            // "0.98g" is read as 0.98.
            get { return _Acceleration; }
            set { SetProperty(ref _Acceleration, value); }
        }


        /// <summary>
        ///加速度传感器
        /// </summary>
        private string _AccelerationError;

        /// <summary>
        ///加速度传感器
        /// </summary>
        public string AccelerationError
        {
            get { return _AccelerationError; }
            set { SetProperty(ref _AccelerationError, value); }
        }





        /// <summary>
        ///UWB测距距离
        /// </summary>
        private double DistanceHigh;

        /// <summary>
        ///UWB测距距离
        /// </summary>
        private double DistanceLow;

        /// <summary>
        ///UWB测距距离
        /// </summary>
        private string _Distance;

        /// <summary>
        ///UWB测距距离
        /// </summary>
        public string Distance
        {
            // Nominal ranging distance; readings arrive with a "cm" suffix, which is removed
            // before the range check.
            get { return _Distance; }
            set { SetProperty(ref _Distance, value); }
        }

        /// <summary>
        ///UWB测距距离
        /// </summary>
        private string _DistanceError;

        /// <summary>
        ///UWB测距距离
        /// </summary>
        public string DistanceError
        {
            get { return _DistanceError; }
            set { SetProperty(ref _DistanceError, value); }
        }




        /// <summary>
        ///UWB信号强度
        /// </summary>
        private double RSSIHigh;

        /// <summary>
        ///UWB信号强度
        /// </summary>
        private double RSSILow;

        /// <summary>
        ///UWB信号强度
        /// </summary>
        private string _RSSI;

        /// <summary>
        ///UWB信号强度
        /// </summary>
        public string RSSI
        {
            // The only tolerance value allowed a minus sign in SaveConfig (IsPosOrNegNumber); RSSI
            // -80 with RSSIError 10 accepts readings from -90 to -70.
            get { return _RSSI; }
            set { SetProperty(ref _RSSI, value); }
        }



        /// <summary>
        ///UWB信号强度
        /// </summary>
        private string _RSSIError;

        /// <summary>
        ///UWB信号强度
        /// </summary>
        public string RSSIError
        {
            get { return _RSSIError; }
            set { SetProperty(ref _RSSIError, value); }
        }


        private ObservableCollection<int> _BaudRateList;

        public ObservableCollection<Entitiy.Unique> _QuaryInfos;

        public ObservableCollection<int> BaudRateList
        {
            get { return _BaudRateList; }
            set { SetProperty(ref _BaudRateList, value); }
        }

        public ObservableCollection<Entitiy.Unique> QuaryInfos
        {
            get { return _QuaryInfos; }
            set
            {
                // Raises the change only when a different collection instance is assigned;
                // ExcuteQuaryDataInfos assigns a new one on each query, so the bound list
                // refreshes.
                if (_QuaryInfos != value)
                {
                    _QuaryInfos = value;
                    RaisePropertyChanged(nameof(QuaryInfos));
                }
            }
        }

        /// <summary>
        /// Test result lines shown to the operator; they accumulate across runs until
        /// ClearTestMessageCommand empties them.
        /// </summary>
        private ObservableCollection<LogInfo> _TestLogInfos= new ObservableCollection<LogInfo>();

        /// <summary>
        /// 测试日志
        /// </summary>
        public ObservableCollection<LogInfo> TestLogInfos
        {
            get { return _TestLogInfos; }
            set { SetProperty(ref _TestLogInfos, value); }
        }

        /// <summary>
        /// Replaced with a new collection at the start of each run, so the final OK/ERROR verdict
        /// in UpdateSendData looks only at lines written during that run.
        /// </summary>
        private ObservableCollection<LogInfo> _TestLogFlag= new ObservableCollection<LogInfo>();

        /// <summary>
        /// 测试日志
        /// </summary>
        public ObservableCollection<LogInfo> TestLogFlag
        {
            get { return _TestLogFlag; }
            set { SetProperty(ref _TestLogFlag, value); }
        }


        /// <summary>
        /// Raw send and receive traffic; Serial_Received clears it once it holds 100 entries.
        /// </summary>
        private ObservableCollection<LogInfo> _LogInfos= new ObservableCollection<LogInfo>();

        /// <summary>
        /// 调试日志
        /// </summary>
        public ObservableCollection<LogInfo> LogInfos
        {
            get { return _LogInfos; }
            set { SetProperty(ref _LogInfos, value); }
        }

        /// <summary>
        /// Set to false while a test run is queued and back to true when the queue is finished or
        /// the port is closed.
        /// </summary>
        private bool _BoolBeginTestIsEnabled = true;

        /// <summary>
        /// 测试按钮状态
        /// </summary>
        public bool BoolBeginTestIsEnabled
        {
            get { return _BoolBeginTestIsEnabled; }
            set { SetProperty(ref _BoolBeginTestIsEnabled, value); }
        }

        /// <summary>
        /// Command queue of one run; statuses move from 未发送 (queued) to 待发送 (sent, awaiting reply)
        /// to 已发送 (answered), and UpdateSendData moves one item to 待发送 per call. The read and save
        /// commands set it to null, and Serial_Received then takes its non-test branches.
        /// </summary>
        private ObservableCollection<TestContentModel> _TestContentInfos= new ObservableCollection<TestContentModel>();


        /// <summary>
        /// 测试内容日志
        /// </summary>
        public ObservableCollection<TestContentModel> TestContentInfos
        {
            get { return _TestContentInfos; }
            set { SetProperty(ref _TestContentInfos, value); }
        }

        int progressBarValue;

        public int ProgressBarValue
        {
            get { return progressBarValue; }
            set
            {
                // Unlike SetProperty, this raises the notification even when the value is
                // unchanged.
                progressBarValue = value;
                RaisePropertyChanged("ProgressBarValue");
            }
        }


        private int _SelectedBandRateIndex = 9;

        /// <summary>
        /// 选择的波特率索引
        /// </summary>
        public int SelectedBandRateIndex
        {
            get { return _SelectedBandRateIndex; }
            set { SetProperty(ref _SelectedBandRateIndex, value); }
        }


        /// <summary>
        /// 选择的端口索引
        /// </summary>
        private int _SelectedComNameIndex;

        public int SelectedComNameIndex
        {
            get { return _SelectedComNameIndex; }
            set { SetProperty(ref _SelectedComNameIndex, value); }
        }

        /// <summary>
        /// 输入生产编码
        /// </summary>
        private string _IdCodeInput;

        public string IdCodeInput
        {
            get { return _IdCodeInput; }
            set { SetProperty(ref _IdCodeInput, value); }
        }

        /// <summary>
        /// 输入生产编码
        /// </summary>
        private string _SnCodeInput;

        public string SnCodeInput
        {
            get { return _SnCodeInput; }
            set { SetProperty(ref _SnCodeInput, value); }
        }

        /// <summary>
        /// 生产编码
        /// </summary>
        private string _IdCode;

        /// <summary>
        /// Written to the tag by AT+MACID=; any MACID= reply overwrites it, and AndOneCommand adds
        /// one to it.
        /// </summary>
        public string IdCode
        {
            get { return _IdCode; }
            set { SetProperty(ref _IdCode, value); }
        }


        /// <summary>
        /// 生产编码
        /// </summary>
        private string _SnCode;

        /// <summary>
        /// Written to the tag by AT+SNID=; AndOneCommand increments its last four digits, and SNID=
        /// or FreqLevel= replies overwrite it.
        /// </summary>
        public string SnCode
        {
            get { return _SnCode; }
            set { SetProperty(ref _SnCode, value); }
        }


        /// <summary>
        /// 选择的端口名称
        /// </summary>
        private string _SelectedComName;

        public string SelectedComName
        {
            get { return _SelectedComName; }
            set { SetProperty(ref _SelectedComName, value); }
        }

        /// <summary>
        /// 选择的波特率
        /// </summary>
        private int _SelectedBaudRate;

        /// <summary>
        /// Baud rate used by both InitIniData and InitUpdateData when they build serialPort.
        /// </summary>
        public int SelectedSelfBaudRate
        {
            get { return _SelectedBaudRate; }
            set { SetProperty(ref _SelectedBaudRate, value); }
        }

        /// <summary>
        /// 串口开关按钮选择状态
        /// </summary>
        private bool _IsOpenCloseSerialPortBtnChecked;

        /// <summary>
        /// Checked means the operator is asking to open the port; ExcuteOpenAndClose reads it to
        /// choose between opening and closing.
        /// </summary>
        public bool IsOpenCloseSerialPortBtnChecked
        {
            get { return _IsOpenCloseSerialPortBtnChecked; }
            set { SetProperty(ref _IsOpenCloseSerialPortBtnChecked, value); }
        }

        /// <summary>
        /// 升级数据列表
        /// </summary>
        private ObservableCollection<UpdateData> _UpdateDataList;

        /// <summary>
        /// Chunk list consumed by ExcuteUpdateSendData; each item's SendFlag records whether it is
        /// queued, pending or sent.
        /// </summary>
        public ObservableCollection<UpdateData> UpdateDataList
        {
            get { return _UpdateDataList; }
            set { SetProperty(ref _UpdateDataList, value); }
        }

        /// <summary>
        /// 升级固件路径
        /// </summary>
        private string _FwFileName;

        public string FwFileName
        {
            get { return _FwFileName; }
            set { SetProperty(ref _FwFileName, value); }
        }


        /// <summary>
        /// 进度条显示状态
        /// </summary>
        private string _ProgressBarVisibility = "Collapsed";

        /// <summary>
        /// Holds a Visibility name as text; it is reset to "Collapsed" on timeout, on write failure
        /// and on finish.
        /// </summary>
        public string ProgressBarVisibility
        {
            get { return _ProgressBarVisibility; }
            set { SetProperty(ref _ProgressBarVisibility, value); }
        }

        /// <summary>
        /// 升级文件名称
        /// </summary>
        private string _ShortFwFileName;

        public string ShortFwFileName
        {
            get { return _ShortFwFileName; }
            set { SetProperty(ref _ShortFwFileName, value); }
        }


        #endregion 窗体事件

        #region 文件升级

        /// <summary>
        /// Opened by a field initializer, which runs before the constructor body, so the
        /// constructor's LoadConfig already finds it; LoadConfig and SaveConfig share this one
        /// object, and SaveConfig writes it back with Save.
        /// </summary>
        System.Configuration.Configuration config =
       System.Configuration.ConfigurationManager.OpenExeConfiguration(
        System.Configuration.ConfigurationUserLevel.None);

        /// <summary>
        /// 选择升级文件的命令
        /// </summary>
        public ICommand SelectedFwFileCommand
        {
            get
            {
                // A new command object is built on each read of the property.
                return new DelegateCommand(() =>
                {
                    SelectedFwFile();
                });
            }
        }

		#endregion


		#region 新升级文件代码

		/// <summary>
		/// Overlay service; Mask(false, "") is called when an upload times out, fails to write or
		/// finishes.
		/// </summary>
		private readonly EventBus eventBus;

		/// <summary>
		/// Maps a two-digit month to one character: 01 to 09 become 1 to 9, and 10, 11 and 12
		/// become A, B and C. The constructor uses it for SnCode.
		/// </summary>
		private Dictionary<string, string> MonthDic = new Dictionary<string, string>();

		/// <summary>
		/// Cleared when any upload step starts and set again once the number of finished rows
		/// equals the number of registered upload workers.
		/// </summary>
		private bool _IsCanChange = true;

		public bool IsCanChange
		{
			get { return _IsCanChange; }
			set { SetProperty(ref _IsCanChange, value); }
		}

		#endregion



		#region 测试代码

		#region 属性
		/// <summary>
		/// Collects the reply text within one Serial_Received call until it holds a CRLF; it is
		/// emptied after each parse.
		/// </summary>
		private string StrReceiveData = string.Empty;

		#endregion
		#endregion



		//日志文件流
		FileStream fs;

		#region 升级过程

		private ObservableCollection<TagUart> _tagList;

		/// <summary>
		/// Baud choices for the upload page.
		/// </summary>
		private ObservableCollection<int> _baudRate = new ObservableCollection<int>() { 1200, 2400, 4800, 9600, 38400, 57600, 115200, 230400, 460800, 921600 };

		private ObservableCollection<string> _portNames;

		public ObservableCollection<TagUart> TagList { get => _tagList; set => SetProperty(ref _tagList, value); }

		public ObservableCollection<int> BaudRate { get => _baudRate; set => SetProperty(ref _baudRate, value); }

		/// <summary>
		/// Baud rate given to each OtaUart; the reopened serialPort uses SelectedSelfBaudRate
		/// instead.
		/// </summary>
		private int _selectedBaudRate = 115200;
		public int SelectedBaudRate { get => _selectedBaudRate; set => SetProperty(ref _selectedBaudRate, value); }

		public ObservableCollection<string> PortNames { get => _portNames; set => SetProperty(ref _portNames, value); }

		private string _firmwareFilename;

		public string FirmwareFilename { get => _firmwareFilename; set => SetProperty(ref _firmwareFilename, value); }

		public DelegateCommand SelectFirmware { get; private set; }

		public DelegateCommand<IList> UploadFirmware { get; private set; }

		/// <summary>
		/// Port name to upload row; the Ota* handlers look up rows by the event's PortName, so a
		/// port must be registered here before it reports.
		/// </summary>
		private Dictionary<string, TagUart> TagUartWorkerDic = new Dictionary<string, TagUart>();
		/// <summary>
		/// Starts one OtaUart per selected row. For each row it closes the test port, reopens it in
		/// upload mode, sends "+++", registers the row and starts the upload.
		/// </summary>
		private async void Upload(IList slist)
		{
			try
			{
				// Clearing first makes the finished-versus-worker counts in OtaFinished and
				// OtaError refer only to this batch.
				TagUartWorkerDic.Clear();
				// check input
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
				// Cast throws InvalidCastException if the selection holds anything other than
				// TagUart, which lands in the catch below.
				var selectedList = slist.Cast<TagUart>().ToList();
				for (int i = 0; i < selectedList.Count; i++)
				{
					var taguart = selectedList.ElementAt(i);
					// otaUart must be assigned before InitUpdateData, because that method hooks
					// otaUart._sp_DataReceived to the new port.
					otaUart = new OtaUart(taguart.PortName, SelectedBaudRate, FirmwareFilename);
					otaUart.OnOtaMessage += OtaUart_OnOtaMessage;
					#region 关闭串口
					// Closing detaches the test handler's port, if one was opened, so
					// Serial_Received stops parsing before the upload handler takes over.
					serialPort?.Close();
					#endregion
					#region 开启升级标识
					InitUpdateData(taguart.PortName);
					#endregion
					if (otaUart.Init())
					{
						// The row is registered only after Init returns true, so a port whose Init
						// fails gets no dictionary entry and no StartOta call.
						await otaUart.Send(serialPort, "+++\r\n");
                        TagUartWorkerDic.Add(taguart.PortName, taguart);
						otaUart.StartOta();
					}
                }
			}
			catch (Exception ex)
			{
				// The message includes the stack trace and source; the loop ends at the first
				// exception, so later selected ports are not attempted.
				MessageBox.Show("升级失败" + ex.Message + ex.StackTrace + ex.Source);
			}
		}

		/// <summary>
		/// Holds the most recently created uploader; InitUpdateData binds its receive handler.
		/// </summary>
		OtaUart otaUart;


		/// <summary>
		/// Routes each upload event by type to the handler that updates the matching TagUart row.
		/// </summary>
		private void OtaUart_OnOtaMessage(object sender, OtaUartEventArgs e)
        {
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
			// After a finish or an error the upload-mode port is closed, and InitIniData reopens
			// it with Serial_Received, so test mode resumes on the selected port.
			if ((e.Type == OtaMessageType.Finished) || (e.Type == OtaMessageType.Error))
			{
                #region 关闭串口
                serialPort.Close();
				#endregion
				#region 开启通讯
				InitIniData();
				#endregion
			}
        }

		private void OtaFinished(OtaUartEventArgs e)
        {
			// Runs on the UI thread through Dispatcher.Invoke so the bound TagUart changes happen
			// there. With two ports uploading, the first finish gives 1 finished against 2 workers
			// and keeps the page locked; the second gives 2 against 2 and unlocks it.
			Application.Current.Dispatcher.Invoke(() =>
			{
				TagUartWorkerDic[e.PortName].Status = 1;

				TagUartWorkerDic[e.PortName].Msg = string.Empty;
				if (TagUartWorkerDic.Values.Where(taguart =>
				{
					return taguart.Status == 1;
				}).Count() == TagUartWorkerDic.Count)
				{
					IsCanChange = true;
				}
			});
		}

		private void OtaStepForward(OtaUartEventArgs e)
        {
			// Each new step locks the page, uses e.Value as the new progress maximum, restarts
			// progress at zero and marks the row unfinished with the step's message.
			Application.Current.Dispatcher.Invoke(() =>
			{
                if (IsCanChange)
                {
                    IsCanChange = false;
                }

                TagUartWorkerDic[e.PortName].ProgressMax = e.Value;
				TagUartWorkerDic[e.PortName].ProgressValue = 0;
				TagUartWorkerDic[e.PortName].Status = 0;
				TagUartWorkerDic[e.PortName].Msg = e.Message;
			});
		}

		private void OtaProgressSet(OtaUartEventArgs e)
        {
			Application.Current.Dispatcher.Invoke(() =>
			{
				// Each Progress event adds exactly one, so ProgressMax from OtaStepForward is
				// counted in Progress events.
				TagUartWorkerDic[e.PortName].ProgressValue++;
			});
		}

		private void OtaInfo(OtaUartEventArgs e)
        {
			Application.Current.Dispatcher.Invoke(() =>
			{
				TagUartWorkerDic[e.PortName].Msg = e.Message;
			});
		}

		private void OtaError(OtaUartEventArgs e)
        {
			// The failed port is removed before counting, so with one port uploading an error
			// gives 0 finished against 0 workers and unlocks the page.
			Application.Current.Dispatcher.Invoke(() =>
			{
				TagUartWorkerDic[e.PortName].Status = 0;
				TagUartWorkerDic[e.PortName].Msg = e.Message;
				TagUartWorkerDic.Remove(e.PortName);
                if (TagUartWorkerDic.Values.Where(taguart =>
                {
                    return taguart.Status == 1;
                }).Count() == TagUartWorkerDic.Count)
                {
                    IsCanChange = true;
                }
            });
		}

		private void SelectFile()
		{
			// Picks any .bin file without the signature check that SelectedFwFile applies.
			OpenFileDialog fileDialog = new OpenFileDialog();
			fileDialog.Filter = "OTA Bin文件|*.bin";
			var res = fileDialog.ShowDialog();
			if (res == true)
			{
				FirmwareFilename = fileDialog.FileName;
			}
		}

		private void InitPorts()
		{
			// Lists usable ports: COM1 is always skipped, and any other port is kept only if
			// IsPortCanUsed can open it. Each kept port gets an unselected row.
			PortNames = new ObservableCollection<string>();
			foreach (var name in SerialPort.GetPortNames())
			{
                
                if (name != "COM1" && IsPortCanUsed(name))
				{
					PortNames.Add(name);
				}
			}
			TagList = new ObservableCollection<TagUart>();
			foreach (var name in PortNames)
			{
				TagList.Add(new TagUart { PortName = name, ProgressValue = 0, IsSelected = false, ProgressMax = 100 });
			}
		}

		private bool IsPortCanUsed(string name)
		{
			// Probes a port by opening and closing it; any exception, such as the port being held
			// by another program, yields false.
			bool rst = false;
			try
			{
				SerialPort testPort = new SerialPort(name);
				testPort.Open();
				if (testPort.IsOpen)
				{
					testPort.Close();
					rst = true;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				rst = false;
			}
			return rst;
		}

		public DelegateCommand ComSelectedCommand { get; set; }
		private void ComSelectedChange()
		{
			// Replaces the upload list with a single selected row for the port chosen on the main
			// page.
			TagList = new ObservableCollection<TagUart>();
			TagList.Add(new TagUart { PortName = SelectedComName, ProgressValue = 0, IsSelected = true, ProgressMax = 100 });
		}

		#endregion


		#region 构造函数

		/// <summary>
		/// Wires dependencies, builds the default SnCode and IdCode, fills the port and baud lists,
		/// loads the tolerances, sets the title, prepares the timeout timer and creates the upload
		/// commands.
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
            // With two-digit year yy and month 11, the code is 0000700 + yy + B + 01000: fifteen
            // characters whose last four are 1000.
            SnCode = "0000700"+ DateTime.Now.ToString("yy") + MonthDic[DateTime.Now.ToString("MM")]+"01000";
            IdCode ="20400000";
            eventBus = _eventBus;
			_dialogService = dialogService;
			// The first port found becomes the selection; an empty list leaves SelectedComName
			// null.
			ComList = new ObservableCollection<string>(SerialPortHelper.GetLocalComList());
			if (ComList.Count > 0)
			{
				SelectedComName = ComList.First();
			}

			BaudRateList = new ObservableCollection<int>(SerialPortHelper.GetLocalBandRateList());
			if (BaudRateList.Count > 0)
			{
				SelectedSelfBaudRate = BaudRateList.First();
			}

			IsOpenCloseSerialPortBtnChecked = false;
			_configuration = configuration;
			LoadConfig();

			#region 窗体标题

			//获取运行的Assembly 
			Assembly assem = System.Reflection.Assembly.GetEntryAssembly();

			// Appends the entry assembly's version number to the window title.
			Title = "UWB定位标签产测上位机" + $"  版本号: {assem.GetName().Version}";

			#endregion
			#region 测试定时器

			// 监测超时
			TimeOutCheckTimer = new System.Timers.Timer();
			//绑定Elapsed事件
			TimeOutCheckTimer.Elapsed += delegate (object s, System.Timers.ElapsedEventArgs e)
			{
				// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
				// TimerOutChecker marshals to the dispatcher.
				TimerOutChecker(s, e);
			};
			//设置时间间隔为1秒(1000毫秒) 
			TimeOutCheckTimer.Interval = 1000;


			#endregion
			#region 升级页面
			TagList = new ObservableCollection<TagUart>();
            // The upload list starts with one selected row for the current port, so an upload can
            // run without opening the port picker.
            TagList.Add(new TagUart { PortName = SelectedComName, ProgressValue = 0, IsSelected = true, ProgressMax = 100 });

            SelectFirmware = new DelegateCommand(SelectFile);
			UploadFirmware = new DelegateCommand<IList>(Upload);
			ComSelectedCommand = new DelegateCommand(ComSelectedChange);
			#endregion
		}

		#endregion

		#region 自定义方法
		private void TimerOutChecker(object source, System.Timers.ElapsedEventArgs e)
		{
			// Once more than 60 seconds have passed since LastDateTime, it hides the progress bar,
			// stops this timer, clears the overlay and reports the timeout.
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

		#region 升级操作
		private void SelectedFwFile()
		{
			// Opens the file picker only while the serial port is open, and accepts the file only
			// if its first four bytes match a known signature.
			if (IsSerialPortOpen())
			{
                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Filter = "Tag标签程序(*.bin)|*.bin";
                var res = fileDialog.ShowDialog();
                if (res == true)
                {
                    if (File.Exists(fileDialog.FileName))
                    {
                        if (!CheckUpdateFile(fileDialog.FileName))
                        {
                            MessageBox.Show("升级文件不是标准标签文件");
                            return;
                        }
                        else
                        {
                            // Inserts a line break at the midpoint of the full path for display; a
                            // 41-character path splits after 20 characters.
                            int pos = fileDialog.FileName.Length / 2;
                            FwFileName = fileDialog.FileName.Insert(pos, "\r\n");
                            ShortFwFileName = fileDialog.SafeFileName;
                        }
                    }
                }
            }
		}


        private bool CheckUpdateFile(string FilePath)
        {
            // Reads the whole file and accepts it only if its first four bytes, written as
            // uppercase two-digit hex, match one of four fixed signatures.
            using FileStream fileReadStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            using BinaryReader binaryReader = new BinaryReader(fileReadStream);
            long FileSize = fileReadStream.Length;
            Byte[] FileBytes = binaryReader.ReadBytes((int)FileSize);
            // Files shorter than four bytes are rejected before indexing.
            if (FileBytes.Length < 4)
            {
                return false;
            }
            string CheckContext = string.Empty;
            for (int i = 0; i <= 3; i++)
            {
                // Bytes 0x0A, 0xFF, 0x01, 0x10 would build "0AFF0110".
                CheckContext = CheckContext == string.Empty ? FileBytes[i].ToString("X2") : CheckContext + FileBytes[i].ToString("X2");

            }
            if (CheckContext.Equals("FB0636FB") || CheckContext.Equals("FB0232FB") || CheckContext.Equals("FB0434FB") || CheckContext.Equals("FB0535FB"))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region 配置相关
        /// <summary>
        /// 加载配置项
        /// </summary>
        /// <returns></returns>
        public void LoadConfig()
		{
			// Copies the sixteen tolerance values from appSettings into the bound text properties;
			// every key must exist, since .Value is read directly from the indexer's result.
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
		/// 保存数据
		/// </summary>
		public void SaveConfig()
		{
			// Each check stops at the first bad value and shows which field failed; the
			// IsNullOrEmpty test is needed because IsPositiveNumber accepts an empty string.
			if (!IsPositiveNumber(Charge_vol.ToString()) || string.IsNullOrEmpty(Charge_vol.ToString()))
			{
				MessageBox.Show("充电电压 Charge_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Charge_volError.ToString()) || string.IsNullOrEmpty(Charge_volError.ToString()))
			{
				MessageBox.Show("充电电压 Charge_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Charge_cur.ToString()) || string.IsNullOrEmpty(Charge_cur.ToString()))
			{
				MessageBox.Show("充电电流Charge_cur\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Charge_curError.ToString()) || string.IsNullOrEmpty(Charge_curError.ToString()))
			{
				MessageBox.Show("充电电流Charge_cur误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(DisCharge_vol.ToString()) || string.IsNullOrEmpty(DisCharge_vol.ToString()))
			{
				MessageBox.Show("系统电压DisCharge_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(DisCharge_volError.ToString()) || string.IsNullOrEmpty(DisCharge_volError.ToString()))
			{
				MessageBox.Show("系统电压DisCharge_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Discharge_cur.ToString()) || string.IsNullOrEmpty(Discharge_cur.ToString()))
			{
				MessageBox.Show("静态电流Discharge_cur\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Discharge_curError.ToString()) || string.IsNullOrEmpty(Discharge_curError.ToString()))
			{
				MessageBox.Show("静态电流Discharge_cur误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Bat_vol.ToString()) || string.IsNullOrEmpty(Bat_vol.ToString()))
			{
				MessageBox.Show("电池电压Bat_vol\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Bat_volError.ToString()) || string.IsNullOrEmpty(Bat_volError.ToString()))
			{
				MessageBox.Show("电池电压Bat_vol误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Acceleration.ToString()) || string.IsNullOrEmpty(Acceleration.ToString()))
			{
				MessageBox.Show("加速度传感器Acceleration\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(AccelerationError.ToString()) || string.IsNullOrEmpty(AccelerationError.ToString()))
			{
				MessageBox.Show("加速度传感器Acceleration误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(Distance.ToString()) || string.IsNullOrEmpty(Distance.ToString()))
			{
				MessageBox.Show("UWB测距距离Distance\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(DistanceError.ToString()) || string.IsNullOrEmpty(DistanceError.ToString()))
			{
				MessageBox.Show("UWB测距距离Distance误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			// RSSI alone is checked with IsPosOrNegNumber, so a leading minus sign is accepted
			// only here.
			if (!IsPosOrNegNumber(RSSI.ToString()) || string.IsNullOrEmpty(RSSI.ToString()))
			{
				MessageBox.Show("UWB RSSI\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			if (!IsPositiveNumber(RSSIError.ToString()) || string.IsNullOrEmpty(RSSIError.ToString()))
			{
				MessageBox.Show("UWB RSSI误差\r\n输入有误，请确认。", "提示", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return;
			}
			// Values are written only after all sixteen have passed validation, so a failed save
			// changes nothing in the config.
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

			// Save writes the config to disk; the LoadConfig that follows reloads the text fields
			// from the saved values.
			config.Save();
			LoadConfig();
			MessageBox.Show("数据保存完成", "提示", MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information);
		}

		/// <summary>
		/// 参数检测含负号
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public bool IsPosOrNegNumber(string str)
		{
			// Returns true when every character is a minus sign, a dot or a numeric character; an
			// empty string passes because the loop never runs.
			char[] chars = str.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (!chars[i].Equals('-') && !chars[i].Equals('.') && !Char.IsNumber(chars[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// 参数检测不含负号
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public bool IsPositiveNumber(string str)
		{
			// Same as IsPosOrNegNumber but without the minus sign, so "-1" is rejected and "1.5"
			// passes.
			char[] chars = str.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (!chars[i].Equals('.') && !Char.IsNumber(chars[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// 保存配置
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
		/// 取消配置
		/// </summary>
		public ICommand QurayCofigCommand
		{
			get
			{
				return new DelegateCommand(() =>
				{
					// Discards unsaved edits by reloading the stored values.
					LoadConfig();
				});
			}
		}

		/// <summary>
		/// 查询信息
		/// </summary>
		public ICommand QuaryDataInfoCommand
		{
			get
			{
				return new DelegateCommand(() =>
				{
					// Passes the current contents of both input boxes as the query filter.
					ExcuteQuaryDataInfos(SnCodeInput, IdCodeInput);
				});
			}
		}

		private void ExcuteQuaryDataInfos(string SnCodeInput, string IdCodeInput)
		{
			try
			{
				// A fresh collection is assigned before the request, so the list shows empty if
				// the server returns nothing.
				QuaryInfos = new ObservableCollection<Entitiy.Unique>();
				DataInfo dataInfo = new DataInfo()
				{
					SnCodeInput = SnCodeInput,
					IdCodeInput = IdCodeInput
				};
				string requestData = JsonConvert.SerializeObject(dataInfo);
				// Posts the two inputs as JSON to the QuaryDataInfos endpoint through HttpHelper
				// and expects a JSON array of Unique records back.
				List<Entitiy.Unique> ret = JsonConvert.DeserializeObject<List<Entitiy.Unique>>(HttpHelper.HttpPost("QuaryDataInfos", requestData));
				if (ret == null)
				{
					return;
				}
				if (ret.Count > 0)
				{
					foreach (var item in ret)
					{
						QuaryInfos.Add(item);
					}
				}
			}
			catch (Exception)
			{

				// Exceptions are rethrown unchanged to the command's caller.
				throw;
			}
		}

		/// <summary>
		/// 打开日志文件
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

		private void OpenFileDir()
		{
			// Opens Explorer on the Log folder that ExcuteBeginTest writes daily files into.
			string path = AppDomain.CurrentDomain.BaseDirectory + @"Log\";
			Process.Start("Explorer.exe", path);
		}

		/// <summary>
		/// 导出数据到txt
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

		private void ExportTestLogToTxt()
		{
		}

		/// <summary>
		/// 清空调试信息
		/// </summary>
		public ICommand ClearInfoMessageCommand
		{
			get
			{
				return new DelegateCommand(() =>
				{
					DialogParameters p = new DialogParameters();
					p.Add("Title", "提示");
					p.Add("Message", "是否确认清空数据");
					p.Add("Brush", Brushes.Red);
					_dialogService.ShowDialog("Dialog", p, (callback) =>
					{
						// Only an OK result from the confirmation dialog clears the debug log.
						if (callback.Result == ButtonResult.OK)
						{
							LogInfos.Clear();
						}
					});
				});

			}
		}

		/// <summary>
		/// 清空测试信息
		/// </summary>
		public ICommand ClearTestMessageCommand
		{
			get
			{
				return new DelegateCommand(() =>
				{
					DialogParameters p = new DialogParameters();
					p.Add("Title", "提示");
					p.Add("Message", "是否确认清空数据");
					p.Add("Brush", Brushes.Red);
					_dialogService.ShowDialog("Dialog", p, (callback) =>
					{
						if (callback.Result == ButtonResult.OK)
						{
							TestLogInfos.Clear();
						}
					});
				});
			}
		}

		/// <summary>
		/// 读身份识别码
		/// </summary>
		public ICommand ReadIdCodeCommand
		{
			get
			{
				return new DelegateCommand(() =>
				{
					// Setting the queue to null makes Serial_Received take its non-test paths for
					// the reply.
					TestContentInfos = null;
					ExcuteReadId();
				});
			}
		}

		private void ExcuteReadId()
		{
			try
			{
				#region 测试上下位机通讯
				// Posts a fixed Unique record to the AddUpdateUnique endpoint as a round trip to
				// the server.
				Entitiy.Unique entitiy = new Entitiy.Unique
				{
					Id = Guid.NewGuid(),
					SnCode = "34567",
					IdCode = "123456",
					CreatedTime = DateTime.Now,
					UpdatedTime = DateTime.Now
				};
				var requestData = JsonConvert.SerializeObject(entitiy);
				var result = JsonConvert.DeserializeObject<ApiResult>(HttpHelper.HttpPost("AddUpdateUnique", requestData));
				// A null result does nothing; any code other than 200 opens a dialog saying the
				// pairing already exists.
				if (result != null && result.Code != 200)
				{
					DialogParameters p = new DialogParameters();
					p.Add("Title", "提示");
					p.Add("Message", "保存失败，\r\n对应关系已经存在");
					p.Add("Brush", Brushes.Red);
					_dialogService.ShowDialog("Dialog", p, (callback) =>
					{

					});
				}
				#endregion
			}
			catch (Exception)
			{

				throw;
			}
		}

		/// <summary>
		/// 读标签箱码设置
		/// </summary>
		public ICommand ReadSnCodeCommand
		{
			get
			{
				return new DelegateCommand(() =>
				{
					//清空测试内容列表
					TestContentInfos = null;
					// Sends "+++" first, then waits 200 ms before the SNID query; the sleeps block
					// the UI thread.
					string SendContext = "+++";
					ExcuteSendData(SendContext);
					
					// With TestContentInfos null, the SNID= reply only updates SnCode and is not
					// logged.
					Thread.Sleep(200);
					SendContext = "AT+SNID?";
					ExcuteSendData(SendContext);
					
					Thread.Sleep(150);
				});
			}
		}

        /// <summary>
        /// ID与SN号同时设置
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Writes both codes in one pass, "+++" then AT+SNID= then AT+MACID=, with
                    // pauses between commands.
                    string SendContext = "+++";
					ExcuteSendData(SendContext);
					Thread.Sleep(200);
					SendContext = "AT+SNID=" + SnCode;
					ExcuteSendData(SendContext);
					Thread.Sleep(150);
					SendContext = "AT+MACID=" + IdCode;
					ExcuteSendData(SendContext);

                    Thread.Sleep(150);
                });
            }
        }

        /// <summary>
        /// SN与ID号加一
        /// </summary>
        public ICommand AndOneCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Takes the four characters from index 11; for 0000700yyB01000 that is 1000,
                    // so the new code is the first eleven characters plus 1001. IdCode 20400000
                    // becomes 20400001.
                    int tmpSn = Convert.ToInt32(SnCode.Substring(11, 4)) + 1;
                    SnCode= SnCode.Substring(0, 11)+ tmpSn.ToString();
					int tmpId = Convert.ToInt32(IdCode) + 1;
					IdCode = tmpId.ToString();
                });
            }
        }
        #endregion

        #region 串口助手功能
        //"刷新端口"命令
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

		/// <summary>
		/// 刷新端口
		/// </summary>
		private void ExcuteRefreshComPort()
		{
			// Rebuilds the port list and selects the first entry when any exist.
			ComList = new ObservableCollection<string>(SerialPortHelper.GetLocalComList());
			if (ComList.Count > 0)
			{
				SelectedComNameIndex = 0;
			}
		}

		/// <summary>
		///打开连接
		/// </summary>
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

		private void ExcuteOpenAndClose()
		{
			if (IsOpenCloseSerialPortBtnChecked)
			{
				// On open the log records the port and baud; on failure only a generic message is
				// added.
				if (InitIniData())
				{
					LogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "串口:" + serialPort.PortName + "已连接,波特率:" + serialPort.BaudRate });
				}
				else
				{
					LogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "建立串口连接失败" });
				}
			}
			else
			{
				if (!CloseSerialPort())
				{
					LogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "关闭串口连接失败" });
				}
				else
				{
					// Closing the port also flushes and closes the test log writer if a run left
					// it open, and re-enables the start button.
					if (wr != null)
					{
						wr.Flush();
						wr.Close();
					}

					LogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "串口:" + serialPort.PortName + "已关闭" });
					BoolBeginTestIsEnabled = true;
				}
			}
		}

		public bool IsSerialPortOpen()
        {
            // A port that was never created counts as closed.
            return serialPort == null ? false : serialPort.IsOpen;
        }

        private bool CloseSerialPort()
		{
			try
			{
				// Any exception from Close is reported as false without detail.
				serialPort.Close();
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}
		#endregion

		/// <summary>
		/// 初始化通讯串口
		/// </summary>
		private bool InitIniData()
		{
			// Builds a fresh port at 8 data bits, no parity and one stop bit, with 1-second
			// timeouts, and raises DataReceived from the first byte. Serial_Received is attached
			// to this new instance only.
			serialPort = new SerialPort();
			//com_set--串口号
			serialPort.PortName = SelectedComName;
			//波特率--界面选择
			serialPort.BaudRate = SelectedSelfBaudRate;
			//数据位--位数
			serialPort.DataBits = 8;
			//停止位--停止位数
			serialPort.StopBits = StopBits.One;
			//奇偶检验位--检验方式
			serialPort.Parity = Parity.None;
			serialPort.ReadTimeout = 1000;
			serialPort.WriteTimeout = 1000;
			//流控制--默认关闭
			serialPort.ReceivedBytesThreshold = 1;
			serialPort.RtsEnable = false;

			serialPort.DataReceived += Serial_Received;

			//打开串口
			try
			{
				serialPort.Open();
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// 初始化升级串口
		/// </summary>
		private bool InitUpdateData(string portName)
		{
			// Same settings as InitIniData, but on the given port, and incoming bytes go to the
			// current otaUart's handler, so otaUart must already be set.
			serialPort = new SerialPort();
			//com_set--串口号
			serialPort.PortName = portName;
			//波特率--界面选择
			serialPort.BaudRate = SelectedSelfBaudRate;
			//数据位--位数
			serialPort.DataBits = 8;
			//停止位--停止位数
			serialPort.StopBits = StopBits.One;
			//奇偶检验位--检验方式
			serialPort.Parity = Parity.None;
			serialPort.ReadTimeout = 1000;
			serialPort.WriteTimeout = 1000;
			//流控制--默认关闭
			serialPort.ReceivedBytesThreshold = 1;
			serialPort.RtsEnable = false;
            serialPort.DataReceived += otaUart._sp_DataReceived;

            //打开串口
            try
			{
				serialPort.Open();
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// 打印信息文本
		/// </summary>
		/// <param name="Flag"></param>
		/// <param name="StrTip"></param>
		/// <param name="s"></param>
		private void ShowMessageTestLogInfo(bool Flag, string StrTip, string s)
		{
			// Writes one result line to the screen, the file and this run's flag list. A true Flag
			// with an empty StrTip writes the text as is, a true Flag with a tip gives
			// "[OK]Charge_vol:4.8V", and a false Flag gives "[ERROR]Tip:text".
			if (Flag)
			{
				if (string.IsNullOrEmpty(StrTip))
				{
					string s1 = s;
					TestLogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = s1 });
					// wr must be open here, which holds only between ExcuteBeginTest and the end
					// of the queue.
					wr.WriteLine(s1);
					TestLogFlag.Add(new LogInfo { DateTime = DateTime.Now, Message = s1 });
				}
				else
				{
					string s1 = "[OK]" + StrTip + ":" + s;
					TestLogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = s1 });
					wr.WriteLine(s1);
					TestLogFlag.Add(new LogInfo { DateTime = DateTime.Now, Message = s1 });
				}
			}
			else
			{
                string s1 = "[ERROR]" + StrTip + ":" + s;
                TestLogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = s1 });
                wr.WriteLine(s1);
				TestLogFlag.Add(new LogInfo { DateTime = DateTime.Now, Message = s1 });
			}
			// DoEvents pumps the UI and then sleeps one second, so each logged line costs at least
			// a second on the UI thread.
			DoEvents();
		}

		public void DoEvents()
		{
			// Pushes a nested dispatcher frame that ends once Background-priority work runs,
			// letting pending renders and bindings update before returning.
			DispatcherFrame frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
													 new DispatcherOperationCallback((f) =>
													 {
														 ((DispatcherFrame)f).Continue = false;
														 return null;
													 }), frame);
			Dispatcher.PushFrame(frame);
			// The fixed one-second pause follows every call.
			Thread.Sleep(1000);
		}

		private void ExcuteUpdateSendData()
		{
			if (IsSerialPortOpen())
			{
				// Sends the first chunk still marked 未发送; once none are left the method returns
				// without sending.
				var tmpUpdateData = UpdateDataList.Where(x => x.SendFlag.Equals("未发送")).FirstOrDefault();
				if (tmpUpdateData == null)
				{
					return;
				}
				int SendCount = UpdateDataList.Where(x => x.SendFlag.Equals("已发送")).ToList().Count;
				int SumCount = UpdateDataList.Count;
				// The percentage counts chunks already marked 已发送; with 1 of 4 sent, 0.25 rounds
				// to 0.25 and gives 25.
				double BarValue = Math.Round((float)SendCount / (double)SumCount, 2) * 100;
				ProgressBarValue = (int)BarValue;
				DoEvents();
				Byte[] data = tmpUpdateData.BarraySendData;
				// The chunk is marked pending before the write; the reply handler is expected to
				// move it on.
				tmpUpdateData.SendFlag = "待发送";
				try
				{
					serialPort.Write(data, 0, data.Length);
                }
				catch (Exception ex)
				{
					// A write failure hides the progress bar, stops the timeout timer and clears
					// the overlay before returning.
					ProgressBarVisibility = "Collapsed";
					DoEvents();
					
					MessageBox.Show("设备已断开，升级失败");
					TimeOutCheckTimer.Enabled = false;
					eventBus.Mask(false, "");
					DoEvents();
					return;
				}
				#region 发送泵数据
				Thread.Sleep(150);
                #endregion

				#region 写日志
				string SendCommand = string.Empty;
				foreach (var item in data)
				{
					// Bytes are written as decimal numbers separated by spaces, so bytes 0x2B and
					// 0x0D appear as "43 13 ".
					SendCommand = SendCommand + item;
					SendCommand = SendCommand + " ";
				}
				LogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "待发送:" + SendCommand + "\r\n" });
				#endregion
			}
		}

		/// <summary>
		/// 发送调试信息
		/// </summary>
		/// <param name="StrSendData"></param>
		private void ExcuteSendData(string StrSendData)
		{
			if (IsSerialPortOpen())
			{
				// Appends CRLF and encodes as ASCII, so any non-ASCII character is sent as '?';
				// nothing is sent or logged while the port is closed.
				Byte[] Send_Data = System.Text.Encoding.ASCII.GetBytes(StrSendData + "\r\n");
				#region 发送泵数据
				serialPort.Write(Send_Data, 0, Send_Data.Length);
				#endregion

				#region 写日志
				LogInfos.Add(new Entitiy.LogInfo { DateTime = DateTime.Now, Message = "发送数据:" + StrSendData });
				#endregion
			}
		}

		/// <summary>
		/// 任务定时器--轮询发送数据
		/// </summary>
		private void AssembleTestTimerSendCommand(object source, System.Timers.ElapsedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				// With no queued items it stops TestTimer and appends a status line based on
				// TestLogFlag; otherwise it sends "+++" and then the next queued command, 100 ms
				// apart.
				if (TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).ToList().Count == 0)
				{
					TestTimer.Enabled = false;
					if (TestLogFlag.Where(x => x.Message.Contains("Error")).FirstOrDefault() != null)
					{
						TestLogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "Status:Error" });
					}
					else
					{
						TestLogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "Status:OK" });
					}

				}
				else
				{
					var Item = TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).FirstOrDefault();
					// The item is marked 已发送 as soon as it is sent here, without waiting for a
					// reply.
					Item.TestStatus = "已发送";
					Thread.Sleep(200);
					string SendContext = "+++";
					ExcuteSendData(SendContext);
					Thread.Sleep(100);
					SendContext = Item.TestMessage;
					ExcuteSendData(SendContext);
				}
			}));
		}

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
        /// 关机
        /// </summary>
        public ICommand TagOffPowerCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
					// Sends the power-off command directly, outside the test queue.
					string SendContext = "AT+TagPowerOff";
					ExcuteSendData(SendContext);
				});
            }
        }

        /// <summary>
        /// 开始测试
        /// </summary>
        private void ExcuteBeginTest()
        {
            if (IsSerialPortOpen())
            {
                try
                {
                    #region 配置文件校验
                    LoadConfig();
                    // Each window is nominal plus or minus its error, inclusive: Distance 100 with
                    // DistanceError 20 accepts readings from 80 to 120.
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

                    RSSIHigh = Convert.ToDouble(RSSI) + Convert.ToDouble(RSSIError);
                    RSSILow = Convert.ToDouble(RSSI) - Convert.ToDouble(RSSIError);

                    #endregion
                    string direName = AppDomain.CurrentDomain.BaseDirectory + "Log";
                    //确保一定能创建目录 
                    if (!Directory.Exists(direName))
                    {
                        Directory.CreateDirectory(direName);
                    }
                    // One file per day, named TestLog plus the date as yyyyMMdd, opened in append
                    // mode so repeated runs on the same day add to it.
                    string filePath = direName + @"\TestLog" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
                    //以追加方式打开当天的日志文件 
                    fs = new FileStream(filePath, FileMode.Append);

                    //实例化写入器 
                    wr = new StreamWriter(fs);

                    // A fresh flag list, so errors from earlier runs do not affect this run's
                    // verdict.
                    TestLogFlag = new ObservableCollection<LogInfo>();
                    BoolBeginTestIsEnabled = false;
                    if (TestContentInfos == null)
                    {
                        TestContentInfos = new ObservableCollection<TestContentModel>();
                    }
                    TestContentInfos.Clear();
                    int SeqNum = 1;
                    // Queues fifteen commands, numbered 1 to 15. The "+++" first gets "AT MODE
                    // OK", which Serial_Received uses to advance to the code writes and the sensor
                    // checks.
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "+++", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+SNID=" + SnCode, TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+MACID=" + IdCode, TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+MACID?", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+CHARGE?", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+DISCHARGE", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+BAT?", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+GSENSOR", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+UWB", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+LEDRED", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+LEDBLUE", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+LEDGREEN", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+KEY", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+BUZZER", TestStatus = "未发送" });
                    TestContentInfos.Add(new TestContentModel { SeqNum = SeqNum++, TestMessage = "AT+VIBRATOR", TestStatus = "未发送" });

                    // Sends only the first item; each later item goes out when the reply to the
                    // previous one is handled.
                    UpdateSendData();
                }
                catch (Exception ex)
                {
                    LogInfos.Add(new LogInfo { DateTime = DateTime.Now, Message = "信息发送失敗:失敗原因:" + ex.Message + "错误" });
                }
            }
        }

        private void UpdateSendData()
        {
            // Invoke runs inline when called from the UI thread, which is the case from
            // Serial_Received's dispatcher block, so queue advances happen in order.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (TestContentInfos.ToList().Where(x => x.TestStatus.Equals("未发送")).ToList().Count == 0)
                {
                    // The verdict is ERROR when any line written this run contains "ERROR"; either
                    // way the status line is written and followed by two blank lines.
                    if (TestLogFlag.Where(x => x.Message.Contains("ERROR")).FirstOrDefault() != null)
                    {
                        ShowMessageTestLogInfo(true, "", "Status:ERROR" + "\r\n" + "\r\n");
                    }
                    else
                    {
                        ShowMessageTestLogInfo(true, "", "Status:OK" + "\r\n" + "\r\n");
                    }
                    BoolBeginTestIsEnabled = true;
                    // The writer is flushed, closed and nulled so no further result lines are
                    // written until the next run.
                    wr.Flush();
                    wr.Close();
                    wr = null;
                }
                else
                {
                    var Item = TestContentInfos.Where(x => x.TestStatus.Equals("未发送")).FirstOrDefault();
                    // Marks the item as awaiting a reply; reply handlers look for exactly one item
                    // with this status.
                    Item.TestStatus = "待发送";
                    Thread.Sleep(100);
                    string SendContext = Item.TestMessage;
                    ExcuteSendData(SendContext);
                }
            }));
        }

        private void Serial_Received(object sender, SerialDataReceivedEventArgs e)
		{
            byte[] receivedData = new byte[] { };
            string strdata = string.Empty;
            int readByteNum = 0;
			// Reading and parsing run on the UI thread through the dispatcher, so bound
			// collections can be changed directly.
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				// Keeps reading whatever is buffered until the accumulated text holds a CRLF; a
				// chunk containing NUL, or exactly "EXIT", ends the loop early and is not added.
				// With nothing left to read, a partial line stays for the next event.
				do
				{
					readByteNum = serialPort.BytesToRead;
					if (readByteNum == 0) return;
					receivedData = new byte[serialPort.BytesToRead];
					serialPort.Read(receivedData, 0, receivedData.Length);
					strdata = System.Text.Encoding.ASCII.GetString(receivedData);

					if (strdata.Contains("\0") || strdata.Equals("EXIT"))//接收到控制字符或退出
					{
						break;
					}
					StrReceiveData += strdata;
				} while (!StrReceiveData.Contains("\r\n"));
				LogInfos.Add(new Entitiy.LogInfo { DateTime = DateTime.Now, Message = "接收数据:" + StrReceiveData });
				var item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
				// "AT MODE OK" answers the "+++" step, so the pending item is marked answered and
				// the next command is sent.
				if (StrReceiveData.Contains("AT MODE OK") && item != null)
				{
					item.TestStatus = "已发送";
					UpdateSendData();
				}
				// Removes the mode confirmation with its trailing space so that only the data
				// lines are parsed below.
				strdata = StrReceiveData.Replace("AT MODE OK\r\n ", "");
				StrReceiveData = string.Empty;
				// The debug log is emptied once it reaches 100 entries.
				if (LogInfos.Count >= 100)
				{
					LogInfos.Clear();
				}
				//接收到控制字符 
				if (!string.IsNullOrEmpty(strdata))
				{
					// A reply containing 0x06 is replaced by "ACK", and one containing 0x15
					// without 0x18 by "NAK"; a trailing CRLF is trimmed afterwards.
					if (strdata.Contains("\u0006"))
					{
						strdata = "ACK";
					}
					if (strdata.Contains("\u0015") && !strdata.Contains("\u0018"))
					{
						strdata = "NAK";
					}
					if (strdata.Length >= 2 && strdata.Substring(strdata.Length - 2, 2).Equals("\r\n"))
					{
						strdata = strdata.Substring(0, strdata.Length - 2);
					}
				}

				// Splitting on CRLF gives one segment per line; each matched pattern below logs
				// its fields and advances the queue.
				string[] ReceiveStrData = strdata.Split("\r\n");

				for (int i = 0; i < ReceiveStrData.Length; i++)
				{
					if (ReceiveStrData[i].Contains("Charge_vol"))
					{
						// A charge line starts a new result block with a timestamp and the current
						// IdCode as a header.
						ShowMessageTestLogInfo(true, "", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
						ShowMessageTestLogInfo(true, "", "*******************ID:" + IdCode + "******************");

						var TestData = ReceiveStrData[i].Split(',');
						foreach (var Data in TestData)
						{
							// Fields look like name=value; for "Charge_vol=4.8V" the "V" is
							// removed and 4.8 is compared with the window.
							var nameValue = Data.Split('=');
							if (nameValue[0].Equals("LED"))
							{
								// LED is checked by text: only "OK" passes.
								if (nameValue[1].Equals("OK"))
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}

							if (nameValue[0].Equals("Charge_vol"))
							{
								double tmpVolt = double.Parse(nameValue[1].Replace("V", ""));
								if (tmpVolt >= Charge_volLow && tmpVolt <= Charge_volHigh)
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}
							if (nameValue[0].Equals("Charge_cur"))
							{

								double tmpCurr = double.Parse(nameValue[1].Replace("mA", ""));
								if (tmpCurr >= Charge_curLow && tmpCurr <= Charge_curHigh)
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}
						}

						// Charge results answer the pending command, so it is marked answered and
						// the next command is sent.
						TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
						UpdateSendData();
					}

					if (ReceiveStrData[i].Contains("MACID="))
                    {
						// Takes the text after the first '='; outside a test run it only updates
						// IdCode.
						var macId = ReceiveStrData[i].Split('=')[1];
						IdCode = macId;
						if (TestContentInfos!=null) 
						{
							TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
							UpdateSendData();
						}
					}
					if (ReceiveStrData[i].Contains("FreqLevel="))
					{
						// The FreqLevel value replaces SnCode and is logged as OK.
						var freqLevel = ReceiveStrData[i].Split('=')[1];
						SnCode = freqLevel;
                        ShowMessageTestLogInfo(true, "FreqLevel", freqLevel);

                        TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
                        UpdateSendData();
                    }
                    if (ReceiveStrData[i].Contains("Bat_vol=") && ReceiveStrData[i].Contains("Bat_rate="))
					{
						// Every field on this line is logged as OK; a field other than Bat_vol is
						// labelled Bat_rate.
						var TestData = ReceiveStrData[i].Split(',');
						foreach (var dataItem in TestData)
						{
							var nameValue = dataItem.Split('=');
							if (nameValue[0].Equals("Bat_vol"))
							{
								ShowMessageTestLogInfo(true, "Bat_vol", nameValue[1]);
							}
							else
							{
								ShowMessageTestLogInfo(true, "Bat_rate", nameValue[1]);
							}
						}
						TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
						UpdateSendData();
					}
					if (ReceiveStrData[i].Contains("SNID="))
					{
                        // Outside a test run the reply only updates SnCode; during a run it is
                        // also logged and advances the queue.
                        SnCode = ReceiveStrData[i].Split('=')[1];
						if (TestContentInfos != null)
						{
							ShowMessageTestLogInfo(true, "SNID", SnCode);

                            TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }

					if (ReceiveStrData[i].Contains("WORKMODE="))
					{
						// The work mode value is logged as OK without a range check.
						var workMode = ReceiveStrData[i].Split('=')[1];
						ShowMessageTestLogInfo(true, "WORKMODE", workMode);

                        TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
                        UpdateSendData();
                    }
					if (ReceiveStrData[i].Contains("Discharge_vol") && ReceiveStrData[i].Contains("Discharge_cur="))
					{
						var TestData = ReceiveStrData[i].Split(',');
						foreach (var Data in TestData)
						{
							var nameValue = Data.Split('=');
							if (nameValue[0].Equals("Discharge_vol"))
							{
								// For "Discharge_vol=3.7V" the V is dropped and 3.7 is checked
								// against the discharge-voltage window.
								double tmpVolt = double.Parse(nameValue[1].Replace("V", ""));
								if (tmpVolt >= DisCharge_volLow && tmpVolt <= DisCharge_volHigh)
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}
							if (nameValue[0].Equals("Discharge_cur"))
							{
								// Current readings lose their "mA" suffix before the range check.
								double tmpCurr = double.Parse(nameValue[1].Replace("mA", ""));
								if (tmpCurr >= Discharge_curLow && tmpCurr <= Discharge_curHigh)
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}
						}

						TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
						UpdateSendData();
					}
					if (ReceiveStrData[i].Contains("Distance") && ReceiveStrData[i].Contains("RSSI"))
					{
						var TestData = ReceiveStrData[i].Split(',');
						foreach (var Data in TestData)
						{
							var nameValue = Data.Split('=');
							if (nameValue[0].Equals("Distance"))
							{
								// For "Distance=95cm" the value 95 is compared; for "RSSI=-75dbm"
								// the value -75 is compared with the RSSI window.
								double tmpDistance = double.Parse(nameValue[1].Replace("cm", ""));
								if (tmpDistance >= DistanceLow && tmpDistance <= DistanceHigh)
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}

							if (nameValue[0].Equals("RSSI"))
							{
								double tmpRSSI = double.Parse(nameValue[1].Replace("dbm", ""));
                                if (tmpRSSI >= RSSILow && tmpRSSI <= RSSIHigh)
								{
									ShowMessageTestLogInfo(true, nameValue[0], nameValue[1]);
								}
								else
								{
									ShowMessageTestLogInfo(false, nameValue[0], nameValue[1]);
								}
							}
						}

						TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
						UpdateSendData();
					}
					if (ReceiveStrData[i].Contains("tag=") && ReceiveStrData[i].Contains("anchor="))
					{
						// The whole tag/anchor line is logged as OK under the PANID label.
						var panId = ReceiveStrData[i];
						ShowMessageTestLogInfo(true, "PANID", panId);

                        TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
						UpdateSendData();
					}
					if (ReceiveStrData[i].Contains("Acceleration="))
					{
						// For "Acceleration=0.98g" the value 0.98 is compared with the
						// acceleration window.
						var acceleration = ReceiveStrData[i].Split('=')[1];

						double tmpAcceleration = double.Parse(acceleration.Replace("g", ""));
                        if (tmpAcceleration >= AccelerationLow && tmpAcceleration <= AccelerationHigh)
						{
							ShowMessageTestLogInfo(true, "Acceleration", acceleration);
						}
						else
						{
							ShowMessageTestLogInfo(false, "Acceleration", acceleration);
						}

						TestContentInfos.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault().TestStatus = "已发送";
						UpdateSendData();
					}

                    if (ReceiveStrData[i].Contains("LATER"))
                    {
                        // LATER only logs a waiting message and leaves the pending command in
                        // place.
                        ShowMessageTestLogInfo(true, "", "等待按键........");
                    }
                    // Only a segment that is exactly "OK" matches.
                    if (ReceiveStrData[i].Equals("OK"))
					{
						var TestData = ReceiveStrData[i].ToString();
						var Item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();
						if (Item == null)
						{
							// With nothing pending, the handler returns and the remaining segments
							// of this reply are not processed.
							return;
						}
						// Buzzer and vibrator results depend on the operator's answer: OK logs a
						// pass, and any other button logs an error.
						if (Item.TestMessage.Contains("BUZZER"))
						{
							DialogParameters p = new DialogParameters();
							p.Add("Title", "提示");
							p.Add("Message", "蜂鸣器响了吗？");
							p.Add("Brush", Brushes.Red);
							_dialogService.ShowDialog("Dialog", p, (callback) =>
							{
								if (callback.Result == ButtonResult.OK)
								{
									ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), TestData);
								}
								else
								{
									ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), TestData);
								}
							});
						}
						else if (Item.TestMessage.Contains("VIBRATOR"))
						{
							DialogParameters p = new DialogParameters();
							p.Add("Title", "提示");
							p.Add("Message", "振动器振了吗？");
							p.Add("Brush", Brushes.Red);
							_dialogService.ShowDialog("Dialog", p, (callback) =>
							{
								if (callback.Result == ButtonResult.OK)
								{
									ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), TestData);
								}
								else
								{
									ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), TestData);
								}
							});
						}
						else if (!Item.TestMessage.Contains("AT+SNID=") && !Item.TestMessage.Contains("AT+MACID=") && !Item.TestMessage.Contains("AT+MACID?"))
						{
							ShowMessageTestLogInfo(true, Item.TestMessage.Replace("AT+", ""), TestData);
						}
						Item.TestStatus = "已发送";
						UpdateSendData();
					}
					if (ReceiveStrData[i].Equals("ERR"))
					{
						var TestData = ReceiveStrData[i].ToString();
						// ERR is matched against the pending command to decide between failing it,
						// skipping it or retrying it.
						var Item = TestContentInfos?.Where(x => x.TestStatus.Equals("待发送")).FirstOrDefault();

						if (Item == null)
						{
							return;
						}
						// If the operator confirms the key was pressed, the key test is logged as
						// an error and the queue moves on. Otherwise AT+KEY is sent again and the
						// item stays pending.
						if (Item.TestMessage.Equals("AT+KEY"))
						{
							DialogParameters p = new DialogParameters();
							p.Add("Title", "提示");
							p.Add("Message", "按键是否被按下？");
							p.Add("Brush", Brushes.Red);
							_dialogService.ShowDialog("Dialog", p, (callback) =>
							{
								if (callback.Result == ButtonResult.OK)
								{
									ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), TestData);
									Item.TestStatus = "已发送";
									UpdateSendData();
								}
								else
								{
									Thread.Sleep(100);
									string SendContext = Item.TestMessage;
									ExcuteSendData(SendContext);
								}
							});
						}
						else if (Item.TestMessage.Contains("AT+SNID="))
						{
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
                            // Any other command answered with ERR is logged as a failure and the
                            // queue moves on.
                            ShowMessageTestLogInfo(false, Item.TestMessage.Replace("AT+", ""), TestData);
                            Item.TestStatus = "已发送";
                            UpdateSendData();
                        }
                    }
				}

			}));


		}


		/// <summary>
		/// 完成更新
		/// </summary>
		private void FinishUpdate()
		{
            // Clears the overlay, fills the progress bar to 100, hides it, reports completion and
            // stops the timeout timer.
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
