/*
 * Groups the byte codes for commands that arm, disarm, switch outputs or query status, together
 * with a success or error result code.
 */
using System;

namespace Mitano.Enums
{
    public static class GuardV2CommandsParams
    {
        [Serializable]
        public enum GuardCommands : byte
        {
            ArmFull = 0x01,
            DisarmFull = 0x02,
            ArmSection = 0x03,
            DisarmSection = 0x04,
            ArmZone = 0x05,
            DisarmZone = 0x06,
            OutputOn = 0x07,
            OutputOff = 0x08,
            GetStatus = 0x09
        }

        /// <summary>
        /// Starts at 1, so a zero byte matches no named state.
        /// </summary>
        [Serializable]
        public enum CommandState : byte
        {
            Success = 1,
            Error = 2
        }
        
    }
}
