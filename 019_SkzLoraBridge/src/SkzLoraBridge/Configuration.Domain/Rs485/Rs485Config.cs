/*
 * Base for an RS485 port configuration, keeping only its mode. RegistersRange describes one block
 * of registers to request: start register, register count and command code.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    public abstract class Rs485Config
    {
        protected Rs485Config(Rs485Modes mode)
        {
            this.Mode = mode;
        }

        /// <summary>
        /// Mode has a public setter, so IsEnabled follows the current Mode value rather than the
        /// concrete subclass.
        /// </summary>
        public bool IsEnabled => this.Mode == Rs485Modes.Master || this.Mode == Rs485Modes.Slave;

        public Rs485Modes Mode { get; set; }
    }

    public class RegistersRange
    {
        public RegistersRange(ushort start, ushort count, ushort command)
        {
            this.StartRegister = start;
            this.Count = count;
            this.Command = command;
        }

        public ushort StartRegister { get; set; }

        public ushort Count { get; set; }

        public ushort Command { get; set; }
    }
}
