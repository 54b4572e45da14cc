/*
 * Wraps a GeneralInfo object for the general settings page and reports validation errors per
 * property through IDataErrorInfo. Static option arrays feed the selection lists for data
 * collection interval, door controller type and potential voltage. The private parse helpers turn
 * text into values and record or clear an error under the given property name with SetError; the
 * indexer and Error read those errors back with GetError. DeviceBolidS2000ppViewModel reaches this
 * class through error paths that begin with "General".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telmevio.BolidS2000pp.Configuration.Domain;
using Telmevio.Mitano.Configuration.ViewModel;

namespace Telmevio.BolidS2000pp.Configuration.ViewModel
{
    public class GeneralInfoViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Property names used as error keys; the indexer accepts only these, and Error checks them
        /// in its own order.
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
        /// Interval choices in seconds, each paired with its display label.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _dataCollectingIntervalValues = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(1, "1 секунда"),
            new KeyValuePair<ushort, string>(5, "5 секунд"),
            new KeyValuePair<ushort, string>(10, "10 секунд"),
            new KeyValuePair<ushort, string>(30, "30 секунд"),
            new KeyValuePair<ushort, string>(60, "60 секунд")
        };

        /// <summary>
        /// Door controller type codes 0 and 1 with their labels, normally open and normally closed.
        /// </summary>
        private static readonly KeyValuePair<ushort, string>[] _doorControllerTypesValues = new KeyValuePair<ushort, string>[]
        {
            new KeyValuePair<ushort, string>(0, "Нормально разомкнутый"),
            new KeyValuePair<ushort, string>(1, "Нормально замкнутый")
        };

        /// <summary>
        /// Range(-15, 30) yields -15 through 14, so the 30 options run from -1.5 V to 1.4 V in 0.1
        /// V steps; the label uses the current culture's number format.
        /// </summary>
        private static readonly KeyValuePair<double, string>[] _potentialVoltageValues = Enumerable.Range(-15, 30).Select(i => new KeyValuePair<double, string>(i / 10.0, String.Format("{0} В", i / 10.0))).ToArray();

        private readonly GeneralInfo _generalInfo;
        private readonly DeviceBolidS2000ppViewModel _device;

        public KeyValuePair<ushort, string>[] DataCollectingIntervalOptions
        {
            get
            {
                return _dataCollectingIntervalValues;
            }
        }

        public KeyValuePair<double, string>[] PotentialVoltageOptions
        {
            get
            {
                return _potentialVoltageValues;
            }
        }

        public KeyValuePair<ushort, string>[] DoorControllerTypesOptions
        {
            get
            {
                return _doorControllerTypesValues;
            }
        }

        /// <summary>
        /// generalInfo is required; the owning device view model is stored without a null check.
        /// </summary>
        public GeneralInfoViewModel(GeneralInfo generalInfo, DeviceBolidS2000ppViewModel device)
        {
            if (generalInfo == null)
            {
                throw new ArgumentNullException("generalInfo");
            }
            _generalInfo = generalInfo;
            _device = device;
        }

        /// <summary>
        /// Unwraps the domain object; a null view model gives null, which the reference checks in
        /// DeviceBolidS2000ppViewModel rely on before the first GeneralInfo exists.
        /// </summary>
        public static explicit operator GeneralInfo(GeneralInfoViewModel generalInfoViewModel)
        {
            return generalInfoViewModel?._generalInfo;
        }

        /// <summary>
        /// Accepts 1 through 9999: "0" or "abc" record an error and return null, while "42" clears
        /// the Id error and returns 42.
        /// </summary>
        private ushort? ParseIDText(string text)
        {
            ushort id;
            if (!ushort.TryParse(text, out id) || id < 1 || id > 9999)
            {
                SetError(IdPropertyName, "Значение должно быть в диапазоне 1-9999.");
                return null;
            }
            SetError(IdPropertyName, null);
            return id;
        }

        private ushort? ParsePortString(string text, string propertyName)
        {
            ushort port;

            // Only the two server port names are valid; any other name throws before any error is
            // touched. Text that fails to parse, or is 0, records the error and returns null.
            if (propertyName == PrimaryServerPortPropertyName || propertyName == SecondaryServerPortPropertyName)
            {
                if (!ushort.TryParse(text, out port) || port < 1 || port > 65535)
                {
                    SetError(propertyName, "Необходимо указать число в диапазоне 1-65535.");
                    return null;
                }
            }
            else
            {
                throw new ArgumentException("Неизвестное значение.", "propertyName");
            }

            SetError(propertyName, null);
            return port;
        }

        private void ValidateApnString(string text, string propertyName)
        {
            if (propertyName == SimAPNPropertyName)
            {
                // An empty or null APN is an error; whitespace-only text passes.
                if (string.IsNullOrEmpty(text))
                {
                    SetError(propertyName, "Необходимо указать APN.");
                }
                else
                {
                    SetError(propertyName, null);
                }
            }
            else
            {
                throw new ArgumentException("Неизвестное значение.", "propertyName");
            }
        }

        /// <summary>
        /// Splits on comma or dot and takes the first two parts as whole numbers, e.g. "55.751"
        /// gives (55, 751) and "1,2,3" gives (1, 2). Because the fraction is read as a plain
        /// integer, "55.0751" also gives (55, 751).
        /// </summary>
        private Tuple<ushort, ushort> ParseGPSCoord(string val, string propertyName)
        {
            // Blank input returns null without setting or clearing the error.
            if (string.IsNullOrWhiteSpace(val))
            {
                return null;
            }

            var vs = val.Split(new[] { ',', '.' }, StringSplitOptions.RemoveEmptyEntries);

            // Reached for text made only of separators, such as ".,".
            if (vs.Length == 0)
            {
                SetError(propertyName, "Необходимо указать координаты");
                return null;
            }

            Tuple<ushort, ushort> t;
            ushort a = 0, b = 0;

            // A single part such as "55", or a part that is not a ushort, falls through to the
            // format error.
            if (vs.Length > 1 &&
                ushort.TryParse(vs[0], out a) &&
                ushort.TryParse(vs[1], out b))
            {
                t = new Tuple<ushort, ushort>(a, b);
            }
            else
            {
                SetError(propertyName, "Неверный формат");
                return null;
            }

            SetError(propertyName, null);
            return t;
        }


        public string this[string propertyName]
        {
            get
            {
                // Unknown names throw rather than returning null, so bindings must use one of the
                // constants.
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
                    case ShuntPropertyName:
                    case ElcounterImpulsesOnKwhPropertyName:
                    case ElcounterStartKwhPropertyName:
                    case TimeCounterPotentialMinPropertyName:
                        return GetError(propertyName);
                    default:
                        throw new ArgumentException("Неизвестное значение.", "propertyName");
                }
            }
        }

        public string Error
        {
            get
            {
                // Returns the first recorded error in this fixed order, or null when none is set;
                // Shunt is checked last.
                return GetError(IdPropertyName) ??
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
    }
}
