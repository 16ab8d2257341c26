/*
 * Checks the simulation layer without a scene. It covers a two-car MatchSimulation painting for a
 * team, two drivers stepping a preset car on flat ground and on the shipped oval, the
 * repeatability of the golden trace, and a trained neural driver read back from the JSON it was
 * written to. The driver loops feed each new state from CarSimulation.Step back in on the next
 * tick, and the driver reads that state before each step.
 */
using MimeLin.Core;
using MimeLin.Simulation;
using MimeLin.Simulation.Conformance;
using MimeLin.Simulation.Course;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Neural;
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
            // Room for two cars on a flat ground probe; only car 0 is spawned.
            var match = new MatchSimulation(2, new FlatGroundProbe());
            // Painting is enabled and switched on before the car spawns and is registered as Blue.
            PaintSimulation paint = match.EnablePaint();
            match.IsPainting = true;
            match.Spawn(0, car, new Vector3(-10f, 0f, 0f), Quaternion.identity);
            paint.Register(0, car, CellOwner.Blue);
            // Full throttle with no steer, held for every step.
            match.SetInput(0, new CarInput(0f, 1f, 0f, 0f));

            match.Step();
            // Cells owned after a single step, to show that painting starts at once and keeps
            // growing.
            int first = paint.Grid.CellsOwnedBy(CellOwner.Blue);
            for (int i = 0; i < 120; i++) match.Step();

            // With an identity rotation the car drives along +z, so after 121 steps it must be
            // more than 3 m out.
            Assert.True(match.GetState(0).Position.z > 3f, $"position {match.GetState(0).Position}");
            Assert.True(first > 0 && paint.Grid.CellsOwnedBy(CellOwner.Blue) > first, $"{first} then {paint.Grid.CellsOwnedBy(CellOwner.Blue)}");
            // Only car 0 is registered, and it paints Blue, so no cell may turn Red.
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
                // The driver reads the current state and the ground before every one of the 300
                // steps.
                CarInput input = driver.Drive(in state, ground);
                state = CarSimulation.Step(in state, in input, in context);
            }

            // After the run the driver must have found a corridor and be aiming for a positive
            // speed.
            Assert.True(driver.LastReading.HasCorridor && driver.LastTargetMetersPerSecond > 0f, driver.LastReading.ToString());
            Assert.True(state.Position.magnitude > 10f, $"position {state.Position}");
        }

        [Fact]
        public void GoldenTraceIsTheSameOnEveryRun()
        {
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            string first = GoldenTrace.Run(car, FlatGroundProbe.Unbounded(), 300);
            // Two runs with the same car and step count must produce identical text.
            Assert.Equal(first, GoldenTrace.Run(car, FlatGroundProbe.Unbounded(), 300));
            // 300 steps give 302 non-empty lines.
            Assert.Equal(302, first.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void CourseDriverDrivesAPresetCarRoundTheShippedTrack()
        {
            TrackDefinition oval = TrackCatalog.At(TrackCatalog.IndexOf("mimelin_oval"));
            CourseRoute route = CourseRoute.For(oval);
            VehicleDefinition car = VehiclePresets.CreateInstance(VehiclePresets.Japan);
            var ground = new TrackGroundProbe(oval.SurfaceMap);
            var context = SimulationContext.Standard(car, ground);
            var driver = new CourseDriver(car, route, DriverSkill.Default, context.DeltaTime);
            // The car starts at rest on the route's start point, turned to the route's start
            // heading about the vertical axis.
            CarState state = CarState.AtRest(car, route.StartPosition, Quaternion.Euler(0f, route.StartHeadingDegrees, 0f));
            // The progress tracker is seeded at the start position before the starting distance is
            // read.
            driver.SeedAt(state.Position);
            float start = driver.Progress.DistanceMeters;
            for (int i = 0; i < 900; i++)
            {
                CarInput input = driver.Drive(in state, ground);
                state = CarSimulation.Step(in state, in input, in context);
            }

            // 900 steps must add more than 150 m of progress along the route.
            Assert.True(driver.Progress.DistanceMeters - start > 150f, $"{start} then {driver.Progress}");
            Assert.Equal(SurfaceKind.Asphalt, oval.SurfaceMap.SurfaceAt(state.Position.x, state.Position.z));
        }

        [Fact]
        public void NeuralFileReadsWhatTheTrainingLoopWrote()
        {
            TrackDefinition oval = TrackCatalog.At(TrackCatalog.IndexOf("mimelin_oval"));
            CourseRoute route = CourseRoute.For(oval);
            var eyes = new BeamObservation(includeSpeed: true);
            var shape = new NeuralRecord(null, eyes.Length, 4, eyes.Beams, 90f, 40f, 0, 1, 0f, 1f,
                false, true, false, true, false, false, oval.Id, VehiclePresets.JapanId, 0f, 0f, 0, 0f);
            // The smallest useful run: three networks, one parent, one generation and a one-second
            // budget.
            var loop = new NeuralTrainingLoop { Population = 3, Parents = 1, Generations = 1, BudgetSeconds = 1f };
            // The starting weights are the first of one network seeded with 1.
            float[] seed = new NeuralEvolution(shape.Inputs, shape.Hidden, 1u).Seed(1)[0];
            Individual champion = loop.Run(seed, shape.Inputs, shape.Hidden, new[] { eyes }, new[] { route },
                new[] { oval.SurfaceMap }, new[] { NeuralSetup.CarOf(in shape) });

            // The champion is written to JSON with the shape's settings and parsed back.
            NeuralRecord read = NeuralFile.Parse(NeuralTrainingLoop.ToJson(shape, in champion, oval.Id, shape.CarId));
            // The weights must survive the round trip exactly, and the observation rebuilt from
            // the record must be as long as the one used in training.
            Assert.Equal(champion.Weights, read.Weights);
            Assert.Equal(eyes.Length, read.Eyes(route).Length);
            Assert.True(read.Analog && !read.Handbrake && read.TrackId == oval.Id && read.CarId == VehiclePresets.JapanId);
        }
    }
}
