using System;
using System.ComponentModel;

namespace ServiceTerminal.Data
{
    /// <summary>
    /// What every parameter read from the unit has: its name, its address and change notification.
    /// </summary>
    public abstract class Param : INotifyPropertyChanged
    {
        public string VarName { get; set; }

        public uint Address { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        } // NotifyPropertyChanged
    } // class Param

    /// <summary>
    /// A 16-bit value in a register. A user change of Value is handed to WriteToDeviceEvent; a
    /// value read from the unit is not.
    /// </summary>
    public abstract class RegisterParam : Param
    {
        public delegate void WriteToDeviceEventHandler(Object obj, EventArgs e);

        public event WriteToDeviceEventHandler WriteToDeviceEvent;

        private int _value;
        public int Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    WriteToDeviceEvent?.Invoke(this, new EventArgs());
                    NotifyPropertyChanged("Value");
                }
            }
        } // Value

        public ushort getUshortValue()
        {
            return (ushort)_value;
        }

        public void setValueFromModbus(ushort value)
        {
            if (_value != value)
            {
                _value = value;
                NotifyPropertyChanged("Value");
            }
        } // setValueFromModbus
    } // class RegisterParam

    /// <summary>
    /// A setting in a holding register, with its limits in the holding registers MaxAddr and
    /// MinAddr.
    /// </summary>
    public class SetupParam : RegisterParam
    {
        public string Category { get; set; }
        public uint MaxAddr { get; set; }
        public uint MinAddr { get; set; }

        public int IntValue
        {
            get { return Value; }
        } // IntValue

        private int _max;
        public int Max
        {
            get { return _max; }
            set
            {
                if (_max != value)
                {
                    _max = value;
                    NotifyPropertyChanged("Max");
                }
            }
        } // Max

        private int _min;
        public int Min
        {
            get { return _min; }
            set
            {
                if (_min != value)
                {
                    _min = value;
                    NotifyPropertyChanged("Min");
                }
            }
        } // Min
    } // class SetupParam

    /// <summary>
    /// A 32-bit metering value: Address holds the high word, Address + 1 the low word.
    /// </summary>
    public class DisplayParam : Param
    {
        public string Category { get; set; }

        private int _rawValue;
        public int RawValue
        {
            get { return _rawValue; }
        } // RawValue

        /// <summary>
        /// The same 32 bits as an IEEE-754 single.
        /// </summary>
        public float fValue
        {
            get { return BitConverter.Int32BitsToSingle(_rawValue); }
        } // fValue

        public void setValueFromModbus(uint value)
        {
            if (_rawValue != (int)value)
            {
                _rawValue = (int)value;
                NotifyPropertyChanged("RawValue");
                NotifyPropertyChanged("fValue");
            }
        } // setValueFromModbus
    } // class DisplayParam

    /// <summary>
    /// A 16-bit unsigned metering value in one holding register.
    /// </summary>
    public class DisplayParam16Bit : Param
    {
        public string Category { get; set; }

        private int _value;
        public int Value
        {
            get { return _value; }
        } // Value

        public void setValueFromModbus(ushort value)
        {
            if (_value != value)
            {
                _value = value;
                NotifyPropertyChanged("Value");
            }
        } // setValueFromModbus
    } // class DisplayParam16Bit

    /// <summary>
    /// A runtime value in a holding or input register; DataSource writes back only holding ones.
    /// </summary>
    public class RuntimeParam : RegisterParam
    {
        public enum ParamRegSet
        {
            HOLDING_REG,
            INPUT_REG
        } // enum ParamRegSet

        public ParamRegSet regType { get; set; }
    } // class RuntimeParam

    /// <summary>
    /// A control or setting bit in a coil. A user change of Value is written to the unit; a value
    /// read from it is not.
    /// </summary>
    public class BoolParam : Param
    {
        public delegate void WriteToDeviceEventHandler(Object obj, EventArgs e);

        public event WriteToDeviceEventHandler WriteToDeviceEvent;

        private bool _value;
        public bool Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    WriteToDeviceEvent?.Invoke(this, new EventArgs());
                    NotifyPropertyChanged("Value");
                }
            }
        } // Value

        public bool getBoolValue()
        {
            return _value;
        }

        public void setValueFromModbus(bool value)
        {
            if (_value != value)
            {
                _value = value;
                NotifyPropertyChanged("Value");
            }
        } // setValueFromModbus
    } // class BoolParam
} // namespace ServiceTerminal.Data
