using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// Canaletto State class holds all parameters, shadows, and UI controls
    /// </summary>
    public abstract class CanalettoState : INotifyPropertyChanged
    {
        #region Constants

        // We get parallel status for each unit 
        public UInt16 PARALLEL_UNIT_COUNT
        {
            get
            {
                // Returned by an instance getter rather than a const, so it can only be read
                // through an object.
                return 25;
            }
        } // PARALLEL_UNIT_COUNT

        /// <summary>
        /// UI controls update enum
        /// </summary>
        public enum CTConnEnum : int
        {
            L1P,
            L1M,
            L2P,
            L2M,
            L3P,
            L3M,
            /// <summary>
            /// L1P to L3M take 0 to 5 from their declaration order, so reordering them changes the
            /// numbers.
            /// </summary>
            NONE = 31
        } // enum CTConnEnum

        /// <summary>
        /// CT configuration magic numbers.  CTConnStrings Dictionary holds the displayed
        /// names of the connections, the command to be executed holds:
        /// CT1 = connections & 0b00000111;
        /// CT2 = (connections >> 3) & 0b00000111;
        /// CT3 = (connections >> 6) & 0b00000111;
        /// This way we can determine which CT is connected to which connection named,
        /// install CT is not used and is an error condition.
        /// </summary>
        public static Dictionary<CTConnEnum, string> CTConnStrings = new Dictionary<CTConnEnum, string>()
        {
            { CTConnEnum.L1P, "L1+" },
            { CTConnEnum.L1M, "L1-" },
            { CTConnEnum.L2P, "L2+" },
            { CTConnEnum.L2M, "L2-" },
            { CTConnEnum.L3P, "L3+" },
            { CTConnEnum.L3M, "L3-" },
            { CTConnEnum.NONE, "None" }
        }; // Dictionary CTConnStrings

        /// <summary>
        /// This assignment goes through the setter, so the list is never null after construction.
        /// The notification it raises has no listeners yet.
        /// </summary>
        public CanalettoState()
        {
            // Event Log List
            EventLogList = new ObservableCollection<EventLogData>();
        }

        #endregion Constants

        #region Properties

        public abstract int CommissionVersion { get; }

        private bool _connected;
        public bool Connected
        {
            get
            {
                return _connected;
            }
            set
            {
                // A notification is raised only on a real change, so listeners can rely on each
                // event meaning a new value.
                if (_connected != value)
                {
                    _connected = value;
                    NotifyPropertyChanged("Connected");
                }
            }
        } // Connected

        private string _dspVersion;
        private string _protDspVersion;
        private string _dspLoaderVersion;
        private string _protDspLoaderVersion;
        private string _hmiVersion;
        public string DSP_Version
        {
            get
            {
                return _dspVersion;
            }
            set
            {
                // When the stored version is null, any assignment, including null again, stores
                // the value and notifies. Otherwise Equals compares ordinally, so a change that
                // only differs in case still counts as a change.
                if (_dspVersion == null || !_dspVersion.Equals(value))
                {
                    _dspVersion = value;
                    NotifyPropertyChanged("DSP_Version");  // For debugging and development
                }
            }
        } // DSP_Version
        public string ProtDSP_Version
        {
            get
            {
                return _protDspVersion;
            }
            set
            {
                if (_protDspVersion == null || !_protDspVersion.Equals(value))
                {
                    _protDspVersion = value;
                    NotifyPropertyChanged("ProtDSP_Version");  // For debugging and development
                }
            }
        } // ProtDSP_Version
        public string DSP_LoaderVersion
        {
            get
            {
                return _dspLoaderVersion;
            }
            set
            {
                if (_dspLoaderVersion == null || !_dspLoaderVersion.Equals(value))
                {
                    _dspLoaderVersion = value;
                    NotifyPropertyChanged("DSP_LoaderVersion");  // For debugging and development
                }
            }
        }

        public string ProtDSP_LoaderVersion
        {
            get
            {
                return _protDspLoaderVersion;
            }
            set
            {
                if (_protDspLoaderVersion == null || !_protDspLoaderVersion.Equals(value))
                {
                    _protDspLoaderVersion = value;
                    NotifyPropertyChanged("ProtDSP_LoaderVersion");  // For debugging and development
                }
            }
        }

        public string HMI_Version
        {
            get
            {
                return _hmiVersion;
            }
            set
            {
                if (_hmiVersion == null || !_hmiVersion.Equals(value))
                {
                    _hmiVersion = value;
                    NotifyPropertyChanged("HMI_Version");  // For debugging and development
                }
            }
        }

        /// <summary>
        /// Setup Parameters are parameters that can be changed by Service Terminal,
        /// and at that time must communicate the value to the device
        /// </summary>
        public Dictionary<string, SetupParam> SetupParamDict { get; set; } // Setup Parameters

        /// <summary>
        /// The dictionary and list for each parameter kind are independent auto-properties. Nothing
        /// here keeps them holding the same objects or notifies when either is replaced.
        /// </summary>
        public ObservableCollection<SetupParam> SetupParamList { get; set; }

        /// <summary>
        /// Display Parameters are 16 bit signed values from the DSP, used for metering values
        /// (voltage, current, PF)
        /// </summary>
        public Dictionary<string, DisplayParam> DisplayParamDict { get; set; }

        public ObservableCollection<DisplayParam> DisplayParamList { get; set; }

        /// <summary>
        /// Display 16 bit Parameters are 16 bit values from the DSP that are unsigned. Some are
        /// floating point number that are converted to a 16 bit value
        /// </summary>
        public Dictionary<string, DisplayParam16Bit> DisplayParam16Dict { get; set; } // Display 16 bit Parameters

        public ObservableCollection<DisplayParam16Bit> DisplayParam16List { get; set; }

        /// <summary>
        /// Runtime Parameters are input to the DSP, so the sub-system (CT check) can be accomplished
        /// </summary>
        public ObservableCollection<RuntimeParam> _runtimeParamList;
        /// <summary>
        /// RtCurrentFanId_PropertyChanged reads this dictionary, so it must be set before the
        /// RT_CURRENT_FAN_ID parameter raises any change.
        /// </summary>
        public Dictionary<string, RuntimeParam> RuntimeParamDict { get; set; } // Runtime Parameters

        public ObservableCollection<RuntimeParam> RuntimeParamList
        {
            get
            {
                return _runtimeParamList;
            }
            set
            {
                // The value must not be null. The field is stored first and the loop then
                // dereferences it. Every parameter named RT_CURRENT_FAN_ID in the new list gets
                // the handler, and no PropertyChanged is raised for the list itself.
                if (_runtimeParamList != value)
                {
                    _runtimeParamList = value;

                    // Active for 3-Phase
                    foreach (RuntimeParam rt_param in _runtimeParamList)
                    {
                        if (rt_param.VarName == "RT_CURRENT_FAN_ID")
                        {
                            rt_param.PropertyChanged += RtCurrentFanId_PropertyChanged;
                        } // if "RT_CURRENT_FAN_ID"
                    } // foreach RuntimeParam
                } // if new list
            } // set
        } // RuntimeParamList

        /// <summary>
        /// Boolean Parameters are control or setting values that are single bit values (true/false)
        /// </summary>
        public Dictionary<string, BoolParam> BoolParamDict { get; set; } // Boolean Parameters

        public ObservableCollection<BoolParam> BoolParamList { get; set; }

        /// <summary>
        /// Parallel System Statuses are the statuses of the parallel fan units (frames, ratings, state)
        /// </summary>
        private Dictionary<UInt16, CanalettoParallelStatus> _parallelStatusList;
        public Dictionary<UInt16, CanalettoParallelStatus> ParallelStatusList
        {
            get
            {
                return _parallelStatusList;
            }
            set
            {
                if (_parallelStatusList != value)
                {
                    _parallelStatusList = value;
                    // The value must not be null. Every status in the new dictionary is subscribed
                    // so that a ProductType change on the selected fan reaches
                    // CurFanSelectedProdType.
                    foreach (CanalettoParallelStatus status in _parallelStatusList.Values)
                    {
                        status.PropertyChanged += ParallelStatusList_PropertyChanged;
                    } // foreach in ParallelStatusList
                } // ParallelStatusList != value
            } // set()
        } // ParallelStatusList



        private UInt16 _curFanSelectedProdType;


        public UInt16 CurFanSelectedProdType
        {
            get
            {
                return _curFanSelectedProdType;
            }
            set
            {
                if (_curFanSelectedProdType != value)
                {
                    _curFanSelectedProdType = value;
                    NotifyPropertyChanged("CurFanSelectedProdType");
                } // curFanSelectedProdType != value
            }
        }

        /// <summary>
        /// Event Log holds 2K of event entries
        /// </summary>
        private ObservableCollection<EventLogData> _eventLogList;
        public ObservableCollection<EventLogData> EventLogList
        {
            get
            {
                return _eventLogList;
            }
            set
            {
                if (_eventLogList != value)
                {
                    _eventLogList = value;

                    // Replacing the whole collection raises this event. Adding or removing items
                    // is reported only through the collection's own change events.
                    NotifyPropertyChanged("EventLogList");
                } // _eventLogList != value
            } // set EventLogList
        } // EventLogList

        /// <summary>
        /// In Fan implementation, DEVICE address cannot change.
        /// </summary>
        public abstract UInt16 EVENT_CACHE_SELECT_START_IDX_ADDR_H { get; }
        /// <summary>
        /// Each derived class supplies these register addresses and sizes. The event log is read
        /// with them together with BuildEventLogEntryFromRegs.
        /// </summary>
        public abstract UInt16 EVENT_CACHE_START_ADDR_I { get; }
        public abstract UInt16 DATA_CHANNEL_ADDR_H { get; }
        public abstract UInt16 DATA_CHANNEL_LEN_ADDR_H { get; }
        public abstract UInt16 DATA_START_ADDR_I { get; }

        public abstract UInt16 EVENT_CACHE_IDX_OFFSET { get; }
        public abstract UInt16 EVENT_LOG_LENGTH { get; }

        public abstract UInt16 EVENT_LOG_ENTRY_LENGTH { get; }

        /// <summary>
        /// The entry is expected to hold EVENT_LOG_ENTRY_LENGTH registers, as defined by the
        /// derived class.
        /// </summary>
        public abstract EventLogData BuildEventLogEntryFromRegs(UInt16[] entry);


        // This parallel status is the status of this unit, not the system, system status is in the 
        // runtime Parameter RT_CAN_SERIAL_STATUS
        private CanalettoParallelStatus _thisUnitStatus;
        public CanalettoParallelStatus ThisUnitStatus
        {
            get
            {
                return _thisUnitStatus;
            }
            set
            {
                if (_thisUnitStatus != value)
                {
                    _thisUnitStatus = value; // "Setup" unit

                    NotifyPropertyChanged("ThisUnitStatus");
                } // != value
            } // Set()
        } // ThisUnitStatus


        public CanalettoFaultState FaultState { get; set; }
        public CanalettoNotificationState NotificationState { get; set; }
        public CanalettoScope ScopeState { get; set; }


        /// <summary>
        /// real time clock (RTC) date / time processing.  The RTC is in the DSP, we read it
        /// when we go into Fan Monitor.
        /// </summary>
        private int _cbhour;
        public int CbHour
        {
            get { return _cbhour; }
            set
            {
                if (_cbhour != value)
                {
                    // DateDirty is set on every real change and nothing in this class clears it.
                    // Once set, updateDateState ignores device readings until other code in the
                    // assembly resets the flag.
                    DateDirty = true;
                    _cbhour = value;
                    NotifyPropertyChanged("CbHour");
                } // if not same
            } // set
        } // CbHour

        private int _cbmin;
        public int CbMin
        {
            get { return _cbmin; }
            set
            {
                if (_cbmin != value)
                {
                    DateDirty = true;
                    _cbmin = value;
                    NotifyPropertyChanged("CbMin");
                } // if not same
            } // set
        } // CbMin

        private int _cbsec;
        public int CbSec
        {
            get { return _cbsec; }
            set
            {
                if (_cbsec != value)
                {
                    DateDirty = true;
                    _cbsec = value;
                    NotifyPropertyChanged("CbSec");
                } // if not same
            } // set
        } // CbSec

        private DateTime _cbdate;
        public DateTime CbDate
        {
            get { return _cbdate; }
            set
            {
                // DateTime equality compares ticks only, so a value that differs only in Kind is
                // treated as unchanged and DateDirty stays as it was.
                if (_cbdate != value)
                {
                    DateDirty = true;
                    _cbdate = value;
                    NotifyPropertyChanged("CbDate");
                } // if not same
            } // set
        } // CbDate

        /// <summary>
        /// True after any user change to CbDate, CbHour, CbMin or CbSec. Only code inside this
        /// assembly can read or clear it.
        /// </summary>
        internal bool DateDirty;

        /// <summary>
        /// CT Configuration public variables.  They hold the displayed names for the CT
        /// connections.  They do not determine what value is written to the device,
        /// the CanalettoCommandlist does that!
        /// </summary>
        private CTConnEnum _ct1conn;

        /// <summary>
        /// public CT1 Connection, other values are just like CT1
        /// </summary>
        public CTConnEnum CT1Connection
        {
            get
            {
                return _ct1conn;
            }
            set
            {
                if (_ct1conn != value)
                {
                    _ct1conn = value;
                    // The new value is stored before the write event is raised, so a handler
                    // reading CT1Connection to CT3Connection sees it. One event is raised per
                    // changed CT, so changing all three from the UI requests three writes.
                    WriteCTConnToDevice();
                    NotifyPropertyChanged("CT1Connection");
                }
            }
        } // CT1Connection

        private CTConnEnum _ct2conn;
        public CTConnEnum CT2Connection
        {
            get
            {
                return _ct2conn;
            }
            set
            {
                if (_ct2conn != value)
                {
                    _ct2conn = value;
                    WriteCTConnToDevice();
                    NotifyPropertyChanged("CT2Connection");
                }
            }
        } // CT2Connection
        private CTConnEnum _ct3conn;
        public CTConnEnum CT3Connection
        {
            get
            {
                return _ct3conn;
            }
            set
            {
                if (_ct3conn != value)
                {
                    _ct3conn = value;
                    WriteCTConnToDevice();
                    NotifyPropertyChanged("CT3Connection");
                }
            }
        } // CT3Connection

        /// <summary>
        /// We have to tell the device to write the CT configuration values when UI controls change,
        /// so we add logic to the set accessors, use "CT connections by hardware" and delegate 
        /// setup param in this project.  Other attempts to use the CT connection settings for write
        /// did not work.  You would think that the LastWriteData from the dictionary would work, but
        /// it does not!
        /// </summary>
        public delegate void WriteToDeviceEventHandler(Object obj, EventArgs e);

        public event WriteToDeviceEventHandler WriteCTConnToDeviceEvent;
        private void WriteCTConnToDevice()
        {
            // Without a subscriber the change stays local and no device write happens.
            WriteCTConnToDeviceEvent?.Invoke(this, new EventArgs());
        }
        private float _ctCheckL1DPF;
        public float CTCheckDPFL1
        {
            get
            {
                return _ctCheckL1DPF;
            }
            set
            {
                // Floats are compared exactly. A NaN never equals itself, so assigning NaN raises
                // a notification every time.
                if (_ctCheckL1DPF != value)
                {
                    _ctCheckL1DPF = value;
                    NotifyPropertyChanged("CTCheckDPFL1");
                }
            }
        } // CTCheckDPFL1
        private float _ctCheckL2DPF;
        public float CTCheckDPFL2
        {
            get
            {
                return _ctCheckL2DPF;
            }
            set
            {
                if (_ctCheckL2DPF != value)
                {
                    _ctCheckL2DPF = value;
                    NotifyPropertyChanged("CTCheckDPFL2");
                }
            }
        } // CTCheckDPFL2
        private float _ctCheckL3DPF;
        public float CTCheckDPFL3
        {
            get
            {
                return _ctCheckL3DPF;
            }
            set
            {
                if (_ctCheckL3DPF != value)
                {
                    _ctCheckL3DPF = value;
                    NotifyPropertyChanged("CTCheckDPFL3");
                }
            }
        } // CTCheckDPFL3
        private string _ctCheckDPFL1Type;
        public string CTCheckDPFL1Type
        {
            get
            {
                return _ctCheckDPFL1Type;
            }
            set
            {
                // String != compares by value, so assigning an equal string held in a different
                // instance does not notify.
                if (_ctCheckDPFL1Type != value)
                {
                    _ctCheckDPFL1Type = value;
                    NotifyPropertyChanged("CTCheckDPFL1Type");
                }
            }
        } // CTCheckDPFL1Type
        private string _ctCheckDPFL2Type;
        public string CTCheckDPFL2Type
        {
            get
            {
                return _ctCheckDPFL2Type;
            }
            set
            {
                if (_ctCheckDPFL2Type != value)
                {
                    _ctCheckDPFL2Type = value;
                    NotifyPropertyChanged("CTCheckDPFL2Type");
                }
            }
        } // CTCheckDPFL2Type
        private string _ctCheckDPFL3Type;
        public string CTCheckDPFL3Type
        {
            get
            {
                return _ctCheckDPFL3Type;
            }
            set
            {
                if (_ctCheckDPFL3Type != value)
                {
                    _ctCheckDPFL3Type = value;
                    NotifyPropertyChanged("CTCheckDPFL3Type");
                }
            }
        } // CTCheckDPFL3Type


        /// <summary>
        /// Not used
        /// </summary>
        public enum CTCheckState : int
        {
            /// <summary>
            /// START_TEST is 1 and START_UNIT is 2. After the explicit values, END is 11,
            /// WAIT_TO_IDLE is 12 and ERROR_WAIT_TO_IDLE is 13.
            /// </summary>
            IDLE = 0,
            START_TEST,
            START_UNIT,
            STOP_UNIT = 8,
            CAPTURE_AFTER = 10,
            END,
            WAIT_TO_IDLE,
            ERROR_WAIT_TO_IDLE,
        } // enum CTCheckState

        /// <summary>
        /// enum CTCheckResult defines the wording we use when we put the result of the CT Check
        /// i9n the text box for CT Configuration
        /// </summary>
        public enum CTCheckResultDef : int
        {
            /// <summary>
            /// The values follow declaration order, 0 to 12, so inserting a member shifts every
            /// later value. Each member has text in CTCheckResultStrings, and an integer outside 0
            /// to 12 cast to this type has no entry there.
            /// </summary>
            NO_RESULT = 0,
            TERMINATED_EARLY,               // "Automatic CT Configuration did not complete successfully." 
            RESULT_LOAD_CHANGED,            // "Automatic CT Configuration did not complete successfully."
            VALID_GRID_CT,                  // "Automatic CT Configuration Successfully detected Source CTs."
            INVALID_GRID_CT,                // "Automatic CT Configuration could not determine proper Source CT connections."
            LOAD_CT_DETECTED,
            MIXED_CT_DETECTED,              // "Unit sensed some CTs on source side. Others may have malfunctioned, not-present or located on Load side. Please check your CT installation."
            LOAD_CT_LOW_CURRENT,
            VALID_LOAD_CT,                  // "Load CT Configuration" not all of these are used
            INVALID_LOAD_CT,
            AMBIG_LOAD_CT,                  // "Automatic CT configuration could NOT determine proper Load CT connection. Please configure CTs manually.
            ERR_SYS_RUNNING,
            ERR_LOCAL_DISABLED
        } // CTCheckResultDef

        /// <summary>
        /// This dictionary is static and public, so it is shared by all instances. A change made
        /// through one instance is seen by all of them. NO_RESULT shows the in-progress text, and
        /// several failure results share the same wording.
        /// </summary>
        public static Dictionary<CTCheckResultDef, string> CTCheckResultStrings = new Dictionary<CTCheckResultDef, string>()
        {
                {  CTCheckResultDef.NO_RESULT, "Automatic CT Configuration in Progress"},
                {  CTCheckResultDef.TERMINATED_EARLY, "Automatic CT Configuration did not complete successfully." },
                {  CTCheckResultDef.RESULT_LOAD_CHANGED, "Automatic CT Configuration did not complete successfully." },
                {  CTCheckResultDef.VALID_GRID_CT, "Automatic CT Configuration Successfully detected Source CTs." },
                {  CTCheckResultDef.INVALID_GRID_CT, "Automatic CT Configuration could not determine proper Source CT connections." },
                {  CTCheckResultDef.LOAD_CT_DETECTED, "Automatic CT Ratio determination is not possible for this CT configuration. \nThe unit may be able to detect CT connections based on the present load condition, provided the load is balanced. Accurate results depend on the correct entry of information on the following screens." },
                {  CTCheckResultDef.MIXED_CT_DETECTED, "Unit sensed some CTs on source side. Others may have malfunctioned, not-present or located on Load side. Please check your CT installation." },
                {  CTCheckResultDef.LOAD_CT_LOW_CURRENT, "Automatic CT Ratio could not sense the presence of any Source CTs and the load level is too low to be able to determine Load CT connections based on load conditions. \nPlease configure CTs manually." },
                {  CTCheckResultDef.VALID_LOAD_CT, "Load CT Configuration" },
                {  CTCheckResultDef.INVALID_LOAD_CT, "Automatic CT configuration could NOT determine proper Load CT connection. Please configure CTs manually." },
                {  CTCheckResultDef.AMBIG_LOAD_CT, "Automatic CT configuration could NOT determine proper Load CT connection. Please configure CTs manually." },
                {  CTCheckResultDef.ERR_SYS_RUNNING, "System is currently running. Automatic CT Configuration cannot proceed when parallel system is running." },
                {  CTCheckResultDef.ERR_LOCAL_DISABLED, "Unit output is disabled by the \"Disable Inverter\" switch (SW1) on the control board. Automatic CT configuration cannot proceed." }
        }; // CTCheckResultStrings

        public bool FansOff
        {
            get
            {
                // True only when both fan flags are false. It throws KeyNotFoundException if
                // either key is missing from BoolParamDict, and NullReferenceException if the
                // dictionary has not been set.
                return ((BoolParamDict["B_HEATSINK_FAN_EN"].Value == false) && (BoolParamDict["B_ENC_FAN_EN"].Value == false));
            }
        } // FansOff

        private CTCheckResultDef _ctCheckResult;
        public CTCheckResultDef CTCheckResult
        {
            get
            {
                return _ctCheckResult;
            }
            set
            {
                if (_ctCheckResult != value)
                {
                    _ctCheckResult = value;
                    NotifyPropertyChanged("CTCheckResult");
                }
            }
        } // CTCheckResult

        public bool RemoteFanSupported { get; set; }

        #endregion Properties

        #region Methods

        #region Event Handlers

        /// <summary>
        /// Device readings come in here and are written straight to the fields, not through the CT
        /// setters, so refreshing the display never raises WriteCTConnToDeviceEvent and never
        /// echoes the read values back to the device. Each CT that differs raises its own
        /// notification.
        /// </summary>
        internal void updateCtCfgState(CTConnEnum ct1, CTConnEnum ct2, CTConnEnum ct3)
        {
            if (_ct1conn != ct1)
            {
                _ct1conn = ct1;
                NotifyPropertyChanged("CT1Connection");
            }
            if (_ct2conn != ct2)
            {
                _ct2conn = ct2;
                NotifyPropertyChanged("CT2Connection");
            }
            if (_ct3conn != ct3)
            {
                _ct3conn = ct3;
                NotifyPropertyChanged("CT3Connection");
            }
        } // updateCtCfgState

        /// <summary>
        /// While DateDirty is true the whole refresh is skipped, so clock values the user is
        /// editing are not overwritten by readings from the device. Fields are set directly so that
        /// a device refresh never sets DateDirty itself.
        /// </summary>
        internal void updateDateState(DateTime date, int hour, int minute, int second)
        {
            if (DateDirty == false)
            {
                // A changed date is stored and notified without touching DateDirty.
                if (!date.Equals(_cbdate))
                {
                    _cbdate = date;
                    NotifyPropertyChanged("CbDate");
                }
                if (_cbhour != hour)
                {
                    _cbhour = hour;
                    NotifyPropertyChanged("CbHour");
                }
                if (_cbmin != minute)
                {
                    _cbmin = minute;
                    NotifyPropertyChanged("CbMin");
                }
                if (_cbsec != second)
                {
                    _cbsec = second;
                    NotifyPropertyChanged("CbSec");
                }
            } // if not dirty
        } // updateDateState

        /// <summary>
        /// Watch for current fan to change, update the fan product type for the current
        /// fan.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ParallelStatusList_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ProductType changes matter here. The sender is compared by reference with the
            // entry for the selected fan, so a change on any other unit leaves
            // CurFanSelectedProdType unchanged. The indexer throws if the selected fan id has no
            // entry.
            if ((RuntimeParamDict.ContainsKey("RT_CURRENT_FAN_ID")) && (e.PropertyName == "ProductType"))
            {
                // Update product type
                if (sender == ParallelStatusList[(UInt16)RuntimeParamDict["RT_CURRENT_FAN_ID"].Value])
                {
                    // This assignment notifies only if the product type actually differs.
                    CurFanSelectedProdType = ParallelStatusList[(UInt16)RuntimeParamDict["RT_CURRENT_FAN_ID"].Value].ProductType;
                }
            } // if rt_curent_fan_id
        } // ParallelStatusList_PropertyChanged

        /// <summary>
        /// Current Fan Selection changed, updat it's product type.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RtCurrentFanId_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This runs for any property change on the RT_CURRENT_FAN_ID parameter, not only its
            // value. It needs RuntimeParamDict to hold that key, ParallelStatusList to be set, and
            // the value cast to UInt16 to be a key of ParallelStatusList. Otherwise it throws
            // KeyNotFoundException or NullReferenceException.
            CurFanSelectedProdType = ParallelStatusList[(UInt16)RuntimeParamDict["RT_CURRENT_FAN_ID"].Value].ProductType;
        } // RtCurrentFanId_PropertyChanged


        #endregion Event Handlers

        #endregion Methods


        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller passes the name explicitly, so the caller-name default is never used here.
        /// The names must match the property names exactly for bindings to refresh.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            // When nothing has subscribed, the change is dropped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        } // NotifyPropertyChanged

        #endregion Implementation of INotifyPropertyChanged
    } // class CanalettoState
} // namespace ServiceTerminal.Data
