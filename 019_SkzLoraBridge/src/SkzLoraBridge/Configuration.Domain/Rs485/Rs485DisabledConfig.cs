/*
 * RS485 port configuration whose mode is fixed to Disabled at construction.
 */
namespace Telmevio.SkzLoraBridge.Configuration.Domain.Rs485
{
    public class Rs485DisabledConfig : Rs485Config
    {
        public Rs485DisabledConfig() : base(Rs485Modes.Disabled)
        {
        }
    }
}
