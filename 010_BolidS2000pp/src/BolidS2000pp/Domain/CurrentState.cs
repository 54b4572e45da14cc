/*
 * Holds the device's current date and time; DeviceBolidS2000pp creates it empty.
 */
using System;

namespace Telmevio.BolidS2000pp.Configuration.Domain
{
    public class CurrentState
    {
        public DateTime CurrentDateTime { get; set; }
    }
}
