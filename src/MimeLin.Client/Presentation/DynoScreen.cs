/*
 * Runs a DynoSession for the chosen car and shows its progress. Open creates a fresh session, or
 * none without a car. Tick adds frame time to an accumulator, advances the session in fixed steps,
 * then Draw rewrites the readout and the list of gear changes. Once the session reports
 * ReachedLimit, Tick neither steps nor redraws, so the last drawn screen keeps the final top
 * speed.
 */
using System;
using System.Text;
using MimeLin.Simulation.Dyno;
using MimeLin.UI;
using MimeLin.Vehicle.Config;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The dyno: the garage's car pulls flat out on the rollers until it has
    /// held its limiter in top gear, showing the gear changes and the top speed.
    /// </summary>
    public sealed class DynoScreen : MenuScreen
    {
        private readonly Text _title;
        private readonly Text _readout;
        private readonly Text _shifts;
        private readonly StringBuilder _builder = new StringBuilder(256);
        /// <summary>
        /// Null when Open had no definition. Tick then does nothing, and Draw shows the no-car
        /// message.
        /// </summary>
        private DynoSession _run;
        /// <summary>
        /// Frame time not yet spent on a whole dyno step, carried from one Tick to the next.
        /// </summary>
        private float _pending;

        public event Action BackRequested;

        public DynoScreen(Transform parent) : base(parent, "DynoScreen")
        {
            MenuWidgets.Scrim(Root, "Dim", new Color(0.02f, 0.02f, 0.03f, 0.92f));
            var body = Column(Root, "Dyno", 0.8f, 620f);
            _title = MenuWidgets.Label(body, "Title", "Dyno", 26, HudTheme.TextPrimary);
            _title.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
            _readout = MenuWidgets.Label(body, "Readout", string.Empty, 26, HudTheme.TextPrimary);
            _readout.gameObject.AddComponent<LayoutElement>().preferredHeight = 96f;
            _shifts = MenuWidgets.Label(body, "Shifts", string.Empty, 18, HudTheme.TextSecondary,
                TextAnchor.UpperLeft);
            _shifts.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            MenuWidgets.Button(body, "Back", "Voltar", HudTheme.MenuControlPrimary,
                () => BackRequested?.Invoke(), 104f, 26);
        }

        /// <summary>Starts a fresh run of <paramref name="definition"/>.</summary>
        public void Open(VehicleDefinition definition)
        {
            _run = definition != null ? new DynoSession(definition) : null;
            // Leftover time from a previous run is dropped, so the new run starts from zero.
            _pending = 0f;
            _title.text = definition != null ? "Dyno · " + definition.DisplayName : "Dyno";
            Draw();
        }

        /// <summary>Runs the dyno's fixed steps that fit in <paramref name="deltaSeconds"/>.</summary>
        public void Tick(float deltaSeconds)
        {
            if (_run == null || _run.ReachedLimit) return;
            _pending += deltaSeconds;
            // Each pass spends one StepSeconds. If StepSeconds were 0.01 and 0.025 s were pending,
            // two steps would run and 0.005 s would carry over. The loop also stops as soon as the
            // limit is reached.
            while (_pending >= DynoSession.StepSeconds && !_run.ReachedLimit)
            {
                _run.Step(1f);
                _pending -= DynoSession.StepSeconds;
            }

            Draw();
        }

        private void Draw()
        {
            if (_run == null)
            {
                _readout.text = "Sem carro.";
                _shifts.text = string.Empty;
                return;
            }

            // Gear is zero-based, hence the +1 for display. Once the limit is reached, the readout
            // switches from live values to the top speed and the time taken.
            _readout.text = _run.ReachedLimit
                ? $"máxima {_run.SpeedKmh:F0} km/h em {_run.SecondsToLimit:F1} s\n{_run.EngineRpm:F0} rpm na {_run.Gear + 1}ª"
                : $"{_run.SpeedKmh:F0} km/h   {_run.EngineRpm:F0} rpm   {_run.Gear + 1}ª\n{_run.ElapsedSeconds:F1} s";

            _builder.Clear();
            foreach (DynoShift shift in _run.Shifts)
            {
                _builder.Append(shift.Label).Append("  a ").Append(shift.SpeedKmh.ToString("F0")).Append(" km/h  ")
                    .Append(shift.RpmBefore.ToString("F0")).Append(" → ").Append(shift.RpmAfter.ToString("F0"))
                    .Append(" rpm\n");
            }

            _shifts.text = _builder.ToString();
        }
    }
}
