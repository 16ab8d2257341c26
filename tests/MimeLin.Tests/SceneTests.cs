/*
 * Runs the prototype scene that PrototypeSceneBuilder.BuildOrRepair assembles, with every vehicle
 * preset, in 60 Hz frames, and drives it through the test keyboard. Each test gets a freshly built
 * scene, because the constructor resets the player loop and data path before building. The
 * constructor then steps past the launch hold so the car can move. The helpers Run, Press and
 * Drive step frames while holding or tapping keys. Tests read results from the director,
 * scoreboard, canvas and car state. Dispose releases the throttle key and resets the loop for the
 * next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MimeLin.Audio;
using MimeLin.Core;
using MimeLin.Paint.Ownership;
using MimeLin.Prototype;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace MimeLin.Tests
{
    /// <summary>The scene `main` as PrototypeSceneBuilder joins it, driven frame by frame.</summary>
    public class SceneTests : IDisposable
    {
        /// <summary>
        /// Handles returned by the builder; tests reach the director, canvas and team controller
        /// through it.
        /// </summary>
        private readonly PrototypeSceneHandles _scene;

        public SceneTests()
        {
            PlayerLoop.Reset();
            TestSetup.FreshDataPath();
            _scene = PrototypeSceneBuilder.BuildOrRepair(SceneManager.GetActiveScene(),
                VehiclePresets.All.Select(p => VehiclePresets.CreateInstance(p)).ToList());
            Run(3.5f); // the car rests on the grid for LaunchHoldSeconds
        }

        public void Dispose()
        {
            // PauseHoldsTheCarAndStepAdvancesOnePhysicsStep leaves "w" held, so it is released
            // here before the next test.
            Keyboard.current.SetKey("w", false);
            PlayerLoop.Reset();
        }

        /// <summary>
        /// Read on each access, so it follows whichever vehicle the director currently has active.
        /// </summary>
        private VehicleController Car => _scene.Director.ActiveVehicle;

        private static void Run(float seconds)
        {
            // The frame count is seconds × 60, rounded; for example, 3.5 s gives 210 frames of
            // 1/60 s each.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++) PlayerLoop.RunFrame(1f / 60f);
        }

        private static void Press(string key)
        {
            // Held for one frame and released on the next, so the scene sees both the press and
            // the release.
            Keyboard.current.SetKey(key, true);
            PlayerLoop.RunFrame(1f / 60f);
            Keyboard.current.SetKey(key, false);
            PlayerLoop.RunFrame(1f / 60f);
        }

        private static void Drive(float seconds)
        {
            Keyboard.current.SetKey("w", true);
            Run(seconds);
            Keyboard.current.SetKey("w", false);
        }

        [Fact]
        public void DrivingPaintsTheActiveTeamAndTheScorePanelShowsItUntilCleared()
        {
            Vector3 start = Car.State.Position;
            Drive(3f);

            // At least 10 m in 3 s of throttle; the message prints both positions if the check
            // fails.
            Assert.True(Vector3.Distance(start, Car.State.Position) > 10f, $"{start} -> {Car.State.Position}");
            Assert.True(_scene.Director.Scoreboard.TeamAArea > 20d, $"{_scene.Director.Scoreboard.TeamAArea} m²");
            // Team A is active at the start, so team B should have painted nothing.
            Assert.Equal(0d, _scene.Director.Scoreboard.TeamBArea);
            Text teamA = _scene.Canvas.GetComponentsInChildren<Text>().First(t => t.name == "TeamA");
            // The panel text has two spaces after the team name and one decimal place, e.g. 23.456
            // m² reads "TEAM A  23.5 m²".
            Assert.StartsWith($"TEAM A  {_scene.Director.Scoreboard.TeamAArea:F1} m²", teamA.text);
            Assert.NotNull(teamA.font);
            Assert.NotNull(Car.GetComponent<VehicleAudioSynth>().Engine);

            Keyboard.current.SetKey("space", true);
            Run(3f);
            Keyboard.current.SetKey("space", false);
            // After holding space for 3 s, pressing c is expected to bring the total painted area
            // back to zero.
            Press("c");
            Assert.Equal(0d, _scene.Director.Scoreboard.PaintedArea);
        }

        [Fact]
        public void TabPaintsForTheOtherTeam()
        {
            Drive(1.5f);
            double teamA = _scene.Director.Scoreboard.TeamAArea;
            Press("tab");
            Drive(1.5f);

            Assert.Equal(PaintOwner.TeamB, _scene.TeamController.ActiveTeam);
            Assert.True(_scene.Director.Scoreboard.TeamBArea > 10d, $"{_scene.Director.Scoreboard.TeamBArea} m²");
            // Team B's paint may cover team A's cells, so A's area may shrink but must not grow.
            Assert.True(_scene.Director.Scoreboard.TeamAArea <= teamA);
        }

        [Fact]
        public void RespawnReturnsTheCarToTheGridAtRest()
        {
            // Captured after the launch hold, while the car is still on its grid spot.
            Vector3 grid = Car.State.Position;
            Drive(2f);
            Press("r");

            Assert.True(Vector3.Distance(grid, Car.State.Position) < 0.5f, $"{grid} vs {Car.State.Position}");
            Assert.True(Car.State.LinearVelocity.magnitude < 0.5f);

            Press("tab");
            // After switching to team B, a respawn should place the car at team B's spawn side.
            // Only x is compared.
            Press("r");
            Vector3 teamB = ArenaSpawn.PositionOf(ArenaSpawn.SideOf(1));
            Assert.True(Mathf.Abs(Car.State.Position.x - teamB.x) < 0.5f, $"{Car.State.Position} vs {teamB}");
        }

        [Fact]
        public void PauseHoldsTheCarAndStepAdvancesOnePhysicsStep()
        {
            Keyboard.current.SetKey("w", true);
            Run(2f);
            // "w" is still held, so the check below shows that pause stops the car even under
            // throttle.
            Press("p");
            Vector3 paused = Car.State.Position;
            float speed = Car.State.LinearVelocity.magnitude;
            Run(0.5f);
            Assert.Equal(paused, Car.State.Position);

            Press("o");
            Run(0.5f);
            float moved = Vector3.Distance(paused, Car.State.Position);
            // A single physics step should move the car about speed × fixedDeltaTime, within ±20%.
            // For example, 15 m/s with a 0.02 s step gives 0.3 m, so the accepted range is
            // 0.24–0.36 m.
            Assert.InRange(moved, speed * Time.fixedDeltaTime * 0.8f, speed * Time.fixedDeltaTime * 1.2f);
        }

        [Fact]
        public void FrameTimeProbeWritesItsJsonAndQuits()
        {
            // A GUID in the file name keeps separate runs from sharing an output file.
            string output = Path.Combine(Path.GetTempPath(), "mimelin-frametimes-" + Guid.NewGuid().ToString("N") + ".json");
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "main",
                    "-ac-frametimes", output, "-ac-frametimes-seconds", "1" },
                RedirectStandardOutput = true,
            };
            using Process host = Process.Start(start);
            // Stdout is drained before waiting, so a full redirected pipe cannot block the child
            // process.
            host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));

            Assert.Equal(0, host.ExitCode);
            Assert.Contains("\"frames\":", File.ReadAllText(output));
        }

        [Fact]
        public void TheArenaWallHoldsACarDrivenIntoIt()
        {
            CarState state = Car.State;
            // Puts the car at x = -101 moving 20 m/s toward negative x, straight at the wall.
            state.Position = new Vector3(-101f, state.Position.y, 0f);
            state.LinearVelocity = new Vector3(-20f, 0f, 0f);
            Car.State = state;
            Run(0.5f);

            Assert.True(Car.State.Position.x > -ArenaLayout.BoundaryHalfExtentMeters, $"{Car.State.Position}");
            // Contact with the wall should have taken some speed away.
            Assert.True(Car.State.LinearVelocity.magnitude < 20f, $"{Car.State.LinearVelocity}");
        }

        [Fact]
        public void ACarBelowTheFloorIsReturnedToTheGrid()
        {
            Vector3 grid = Car.State.Position;
            CarState state = Car.State;
            // Five metres below the floor at the arena centre.
            state.Position = new Vector3(0f, -5f, 0f);
            Car.State = state;
            Run(1f);

            Assert.True(Vector3.Distance(grid, Car.State.Position) < 0.5f, $"{grid} vs {Car.State.Position}");
        }

        [Fact]
        public void ATrackChosenWhileDrivingIsTheGroundTheCarDrivesOn()
        {
            _scene.Director.SelectTrack("mimelin_oval"); // the DEV panel's NextTrack
            CarState state = Car.State;
            state.Position = new Vector3(0f, state.Position.y, 0f); // the oval's infield
            Car.State = state;
            // Twelve frames give the wheels time to sample the new track's surface.
            Run(0.2f);

            Assert.Equal(SurfaceKind.Grass, _scene.Director.ActiveTrack.SurfaceMap.SurfaceAt(0f, 0f));
            // Every wheel must report the grass grip multiplier.
            Assert.All(Car.Wheels, w => Assert.Equal(SurfaceProfile.Of(SurfaceKind.Grass).GripMultiplier, w.SurfaceGrip));
        }
    }
}
