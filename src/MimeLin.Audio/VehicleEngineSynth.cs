using System;
using MimeLin.Vehicle;
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>
    /// Engine voice for one car. Sound comes only from a recorded bank; a car without one stays
    /// silent. Update drives the voice until PushState is first called.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleAudioSynth : MonoBehaviour
    {
        /// <summary>Volume geral desta voz, 0 a 1.</summary>
        [Tooltip("Volume geral desta voz, 0 a 1.")]
        [SerializeField, Range(0f, 1f)] private float _gain = 1f;

        private MimeLin.Vehicle.Unity.VehicleController _controller;
        private EngineEntry _entry;

        // O som do motor vem de um banco de amostras gravadas, carregado de
        // `Resources` e tocado por um `EngineAudioRenderer` filho deste objecto.
        private EngineAudioRenderer _bankRenderer;
        private string _heldBankId;
        private StartSequence _start;
        private bool _driven;
        private bool _bankStartPending;

        /// <summary>O último estado do motor publicado por esta voz; ver
        /// <see cref="PushState"/>.</summary>
        public VehicleAudioState Published { get; private set; } = VehicleAudioState.Silent;

        /// <summary>A ficha do motor que esta voz está a tocar, ou <c>null</c>.</summary>
        public EngineEntry Engine => _entry;

        /// <summary>O banco do motor que esta voz está aqui a tocar, ou <c>null</c>
        /// quando não está.</summary>
        public EngineAudioBank AudioBank =>
            _bankRenderer != null ? _bankRenderer.Bank : null;

        /// <summary>Se a sequência de arranque do motor está a decorrer.</summary>
        public bool Igniting => _start.Running;

        /// <summary>
        /// Liga esta voz ao carro e ao motor que ele tem, e aqui basta-lhe o id em
        /// <paramref name="carId"/>.
        /// </summary>
        public void Bind(MimeLin.Vehicle.Unity.VehicleController controller, string carId,
                         float spatialBlend = 0.25f)
        {
            _controller = controller;
            _driven = false;
            _entry = EngineCadastro.For(carId);
            BindBank(_entry, spatialBlend);
        }

        /// <summary>
        /// Publica o estado que o motor tem neste instante e toca-o; a partir daí
        /// <see cref="Update"/> deixa de o fazer.
        /// </summary>
        public void PushState(in VehicleAudioState state, float deltaSeconds)
        {
            _driven = true;
            Published = state;
            if (_bankRenderer != null)
                _bankRenderer.Step(state.Rpm, state.EngineLoad, state.Limiter,
                                   _gain, deltaSeconds);
        }

        /// <summary>Inicia a sequência de arranque, entre o ralenti e a linha
        /// vermelha da definição do carro.</summary>
        public void Ignite()
        {
            var def = _controller != null ? _controller.Definition : null;
            // Without a definition, the start sequence runs from 800 to 7000 rpm.
            _start.Begin(def != null ? def.IdleRpm : 800f,
                         def != null ? def.RedlineRpm : 7000f);
            // The start sound plays on the next Update, and only if a renderer existed at
            // ignition.
            _bankStartPending = _bankRenderer != null;
        }

        private void Update()
        {
            // Once PushState has run, _driven stays true until the next Bind, so an external
            // driver fully replaces telemetry from here on.
            if (_driven) return;

            // Sem carro ou sem banco, o motor fica mudo. Enquanto a sequência de
            // arranque corre, é ela que dá a rotação e a carga.
            if (_controller == null || _bankRenderer == null) return;
            var tel = _controller.LastTelemetry;
            var def = _controller.Definition;
            var state = VehicleAudioState.Of(in tel, def, _controller.State.ForwardSpeed);
            _start.Step(Time.deltaTime);
            float withStart = _start.Running ? _start.Rpm : state.Rpm;
            float loadNow = _start.Running ? _start.Load : state.EngineLoad;
            // Published carries the telemetry state even while the start sequence overrides the
            // rpm and load that are heard.
            Published = state;

            // O estalo de arranque pronuncia-se uma vez, no instante em que a
            // sequência dispara.
            if (_bankStartPending)
            {
                _bankStartPending = false;
                _bankRenderer.PlayStart();
            }

            _bankRenderer.Step(withStart, loadNow, state.Limiter, _gain, Time.deltaTime);
        }

        private void BindBank(EngineEntry entry, float spatialBlend)
        {
            if (_bankRenderer != null)
            {
                // Destroy is deferred to the end of the frame; clearing the field right away keeps
                // AudioBank and Update from using the renderer.
                Destroy(_bankRenderer.gameObject);
                _bankRenderer = null;
            }
            // The old bank is released before a new one is acquired, so rebinding to the same id
            // never holds it twice.
            ReleaseBank();
            if (entry == null || string.IsNullOrEmpty(entry.AudioBankId))
            {
                // Um carro sem banco não tem som: fica mudo.
                Debug.LogWarning("[audio-bank] o carro '" + (entry?.CarId ?? "?")
                    + "' não tem banco associado e fica mudo. Desde que a síntese foi removida, um carro sem banco não tem som.");
                return;
            }

            EngineAudioBank bank = EngineBankCache.Acquire(entry.AudioBankId);
            if (bank == null)
            {
                Debug.LogWarning("[audio-bank] banco '" + entry.AudioBankId
                    + "' não encontrado em Resources; o carro '" + entry.CarId
                    + "' fica mudo. O importador chegou a correr?");
                return;
            }

            // The id is stored before the renderer's Bind so the failure path below can release
            // it. Each successful Acquire is matched by one Release through _heldBankId.
            _heldBankId = entry.AudioBankId;
            var go = new GameObject("EngineAudioBankRenderer");
            // Passing false places the renderer at the car's own position, not at the world
            // origin.
            go.transform.SetParent(transform, false);
            _bankRenderer = go.AddComponent<EngineAudioRenderer>();
            _bankRenderer.Bind(bank, spatialBlend, entry.PitchTrim, entry.CutoffHz,
                               entry.ExhaustGain);
            // A renderer that is not ready is undone completely, so the cache hold is not kept for
            // a silent car.
            if (!_bankRenderer.Ready)
            {
                Destroy(go);
                _bankRenderer = null;
                ReleaseBank();
                return;
            }

            Debug.Log("[audio-bank] '" + entry.CarId + "' toca o banco '" + bank.EngineId + "': "
                + string.Format("{0} amostras, {1:F0}–{2:F0} rpm, ", bank.Samples.Length, bank.IdleRpm, bank.RedlineRpm)
                + string.Format("tom {0:F3}, corte {1:F0} Hz, ", entry.PitchTrim, entry.CutoffHz)
                + string.Format("escape {0:F2}", entry.ExhaustGain));
        }

        private void OnDestroy()
        {
            if (_bankRenderer != null)
            {
                Destroy(_bankRenderer.gameObject);
                _bankRenderer = null;
            }
            ReleaseBank();
        }

        private void ReleaseBank()
        {
            // Clearing the id makes repeated calls harmless.
            if (string.IsNullOrEmpty(_heldBankId)) return;
            EngineBankCache.Release(_heldBankId);
            _heldBankId = null;
        }
    }
}
