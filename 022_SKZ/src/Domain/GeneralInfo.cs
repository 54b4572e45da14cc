/*
 * Holds one device's general settings as a plain mutable record. The settings are the server
 * endpoints, the GPRS ping interval, SIM credentials, the phone count, GPS coordinates split into
 * whole and fractional parts, the data collection interval, the shunt, electricity counter
 * parameters, door control, reserve values and an AlarmsEnableMask. The constructors fill in
 * defaults, the properties store values without raising any notification, and ToString dumps most
 * values for diagnostics. Validation and change tracking are left to the wrapping view model, so
 * any value in the range of its type is accepted here.
 */
using System;
using System.Net;
using System.Diagnostics.CodeAnalysis;

namespace Telmevio.SKZ.Configuration.Domain
{
  /// <summary>
  /// A sealed, field-backed record; the attribute only silences the class-coupling analysis rule.
  /// </summary>
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
  public sealed class GeneralInfo
  {
    #region Constructors
    #region Public methods
    /// <summary>
    /// Chains to the id constructor with 0, so a parameterless instance gets id 0 and otherwise the
    /// same defaults.
    /// </summary>
    public GeneralInfo()
      : this(0)
    {
    }

    /// <summary>
    /// Any UInt16 is accepted as id, including 0. Each instance gets its own new AlarmsEnableMask,
    /// so two settings objects never share alarm state.
    /// </summary>
    public GeneralInfo(UInt16 id)
    {
      Id = id;

      AlarmsMask = new AlarmsEnableMask();

      // Both servers default to the loopback address on port 8080, so the view model's Equals
      // calls on these addresses start from a non-null value.
      PrimaryServerIP = IPAddress.Loopback;
      PrimaryServerPort = 8080;
      SecondaryServerIP = IPAddress.Loopback;
      SecondaryServerPort = 8080;

      GprsPingIntervalHours = 0;

      // SimApn, SimLogin and SimPassword are not set here and stay null until assigned; GPSLatLow
      // and GPSLongLow keep the default 0.
      PhonesQuantity = 3;

      GPSLatHi = 0;
      GPSLongHi = 0;


      DataCollectingInterval = 1;

      // Shunt defaults to 100, and the counter defaults to one impulse per kWh starting from 0
      // kWh.
      Shunt = 100;
      ElcounterImpulsesOnKwh = 1;

      ElcounterStartKwh = 0;
      
      TimeCounterPotentialMin = 0;

      DoorControlEnable = false;
      DoorControllerTypeNew = 0;
      // Reserve11 to Reserve21 are assigned 0 explicitly, which is already an auto-property's
      // default value.
      Reserve11 = 0;
      Reserve12 = 0;
      Reserve13 = 0;
      Reserve14 = 0;
      Reserve15 = 0;
      Reserve16 = 0;
      Reserve17 = 0;
      Reserve18 = 0;
      Reserve19 = 0;
      Reserve20 = 0;
      Reserve21 = 0;

    }

    /// <summary>
    /// Builds a brace-wrapped, multi-line block with one tab-indented name=value line per setting,
    /// then appends AlarmsMask's own string after the closing brace. Coordinates are printed as Hi
    /// + "." + Low with no padding, so Hi 55 and Low 30 print as "55.30". SIM credentials are not
    /// included. A null reference value concatenates as empty text.
    /// </summary>
    public override String ToString()
    {
      return "{" + Environment.NewLine +
        "\tId=" + Id + "," + Environment.NewLine +
        "\tPrimaryServerIP=" + PrimaryServerIP + "," + Environment.NewLine +
        "\tPrimaryServerPort=" + PrimaryServerPort + "," + Environment.NewLine +
        "\tSecondaryServerIP=" + SecondaryServerIP + "," + Environment.NewLine +
        "\tSecondaryServerPort=" + SecondaryServerPort + "," + Environment.NewLine +
        "\tGprsPingIntervalHours=" + GprsPingIntervalHours + "," + Environment.NewLine +
        "\tPhonesQuantity=" + PhonesQuantity + "," + Environment.NewLine +
        "\tGPSLat=" + GPSLatHi + "." + GPSLatLow + "," + Environment.NewLine +
        "\tGPSLong=" + GPSLongHi + "." + GPSLongLow + "," + Environment.NewLine +
        "\tDataCollectingInterval=" + DataCollectingInterval + "," + Environment.NewLine +
        "\tShunt=" + Shunt + "," + Environment.NewLine +
        "\tElcounterImpulsesOnKwh=" + ElcounterImpulsesOnKwh + "," + Environment.NewLine +
        "\tElcounterStartKwh=" + ElcounterStartKwh + "," + Environment.NewLine +
        "\tTimeCounterPotentialMin=" + TimeCounterPotentialMin + Environment.NewLine +
        "\tDoorControlEnable=" + DoorControlEnable + Environment.NewLine +
        "\tDoorControllerTypeNew=" + DoorControllerTypeNew + Environment.NewLine +
        "\tReserve11=" + Reserve11 + Environment.NewLine +
        "\tReserve12=" + Reserve12 + Environment.NewLine +
        "\tReserve13=" + Reserve13 + Environment.NewLine +
        "\tReserve14=" + Reserve14 + Environment.NewLine +
        "\tReserve15=" + Reserve15 + Environment.NewLine +
        "\tReserve16=" + Reserve16 + Environment.NewLine +
        "\tReserve17=" + Reserve17 + Environment.NewLine +
        "\tReserve18=" + Reserve18 + Environment.NewLine +
        "\tReserve19=" + Reserve19 + Environment.NewLine +
        "\tReserve20=" + Reserve20 + Environment.NewLine +
        "\tReserve21=" + Reserve21 + Environment.NewLine + "}" + Environment.NewLine + AlarmsMask;
    }

    #endregion // Public methods
    #endregion // Constructors

    #region Public properties
    /// <summary>
    /// The setters of Id, the server addresses, the ports and the ping interval return early on an
    /// equal value. Assignment has no side effect either way, so they behave like the plain setters
    /// further down.
    /// </summary>
    public UInt16 Id
    {
      get
      {
        return _id;
      }

      set
      {
        if (_id == value)
          return;

        _id = value;
      }
    }

    /// <summary>
    /// The comparison uses the static object.Equals, so a null current or new value does not throw;
    /// null can be stored.
    /// </summary>
    public IPAddress PrimaryServerIP
    {
      get
      {
        return _primaryServerIP;
      }

      set
      {
        if (Equals(_primaryServerIP, value))
          return;

        _primaryServerIP = value;
      }
    }

    public UInt16 PrimaryServerPort
    {
      get
      {
        return _primaryServerPort;
      }

      set
      {
        if (_primaryServerPort == value)
          return;

        _primaryServerPort = value;
      }
    }

    public IPAddress SecondaryServerIP
    {
      get
      {
        return _secondaryServerIP;
      }

      set
      {
        if (Equals(_secondaryServerIP, value))
          return;

        _secondaryServerIP = value;
      }
    }

    public UInt16 SecondaryServerPort
    {
      get
      {
        return _secondaryServerPort;
      }

      set
      {
        if (_secondaryServerPort == value)
          return;

        _secondaryServerPort = value;
      }
    }
      

    public UInt16 GprsPingIntervalHours
    {
      get
      {
        return _gprsPingIntervalHours;
      }

      set
      {
        if (_gprsPingIntervalHours == value)
          return;

        _gprsPingIntervalHours = value;
      }
    }

    /// <summary>
    /// An auto-property that can be replaced or set to null after construction, in which case
    /// ToString appends nothing for it.
    /// </summary>
    public AlarmsEnableMask AlarmsMask { get; set; }

    /// <summary>
    /// These setters assign unconditionally, and 0 impulses per kWh is accepted.
    /// </summary>
    public uint ElcounterImpulsesOnKwh
    {
      get
      {
        return _elcounterImpulsesOnKwh;
      }

      set
      {
        _elcounterImpulsesOnKwh = value;
      }
    }

    public uint ElcounterStartKwh
    {
      get
      {
        return _elcounterStartKwh;
      }

      set
      {
        _elcounterStartKwh = value;
      }
    }

    public String SimApn
    {
      get
      {
        return _simApn;
      }

      set
      {
        _simApn = value;
      }
    }

    public String SimLogin
    {
      get
      {
        return _simLogin;
      }

      set
      {
        _simLogin = value;
      }
    }

    public String SimPassword
    {
      get
      {
        return _simPassword;
      }

      set
      {
        _simPassword = value;
      }
    }

    public UInt16 PhonesQuantity
    {
      get
      {
        return _phonesQuantity;
      }

      set
      {
        _phonesQuantity = value;
      }
    }

    /// <summary>
    /// Whole part of the latitude. GPSLatLow holds the fractional digits as an integer, so the pair
    /// 55 and 7512 is shown by the view model as "55.7512".
    /// </summary>
    public UInt16 GPSLatHi
    {
      get
      {
        return _latitude;
      }

      set
      {
        _latitude = value;
      }
    }

    public UInt16 GPSLatLow
    {
      get
      {
        return _latitude_low;
      }

      set
      {
        _latitude_low = value;
      }
    }

    public UInt16 GPSLongHi
    {
      get
      {
        return _longitude;
      }

      set
      {
        _longitude = value;
      }
    }

    public UInt16 GPSLongLow
    {
      get
      {
        return _longitude_low;
      }

      set
      {
        _longitude_low = value;
      }
    }

    /// <summary>
    /// A signed 16-bit value that the view model converts to and from a voltage.
    /// </summary>
    public Int16 TimeCounterPotentialMin
    {
      get
      {
        return _timeCounterPotentialMin;
      }

      set
      {
        _timeCounterPotentialMin = value;
      }
    }

    public UInt16 DataCollectingInterval
    {
      get
      {
        return _dataCollectingInterval;
      }

      set
      {
        _dataCollectingInterval = value;
      }
    }

    public UInt16 Shunt
    {
      get
      {
        return _shunt;
      }

      set
      {
        _shunt = value;
      }
    }

    public bool DoorControlEnable
    {
      get
      {
        return _doorControlEnable;
      }

      set
      {
        _doorControlEnable = value;
      }
    }

    public UInt16 DoorControllerTypeNew
    {
      get
      {
        return _doorControllerTypeNew;
      }

      set
      {
        _doorControllerTypeNew = value;
      }
    }



    #endregion // Public properties

    #region Private fields
    private UInt16 _id;
    private IPAddress _primaryServerIP;
    private UInt16 _primaryServerPort;
    private IPAddress _secondaryServerIP;
    private UInt16 _secondaryServerPort;
    private uint _elcounterImpulsesOnKwh;
    private uint _elcounterStartKwh;
    private UInt16 _gprsPingIntervalHours;
    private String _simApn;
    private String _simLogin;
    private String _simPassword;
    private UInt16 _phonesQuantity;
    /// <summary>
    /// _latitude and _longitude back the Hi properties, and the _low fields back the Low ones.
    /// </summary>
    private UInt16 _latitude;
    private UInt16 _latitude_low;
    private UInt16 _longitude;
    private UInt16 _longitude_low;
    private Int16 _timeCounterPotentialMin;
    private UInt16 _dataCollectingInterval;
    private UInt16 _shunt;
    private bool _doorControlEnable;
    private UInt16 _doorControllerTypeNew;

    #endregion // Private fields


    #region Engineer Fields

    /// <summary>
    /// The reserve values are auto-properties without explicit backing fields, and ToString lists
    /// all eleven.
    /// </summary>
    public UInt16 Reserve11 { get; set; }
    public UInt16 Reserve12 { get; set; }
    public UInt16 Reserve13 { get; set; }
    public UInt16 Reserve14 { get; set; }
    public UInt16 Reserve15 { get; set; }
    public UInt16 Reserve16 { get; set; }
    public UInt16 Reserve17 { get; set; }
    public UInt16 Reserve18 { get; set; }
    public UInt16 Reserve19 { get; set; }
    public UInt16 Reserve20 { get; set; }
    public UInt16 Reserve21 { get; set; }
    #endregion  //Engineer Fields
  }
}
