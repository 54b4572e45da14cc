/*
 * Adapts a GeneralInfo for data binding, exposing numeric settings either as strings or as keys of
 * lookup tables. Text typed by the user is parsed and range-checked, and each accepted change is
 * written straight into the wrapped domain object before IsDirty is set and a property change is
 * raised. A failed parse records a message through SetError and leaves the domain value untouched;
 * the IDataErrorInfo indexer and Error read these messages back through GetError. A child
 * AlarmsEnableMaskViewModel built over the same GeneralInfo contributes to IsDirty, and the
 * explicit cast hands back the wrapped instance with all edits applied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;

using Telmevio.Mitano.Configuration.ViewModel;
using Telmevio.SKZ.Configuration.DataAccess;
using Telmevio.SKZ.Configuration.Domain;
using AdcConverters = Telmevio.SKZV2.Configuration.DataAccess.AdcConverters;

namespace Telmevio.SKZ.Configuration.ViewModel
{
  public class GeneralInfoViewModel: ViewModelBase, IDataErrorInfo
  {
    /// <summary>
    /// These name constants key both the error store and the change notifications; the indexer
    /// accepts only the names listed in its switch.
    /// </summary>
    public const string IdPropertyName = "Id";

    public const string PrimaryServerIPPropertyName = "PrimaryServerIP";

    public const string PrimaryServerPortPropertyName = "PrimaryServerPort";

    public const string SecondaryServerIPPropertyName = "SecondaryServerIP";

    public const string SecondaryServerPortPropertyName = "SecondaryServerPort";

    public const string GprsPingIntervalHoursPropertyName = "GprsPingIntervalHours";

    public const string SimAPNPropertyName = "SimApn";

    public const string SimLoginPropertyName = "SimLogin";

    public const string SimPasswordPropertyName = "SimPassword";

    public const string GPSLatPropertyName = "GPSLat";

    public const string GPSLongPropertyName = "GPSLong";

    public const string DataCollectingIntervalPropertyName = "DataCollectingInterval";

    public const string ShuntPropertyName = "Shunt";

    public const string ElcounterImpulsesOnKwhPropertyName = "ElcounterImpulsesOnKwh";

    public const string ElcounterStartKwhPropertyName = "ElcounterStartKwh";

    public const string TimeCounterPotentialMinPropertyName = "TimeCounterPotentialMin";
    /// <summary>
    /// The keys are the values stored in GeneralInfo.DataCollectingInterval, each paired with
    /// display text; the domain default of 1 matches the first entry.
    /// </summary>
    private static readonly KeyValuePair<UInt16, String>[] _dataCollectingIntervalValues = {
      new KeyValuePair<UInt16, String>(1, "1 секунда"), 
      new KeyValuePair<UInt16, String>(5, "5 секунд"),
      new KeyValuePair<UInt16, String>(10, "10 секунд"), 
      new KeyValuePair<UInt16, String>(30, "30 секунд"), 
      new KeyValuePair<UInt16, String>(60, "60 секунд"),
    };
    /// <summary>
    /// The keys are the values stored in GeneralInfo.DoorControllerTypeNew.
    /// </summary>
    private static readonly KeyValuePair<UInt16, String>[] _doorControllerTypesValues =
    {
      new KeyValuePair<UInt16, String>(0, "Нормально разомкнутый"), 
      new KeyValuePair<UInt16, String>(1, "Нормально замкнутый"),
    };
    /// <summary>
    /// Enumerable.Range(-15, 30) yields -15 through 14, so the 30 options run from -1.5 to 1.4 in
    /// steps of 0.1. Each label formats the same double with the current culture and adds a unit
    /// suffix.
    /// </summary>
    private static readonly KeyValuePair<Double, String>[] _potentialVoltageValues =

      Enumerable.Range(-15, 30).Select(i => new KeyValuePair<Double, String>((Double)i/10, $"{(Double)i/10} В")).ToArray();
    private readonly GeneralInfo _generalInfo;

    /// <summary>
    /// Stored as given, with no null check.
    /// </summary>
    private readonly DeviceSKZViewModel _device;

    public KeyValuePair<UInt16, String>[] DataCollectingIntervalOptions
    {
      get
      {
        return _dataCollectingIntervalValues;
      }
    }

    public KeyValuePair<Double, String>[] PotentialVoltageOptions
    {
      get
      {
        return _potentialVoltageValues;
      }
    }


    public KeyValuePair<UInt16, String>[] DoorControllerTypesOptions
    {
      get
      {
        return _doorControllerTypesValues;
      }
    }



    /// <summary>
    /// Only generalInfo is required; device may be null. The child alarm view model wraps the same
    /// GeneralInfo, and its IsDirty notification is re-raised as this object's IsDirty, because the
    /// override below folds the child's flag into this one.
    /// </summary>
    public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceSKZViewModel device)
    {
      if (generalInfo == null)
      {
        throw new ArgumentNullException("generalInfo");
      }

      _generalInfo = generalInfo;
      _device = device;
      AlarmsMask = new AlarmsEnableMaskViewModel(_generalInfo);
      AlarmsMask.PropertyChanged += (sender, args) =>
      {
         if (args.PropertyName.Equals(ViewModelExtensions.GetPropertyName(() => AlarmsMask.IsDirty)))
        {
          OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => IsDirty));
        }
      };
    }

    /// <summary>
    /// The getter shows the domain id as decimal text. Setting text that is not a number or lies
    /// outside 1-9999 records an error and keeps the old id. "42" replaces the id and marks the
    /// object dirty, while "0042" also parses to 42 and is ignored if the id is already 42.
    /// </summary>
    public String Id
    {
      get
      {
        return _generalInfo.Id.ToString();
      }

      set
      {
        var id = ParseIDText(value);

        if (id == null)
          return;

        if (_generalInfo.Id == id.Value)
          return;

        _generalInfo.Id = id.Value;
        IsDirty = true;
        OnPropertyChanged(IdPropertyName);
      }
    }

    /// <summary>
    /// Formats the whole part with at least two digits and the fractional part with four, so Hi 5
    /// and Low 30 give "05.0030".
    /// </summary>
    public String GPSLat
    {
      get
      {
       return string.Format("{0:00}.{1:0000}",
         _generalInfo.GPSLatHi, _generalInfo.GPSLatLow);

      }

      set
      {
        // Parsing pads the fractional text on the right to four digits, so "55.75" is stored as 55
        // and 7500 and read back as "55.7500". Null or whitespace input is ignored and the current
        // error is left as it was.
        var val = ParseGPSCoord(value, GPSLatPropertyName);
        if (val == null)
          return;

        if (_generalInfo.GPSLatHi == val.Item1 & _generalInfo.GPSLatLow == val.Item2)
          return;

        _generalInfo.GPSLatHi = val.Item1;
        _generalInfo.GPSLatLow = val.Item2;
        IsDirty = true;

        OnPropertyChanged(GPSLatPropertyName);
      }
    }

    /// <summary>
    /// Uses the same text format and parsing as GPSLat, applied to the longitude pair.
    /// </summary>
    public String GPSLong
    {
      get
      {
        
        return string.Format("{0:00}.{1:0000}",
          _generalInfo.GPSLongHi, _generalInfo.GPSLongLow);
      }

      set
      {
        var val = ParseGPSCoord(value, GPSLongPropertyName);
        if (val == null)
          return;

        if (_generalInfo.GPSLongHi == val.Item1 && _generalInfo.GPSLongLow == val.Item2)
          return;

        _generalInfo.GPSLongHi = val.Item1;
        _generalInfo.GPSLongLow = val.Item2;
        IsDirty = true;

        OnPropertyChanged(GPSLongPropertyName);
      }
    }

    /// <summary>
    /// Null records an error and keeps the stored address. A non-null address clears the error
    /// before the comparison, so re-entering the current address still removes an earlier message.
    /// </summary>
    public IPAddress PrimaryServerIP
    {
      get
      {
        return _generalInfo.PrimaryServerIP;
      }

      set
      {
        if (value == null)
        {
          SetError(PrimaryServerIPPropertyName,
            "Необходимо указать IP-адрес. Пример: \"203.0.113.10\".");
          return;
        }

        SetError(PrimaryServerIPPropertyName, null);
        if (_generalInfo.PrimaryServerIP.Equals(value))
          return;

        _generalInfo.PrimaryServerIP = value;
        IsDirty = true;
        OnPropertyChanged(PrimaryServerIPPropertyName);
      }
    }

    /// <summary>
    /// Trim runs before parsing, so the text must not be null.
    /// </summary>
    public String PrimaryServerPort
    {
      get
      {
        return _generalInfo.PrimaryServerPort.ToString();
      }

      set
      {
        var port = ParsePortString(value.Trim(), PrimaryServerPortPropertyName);
        // A rejected port leaves the stored value unchanged, and its message stays recorded.
        if (!port.HasValue)
          return;

        if (_generalInfo.PrimaryServerPort == port.Value)
          return;

        _generalInfo.PrimaryServerPort = port.Value;
        IsDirty = true;
        OnPropertyChanged(PrimaryServerPortPropertyName);
      }
    }

    public IPAddress SecondaryServerIP
    {
      get
      {
        return _generalInfo.SecondaryServerIP;
      }

      set
      {
        if (value == null)
        {
          SetError(SecondaryServerIPPropertyName,
            "Необходимо указать IP-адрес. Пример: \"203.0.113.20\".");
          return;
        }

        SetError(SecondaryServerIPPropertyName, null);
        if (_generalInfo.SecondaryServerIP.Equals(value))
          return;

        _generalInfo.SecondaryServerIP = value;
        IsDirty = true;
        OnPropertyChanged(SecondaryServerIPPropertyName);
      }
    }

    public String SecondaryServerPort
    {
      get
      {
        return _generalInfo.SecondaryServerPort.ToString();
      }

      set
      {
        var port = ParsePortString(value.Trim(), SecondaryServerPortPropertyName);
        if (!port.HasValue)
          return;

        if (_generalInfo.SecondaryServerPort == port.Value)
          return;

        _generalInfo.SecondaryServerPort = port.Value;
        IsDirty = true;
        OnPropertyChanged(SecondaryServerPortPropertyName);
      }
    }




    /// <summary>
    /// Takes the key chosen from DataCollectingIntervalOptions; there is no range check here, so
    /// any UInt16 is stored.
    /// </summary>
    public UInt16 DataCollectingInterval
    {
      get
      {
        return _generalInfo.DataCollectingInterval;
      }

      set
      {
        if (value == _generalInfo.DataCollectingInterval)
          return;

        _generalInfo.DataCollectingInterval = value;
        IsDirty = true;
        OnPropertyChanged(DataCollectingIntervalPropertyName);
      }
    }

    /// <summary>
    /// Shunt and the counter values below are stored without validation whenever they differ from
    /// the current value.
    /// </summary>
    public UInt16 Shunt
    {
      get
      {
        return _generalInfo.Shunt;
      }

      set
      {
        if (value == _generalInfo.Shunt)
          return;

        _generalInfo.Shunt = value;
        IsDirty = true;
        OnPropertyChanged(ShuntPropertyName);
      }
    }

    /// <summary>
    /// The APN is trimmed and validated, but validation only records or clears an error. An empty
    /// APN is still written to the domain object and marks it dirty.
    /// </summary>
    public String SimApn
    {
      get
      {
        return _generalInfo.SimApn;
      }

      set
      {
        var apn_ = value.Trim();
        ValidateApnString(apn_, SimAPNPropertyName);


        if (_generalInfo.SimApn == apn_)
          return;

        _generalInfo.SimApn = apn_;
        IsDirty = true;
        OnPropertyChanged(SimAPNPropertyName);
      }
    }

    /// <summary>
    /// Login and password are trimmed and then stored without validation, so an empty string is
    /// accepted.
    /// </summary>
    public String SimLogin
    {
      get
      {
        return _generalInfo.SimLogin;
      }

      set
      {
        value = value.Trim();

        if (_generalInfo.SimLogin == value)
          return;

        _generalInfo.SimLogin = value;
        IsDirty = true;
        OnPropertyChanged(SimLoginPropertyName);
      }
    }

    public String SimPassword
    {
      get
      {
        return _generalInfo.SimPassword;
      }

      set
      {
        value = value.Trim();



        if (_generalInfo.SimPassword == value)
          return;

        _generalInfo.SimPassword = value;
        IsDirty = true;
        OnPropertyChanged(SimPasswordPropertyName);
      }
    }

    public bool DoorControlEnable
    {
      get
      {
        return _generalInfo.DoorControlEnable;
      }

      set
      {
        if (value == _generalInfo.DoorControlEnable)
          return;

        _generalInfo.DoorControlEnable = value;
        IsDirty = true;
        OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => DoorControlEnable));
      }
    }

    /// <summary>
    /// Exposes GeneralInfo.DoorControllerTypeNew and takes a key from DoorControllerTypesOptions;
    /// any other value is stored as given.
    /// </summary>
    public UInt16 DoorControllerType
    {
      get
      {
        return _generalInfo.DoorControllerTypeNew;
      }

      set
      {
        if (value == _generalInfo.DoorControllerTypeNew)
          return;

        _generalInfo.DoorControllerTypeNew = value;
        IsDirty = true;
        OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => DoorControllerType));
      }
    }

    public UInt32 ElcounterImpulsesOnKwh
    {
      get
      {
        return _generalInfo.ElcounterImpulsesOnKwh;
      }

      set
      {
        if (value == _generalInfo.ElcounterImpulsesOnKwh)
          return;

        _generalInfo.ElcounterImpulsesOnKwh = value;
        IsDirty = true;
        OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => ElcounterImpulsesOnKwh));
      }
    }

    public UInt32 ElcounterStartKwh
    {
      get
      {
        return _generalInfo.ElcounterStartKwh;
      }

      set
      {
        if (value == _generalInfo.ElcounterStartKwh)
          return;

        _generalInfo.ElcounterStartKwh = value;
        IsDirty = true;
        OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => ElcounterStartKwh));
      }
    }

    /// <summary>
    /// The domain keeps ADC counts as Int16, and the getter reinterprets them as UInt16 for
    /// AdcConverters, so in an unchecked context a stored -1 is passed as 65535. The setter returns
    /// early when the voltage equals the one the stored counts convert to. Otherwise it converts
    /// the voltage back to counts with the UPotential scale and casts the result to Int16.
    /// </summary>
    public Double TimeCounterPotentialMin
    {
      get
      {
        return AdcConverters.AdcToVoltage((UInt16)_generalInfo.TimeCounterPotentialMin, AdcConverters.ScaleTypes.UPotential);
      }

      set
      {
        if (value == AdcConverters.AdcToVoltage((UInt16)_generalInfo.TimeCounterPotentialMin, AdcConverters.ScaleTypes.UPotential))
          return;

        _generalInfo.TimeCounterPotentialMin =
        (Int16)AdcConverters.VoltageToAdc(value, AdcConverters.ScaleTypes.UPotential);
        IsDirty = true;
        OnPropertyChanged(ViewModelExtensions.GetPropertyName(() => TimeCounterPotentialMin));
      }
    }

    public AlarmsEnableMaskViewModel AlarmsMask { get; private set; }

    /// <summary>
    /// The object is dirty when either its own flag or the alarm mask's flag is set.
    /// </summary>
    public override bool IsDirty
    {
      get
      {
        return base.IsDirty || AlarmsMask.IsDirty;
      }
    }

    /// <summary>
    /// Returns the wrapped instance itself, not a copy, so edits made through the view model are
    /// already in it; a null view model gives null.
    /// </summary>
    public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
    {
      return (generalInfoViewModel == null) ? null : generalInfoViewModel._generalInfo;
    }

    /// <summary>
    /// Accepts text that parses as UInt16 and lies in 1-9999. "10000" and "0" fail the range check,
    /// and "abc" or "-1" fail parsing; each of these records the same range message and returns
    /// null. Success clears the Id error.
    /// </summary>
    private UInt16? ParseIDText(String text)
    {
      UInt16 val;

      if (!UInt16.TryParse(text, out val) || val < 1 || val > 9999)
      {
        SetError(IdPropertyName,
          "Значение должно быть в диапазоне 1-9999.");

        return null;
      }

      SetError(IdPropertyName, null);

      return val;
    }

    /// <summary>
    /// propertyName selects which error entry is written, and any name other than the two port
    /// constants throws ArgumentException before parsing. "0" fails the range check and "70000"
    /// fails UInt16 parsing, and both record the same message.
    /// </summary>
    private UInt16? ParsePortString(String text, String propertyName)
    {
      UInt16 port;

      if (propertyName == PrimaryServerPortPropertyName || propertyName == SecondaryServerPortPropertyName)
      {
        if (!UInt16.TryParse(text, out port) || port < 1 || port > 65535)
        {
          SetError(propertyName, "Необходимо указать число в диапазоне 1-65535.");
          return null;
        }
      }

      else
        throw new ArgumentException("Неизвестное значение.", "propertyName");

      SetError(propertyName, null);

      return port;
    }

    /// <summary>
    /// Records an error for null or empty text and clears it otherwise; any property name other
    /// than the APN constant throws.
    /// </summary>
    private void ValidateApnString(string text, String propertyName)
    {
      if (propertyName == SimAPNPropertyName)
      {
        if (string.IsNullOrEmpty(text))
        {

          SetError(propertyName, "Необходимо указать APN.");
        }
        else
          SetError(propertyName, null);
      }
      else
        throw new ArgumentException("Неизвестное значение.", "propertyName");

    }
    /// <summary>
    /// Splits on '.' or ',' and drops empty parts, then needs at least two parts that parse as
    /// UInt16, the second one after right-padding to four digits. "55,75" gives (55, 7500), while
    /// "55" alone or "55.123456" fail with a format error. "." leaves no parts and records a
    /// missing-coordinates error. Parts after the second are ignored, so "1.2.3" gives (1, 2000).
    /// </summary>
    private Tuple<UInt16, UInt16> ParseGPSCoord(string val, string propertyName)
    {
      if (string.IsNullOrWhiteSpace(val))
        return null;

      var coord = val.Split(new char[] { '.', ',' },
          StringSplitOptions.RemoveEmptyEntries);


      if (coord.Length==0)
      {
        SetError(propertyName, "Необходимо указать координаты");
        return null;
      }

      Tuple<UInt16, UInt16> ret;

      UInt16 Hi = 0;
      UInt16 Low = 0;

      if (coord.Length > 1 && UInt16.TryParse(coord[0], out Hi) && UInt16.TryParse(coord[1].PadRight(4, '0'), out Low))
      {
        ret = new Tuple<UInt16, UInt16>(Hi, Low);
      }
      else
      {
        SetError(propertyName, "Неверный формат");
        return null;
      }

      SetError(propertyName, null);
      return ret;
    }

    #region IDataErrorInfo members

    /// <summary>
    /// Returns the stored message for each listed name, or null when there is none; any other name
    /// throws ArgumentException.
    /// </summary>
    public string this[string propertyName]
    {
      get
      {
        switch (propertyName)
        {
          case IdPropertyName:
          case PrimaryServerIPPropertyName:
          case PrimaryServerPortPropertyName:
          case SecondaryServerIPPropertyName:
          case SecondaryServerPortPropertyName:
          case GprsPingIntervalHoursPropertyName:
          case SimAPNPropertyName:
          case SimLoginPropertyName:
          case SimPasswordPropertyName:
          case GPSLatPropertyName:
          case GPSLongPropertyName:
          case DataCollectingIntervalPropertyName:
          case ElcounterImpulsesOnKwhPropertyName:
          case ElcounterStartKwhPropertyName:
          case TimeCounterPotentialMinPropertyName:
          case ShuntPropertyName:        
            return GetError(propertyName);

          default:
            throw new ArgumentException("Неизвестное значение.", "propertyName");
        }
      }
    }

    /// <summary>
    /// Returns the first non-null message in the fixed order below, so an Id error hides all
    /// others; null means no errors are recorded.
    /// </summary>
    public string Error
    {
      get
      {
        return
          GetError(IdPropertyName) ??
          GetError(PrimaryServerIPPropertyName) ??
          GetError(PrimaryServerPortPropertyName) ??
          GetError(SecondaryServerIPPropertyName) ??
          GetError(SecondaryServerPortPropertyName) ??
          GetError(GprsPingIntervalHoursPropertyName) ??
          GetError(SimAPNPropertyName) ??
          GetError(SimLoginPropertyName) ??
          GetError(SimPasswordPropertyName) ??
          GetError(GPSLatPropertyName) ??
          GetError(GPSLongPropertyName) ??
          GetError(DataCollectingIntervalPropertyName) ??
          GetError(ElcounterImpulsesOnKwhPropertyName) ??
          GetError(ElcounterStartKwhPropertyName) ??
          GetError(TimeCounterPotentialMinPropertyName) ??
          GetError(ShuntPropertyName);
      }
    }

    #endregion // IDataErrorInfo members
  }
}
