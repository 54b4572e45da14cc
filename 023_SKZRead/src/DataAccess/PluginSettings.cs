/*
 * Keeps plugin preferences in an ISettings store under one section key. The single shared Instance
 * must be bound with Bind before any property or GetColor is used, because every accessor
 * dereferences the stored reference, and Unbind sets it back to null.
 */
using System;
using System.Globalization;
using Telmevio.Mitano.Configuration;

namespace Telmevio.SKZV2.Configuration.DataAccess
{
  public class PluginSettings
  {
    private const string PluginName = "SKZ";
    private const string ColorPrefix = "Color_";
    private const string TimeFilterEnabled = "TimeFilterEnabled";
    private const string InitialDirectoryName = "InitialDirectory";

    private PluginSettings()
    {}


    /// <summary>
    /// Null until Bind is called and again after Unbind; any accessor used in either state throws
    /// NullReferenceException.
    /// </summary>
    private ISettings _settings;

    public void Bind(ISettings settings)
    {
      _settings = settings;
    }

    public void Unbind()
    {
      _settings = null;
    }
    
    public bool IsTimeFilterEnabled
    {
      get
      {
        string b = _settings.Get(PluginName, TimeFilterEnabled);
        // A missing or empty value reads as false, and any other text that bool.Parse rejects
        // throws FormatException.
        return !string.IsNullOrEmpty(b) && bool.Parse(b);
      }
      set { _settings.Set(PluginName, TimeFilterEnabled, value.ToString(CultureInfo.InvariantCulture)); }
    }

    public string InitialDirectory
    {
      get
      {
        string ret = _settings.Get(PluginName, InitialDirectoryName);
        // Falls back to the user's documents folder when nothing is stored.
        if (string.IsNullOrEmpty(ret)) ret = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        return ret;
      }
      set
      {
        _settings.Set(PluginName, InitialDirectoryName, value);
      }
    }

    public string GetColor(string name)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentException("Can not be empty", "name");
      return _settings.GetApp(PluginName, ColorPrefix + name);
    }

    public static PluginSettings Instance = new PluginSettings();
  }
}
