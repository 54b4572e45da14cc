/*
 * Maps byte-coded device types, and the one subclass code, to Russian display text through
 * extension methods, and reports which types carry subclasses. Callers pass a DevicesTypes value
 * to GetDescription for a label, and may ask ContainsSubclass before calling GetSubclasses; the
 * two agree, since MksovTMRs is the only type with a subclass. A subclass is then labelled by the
 * DeviceSubclass overload of GetDescription. No state is shared, and each method is a plain switch
 * or comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Mitano.Enums
{
    namespace Devices
    {
        public static class DeviceTypesHelper
        {
            /// <summary>
            /// Returns the label for each listed type; any value without a case, such as Unknown,
            /// SkzLoraBridge, the Guard and Т2ООС entries, Rk, TpuFlash or ERROR, falls to the
            /// default branch and gets an empty string.
            /// </summary>
            public static String GetDescription(this DevicesTypes t)
            {
                switch (t)
                {
                    case DevicesTypes.MITANO852:
                        return "ИСТОК 852";
                    case DevicesTypes.MITANO852E:
                        return "ИСТОК 852E";
                    case DevicesTypes.MITANO852Pe:
                        return "ИСТОК 852PE";
                    case DevicesTypes.MITANO432:
                        return "ИСТОК 432PE";
                    case DevicesTypes.MITANO432TM:
                        return "ИСТОК 432TM";
                    case DevicesTypes.SDZ:
                        return "Система телеметрии СДЗ";
                    case DevicesTypes.KipLora:
                        return "Система телеметрии КИП";
                    // MITANO852U gets the same text as MITANO852Pe, so the label alone cannot tell
                    // these two apart.
                    case DevicesTypes.MITANO852U:
                        return "ИСТОК 852PE";
                    case DevicesTypes.MITANO430Rs:
                        return "ИСТОК 430RS";
                    case DevicesTypes.MITANO850Rs:
                        return "ИСТОК 850RS";
                    case DevicesTypes.MITANO1650Rs:
                        return "ИСТОК 1650RS";
                    case DevicesTypes.MitanoKalancha:
                        return "Каланча";
                    case DevicesTypes.SKZ:
                        return "Система телеметрии СКЗ";
                    case DevicesTypes.SKZH110:
                        return "Система телеметрии СКЗ v1.1";
                    case DevicesTypes.SKZH120:
                        return "Система телеметрии СКЗ v1.2";
                    case DevicesTypes.BolidS2000PP:
                        return "Болид С2000-ПП";
                    case DevicesTypes.MITANODtr:
                        return "ИСТОК DTR";
                    case DevicesTypes.MobileSos:
                        return "Мобильная тревожная кнопка";
                    case DevicesTypes.MitanoNet:
                        return "Модуль Ethernet Исток-NET";
                    case DevicesTypes.OtherDevice:
                        return "Стороннее оборудование";
                    case DevicesTypes.MksovTMRs:
                        return "МКСОВ ТМ";
                    default:
                        return "";
                }

            }

            /// <summary>
            /// True only for MksovTMRs; it must stay in step with GetSubclasses, or callers that
            /// check first would skip subclasses or expect ones that are not there.
            /// </summary>
            public static Boolean ContainsSubclass(this DevicesTypes t)
            {
                if (t == DevicesTypes.MksovTMRs)
                    return true;
                return false;
            }

            /// <summary>
            /// Yields a one-element array holding MksovTMRs1321 for MksovTMRs and an empty sequence
            /// for every other type, never null.
            /// </summary>
            public static IEnumerable<DeviceSubclass> GetSubclasses(this DevicesTypes t)
            {
                if (t == DevicesTypes.MksovTMRs)
                    return new DeviceSubclass[] { DeviceSubclass.MksovTMRs1321 };
                return Enumerable.Empty<DeviceSubclass>();
            }

            /// <summary>
            /// Unknown gets a question mark, so it can be told apart from an unlisted value, which
            /// gets an empty string.
            /// </summary>
            public static String GetDescription(this DeviceSubclass subclass)
            {
                switch (subclass)
                {
                    case DeviceSubclass.Unknown:
                        return "?";
                    case DeviceSubclass.MksovTMRs1321:
                        return "RS1321";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Backed by byte, so codes range from 0 to 255; the numbers are not contiguous, so casting
        /// an arbitrary byte can yield a value with no named member and no label.
        /// </summary>
        [Serializable]
        public enum DevicesTypes : byte
        {
            Unknown = 0,
            MITANO852 = 1,
            MITANO852E = 2,
            MITANO852Pe = 3,
            MITANO432 = 4,
            SDZ = 5,
            MITANO852U = 6,
            MITANO430Rs = 7,
            MITANO850Rs = 8,
            MITANO1650Rs = 9,
            SKZ = 10,
            SKZH110 = 11,
            SKZH120 = 12,
            KipLora = 13,
            MITANODtr = 14,
            SkzLoraBridge = 15,
            MitanoKalancha = 16,
            MksovTMRs = 20,
            BolidS2000PP = 36,
            MITANO432TM = 80,
            // Приборы, которые сервер конфигурирования передаёт в списке устройств (по имени)
            GuardV4 = 100,
            GuardV5 = 101,
            GuardV6 = 102,
            GuardV141 = 103,
            Т2ООС_ППКН = 110,
            Т2ООС_ППКН_485 = 111,
            Т2ООС_ППКН_ETH = 112,
            // Приборы, которые находит поиск на линии RS-485
            Rk = 120,
            TpuFlash = 121,
            // Устройство, с которым нет связи
            ERROR = 249,
            MitanoNet = 250,
            MobileSos = 254,
            OtherDevice = 255
        }
        
        /// <summary>
        /// Backed by ushort, wider than DevicesTypes, so subclass codes are not bounded by 255.
        /// </summary>
        [Serializable]
        public enum DeviceSubclass : ushort
        {
            Unknown = 0,
            MksovTMRs1321 = 1
        }
    }
}
