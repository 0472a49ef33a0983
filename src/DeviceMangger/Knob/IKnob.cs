/*
 * Contract for a two-knob source: connect, start and stop periodic reading, and get changed angles
 * by event.
 */
using System;

namespace RENVADOR.DeviceMangger.Knob
{
    public interface IKnob
    {
        event Action<KnobAngleInfo> OnKnobMovingAction;

        bool IsConnected { get; }

        void ConnectServer(string connectionString);
        void DisconnectServer();
        void StartReadAngle(int interval);
        void StopReadAngle();
    }
}
