/*
 * IKnob for simulated mode: connecting only flips IsConnected, subscribed handlers are dropped,
 * and the reading calls do nothing, so no angle is ever reported.
 */
using System;

namespace RENVADOR.DeviceMangger.Knob
{
    // The driver of the simulated mode: connects to nothing and reads no angles.
    public class KnobDriverSim : IKnob
    {
        public event Action<KnobAngleInfo> OnKnobMovingAction
        {
            add
            {
            }
            remove
            {
            }
        }

        public bool IsConnected { get; private set; }

        public void ConnectServer(string connectionString)
        {
            IsConnected = true;
        }

        public void DisconnectServer()
        {
            IsConnected = false;
        }

        public void StartReadAngle(int interval)
        {
        }

        public void StopReadAngle()
        {
        }
    }
}
