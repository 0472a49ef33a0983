namespace RENVADOR.DeviceMangger.Knob
{
    /// <summary>
    /// Sent by a driver for one knob whose angle changed.
    /// </summary>
    public class KnobAngleInfo
    {
        // 1 is the left knob, any other the right one.
        public int Id { get; set; }

        // Degrees turned since reading started.
        public double AngleVal { get; set; }
    }
}
