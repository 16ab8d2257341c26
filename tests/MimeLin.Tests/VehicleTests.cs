/*
 * Checks single-car behaviour on flat ground through CarSimulation.Step: speed and turning from
 * rest, that every preset validates, that the driver-aid chain shapes raw steer and throttle, that
 * drive torque follows the clutch, and the locked differential's torque split. Drive repeats one
 * input at the context's time step for a span and returns the last state. The aid test switches
 * global aid flags and resets them in finally, so later tests see the defaults.
 */
using MimeLin.Core;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Powertrain;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class VehicleTests
    {
        private static CarState Drive(VehicleDefinition car, CarInput input, float seconds)
        {
            var context = SimulationContext.Standard(car, new FlatGroundProbe());
            CarState state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            // Steps at the context's DeltaTime until t reaches seconds, with the same input on
            // every step.
            for (float t = 0f; t < seconds; t += context.DeltaTime)
                state = CarSimulation.Step(in state, in input, in context);
            return state;
        }

        [Fact]
        public void CarFromRestGainsSpeedUnderThrottleAndTurnsUnderSteer()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);

            // Full throttle and no steer for 3 s; with an identity rotation, forward is +z.
            CarState straight = Drive(car, new CarInput(0f, 1f, 0f, 0f), 3f);
            Assert.True(straight.ForwardSpeed > 5f, $"speed {straight.ForwardSpeed}");
            Assert.True(straight.Position.z > 3f, $"position {straight.Position}");

            CarState turning = Drive(car, new CarInput(1f, 0.6f, 0f, 0f), 3f);
            // The heading must be more than 10 degrees away from straight ahead, whichever way it
            // turned.
            Assert.True(turning.Rotation.eulerAngles.y > 10f && turning.Rotation.eulerAngles.y < 350f, $"heading {turning.Rotation.eulerAngles.y}");
            Assert.True(turning.Position.x > 0.5f, $"a right steer turns right: {turning.Position}");
        }

        [Fact]
        public void EveryPresetBuildsAValidDefinition()
        {
            foreach (string id in VehiclePresets.OrderedIds)
            {
                VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.ById(id));
                // Validate returns null or empty for a valid car; otherwise its text is shown in
                // the failure.
                Assert.True(string.IsNullOrEmpty(car.Validate()), $"{id}: {car.Validate()}");
            }
        }

        [Fact]
        public void DriverAidChainShapesRawInput()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            CarState rest = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            SteeringAssist.Settings steering = SteeringAssist.Settings.Default;
            var raw = new CarInput(0.5f, 1f, 0f, 0f);
            float dt = SimulationTickClock.FixedDeltaTime;

            // The steer axis is shaped by the assist's curve (gamma above 1 softens the centre).
            var state = new DriverAidChain.State();
            // Half steer and full throttle go through the chain with steering assist on and
            // traction control off.
            CarInput shaped = DriverAidChain.Apply(in raw, in rest, car, in steering, TractionControlLevel.Off, ref state, dt);
            Assert.InRange(shaped.Steer, 0.2f, 0.45f);

            // With the published aids the virtual pedal travels: a stamped throttle gets to full over steps.
            DriverAidFlags.ApplyPublished();
            try
            {
                state = new DriverAidChain.State();
                // The first call must hold throttle under half, and after 60 more calls it must be
                // above 0.9.
                CarInput first = DriverAidChain.Apply(in raw, in rest, car, in steering, TractionControlLevel.Off, ref state, dt);
                CarInput later = first;
                for (int i = 0; i < 60; i++)
                    later = DriverAidChain.Apply(in raw, in rest, car, in steering, TractionControlLevel.Off, ref state, dt);
                Assert.True(first.Throttle < 0.5f, $"first {first.Throttle}");
                Assert.True(later.Throttle > 0.9f, $"later {later.Throttle}");
            }
            finally
            {
                // Reset in finally, so the flags applied above cannot leak into other tests.
                DriverAidFlags.Reset();
            }
        }

        [Fact]
        public void DriveTorqueFollowsTheClutchAsItReengages()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            var context = SimulationContext.Standard(car, new FlatGroundProbe());
            CarState rest = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            var go = new CarInput(0f, 1f, 0f, 0f);

            // The handbrake has just let go: the clutch clamp starts from open and grips over 0.2 s.
            CarState released = rest;
            // The same rest state, but with the clutch clamp fully open.
            released.ClutchClamp = 0f;
            CarSimulation.Step(in rest, in go, in context, out CarStepTelemetry engaged);
            CarSimulation.Step(in released, in go, in context, out CarStepTelemetry gripping);

            // RearLeft's drive torque with the clamp open, divided by its torque with the clamp as
            // rest leaves it.
            float share = gripping.RearLeft.DriveTorque / engaged.RearLeft.DriveTorque;
            // That share may not exceed the reported coupling, plus 0.01 for rounding.
            Assert.True(share <= gripping.ClutchCoupling + 0.01f, $"share {share} at coupling {gripping.ClutchCoupling}");
        }

        [Fact]
        public void LockedDifferentialFeedsTheSlowerWheelInReverse()
        {
            var contact = new[] { true, true, true, true };
            // All four wheels touch the ground; wheels 2 and 3 spin backwards at 30 and 10.
            var spin = new[] { 0f, 0f, -30f, -10f };
            var torque = new float[4];
            DrivetrainModel.DistributeAxleTorque(Drivetrain.RearWheelDrive, contact, -1000f, torque, 1f, spin);
            // With -1000 of torque, the wheel spinning backwards more slowly must get more torque
            // than the faster one.
            Assert.True(Mathf.Abs(torque[2]) < Mathf.Abs(torque[3]), $"faster {torque[2]}, slower {torque[3]}");
        }
    }
}
