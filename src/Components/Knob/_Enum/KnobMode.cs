/*
 * Enumerates the knob modes, each pinned to an explicit integer value.
 */
namespace RENVADOR.Components.Knob
{
    public enum KnobMode
    {
        /// <summary>
        /// Zero is the enum default, so uninitialized values read as NONE.
        /// </summary>
        NONE = 0,

        KM_FINEFOCUS = 1,
        KM_STIGMATOR = 2,
        KM_ALIGNER   = 3,
        KM_ZHEIGHT   = 4,

    }
}
