/*
 * Holds the last values read for one parallel unit and raises PropertyChanged for each value that
 * changes. UpdateData takes a full set of readings and passes each through a private setter that
 * notifies only when the value differs, so readings that stay the same raise nothing. The register
 * address properties are only stored here; nothing in this class reads from them. Identify is the
 * one value a user can set, and only its public setter raises DeviceWriteback, after
 * PropertyChanged. UpdateData stores a read Identify without it, so a polled value is not echoed
 * back to the unit.
 */
using System;
using System.ComponentModel;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// Status of one unit of the parallel system (ID 1..25), read from the input registers at the
    /// addresses below (0: absent). The extended values are read only where
    /// ExtendedStatusSupported. A user change of Identify is handed to DeviceWriteback.
    /// </summary>
    public class CanalettoParallelStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-properties with no notification, unlike the value properties below, so a
        /// later change to ID or any address is not reported to listeners.
        /// </summary>
        public UInt16 ID { get; set; }
        /// <summary>
        /// UpdateData does not check this flag; it stores whatever extended values it is given.
        /// </summary>
        public bool ExtendedStatusSupported { get; set; }
        /// <summary>
        /// Nothing in code links an address to its value property; UpdateData takes values by
        /// argument, so whoever reads the registers must pass each one in the matching parameter
        /// position.
        /// </summary>
        public ushort StatusAddr { get; set; }
        public ushort RatingAddr { get; set; }
        public ushort LastContactAddr { get; set; }
        public ushort OutputAddr { get; set; }
        public ushort GroupAddr { get; set; }
        public ushort avgOut3phAddr { get; set; }
        public ushort outAAddr { get; set; }
        public ushort outBAddr { get; set; }
        public ushort outCAddr { get; set; }
        public ushort igbtATempAddr { get; set; }
        public ushort igbtBTempAddr { get; set; }
        public ushort igbtCTempAddr { get; set; }
        public ushort inletTempAddr { get; set; }
        public ushort startInletTempAddr { get; set; }
        public ushort stopInletTempAddr { get; set; }
        public ushort avgOutAAddr { get; set; }
        public ushort avgOutBAddr { get; set; }
        public ushort avgOutCAddr { get; set; }
        public ushort tempRiseAAddr { get; set; }
        public ushort tempRiseBAddr { get; set; }
        public ushort tempRiseCAddr { get; set; }
        public ushort prodTypeAddr { get; set; }

        /// <summary>
        /// Raised only from the Identify setter, never from UpdateData; the sender is this instance
        /// and the args carry only the kind of write.
        /// </summary>
        public event EventHandler<CanalettoParallelStatusWriteEventArgs> DeviceWriteback;

        private ushort _status;
        /// <summary>
        /// The private setter means only UpdateData changes it, and PropertyChanged fires only on a
        /// real change: 5 then 5 raises nothing, while 5 then 6 raises one "Status" notification.
        /// Every value property below follows this pattern.
        /// </summary>
        public ushort Status
        {
            get { return _status; }
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    // The string must match the property name exactly; a rename that misses it
                    // leaves bound listeners without updates.
                    NotifyPropertyChanged("Status");
                }
            }
        } // Status

        private ushort _rating;
        public ushort Rating
        {
            get { return _rating; }
            private set
            {
                if (_rating != value)
                {
                    _rating = value;
                    NotifyPropertyChanged("Rating");
                }
            }
        } // Rating

        private ushort _group;
        public ushort Group
        {
            get { return _group; }
            private set
            {
                if (_group != value)
                {
                    _group = value;
                    NotifyPropertyChanged("Group");
                }
            }
        } // Group

        private ushort _lastContact;
        public ushort LastContact
        {
            get { return _lastContact; }
            private set
            {
                if (_lastContact != value)
                {
                    _lastContact = value;
                    NotifyPropertyChanged("LastContact");
                }
            }
        } // LastContact

        private ushort _output;
        public ushort Output
        {
            get { return _output; }
            private set
            {
                if (_output != value)
                {
                    _output = value;
                    NotifyPropertyChanged("Output");
                }
            }
        } // Output

        private bool _identify;
        /// <summary>
        /// The only value property with a public setter. A change from outside raises
        /// PropertyChanged and then DeviceWriteback, while setting the current value again raises
        /// neither.
        /// </summary>
        public bool Identify
        {
            get { return _identify; }
            set
            {
                if (_identify != value)
                {
                    // Stored before both events are raised, so handlers of either one already see
                    // the new value when they read Identify.
                    _identify = value;
                    NotifyPropertyChanged("Identify");
                    // The args name only the Indentify write type, so a handler that writes to the
                    // unit has to take the value from the sender's Identify.
                    DeviceWriteback?.Invoke(this,
                        new CanalettoParallelStatusWriteEventArgs(CanalettoParallelStatusWriteEventArgs.WriteType.Indentify));
                }
            }
        } // Identify

        /// <summary>
        /// From here to ProductType are the extended values. They notify exactly like Status and
        /// stay 0 until an UpdateData call passes something else.
        /// </summary>
        private ushort _avgOut3ph;
        public ushort AvgOut3ph
        {
            get { return _avgOut3ph; }
            private set
            {
                if (_avgOut3ph != value)
                {
                    _avgOut3ph = value;
                    NotifyPropertyChanged("AvgOut3ph");
                }
            }
        } // AvgOut3ph

        private ushort _outA;
        public ushort OutA
        {
            get { return _outA; }
            private set
            {
                if (_outA != value)
                {
                    _outA = value;
                    NotifyPropertyChanged("OutA");
                }
            }
        } // OutA

        private ushort _outB;
        public ushort OutB
        {
            get { return _outB; }
            private set
            {
                if (_outB != value)
                {
                    _outB = value;
                    NotifyPropertyChanged("OutB");
                }
            }
        } // OutB

        private ushort _outC;
        public ushort OutC
        {
            get { return _outC; }
            private set
            {
                if (_outC != value)
                {
                    _outC = value;
                    NotifyPropertyChanged("OutC");
                }
            }
        } // OutC

        /// <summary>
        /// This is the raw ushort as passed in, with no scaling or sign conversion here, so a
        /// register holding -1 in two's complement shows as 65535.
        /// </summary>
        private ushort _igbtATemp;
        public ushort IgbtATemp
        {
            get { return _igbtATemp; }
            private set
            {
                if (_igbtATemp != value)
                {
                    _igbtATemp = value;
                    NotifyPropertyChanged("IgbtATemp");
                }
            }
        } // IgbtATemp

        private ushort _igbtBTemp;
        public ushort IgbtBTemp
        {
            get { return _igbtBTemp; }
            private set
            {
                if (_igbtBTemp != value)
                {
                    _igbtBTemp = value;
                    NotifyPropertyChanged("IgbtBTemp");
                }
            }
        } // IgbtBTemp

        private ushort _igbtCTemp;
        public ushort IgbtCTemp
        {
            get { return _igbtCTemp; }
            private set
            {
                if (_igbtCTemp != value)
                {
                    _igbtCTemp = value;
                    NotifyPropertyChanged("IgbtCTemp");
                }
            }
        } // IgbtCTemp

        private ushort _inletTemp;
        public ushort InletTemp
        {
            get { return _inletTemp; }
            private set
            {
                if (_inletTemp != value)
                {
                    _inletTemp = value;
                    NotifyPropertyChanged("InletTemp");
                }
            }
        } // InletTemp

        private ushort _startInletTemp;
        public ushort StartInletTemp
        {
            get { return _startInletTemp; }
            private set
            {
                if (_startInletTemp != value)
                {
                    _startInletTemp = value;
                    NotifyPropertyChanged("StartInletTemp");
                }
            }
        } // StartInletTemp

        private ushort _stopInletTemp;
        public ushort StopInletTemp
        {
            get { return _stopInletTemp; }
            private set
            {
                if (_stopInletTemp != value)
                {
                    _stopInletTemp = value;
                    NotifyPropertyChanged("StopInletTemp");
                }
            }
        } // StopInletTemp

        private ushort _avgOutA;
        public ushort AvgOutA
        {
            get { return _avgOutA; }
            private set
            {
                if (_avgOutA != value)
                {
                    _avgOutA = value;
                    NotifyPropertyChanged("AvgOutA");
                }
            }
        } // AvgOutA

        private ushort _avgOutB;
        public ushort AvgOutB
        {
            get { return _avgOutB; }
            private set
            {
                if (_avgOutB != value)
                {
                    _avgOutB = value;
                    NotifyPropertyChanged("AvgOutB");
                }
            }
        } // AvgOutB

        private ushort _avgOutC;
        public ushort AvgOutC
        {
            get { return _avgOutC; }
            private set
            {
                if (_avgOutC != value)
                {
                    _avgOutC = value;
                    NotifyPropertyChanged("AvgOutC");
                }
            }
        } // AvgOutC

        private ushort _tempRiseA;
        public ushort TempRiseA
        {
            get { return _tempRiseA; }
            private set
            {
                if (_tempRiseA != value)
                {
                    _tempRiseA = value;
                    NotifyPropertyChanged("TempRiseA");
                }
            }
        } // TempRiseA

        private ushort _tempRiseB;
        public ushort TempRiseB
        {
            get { return _tempRiseB; }
            private set
            {
                if (_tempRiseB != value)
                {
                    _tempRiseB = value;
                    NotifyPropertyChanged("TempRiseB");
                }
            }
        } // TempRiseB

        private ushort _tempRiseC;
        public ushort TempRiseC
        {
            get { return _tempRiseC; }
            private set
            {
                if (_tempRiseC != value)
                {
                    _tempRiseC = value;
                    NotifyPropertyChanged("TempRiseC");
                }
            }
        } // TempRiseC

        /// <summary>
        /// Last of the extended values and the last one UpdateData sets.
        /// </summary>
        private ushort _productType;
        public ushort ProductType
        {
            get { return _productType; }
            private set
            {
                if (_productType != value)
                {
                    _productType = value;
                    NotifyPropertyChanged("ProductType");
                }
            }
        } // ProductType

        /// <summary>
        /// Values read from the unit; Identify is stored without a write back.
        /// </summary>
        public void UpdateData(ushort status, ushort rating, ushort group, ushort lastContact, ushort output, bool identify,
            ushort avgOut3ph, ushort outA, ushort outB, ushort outC, ushort igbtATemp, ushort igbtBTemp,
            ushort igbtCTemp, ushort inletTemp, ushort startInletTemp, ushort stopInletTemp, ushort avgOutA, ushort avgOutB,
            ushort avgOutC, ushort tempRiseA, ushort tempRiseB, ushort tempRiseC, ushort productType)
        {
            // Values go through the private setters in this order, so each changed value raises
            // its own PropertyChanged during the call. A listener reacting to Status may still see
            // the old values of the properties set after it.
            Status = status;
            Rating = rating;
            Group = group;
            LastContact = lastContact;
            Output = output;
            // Bypasses the public setter. The field and notification are updated directly, so a
            // value read from the unit does not raise DeviceWriteback and get written straight
            // back.
            if (_identify != identify)
            {
                _identify = identify;
                NotifyPropertyChanged("Identify");
            }
            AvgOut3ph = avgOut3ph;
            OutA = outA;
            OutB = outB;
            OutC = outC;
            IgbtATemp = igbtATemp;
            IgbtBTemp = igbtBTemp;
            IgbtCTemp = igbtCTemp;
            InletTemp = inletTemp;
            StartInletTemp = startInletTemp;
            StopInletTemp = stopInletTemp;
            AvgOutA = avgOutA;
            AvgOutB = avgOutB;
            AvgOutC = avgOutC;
            TempRiseA = tempRiseA;
            TempRiseB = tempRiseB;
            TempRiseC = tempRiseC;
            ProductType = productType;
        } // UpdateData

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscriber the null-conditional skips the call, so values still change
            // silently before anything listens.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        } // NotifyPropertyChanged
    } // class CanalettoParallelStatus

    /// <summary>
    /// Carries only the kind of write, not the value or the unit; the unit is the event's sender.
    /// </summary>
    public class CanalettoParallelStatusWriteEventArgs : EventArgs
    {
        public enum WriteType
        {
            /// <summary>
            /// The only write type, raised by the Identify setter.
            /// </summary>
            Indentify
        } // enum WriteType

        public WriteType WType { get; }

        public CanalettoParallelStatusWriteEventArgs(WriteType type)
        {
            WType = type;
        }
    } // class CanalettoParallelStatusWriteEventArgs
} // namespace ServiceTerminal.Data
