using MimeLin.Core;
using MimeLin.Simulation;
using MimeLin.Simulation.Conformance;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Dyno;
using MimeLin.Simulation.Paint;
using MimeLin.Vehicle.Config;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class SimulationTests
    {
        [Fact]
        public void MatchSimulationStepsCarsAndPaintsForTheirTeam()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            var match = new MatchSimulation(2, new FlatGroundProbe());
            PaintSimulation paint = match.EnablePaint();
            match.IsPainting = true;
            match.Spawn(0, car, new Vector3(-10f, 0f, 0f), Quaternion.identity);
            paint.Register(0, car, CellOwner.Blue);
            match.SetInput(0, new CarInput(0f, 1f, 0f, 0f));

            match.Step();
            int first = paint.Grid.CellsOwnedBy(CellOwner.Blue);
            for (int i = 0; i < 120; i++) match.Step();

            Assert.True(match.GetState(0).Position.z > 3f, $"position {match.GetState(0).Position}");
            Assert.True(first > 0 && paint.Grid.CellsOwnedBy(CellOwner.Blue) > first, $"{first} then {paint.Grid.CellsOwnedBy(CellOwner.Blue)}");
            Assert.Equal(0, paint.Grid.CellsOwnedBy(CellOwner.Red));
        }

        [Fact]
        public void SurfaceCorridorDriverMovesAPresetCarInTheArena()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            var ground = new FlatGroundProbe();
            var context = SimulationContext.Standard(car, ground);
            var driver = new SurfaceCorridorDriver(car, DriverSkill.Default, context.DeltaTime);
            CarState state = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
            for (int i = 0; i < 300; i++)
            {
                CarInput input = driver.Drive(in state, ground);
                state = CarSimulation.Step(in state, in input, in context);
            }

            Assert.True(driver.LastReading.HasCorridor && driver.LastTargetMetersPerSecond > 0f, driver.LastReading.ToString());
            Assert.True(state.Position.magnitude > 10f, $"position {state.Position}");
        }

        [Fact]
        public void DynoSessionReachesTheLimiterInTopGear()
        {
            var dyno = new DynoSession(VehiclePresets.CreateInstance(VehiclePresets.Japan));
            while (!dyno.ReachedLimit && dyno.ElapsedSeconds < 120f) dyno.Step(1f);

            Assert.True(dyno.ReachedLimit, $"after {dyno.ElapsedSeconds}s: gear {dyno.Gear}, {dyno.SpeedKmh} km/h");
            Assert.True(dyno.SpeedKmh > 100f && dyno.Shifts.Count > 0, $"{dyno.SpeedKmh} km/h, {dyno.Shifts.Count} shifts");
        }

        [Fact]
        public void GoldenTraceIsTheSameOnEveryRun()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            string first = GoldenTrace.Run(car, FlatGroundProbe.Unbounded(), 300);
            Assert.Equal(first, GoldenTrace.Run(car, FlatGroundProbe.Unbounded(), 300));
            Assert.Equal(302, first.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length);
        }
    }
}
