/*
 * Builds a settings panel whose sliders read and write the static ControlPreferences store. Each
 * slider change turns the slider position into a preference value and stores it. The whole panel
 * then re-reads the stored preferences back into every slider and label, so the screen shows what
 * was stored, not what was dragged. The _suppress flag keeps those programmatic writes from
 * looping back into the change handlers. The Advanced button shows or hides seven rows, and
 * Refresh runs on construction, on Open and whenever the screen is made visible.
 */
using System;
using MimeLin.Core;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// The committed control model, configurable per device. A value picked here
    /// takes effect the next time a race starts; nothing is rebuilt live and the
    /// match behind the menu keeps flowing.
    /// </summary>
    public sealed class ControlsScreen : MenuScreen
    {
        /// <summary>
        /// Two-position sliders: 0 means digital steering or simple throttle, and 1 means analog.
        /// Each has a companion Text that describes the chosen mode.
        /// </summary>
        private readonly Slider _steering;
        private readonly Slider _throttle;
        private readonly Text _steeringDetail;
        private readonly Text _throttleDetail;

        /// <summary>
        /// _assist and _traction are three-step sliders (0, 1, 2) cast straight to level enums. The
        /// other five sliders hold a normalised 0..1 position that OnAssistChanged maps into a
        /// range.
        /// </summary>
        private readonly Slider _assist;
        private readonly Slider _traction;
        private readonly Text _tractionValue;
        private readonly Slider _gamma;
        private readonly Slider _steerSpeed;
        private readonly Slider _speedSensitivity;
        private readonly Slider _targetSlip;
        private readonly Slider _countersteer;
        /// <summary>
        /// Readout labels beside each slider, rewritten by RefreshAssist from the stored settings.
        /// </summary>
        private readonly Text _assistValue;
        private readonly Text _gammaValue;
        private readonly Text _steerSpeedValue;
        private readonly Text _speedSensitivityValue;
        private readonly Text _targetSlipValue;
        private readonly Text _countersteerValue;

        /// <summary>
        /// Row objects hidden until Advanced is opened. The assist and traction rows are not in it,
        /// so they are always visible.
        /// </summary>
        private readonly GameObject[] _advancedRows;
        private bool _advancedOpen;
        /// <summary>
        /// Set while Refresh and RefreshAssist assign slider values. Assigning Slider.value fires
        /// onValueChanged, and without this guard each assignment would rebuild the preferences
        /// from sliders that are only half updated.
        /// </summary>
        private bool _suppress;

        public event Action BackRequested;

        public ControlsScreen(Transform parent) : base(parent, "ControlsScreen")
        {
            MenuWidgets.Scrim(Root, "Dim", new Color(0.02f, 0.02f, 0.03f, 0.92f));
            var body = Column(Root, "Rows", proportionalHeight: 0.5f, maxHeight: 620f);

            MenuWidgets.Label(body.transform, "Title", "Controles", 26,
                    HudTheme.TextPrimary, TextAnchor.LowerCenter)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
            MenuWidgets.Label(body.transform, "Caption", "Vale para todos os carros", 18,
                    HudTheme.TextSecondary)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;

            var assists = MenuWidgets.ScrollList(body.transform, "Assists");
            // The scroll list's LayoutElement sits on the parent of the returned transform. A
            // minimum height of 304 with flexible height 1 lets the list take spare column space
            // but never shrink below 304.
            var assistList = assists.parent.GetComponent<LayoutElement>();
            assistList.minHeight = 304f;
            assistList.flexibleHeight = 1f;

            _assist = MenuWidgets.ControlRow(assists, "Assist", "Assistente de direção", "LIVRE", "FORTE",
                out _assistValue);
            // Whole numbers with a maximum of 2 leave three positions, which line up with the
            // level enum casts in the handlers.
            _assist.wholeNumbers = true;
            _assist.maxValue = 2f;

            _traction = MenuWidgets.ControlRow(assists, "Traction", "Assistente de tração", "LIVRE", "FORTE",
                out _tractionValue);
            _traction.wholeNumbers = true;
            _traction.maxValue = 2f;
            // Traction has its own handler because it is stored apart from the steering settings.
            // A traction change therefore never rebuilds SteeringAssist.Settings.
            _traction.onValueChanged.AddListener(_ => OnTractionChanged());

            _steering = MenuWidgets.ControlRow(assists, "Steering", "Comando da direção", "DIGITAL", "ANALÓGICA",
                out _steeringDetail);
            _steering.wholeNumbers = true;
            // The top position is the Analog enum value, while OnModeChanged only checks whether
            // the slider is at 0.5 or above.
            _steering.maxValue = (float)SteeringControlMode.Analog;
            _steering.onValueChanged.AddListener(_ => OnModeChanged());

            _throttle = MenuWidgets.ControlRow(assists, "Throttle", "Comando do acelerador", "SIMPLES", "ANALÓGICO",
                out _throttleDetail);
            _throttle.wholeNumbers = true;
            _throttle.maxValue = (float)ThrottleControlMode.Analog;
            _throttle.onValueChanged.AddListener(_ => OnModeChanged());

            // Power users only. Each row stores a normalised 0..1 and maps inside a
            // range that cannot produce a mushy or sluggish car even at an extreme:
            // the value is findable, the comparison is not meaningless.
            _gamma = MenuWidgets.ControlRow(assists, "Gamma", "Curva do controle (gamma)", "LINEAR", "FINA NO CENTRO",
                out _gammaValue);
            _steerSpeed = MenuWidgets.ControlRow(assists, "SteerSpeed", "Velocidade do esterço", "CALMA", "RÁPIDA",
                out _steerSpeedValue);
            _speedSensitivity = MenuWidgets.ControlRow(assists, "SpeedSensitivity", "Sensibilidade à velocidade",
                "SEM LIMITE", "ESTÁVEL", out _speedSensitivityValue);
            _targetSlip = MenuWidgets.ControlRow(assists, "TargetSlip", "Alvo de deriva", "CONSERVADOR", "AGRESSIVO",
                out _targetSlipValue);
            _countersteer = MenuWidgets.ControlRow(assists, "Countersteer", "Resposta do contra-esterço", "O CARRO", "VOCÊ",
                out _countersteerValue);

            // Each row is found through the slider's transform.parent, which the code takes to be
            // the row object that ControlRow built.
            _advancedRows = new[]
            {
                _steering.transform.parent.gameObject,
                _throttle.transform.parent.gameObject,
                _gamma.transform.parent.gameObject,
                _steerSpeed.transform.parent.gameObject,
                _speedSensitivity.transform.parent.gameObject,
                _targetSlip.transform.parent.gameObject,
                _countersteer.transform.parent.gameObject,
            };

            // Covers every slider that feeds SteeringAssist.Settings. Any one of them changing
            // rebuilds the whole settings value from all six.
            foreach (var slider in new[] { _assist, _gamma, _steerSpeed, _speedSensitivity, _targetSlip, _countersteer })
                slider.onValueChanged.AddListener(_ => OnAssistChanged());

            // The footer group controls and expands its children in both directions, so the three
            // buttons share the footer's width and height.
            var footer = new GameObject("Footer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            footer.transform.SetParent(body.transform, false);
            footer.AddComponent<LayoutElement>().preferredHeight = 96f;
            var row = footer.GetComponent<HorizontalLayoutGroup>();
            row.spacing = 18f;
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = true;
            row.childControlWidth = true;
            row.childControlHeight = true;

            MenuWidgets.Button(footer.transform, "Advanced", "Avançado", HudTheme.MenuControlQuiet,
                ToggleAdvanced, width: 96f, height: 18);
            MenuWidgets.Button(footer.transform, "Reset", "Restaurar padrão", HudTheme.MenuControlQuiet,
                ResetToDefaults, width: 96f, height: 18);
            MenuWidgets.Button(footer.transform, "Back", "Voltar", HudTheme.MenuControlPrimary,
                () => BackRequested?.Invoke(), width: 96f, height: 18);

            // Applying visibility first hides the advanced rows from the start, since
            // _advancedOpen begins false. Refresh then loads the current preferences.
            ApplyAdvancedVisibility();
            Refresh();
        }

        public void Open()
        {
            // Re-reads the preferences, which may have changed since the screen was built.
            Refresh();
        }

        private void ToggleAdvanced()
        {
            _advancedOpen = !_advancedOpen;
            ApplyAdvancedVisibility();
        }

        private void ApplyAdvancedVisibility()
        {
            foreach (var row in _advancedRows)
                row.SetActive(_advancedOpen);
        }

        private void ResetToDefaults()
        {
            // Only the steering settings are reset. Traction and both control modes keep their
            // stored values, and Refresh then pushes everything back into the sliders.
            ControlPreferences.Steering = SteeringAssist.Settings.Default;
            Refresh();
        }

        private void OnTractionChanged()
        {
            if (_suppress)
                return;

            // Rounding the whole-number slider gives 0, 1 or 2 for the enum cast. Only
            // RefreshAssist runs afterwards, because the control modes are untouched.
            ControlPreferences.Traction = (TractionControlLevel)Mathf.RoundToInt(_traction.value);
            RefreshAssist();
        }

        private void OnAssistChanged()
        {
            if (_suppress)
                return;

            // Worked example: gamma, steer speed and target slip all at 0.5 map to 1.6, 0.6 and
            // 0.85. Speed sensitivity and countersteer are stored as raw 0..1 values. The
            // composition and the final 0.75 are fixed and have no control in this menu.
            ControlPreferences.Steering = new SteeringAssist.Settings(
                (SteeringAssistLevel)Mathf.RoundToInt(_assist.value),
                Mathf.Lerp(1f, 2.2f, _gamma.value),
                Mathf.Lerp(0.2f, 1f, _steerSpeed.value),
                _speedSensitivity.value,
                Mathf.Lerp(0.5f, 1.2f, _targetSlip.value),
                _countersteer.value,
                SteeringComposition.Blend,
                0.75f);

            Refresh();
        }

        private void RefreshAssist()
        {
            var settings = ControlPreferences.Steering;

            // Traction is also reassigned here, so this guard covers its listener as well as the
            // steering ones.
            _suppress = true;
            _assist.value = (float)settings.Level;
            _traction.value = (float)ControlPreferences.Traction;
            // InverseLerp undoes the Lerp in OnAssistChanged, so a gamma of 1.6 returns the slider
            // to 0.5. Stored values outside a range clamp to 0 or 1.
            _gamma.value = Mathf.InverseLerp(1f, 2.2f, settings.Gamma);
            _steerSpeed.value = Mathf.InverseLerp(0.2f, 1f, settings.SteerSpeed);
            _speedSensitivity.value = settings.SpeedSensitivity;
            _targetSlip.value = Mathf.InverseLerp(0.5f, 1.2f, settings.TargetSlipAngle);
            _countersteer.value = settings.CountersteerResponse;
            _suppress = false;

            // The default arm covers the remaining level and any unlisted enum value.
            _assistValue.text = settings.Level switch
            {
                SteeringAssistLevel.Weak => "fraca · ajuda a segurar",
                SteeringAssistLevel.Strong => "forte · o carro segura o ângulo",
                _ => "livre · o volante é só seu",
            };

            _tractionValue.text = ControlPreferences.Traction switch
            {
                TractionControlLevel.Weak => "fraca · segura a patinagem, não custa tempo",
                TractionControlLevel.Strong => "forte · corta cedo, custa arrancada",
                _ => "livre · o pedal é só seu",
            };

            // A gamma up to 1.05 reads as "linear". For example, slider 0 gives 1.0, shown as
            // "linear", and slider 0.5 gives "1.60".
            _gammaValue.text = settings.Gamma <= 1.05f
                ? "linear"
                : $"{settings.Gamma:F2}";
            // The second figure is 0.55 divided by the steer speed. For example, 0.6 shows "60% ·
            // batente em 0.92 s", 0.2 gives 2.75 s and 1 gives 0.55 s.
            _steerSpeedValue.text = $"{settings.SteerSpeed * 100f:F0}% · batente em {0.55f / settings.SteerSpeed:F2} s";
            // Below 0.02 the row reads "sem limite". For example, 0.4 shows "40% a 144 km/h".
            _speedSensitivityValue.text = settings.SpeedSensitivity < 0.02f
                ? "sem limite"
                : $"{settings.SpeedSensitivity * 100f:F0}% a {144f:F0} km/h";
            _targetSlipValue.text = $"{settings.TargetSlipAngle * 100f:F0}% do vetor";
            _countersteerValue.text = $"{settings.CountersteerResponse * 100f:F0}% do batente";
        }

        private void OnModeChanged()
        {
            if (_suppress)
                return;

            // Both modes are rewritten from both sliders, whichever one moved. A position of 0
            // maps to digital or simple, and 1 or more maps to analog.
            ControlPreferences.SteeringMode = _steering.value >= 0.5f ? SteeringControlMode.Analog : SteeringControlMode.Digital;
            ControlPreferences.ThrottleMode = _throttle.value >= 0.5f ? ThrottleControlMode.Analog : ThrottleControlMode.Simple;
            Refresh();
        }

        private void Refresh()
        {
            bool analogSteering = ControlPreferences.SteeringMode == SteeringControlMode.Analog;
            bool analogThrottle = ControlPreferences.ThrottleMode == ThrottleControlMode.Analog;

            _suppress = true;
            // Mode sliders are put at exactly 0 or 1 from the stored modes, so a drag always
            // settles on a stored position.
            _steering.value = analogSteering ? 1f : 0f;
            _throttle.value = analogThrottle ? 1f : 0f;
            _suppress = false;

            _steeringDetail.text = analogSteering ? "área sob o polegar" : "toques somam esterço";
            _throttleDetail.text = analogThrottle ? "toque pede tudo, arraste alivia" : "pisado é tudo, solto é nada";

            // RefreshAssist handles the remaining rows, so one Refresh call updates the whole
            // panel.
            RefreshAssist();
        }

        public override void SetVisible(bool visible)
        {
            // Refreshing before the base call means the screen already shows current preferences
            // when it appears.
            if (visible)
                Refresh();

            base.SetVisible(visible);
        }
    }
}
