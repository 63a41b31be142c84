/*
 * Holds the receiver's readings, the UDP output settings and the user's choices as
 * change-notifying properties, along with the adapter list, the PLP list and the LDPC graph
 * collection. Each ordinary setter goes through SetField, which stores the value and raises
 * PropertyChanged only when the value differs. Three choice setters also raise their own event on
 * a real change, so a listener can react to that setting alone. AntennaPower is stored in the
 * persisted user settings rather than here. The graph collection locks each change and shares that
 * lock with WPF, so any thread can fill it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using WPFTicker;

namespace C2Xpert
{
    /// <summary>
    /// The receiver's values and settings that DemodHandler fills and the window binds to. The
    /// statistics thread sets most of them; WPF carries each property change to the window.
    /// </summary>
    public class DemodDataViewModel : INotifyPropertyChanged
    {
        private string _ipAddress;
        private int _port;
        private bool _isUdpFieldsWritable;
        private int _currentPlpId;
        /// <summary>
        /// Starts at -1, which is never a valid list index, while the other int fields start at 0.
        /// </summary>
        private int _currentDSliceIndex;
        private bool _isMergeCommonPlp;
        private bool _isMergeOptionVisible;
        private bool _isMerGraphSelected;
        /// <summary>
        /// Set to Hidden because the field's default value would be Visible, the enum's zero value.
        /// </summary>
        private Visibility _isAntennaVisible;
        private float _rfLevel;
        private float _cn;
        private float _mer;
        private float _preBitErrorRate;
        private float _postBchFrameErrorRate;
        private float _ldpcAvg;
        private float _ldpcMin;
        private float _ldpcMax;
        private float _ldpcHisAvg;
        private float _ldpcHisMin;
        private float _ldpcHisMax;
        private int _demodResetCnt;
        private float _cpuLoad;
        private int _networkId;
        private int _sysId;
        private float _c2StartFreq;
        private int _numDataSymbols;
        private int _c2Bandwidth;
        private int _numberOfDSlices;
        private string _guardInterval;
        private int _numberOfPLPs;
        private int _c2VersionRaw;
        private string _earlyWarning;

        /// <summary>
        /// The three collection fields are assigned only in the constructor and have no property
        /// setters, so bindings keep pointing at the same objects; only their contents change.
        /// </summary>
        private ObservableCollection<string> _adaptorList;
        /// <summary>
        /// A plain List raises no change notifications, so adding to it does not update a binding
        /// on its own.
        /// </summary>
        private List<PlpIdInfo> _plpIdList;
        private ObservableCollection<GraphDataItem> _ldpcGraphdata;

        public DemodDataViewModel()
        {
            _ipAddress = "127.0.0.1";
            _port = 1234;
            _isUdpFieldsWritable = true;
            _currentDSliceIndex = -1;
            _isMerGraphSelected = true;
            _isAntennaVisible = Visibility.Hidden;
            _adaptorList = new ObservableCollection<string>();
            _plpIdList = new List<PlpIdInfo>();
            // Declared as ObservableCollection but built as the locked subclass, so changes from a
            // non-UI thread are synchronized with WPF's reads.
            _ldpcGraphdata = new LockedObservableCollection<GraphDataItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler MergeCommonPlpSettingChanged;
        public event EventHandler AntennaPowerSettingChanged;
        public event EventHandler MerTransferGraphSettingChanged;

        #region Receiver and UDP

        /// <summary>
        /// Unlike the graph collection, this one has no lock registered with WPF, and WPF rejects
        /// changes to a bound collection from other threads unless the collection is synchronized,
        /// so its contents are changed on the dispatcher's thread.
        /// </summary>
        public ObservableCollection<string> AdaptorList
        {
            get { return _adaptorList; }
        }

        public string IPaddress
        {
            get { return _ipAddress; }
            set { SetField(ref _ipAddress, value); }
        }

        public int Port
        {
            get { return _port; }
            set { SetField(ref _port, value); }
        }

        public bool IsUdpFieldsWritable
        {
            get { return _isUdpFieldsWritable; }
            set { SetField(ref _isUdpFieldsWritable, value); }
        }

        #endregion

        #region Choices

        public int CurrentPlpId
        {
            get { return _currentPlpId; }
            // The window sets this before it asks for a new PLP, and compares against it to ignore
            // selection changes that already match.
            set { SetField(ref _currentPlpId, value); }
        }

        public int CurrentDSLiceIndex
        {
            get { return _currentDSliceIndex; }
            set { SetField(ref _currentDSliceIndex, value); }
        }

        /// <summary>
        /// Each PLP of the selected data slice with its global index.
        /// </summary>
        public List<PlpIdInfo> PlpIdList
        {
            get { return _plpIdList; }
        }

        public bool IsMergeCommonPlp
        {
            get { return _isMergeCommonPlp; }
            set
            {
                // SetField raises PropertyChanged before it returns true, so this event follows
                // the notification; assigning the current value raises neither.
                if (SetField(ref _isMergeCommonPlp, value) && MergeCommonPlpSettingChanged != null)
                {
                    MergeCommonPlpSettingChanged(this, EventArgs.Empty);
                }
            }
        }

        public bool IsMergeOptionVisible
        {
            get { return _isMergeOptionVisible; }
            set { SetField(ref _isMergeOptionVisible, value); }
        }

        /// <summary>
        /// Kept in the user settings, where DemodHandler.Open reads it too.
        /// </summary>
        public bool AntennaPower
        {
            // Read through on every get, so a value changed elsewhere in Settings shows here,
            // although no notification is raised for that change.
            get { return Properties.Settings.Default.AntennaPower; }
            set
            {
                // Equal values return early: no save, no PropertyChanged and no
                // AntennaPowerSettingChanged.
                if (Properties.Settings.Default.AntennaPower == value)
                {
                    return;
                }
                Properties.Settings.Default.AntennaPower = value;
                // Saved on every change, so the choice survives a restart without any later save
                // call.
                Properties.Settings.Default.Save();
                // With no argument, CallerMemberName supplies "AntennaPower" as the property name.
                OnPropertyChanged();
                if (AntennaPowerSettingChanged != null)
                {
                    AntennaPowerSettingChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Despite its name, it holds a Visibility rather than a bool.
        /// </summary>
        public Visibility IsAntennaVisible
        {
            get { return _isAntennaVisible; }
            set { SetField(ref _isAntennaVisible, value); }
        }

        public bool IsMerGraphSelected
        {
            get { return _isMerGraphSelected; }
            set
            {
                // Follows the same rule as IsMergeCommonPlp: MerTransferGraphSettingChanged fires
                // only on a real change, after PropertyChanged.
                if (SetField(ref _isMerGraphSelected, value) && MerTransferGraphSettingChanged != null)
                {
                    MerTransferGraphSettingChanged(this, EventArgs.Empty);
                }
            }
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Float readings are compared exactly in SetField, so any tiny change raises
        /// PropertyChanged; EqualityComparer&lt;float&gt;.Default treats NaN as equal to NaN, so a
        /// repeated NaN raises nothing.
        /// </summary>
        public float RFLevel
        {
            get { return _rfLevel; }
            set { SetField(ref _rfLevel, value); }
        }

        public float CN
        {
            get { return _cn; }
            set { SetField(ref _cn, value); }
        }

        public float MER
        {
            get { return _mer; }
            set { SetField(ref _mer, value); }
        }

        public float PreBitErrorRate
        {
            get { return _preBitErrorRate; }
            set { SetField(ref _preBitErrorRate, value); }
        }

        public float PostBchFrameErrorRate
        {
            get { return _postBchFrameErrorRate; }
            set { SetField(ref _postBchFrameErrorRate, value); }
        }

        public float LDPCAvg
        {
            get { return _ldpcAvg; }
            set { SetField(ref _ldpcAvg, value); }
        }

        public float LDPCMin
        {
            get { return _ldpcMin; }
            set { SetField(ref _ldpcMin, value); }
        }

        public float LDPCMax
        {
            get { return _ldpcMax; }
            set { SetField(ref _ldpcMax, value); }
        }

        public float LDPCHisAvg
        {
            get { return _ldpcHisAvg; }
            set { SetField(ref _ldpcHisAvg, value); }
        }

        public float LDPCHisMin
        {
            get { return _ldpcHisMin; }
            set { SetField(ref _ldpcHisMin, value); }
        }

        public float LDPCHisMax
        {
            get { return _ldpcHisMax; }
            set { SetField(ref _ldpcHisMax, value); }
        }

        public int DemodResetCnt
        {
            get { return _demodResetCnt; }
            set { SetField(ref _demodResetCnt, value); }
        }

        public float CpuLoad
        {
            get { return _cpuLoad; }
            set { SetField(ref _cpuLoad, value); }
        }

        public int NetworkId
        {
            get { return _networkId; }
            set { SetField(ref _networkId, value); }
        }

        public int SysId
        {
            get { return _sysId; }
            set { SetField(ref _sysId, value); }
        }

        public float C2StartFreq
        {
            get { return _c2StartFreq; }
            set { SetField(ref _c2StartFreq, value); }
        }

        public int NumDataSymbols
        {
            get { return _numDataSymbols; }
            set { SetField(ref _numDataSymbols, value); }
        }

        public int C2Bandwidth
        {
            get { return _c2Bandwidth; }
            set { SetField(ref _c2Bandwidth, value); }
        }

        public int NumberOfDSlices
        {
            get { return _numberOfDSlices; }
            set { SetField(ref _numberOfDSlices, value); }
        }

        public string GuardInterval
        {
            get { return _guardInterval; }
            set { SetField(ref _guardInterval, value); }
        }

        public int NumberOfPLPs
        {
            get { return _numberOfPLPs; }
            set { SetField(ref _numberOfPLPs, value); }
        }

        public int C2VersionRaw
        {
            get { return _c2VersionRaw; }
            set { SetField(ref _c2VersionRaw, value); }
        }

        /// <summary>
        /// Strings are compared by value, so reassigning equal text raises nothing; the field
        /// starts as null.
        /// </summary>
        public string EarlyWarning
        {
            get { return _earlyWarning; }
            set { SetField(ref _earlyWarning, value); }
        }

        /// <summary>
        /// The long-term LDPC graph, changed by the statistics thread.
        /// </summary>
        public ObservableCollection<GraphDataItem> LdpcGraphdata
        {
            get { return _ldpcGraphdata; }
        }

        #endregion

        /// <summary>
        /// Returns whether the value changed, so a setter can raise its extra event only on a real
        /// change; CallerMemberName fills in the calling property, for example "MER" from the MER
        /// setter.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // For example, setting Port from 1234 to 1234 returns false and raises no event.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // PropertyChanged is null while nothing is subscribed; the check keeps the call from
            // throwing then.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A collection that any thread may change: each change holds the lock that WPF takes
        /// while it reads the collection for the window.
        /// </summary>
        private class LockedObservableCollection<T> : ObservableCollection<T>
        {
            /// <summary>
            /// The same object is handed to WPF through EnableCollectionSynchronization, so WPF's
            /// reads and the overrides below exclude each other.
            /// </summary>
            private readonly object _lock = new object();

            public LockedObservableCollection()
            {
                // Registered in the constructor, before any binding can see the collection.
                BindingOperations.EnableCollectionSynchronization(this, _lock);
            }

            protected override void InsertItem(int index, T item)
            {
                lock (_lock)
                {
                    // Add also routes through InsertItem, so both Add and Insert hold the lock.
                    base.InsertItem(index, item);
                }
            }

            protected override void RemoveItem(int index)
            {
                lock (_lock)
                {
                    // Remove and RemoveAt both route here.
                    base.RemoveItem(index);
                }
            }

            protected override void ClearItems()
            {
                lock (_lock)
                {
                    // Clear routes here.
                    base.ClearItems();
                }
            }
        }
    }
}
