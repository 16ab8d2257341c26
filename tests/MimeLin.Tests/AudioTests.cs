/*
 * Checks the engine-audio path. Each preset car must have an entry in the bank registry. Built and
 * given a VehicleAudioSynth bound to its controller, it must have an engine, a bank and at least
 * one active voice after one frame. Separately, the bank blend must pick the two samples around an
 * RPM with weights summing to one, or a single sample past either end. PlayerLoop is reset before
 * and after the preset loop so the cars built here stop running once the test ends.
 */
using MimeLin.Audio;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using Xunit;

namespace MimeLin.Tests
{
    public class AudioTests
    {
        [Fact]
        public void EveryPresetCarGetsAnEngineVoiceFromItsBank()
        {
            PlayerLoop.Reset();
            try
            {
                foreach (string id in VehiclePresets.OrderedIds)
                {
                    Assert.True(EngineCadastro.HasEntry(id), id);
                    var car = PrototypeVehicleFactory.Build(VehiclePresets.CreateInstance(VehiclePresets.ById(id)), Vector3.zero, Quaternion.identity);
                    // As PrototypeDirector binds the voice.
                    var voice = car.Root.AddComponent<VehicleAudioSynth>();
                    voice.Bind(car.Controller, id);
                    // One 0.02 s frame lets the synth's update run; the engine, bank and voice
                    // count are asserted only after it.
                    PlayerLoop.RunFrame(0.02f);
                    Assert.NotNull(voice.Engine);
                    Assert.NotNull(voice.AudioBank);
                    Assert.True(car.Root.GetComponentInChildren<EngineAudioRenderer>().ActiveVoiceCount > 0, id);
                }
            }
            finally
            {
                PlayerLoop.Reset();
            }
        }

        [Fact]
        public void BlendCrossfadesTheTwoBracketingSamplesAndClampsAtTheEnds()
        {
            var bank = ScriptableObject.CreateInstance<EngineAudioBank>();
            bank.Rpms = new[] { 1000f, 4000f, 7000f };

            // 5000 rpm lies between sample 1 (4000) and sample 2 (7000), so the upper weight is
            // (5000 − 4000) / (7000 − 4000) = 1/3, leaving 2/3 on sample 1.
            EngineAudioBlend between = EngineAudioBankInterpolation.Evaluate(bank, 5000f, 0.5f);
            Assert.Equal(2, between.Count);
            Assert.Equal(1, between[0].SampleIndex);
            Assert.Equal(2, between[1].SampleIndex);
            Assert.Equal(1f / 3f, between[1].Weight, 4);
            Assert.Equal(1f, between[0].Weight + between[1].Weight, 5);

            // Past the last sample (9000 > 7000) the blend holds one entry, sample 2, at full
            // weight; below the first (500 < 1000) it picks sample 0.
            EngineAudioBlend above = EngineAudioBankInterpolation.Evaluate(bank, 9000f, 1f);
            Assert.Equal(1, above.Count);
            Assert.Equal(2, above[0].SampleIndex);
            Assert.Equal(1f, above[0].Weight);
            Assert.Equal(0, EngineAudioBankInterpolation.Evaluate(bank, 500f, 0f)[0].SampleIndex);
        }
    }
}
