/*
 * One port row of the firmware upgrade list, with its progress and status text.
 */
using Prism.Mvvm;

namespace UsbDemo.Entitiy
{
    /// <summary>
    /// Each setter goes through SetProperty, which stores the value and raises PropertyChanged only
    /// when the value differs from the stored one, so a bound row refreshes only on real changes to
    /// its progress, status or text.
    /// </summary>
    public class TagUart : BindableBase
    {
        private string _PortName;
        public string PortName { get => _PortName; set => SetProperty(ref _PortName, value); }

        private int _ProgressValue;
        public int ProgressValue { get => _ProgressValue; set => SetProperty(ref _ProgressValue, value); }

        private int _ProgressMax;
        public int ProgressMax { get => _ProgressMax; set => SetProperty(ref _ProgressMax, value); }

        private bool _IsSelected;
        public bool IsSelected { get => _IsSelected; set => SetProperty(ref _IsSelected, value); }

        private int _Status;
        public int Status { get => _Status; set => SetProperty(ref _Status, value); }

        private string _Msg;
        public string Msg { get => _Msg; set => SetProperty(ref _Msg, value); }
    }
}
