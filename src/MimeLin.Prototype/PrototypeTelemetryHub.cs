/*
 * Reports telemetry for whichever vehicle the director currently marks as active. The vehicle is
 * looked up on each access rather than cached, so switching vehicles needs no rewiring. With no
 * director or no active vehicle, ActiveTelemetry is null and BuildReport returns "No vehicle".
 */
using MimeLin.Vehicle.Presentation;
using UnityEngine;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Resolves the currently-controlled vehicle and forwards its telemetry report.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PrototypeTelemetryHub : MonoBehaviour
    {
        /// <summary>
        /// Serialized, so a reference set while building the scene persists in the saved scene.
        /// </summary>
        [SerializeField] private PrototypeDirector _director;

        public void Configure(PrototypeDirector director)
        {
            _director = director;
        }

        public PrototypeDirector Director => _director;

        public VehicleTelemetry ActiveTelemetry
        {
            get
            {
                return _director == null || _director.ActiveVehicle == null
                    ? null
                    : _director.ActiveVehicle.GetComponent<VehicleTelemetry>();
            }
        }

        public string BuildReport()
        {
            VehicleTelemetry telemetry = ActiveTelemetry;
            if (telemetry == null)
            {
                return "No vehicle";
            }

            // Reassigned before each report, so it always points at the current director.
            telemetry.AidReadout = _director;
            return telemetry.BuildReport();
        }
    }
}
