using MimeLin.Core;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Runs the raw intent through the aids that shape it, in a fixed order.
    ///
    /// None of the stages is skippable, so the chain lives here rather than being restated by
    /// every caller. Every parameter is the resolved settings of that instant, and the state it
    /// carries belongs to one driver in one vehicle.
    /// </summary>
    public static class DriverAidChain
    {
        /// <summary>
        /// One slot per stage; each is passed by ref, so a copy of State will not see later
        /// updates.
        /// </summary>
        public struct State
        {
            public VirtualPedal.State Pedal;
            public VirtualPedal.State BrakePedal;
            public SteeringAssist.State Assist;
            public TractionControl.State Traction;
            public HydraulicHandbrake.State Hydraulic;
            public StateThrottleInput.State Throttle;
        }

        public static CarInput Apply(
            in CarInput raw,
            in CarState carState,
            VehicleDefinition definition,
            in SteeringAssist.Settings steering,
            ref State state,
            float deltaTime)
        {
            // This overload takes the traction level from ControlPreferences at call time.
            return Apply(in raw, in carState, definition, in steering,
                ControlPreferences.Traction, ref state, deltaTime);
        }

        public static CarInput Apply(
            in CarInput raw,
            in CarState carState,
            VehicleDefinition definition,
            in SteeringAssist.Settings steering,
            TractionControlLevel traction,
            ref State state,
            float deltaTime)
        {
            // Without a definition the raw input passes through unchanged and no stage state is
            // touched.
            if (definition == null)
            {
                return raw;
            }

            // Pedal shaping runs first so every later aid sees travel-limited throttle and brake.
            CarInput input = VirtualPedalInput.Apply(in raw, DriverAidFlags.PedalTravel, ref state.Pedal, deltaTime);
            input = VirtualPedalInput.ApplyBrake(in input, definition.BrakePedalTravel, ref state.BrakePedal, deltaTime);

            // The discrete gate consumes the mapped intent, so it is free to yield around the state-tracking lift.
            DriveStateModel stateModel = DriverAidFlags.StateModel;
            // Returns nothing; it only records intent in state.Throttle, which the final Apply
            // reads.
            StateThrottleInput.ResolveIntent(in input, in carState, definition, stateModel, ref state.Throttle, deltaTime);
            input = SteeringAssistInput.Apply(in input, in carState, definition, in steering, ref state.Assist, deltaTime);
            input = TractionControlInput.Apply(in input, in carState, definition, traction, ref state.Traction, deltaTime);
            input = HydraulicHandbrakeInput.Apply(in input, definition, ref state.Hydraulic, deltaTime);
            // Runs last, after steering, traction and handbrake, on the input those stages
            // produced.
            return StateThrottleInput.Apply(in input, definition, stateModel, StateThrottleController.Settings.Baseline, ref state.Throttle, deltaTime);
        }
    }
}
