/*
 * Holds the device's live status readings and the details of each SIM. The two SimCurrentInfo
 * objects are created once with the state and filled in place, because their properties have no
 * setter.
 */
using System;
using System.Collections.Generic;

namespace Telmevio.MksovTMRs.Configuration.Domain
{
    public class SimCurrentInfo
    {
        public string CCID { get; set; }

        public string OperatorName { get; set; }

        public string LastIpAddress { get; set; }
    }

    public class CurrentState
    {
        public ushort GsmStatus { get; set; }

        public ushort LastGsmError { get; set; }

        public ushort GsmLvlPercentage { get; set; }

        public SimCurrentInfo Sim1Info { get; } = new SimCurrentInfo();

        public SimCurrentInfo Sim2Info { get; } = new SimCurrentInfo();

        public ushort CurrentSimNum { get; set; }

        /// <summary>
        /// A CurrentSimNum of 1 selects SIM 1; every other value, including 0 and 2, selects SIM 2.
        /// </summary>
        public SimCurrentInfo CurrentSimInfo => CurrentSimNum != 1 ? Sim2Info : Sim1Info;

        public int ClientsConnectedCount { get; set; }

        /// <summary>
        /// This list is getter-only, so callers clear and refill this same list rather than
        /// replacing it.
        /// </summary>
        public List<string> ClientsIpAddresses { get; } = new List<string>();

        public uint SecsFromLastGsmRequest { get; set; }

        public ushort PowerVoltage { get; set; }

        public DateTime CurrentDateTime { get; set; }

        public ushort AnalogChannel1Value { get; set; }

        public ushort AnalogChannel1ValueInter { get; set; }

        public ushort AnalogChannel2Value { get; set; }

        public ushort AnalogChannel2ValueInter { get; set; }

        public ushort AnalogChannel3Value { get; set; }

        public ushort AnalogChannel3ValueInter { get; set; }

        public bool DiscreteChannel1Value { get; set; }

        public bool IsDeviceOpened { get; set; }
    }
}
