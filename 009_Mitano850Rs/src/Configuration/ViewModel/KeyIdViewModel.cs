/*
 * Exposes an 8-byte key identifier as eight hex-text properties, V0 to V7, one per byte, with
 * validation through IDataErrorInfo. Reads format a byte as two hex digits. Writes parse the text
 * and record or clear an error for that property. When the text parses, the byte is stored
 * straight into the array given to the constructor, the model is marked dirty and the change is
 * raised. The indexer and Error read the recorded errors back.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.Mitano850Rs.Configuration.ViewModel
{
  public class KeyIdViewModel : ViewModelBase, IDataErrorInfo
  {
    /// <summary>
    /// This is the caller's array itself, not a copy, so edits made through V0–V7 show up in the
    /// caller's array and through Id.
    /// </summary>
    private readonly byte[] _id;

    public KeyIdViewModel(byte[] id)
    {
      if (id == null)
        throw new ArgumentNullException("id");
      // Exactly 8 bytes, matching V0–V7 and the indices 0..7 that GetValue and SetValue use.
      if (id.Length != 8)
        throw new ArgumentException("Длина должна быть 8 байт.", "id");
      _id = id;
    }

    public RelayCommand SaveCommand { get; set; }

    public string V0
    {
      get { return GetValue(0); }
      set { SetValue(value, 0); }
    }

    public string V1
    {
      get { return GetValue(1); }
      set { SetValue(value, 1); }
    }

    public string V2
    {
      get { return GetValue(2); }
      set { SetValue(value, 2); }
    }

    public string V3
    {
      get { return GetValue(3); }
      set { SetValue(value, 3); }
    }

    public string V4
    {
      get { return GetValue(4); }
      set { SetValue(value, 4); }
    }

    public string V5
    {
      get { return GetValue(5); }
      set { SetValue(value, 5); }
    }

    public string V6
    {
      get { return GetValue(6); }
      set { SetValue(value, 6); }
    }

    public string V7
    {
      get { return GetValue(7); }
      set { SetValue(value, 7); }
    }

    public byte[] Id
    {
      get { return _id; }
    }

    /// <summary>
    /// Only V0..V7 are accepted here. Any other name throws ArgumentException instead of returning
    /// null.
    /// </summary>
    public string this[string propertyName]
    {
      get
      {
        switch (propertyName)
        {
          case "V0":
          case "V1":
          case "V2":
          case "V3":
          case "V4":
          case "V5":
          case "V6":
          case "V7":
            return GetError(propertyName);
          default:
            throw new ArgumentException("Неизвестное значение.", "propertyName");
        }
      }
    }

    public string Error
    {
      // Returns the first recorded error in the order V0..V7, or null when no property has an
      // error.
      get
      {
        return GetError("V0") ?? GetError("V1") ?? GetError("V2") ?? GetError("V3") ??
               GetError("V4") ?? GetError("V5") ?? GetError("V6") ?? GetError("V7");
      }
    }

    private string GetValue(int index)
    {
      return _id[index].ToString("X2");
    }

    private void SetValue(string value, int index)
    {
      var propertyName = "V" + index;
      // Parsing comes first, so the error state is refreshed on every write, even when the byte
      // ends up unchanged.
      var parsed = ParseValue(value, propertyName);
      if (!parsed.HasValue)
        return;
      // Compares the raw text with the current byte formatted as two uppercase hex digits. Writing
      // "0A" over 10 returns here without marking the model dirty.
      if (value == GetValue(index))
        return;

      _id[index] = parsed.Value;
      IsDirty = true;
      OnPropertyChanged(propertyName);
    }

    private byte? ParseValue(string value, string propertyName)
    {
      try
      {
        // Surrounding spaces are trimmed, so " ff " gives 255. "1FF" overflows a byte and "zz"
        // does not parse; either way the exception message becomes the property's error and null
        // is returned.
        var result = byte.Parse(value.Trim(), NumberStyles.HexNumber);
        SetError(propertyName, null);
        return result;
      }
      catch (FormatException exc)
      {
        SetError(propertyName, exc.Message);
      }
      catch (OverflowException exc)
      {
        SetError(propertyName, exc.Message);
      }
      return null;
    }
  }
}
