/*
 * Exercises the menu shell on a rebuilt prototype scene. Buttons are clicked and slider values set
 * by GameObject name, and PlayerLoop is stepped at 60 frames a second. The constructor points the
 * directory at an unreachable loopback port, gives each test a fresh data path and loads the
 * scene. Dispose releases held keys, restores the control preferences, clears the variable and
 * resets the loop, so nothing carries into the next test. The tests cover training on a track, a
 * garage setup saved through PlayerPrefs, the angle kit, steering controls and assist, the dyno,
 * readiness pages and the rooms page errors.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MimeLin.Client.Presentation;
using MimeLin.Core;
using MimeLin.Prototype;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Page = MimeLin.Client.Presentation.MenuShell.Page;

namespace MimeLin.Tests
{
    /// <summary>The menu as the scene `main` joins it (the host's Program.Menu), clicked as a player clicks.</summary>
    public class MenuTests : IDisposable
    {
        private PrototypeSceneHandles _scene;
        private MenuShell _shell;

        public MenuTests()
        {
            // Nothing listens here: the directory is unreachable on loopback.
            Environment.SetEnvironmentVariable("AC_DIRECTORY_URL", "http://127.0.0.1:9");
            TestSetup.FreshDataPath();
            Load();
        }

        public void Dispose()
        {
            // Keys held by Train or by the assist test would otherwise stay pressed in the next
            // test's frames.
            Keyboard.current.SetKey("w", false);
            Keyboard.current.SetKey("d", false);
            // ControlPreferences is static, so what a test sets through the menu is put back to
            // the Default assist and Digital steering.
            ControlPreferences.Steering = SteeringAssist.Settings.Default;
            ControlPreferences.SteeringMode = SteeringControlMode.Digital;
            Environment.SetEnvironmentVariable("AC_DIRECTORY_URL", null);
            PlayerLoop.Reset();
        }

        private void Load()
        {
            // Resetting before rebuilding lets Load run a second time inside a test, as the
            // PlayerPrefs reload test does.
            PlayerLoop.Reset();
            _scene = PrototypeSceneBuilder.BuildOrRepair(SceneManager.GetActiveScene(),
                VehiclePresets.All.Select(p => VehiclePresets.CreateInstance(p)).ToList());
            _shell = Program.Menu(_scene);
            // A tenth of a second is six frames, run before any click.
            Run(0.1f);
        }

        private static void Run(float seconds)
        {
            // Frames are counted, not timed: 3.5 s is RoundToInt(3.5 × 60) = 210 frames of 1/60 s.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++) PlayerLoop.RunFrame(1f / 60f);
        }

        /// <summary>
        /// Takes the first child with that name; First throws when none matches, which fails the
        /// test.
        /// </summary>
        private T Find<T>(string name) where T : Component => _shell.GetComponentsInChildren<T>().First(c => c.name == name);

        /// <summary>
        /// Invokes the onClick listeners directly, with no pointer or event-system input.
        /// </summary>
        private void Click(string name) => Find<Button>(name).onClick.Invoke();

        private void Train(string trackId)
        {
            Click("Training");
            Click(trackId);
            Run(3.5f); // the car rests on the grid for LaunchHoldSeconds
            Keyboard.current.SetKey("w", true);
            // Three seconds of throttle give the speed that the HUD range check reads.
            Run(3f);
        }

        [Fact]
        public void TrainingDrivesOnTheChosenTrackWithTheHudThenPausesResetsAndLeavesToHome()
        {
            Train("mimelin_oval");
            VehicleController car = _scene.Director.ActiveVehicle;

            Assert.Equal(Page.Playing, _shell.Current);
            Assert.Equal("mimelin_oval", _scene.Director.ActiveTrack.Id);
            // The speed text starts with an integer followed by a space; 20 to 200 shows the car
            // moved under throttle.
            Assert.InRange(int.Parse(Find<Text>("Speed").text.Split(' ')[0]), 20, 200);
            // The gear label is one-based with an ordinal mark: gear index 2 shows "3ª".
            Assert.Equal($"{car.State.CurrentGear + 1}ª", Find<Text>("Gear").text);

            Click("PauseButton");
            Assert.Equal(Page.Paused, _shell.Current);
            Click("Reset");
            Assert.Equal(Page.Playing, _shell.Current);
            // Reset from the pause page must bring the car nearly to rest, with a speed under 0.5.
            Assert.True(car.State.LinearVelocity.magnitude < 0.5f);

            Click("PauseButton");
            Click("Leave");
            Assert.Equal(Page.Home, _shell.Current);
            Assert.False(_scene.Director.IsTraining);
            // Leaving training puts the director back on the arena.
            Assert.Equal(TrackCatalog.ArenaId, _scene.Director.ActiveTrack.Id);
        }

        [Fact]
        public void AGarageSetupSurvivesAPlayerPrefsReloadAndIsTheCarThatDrives()
        {
            Click("Tuning");
            // Next steps to the following car, which the reload check later expects to be Japan.
            Click("Next");
            Click("Tuning");
            // Gearbox at 0 gives a final drive above the Japan preset's, as the last assertion
            // checks.
            Find<Slider>("Gearbox").value = 0f;
            Click("Close");
            Click("Back");
            float finalDrive = _shell.BuildTunedCar().FinalDriveRatio;

            // PlayerPrefs is re-read and Load rebuilds the scene and shell, so the setup must come
            // back from storage.
            PlayerPrefs.Reload();
            Load();
            Click("Tuning");
            Assert.Equal("Japan", Find<Text>("Car").text);
            Click("Back");
            Train(TrackCatalog.ArenaId);

            Assert.Equal(VehiclePresets.JapanId, _scene.Director.ActiveDefinition.Id);
            Assert.Equal(finalDrive, _scene.Director.ActiveDefinition.FinalDriveRatio);
            Assert.True(finalDrive > VehiclePresets.CreateInstance(VehiclePresets.Japan).FinalDriveRatio);
        }

        [Fact]
        public void TheAngleKitSetToFactoryStaysSoWhenTheNextSliderMoves()
        {
            Click("Tuning");
            Click("Tuning");
            Slider kit = Find<Slider>("FrontEnd");
            kit.value = 0f; // the drift default has the kit at its maximum
            // The kit must stay at factory after this second slider moves: no front track
            // increase, steering angle equal to the factory angle, and the label reading FÁBRICA.
            Find<Slider>("Gearbox").value = 0f;
            Click("Close");

            VehicleDefinition car = _shell.BuildTunedCar();
            Assert.Equal(0f, car.FrontTrackIncrease);
            Assert.Equal(car.FactorySteeringAngleDegrees, car.MaximumSteeringAngleDegrees);
            Assert.Equal("FÁBRICA", kit.transform.parent.Find("Value").GetComponent<Text>().text);
        }

        [Fact]
        public void ControlsReachTheInputReaderAndTheAssistCountersteersASlide()
        {
            Click("ControlSettings");
            // Assist at 2 must read back as Strong and Steering at 1 as Analog from the scene's
            // input reader.
            Find<Slider>("Assist").value = 2f;
            Click("Advanced");
            Find<Slider>("Steering").value = 1f;
            Click("Back");

            Assert.Equal(SteeringControlMode.Analog, _scene.InputReader.SteeringMode);
            Assert.Equal(SteeringAssistLevel.Strong, _scene.InputReader.SteeringSettings.Level);

            _shell.TuningStore.SelectedCarId = VehiclePresets.JapanId; // rear-wheel drive: it slides
            Train(TrackCatalog.ArenaId);
            Keyboard.current.SetKey("d", true);
            Run(1f);
            // Holding d while the car slides must make the assist steer the other way, a delta
            // below −0.1.
            Assert.True(_scene.Director.SteeringAssistDelta < -0.1f, $"assist {_scene.Director.SteeringAssistDelta}");
        }

        [Fact]
        public void TheDynoRunsTheGarageCarToItsTopSpeed()
        {
            Click("Tuning");
            Click("Next"); // on the dyno the Fureca at its drift camber slides off its wheels (README)
            Click("Dyno");
            Assert.Equal(Page.Dyno, _shell.Current);

            Text readout = Find<Text>("Readout");
            // Polls up to 60 simulated seconds, one second at a time, for the readout to start
            // with "máxima".
            for (int s = 0; s < 60 && !readout.text.StartsWith("máxima"); s++) Run(1f);
            Assert.StartsWith("máxima", readout.text);
        }

        [Fact]
        public void ReadinessPicksThePageAndOnlyStartingShowsTheCountdown()
        {
            _shell.Show(Page.Lobby);
            _shell.ApplyReadiness(MultiplayerSession.MatchReadiness.LoadingArena);
            Assert.Equal(Page.Connecting, _shell.Current);
            _shell.ApplyReadiness(MultiplayerSession.MatchReadiness.Starting);
            Assert.Equal(Page.Playing, _shell.Current);
            Assert.True(_shell.Countdown.IsVisible);
            _shell.ApplyReadiness(MultiplayerSession.MatchReadiness.Ready);
            Assert.False(_shell.Countdown.IsVisible);
            _shell.ApplyReadiness(MultiplayerSession.MatchReadiness.WaitingForPlayers);
            Assert.Equal(Page.Lobby, _shell.Current);
        }

        [Fact]
        public void TheRoomsPageShowsWhyItWasRefused()
        {
            Click("Multiplayer");
            Text status = Find<Text>("Status");
            var clock = Stopwatch.StartNew();
            // Wall-clock time is slept between frames so the directory request can fail, capped at
            // 10 s of real time.
            while (!status.text.StartsWith("Could not reach the server") && clock.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(10);
                Run(1f / 60f);
            }
            Assert.StartsWith("Could not reach the server", status.text);

            // "?" does not normalize to a join code, so Join shows the invalid-code message
            // without a frame being run.
            Find<InputField>("JoinCode").text = "?";
            Click("Join");
            Assert.Equal("Esse código não é válido.", status.text);
        }
    }
}
