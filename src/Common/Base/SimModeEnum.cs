/*
 * A two-valued switch for simulated mode: Disable 0, Enable 1.
 */
namespace RENVADOR.Common.Base
{
    public enum SimModeEnum
    {
        Disable = 0,
        Enable = 1,
    }
}
