// Stand-in for the wafer stage's component: a move ends at once; keeps Z and prints each move it is given.
using System;
using RENVADOR.Common.Equipment;

namespace RENVADOR.Common.Equipment
{
    public enum AxisStage
    {
        X,
        Y,
        Z,
    }
}

namespace RENVADOR.Components.WaferStage
{
    public class ZStageProxy
    {
        public bool IsZMoving { get; set; }
    }

    public class WaferStageDriverProxy
    {
        public double ZPosition { get; set; }

        public ZStageProxy ZStage { get; } = new ZStageProxy();

        public void AxisStageMoveToPosition(AxisStage axis, double position)
        {
            if (axis == AxisStage.Z)
            {
                ZPosition = position;
            }
            Console.WriteLine($"Stage: {axis} to {position}");
        }
    }
}
