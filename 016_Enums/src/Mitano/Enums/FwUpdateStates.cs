/*
 * Serializable 32-bit codes naming the stages of a firmware update.
 */
using System;

namespace Mitano.Enums
{
    [Serializable]
    public enum FwUpdateStates : UInt32
    {
        NotNeedUpdate = 0,
        SendFwUpdate = 1,
        WaitRestartAndUpdate = 2,
        FwUpdateAvailable = 3
    }
}
