using MimeLin.Vehicle.Config;
using MimeLin.Simulation;

namespace MimeLin.Vehicle.Unity
{
    /// <summary>
    /// The locally driven car, as seen by respawn, scenario and debug HUD code.
    /// </summary>
    public interface ILocalCarSource
    {
        /// <summary>
        /// True while the local car is being driven.
        /// </summary>
        bool IsDriving { get; }
        VehicleDefinition Definition { get; }
        CarState State { get; }
        float Throttle { get; }
        void RespawnCar();
    }
}
