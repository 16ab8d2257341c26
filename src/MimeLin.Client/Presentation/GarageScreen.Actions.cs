/*
 * Runs the garage screen and its tuning popup. The stage image, stat bars, car picker and the two
 * footers are built here. Open or Step pick a car, and Load resolves that car's tuning profile
 * from the store. Bind pushes the profile into the sliders while _suppress is set. Slider events
 * flow back through OnChanged, OnGearTrim or OnFrontEnd, which rewrite _profile and call Refresh.
 * Refresh rebuilds the _preview definition, rewrites every readout and re-poses the car on the
 * stage. Commit saves _profile before the car changes, when the popup opens or closes, and when
 * the screen leaves.
 */
using MimeLin.Core;
using MimeLin.UI;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Suspension;
using MimeLin.Vehicle.Simulation.Tire;
using MimeLin.Vehicle.Tuning;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation;

public sealed partial class GarageScreen
{
    /// <summary>Aplica o nível do kit de ângulo ao perfil do carro marcado.</summary>
    private void OnFrontEnd()
    {
        // Without a profile or any cars there is nothing to apply the kit to, so the slider move
        // is ignored.
        if (_profile is null || _archetypes is null || _archetypes.Length == 0) return;
        // The kit rewrites several profile fields at once, so Bind runs next to move the other
        // sliders to match, and Refresh then rebuilds the preview from the result.
        FrontEndKit.ApplyTo(_profile, _archetypes[_index], _frontEnd.value);
        Bind();
        Refresh();
    }

    // ------------------------------------------------------------------- popup

    /// <summary>O palco: a imagem do carro renderizado, que gira ao arrastar.</summary>
    private void BuildStage(RectTransform pane)
    {
        // The image fills the whole stage pane: anchors span 0 to 1 and both offsets are zero.
        var image = new GameObject("Car", typeof(RectTransform), typeof(RawImage));
        image.transform.SetParent(pane, false);
        var rect = (RectTransform)image.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        _carImage = image.GetComponent<RawImage>();

        // Arraste qualquer ponto do carro para girar.
        _carImage.raycastTarget = true;
        // The drag component is handed the stage, which may be null when the screen was built
        // without one.
        var orbit = image.AddComponent<ShowroomOrbitDrag>();
        orbit.Stage = _stage;

        // The image starts fully transparent, so nothing shows until a stage texture exists;
        // ShowOnStage assigns the texture and turns it white once the stage has one.
        _carImage.color = new Color(1f, 1f, 1f, 0f);

        if (_stage?.Texture != null)
        {
            _carImage.texture = _stage.Texture;
            _carImage.color = Color.white;
        }
    }

    private Image[] BuildStatBars(Transform parent)
    {
        var bars = new GameObject("Stats", typeof(RectTransform), typeof(VerticalLayoutGroup));
        bars.transform.SetParent(parent, false);
        // The block's height follows the row count: five names at 28 each plus 4 gives 144.
        bars.AddComponent<LayoutElement>().preferredHeight = StatNames.Length * StatRowHeight + 4f;

        var layout = bars.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 2f;
        layout.padding = new RectOffset(8, 8, 0, 4);
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var fills = new Image[StatNames.Length];
        for (int i = 0; i < StatNames.Length; i++)
        {
            var row = new GameObject(StatNames[i], typeof(RectTransform), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(bars.transform, false);
            row.AddComponent<LayoutElement>().preferredHeight = 26f;

            var group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = true;

            // Largura fixa: o nome não disputa espaço com a barra.
            var label = MenuWidgets.Label(row.transform, "Name", StatNames[i], StatFontSize, HudTheme.TextPrimary, TextAnchor.MiddleLeft);
            var labelSizing = label.gameObject.AddComponent<LayoutElement>();
            labelSizing.preferredWidth = 68f;
            labelSizing.minWidth = 56f;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            var track = new GameObject("BarTrack", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(row.transform, false);
            track.GetComponent<Image>().color = HudTheme.MenuControlQuiet;
            track.AddComponent<LayoutElement>().flexibleWidth = 1f;

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(track.transform, false);
            var fillRect = (RectTransform)fill.transform;
            fillRect.anchorMin = Vector2.zero;
            // An anchorMax x of 0 gives the fill zero width; PaintStats later widens it by moving
            // anchorMax.x.
            fillRect.anchorMax = new Vector2(0f, 1f);
            // Pivô à esquerda: a barra cresce pra direita.
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            // The fills keep the order of StatNames, and PaintStats relies on that order to match
            // each value to its bar.
            fills[i] = fill.GetComponent<Image>();
            fills[i].color = HudTheme.TextPrimary;
        }

        return fills;
    }

    /// <summary>Pinta as cinco barras na escala de leitura, na cor do carro.</summary>
    private void PaintStats(VehicleDefinition archetype)
    {
        if (_stats is null || archetype == null) return;

        VehicleStats s = VehicleStats.Of(archetype);
        // This order must match StatNames: acceleration, top speed, cornering, paint, loose.
        float[] bars =
        {
            s.AccelerationBar, s.TopSpeedBar,
            s.CorneringBar, s.PaintBar,
            s.LooseBar
        };

        // Both lengths bound the loop, so a mismatch in counts never indexes past either array.
        for (int i = 0; i < _stats.Length && i < bars.Length; i++)
        {
            var fillRect = (RectTransform)_stats[i].transform;

            // Bar values are read on a 0 to 10 scale. For example, 7.5 gives an anchorMax.x of
            // 0.75, so the fill covers three quarters of the track. Values above 10 clamp to a
            // full bar, and negative values clamp to an empty one. Offsets are zeroed so the fill
            // matches its anchors exactly.
            fillRect.anchorMax = new Vector2(Mathf.Clamp01(bars[i] / 10f), 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;

            _stats[i].color = archetype.BodyColor;
        }
    }

    /// <summary>O seletor de carro: setas de anterior e próximo em volta do nome.</summary>
    private Text BuildCarPicker(Transform parent)
    {
        var row = new GameObject("Picker", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(parent, false);
        row.AddComponent<LayoutElement>().preferredHeight = 96f;

        var layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 18f;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = true;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;

        // The arrows get a fixed preferred width of 96, and the name label takes the remaining
        // width through flexibleWidth 1.
        MenuWidgets.Button(row.transform, "Previous", "◀", HudTheme.MenuControlQuiet, () => Step(-1), 96f, 18)
            .gameObject.AddComponent<LayoutElement>().preferredWidth = 96f;

        Text label = MenuWidgets.Label(row.transform, "Car", "—", 26, HudTheme.TextPrimary, TextAnchor.MiddleCenter);
        label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

        MenuWidgets.Button(row.transform, "Next", "▶", HudTheme.MenuControlQuiet, () => Step(1), 96f, 18)
            .gameObject.AddComponent<LayoutElement>().preferredWidth = 96f;

        return label;
    }

    private void BuildFooter(Transform parent)
    {
        var row = new GameObject("Footer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(parent, false);
        row.AddComponent<LayoutElement>().preferredHeight = 96f;

        var layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 18f;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = true;
        layout.childControlWidth = true;
        layout.childControlHeight = true;

        MenuWidgets.Button(row.transform, "Tuning", "Tuning", HudTheme.MenuControlPrimary, OpenTuning, 96f, 18);
        // Dyno and Back save the profile before raising their event, so whoever handles the event
        // reads the stored setup; with no subscriber the click only commits.
        MenuWidgets.Button(row.transform, "Dyno", "Dyno", HudTheme.MenuControlQuiet, () => { Commit(); DynoRequested?.Invoke(); }, 96f, 18);
        MenuWidgets.Button(row.transform, "Back", "Voltar", HudTheme.MenuControlQuiet, () => { Commit(); BackRequested?.Invoke(); }, 96f, 18);
    }

    private void BuildPopupFooter(Transform parent)
    {
        var row = new GameObject("PopupFooter", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(parent, false);
        row.AddComponent<LayoutElement>().preferredHeight = 96f;

        var layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 18f;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = true;
        layout.childControlWidth = true;
        layout.childControlHeight = true;

        MenuWidgets.Button(row.transform, "Advanced", "Avançado", HudTheme.MenuControlQuiet, ToggleAdvanced, 96f, 18);
        MenuWidgets.Button(row.transform, "Reset", "Restaurar padrão", HudTheme.MenuControlQuiet, ResetToStock, 96f, 18);
        MenuWidgets.Button(row.transform, "Close", "Fechar", HudTheme.MenuControlPrimary, CloseTuning, 96f, 18);
    }

    // -------------------------------------------------------------- life-cycle

    public void OpenTuning()
    {
        // The setup is saved before the popup appears as well as when it closes.
        Commit();
        _popup?.SetActive(true);
    }

    public void CloseTuning()
    {
        Commit();
        _popup?.SetActive(false);
    }

    /// <summary>
    /// False before the popup exists, and false whenever it is inactive.
    /// </summary>
    public bool TuningOpen => _popup != null && _popup.activeSelf;

    public void Open()
    {
        // The screen looks for the store's selected car id among the archetypes. It falls back to
        // the first car when there is no store or no match, and then loads that car.
        if (_archetypes.Length == 0) return;

        string selected = _store?.SelectedCarId;
        _index = 0;
        for (int i = 0; i < _archetypes.Length; i++)
        {
            if (_archetypes[i].Id == selected) { _index = i; break; }
        }

        Load();
    }

    private void Step(int direction)
    {
        if (_archetypes.Length == 0) return;
        // The outgoing car's profile is saved before _index moves, because Load replaces _profile.
        Commit();
        // Mathf.Repeat wraps the index both ways. With 4 cars, stepping back from 0 gives
        // Repeat(-1, 4) = 3, and stepping forward from 3 gives 0.
        _index = (int)Mathf.Repeat(_index + direction, _archetypes.Length);
        if (_store is not null) _store.SelectedCarId = _archetypes[_index].Id;
        Load();
    }

    private void Load()
    {
        var archetype = _archetypes[_index];
        // _profile becomes the editable setup for this car; every slider handler writes into this
        // object.
        _profile = CarTuning.Resolve(_store, archetype);

        if (_store is not null) _store.SelectedCarId = archetype.Id;

        Bind();
        _carName.text = archetype.DisplayName;
        PaintStats(archetype);
        Refresh();
    }

    /// <summary>Põe os sliders e o nível do kit onde o perfil está.</summary>
    private void Bind()
    {
        var archetype = _archetypes[_index];
        // Setting a slider's value fires onValueChanged. The flag makes OnChanged and OnGearTrim
        // return early, so half-bound slider values are not written back into the profile.
        _suppress = true;

        // Switch i belongs to CarUpgrades.All[i]; OnChanged and RefreshUpgrades use the same index
        // pairing.
        for (int i = 0; i < _upgradeSwitches.Length; i++)
        {
            string id = CarUpgrades.All[i].Id;
            _upgradeSwitches[i].value = _profile.HasUpgrade(id) ? 1f : 0f;
        }

        // Each InverseLerp maps a physical range onto the 0 to 1 slider and clamps at the ends.
        // Track 0.04 gives 0.5, camber -3 gives 0.5 on a reversed range, and caster 7.5 gives 0.5.
        _track.value = Mathf.InverseLerp(0f, 0.08f, _profile.FrontTrackIncrease);
        _camber.value = Mathf.InverseLerp(0f, -6f, _profile.FrontCamber);
        _caster.value = Mathf.InverseLerp(3f, 12f, _profile.FrontCaster);

        // Final drive is shown relative to this car's stock ratio within ±30%, then inverted so
        // the right end is the numerically lower ratio. Stock 4.0 with profile 3.4 gives a ratio
        // of 0.85, which normalises to 0.25, so the slider sits at 0.75.
        _finalDrive.value = 1f - Normalise(_profile.FinalDrive / _stockProfiles[_index].FinalDrive, FinalDriveRange);
        _powerband.value = Mathf.Clamp01(_profile.PowerbandBias);
        // The range is reversed: a response of 2.5 sits at the left end and 0.4 at the right.
        _throttle.value = Mathf.InverseLerp(2.5f, 0.4f, _profile.ThrottleResponse);

        // A negative level means the profile matches no kit level. The slider then stays where it
        // was and the label reads custom. Otherwise 0.42, for example, shows "42 %".
        // SetValueWithoutNotify keeps OnFrontEnd from re-applying the kit.
        float adopted = FrontEndKit.LevelOf(_profile, archetype);
        _frontEnd.SetValueWithoutNotify(adopted < 0f ? _frontEnd.value : adopted);
        _frontEndValue.text = adopted < 0f
            ? "PERSONALIZADO"
            : adopted <= 0.01f
                ? "FÁBRICA"
                : adopted >= 0.99f
                    ? "MÁXIMO"
                    : $"{adopted * 100f:F0} %";

        for (int i = 0; i < _gearTrims.Length; i++)
        {
            // A missing scale array, or a gear past its end, reads as 1. Normalise(1, 0.2) is 0.5,
            // which centres the slider.
            float scale = _profile.GearRatioScale is not null && i < _profile.GearRatioScale.Length
                ? _profile.GearRatioScale[i]
                : 1f;
            _gearTrims[i].value = Normalise(scale, GearTrimRange);
        }

        _suppress = false;
    }

    /// <summary>Aplica o setup do preview ao carro marcado no showroom.</summary>
    private void ShowOnStage()
    {
        if (_stage is null || _archetypes.Length == 0) return;

        CarStageSetup setup = StageSetup();
        // The setup is passed by ref to the stage along with the car id.
        _stage.Show(_archetypes[_index].Id, ref setup);

        // The stage texture may appear or change after BuildStage, so it is adopted here and the
        // image is made opaque.
        if (_carImage != null && _stage.Texture != null && _carImage.texture != _stage.Texture)
        {
            _carImage.texture = _stage.Texture;
            _carImage.color = Color.white;
        }
    }

    /// <summary>Esterço, cambagem e bitola do preview, para o carro no palco.</summary>
    private CarStageSetup StageSetup()
    {
        // Before the first Refresh there is no preview, so the stage gets the factory setup.
        if (_preview == null) return CarStageSetup.Factory;
        return new CarStageSetup(
            _preview.MaximumSteeringAngleDegrees,
            _preview.FrontCamberDegrees,
            _preview.FrontTrackIncrease);
    }

    /// <summary>
    /// A multiplier of 1 ± range maps to 0 to 1. With range 0.2, a multiplier of 1.1 gives 0.75.
    /// </summary>
    private static float Normalise(float multiplier, float range)
        => Mathf.Clamp01(Mathf.InverseLerp(1f - range, 1f + range, multiplier));

    /// <summary>
    /// This is the inverse of Normalise: with range 0.2, a slider value of 0.75 gives a multiplier
    /// of 1.1.
    /// </summary>
    private static float Denormalise(float slider, float range)
        => Mathf.Lerp(1f - range, 1f + range, slider);

    private void OnChanged()
    {
        // The check skips events raised while Bind is running and any event before a car is
        // loaded.
        if (_suppress || _profile is null) return;

        // Every field is rebuilt from all sliders on any change, not just the one that moved.
        // Whole-number switches read as 0 or 1, so 0.5 splits them.
        for (int i = 0; i < _upgradeSwitches.Length; i++)
            _profile.SetUpgrade(CarUpgrades.All[i].Id, _upgradeSwitches[i].value >= 0.5f);

        _profile.FrontTrackIncrease = Mathf.Lerp(0f, 0.08f, _track.value);
        _profile.FrontCamber = Mathf.Lerp(0f, -6f, _camber.value);
        _profile.FrontCaster = Mathf.Lerp(3f, 12f, _caster.value);
        // This is the inverse of Bind: with a slider at 0.75, 1 - 0.75 = 0.25 denormalises to 0.85
        // × the stock final drive.
        _profile.FinalDrive = _stockProfiles[_index].FinalDrive * Denormalise(1f - _finalDrive.value, FinalDriveRange);
        _profile.PowerbandBias = _powerband.value;
        _profile.ThrottleResponse = Mathf.Lerp(2.5f, 0.4f, _throttle.value);

        Refresh();
    }

    private void OnGearTrim(int gear)
    {
        // Trims for gears beyond the profile's scale array are ignored.
        if (_suppress || _profile is null || _profile.GearRatioScale is null || gear >= _profile.GearRatioScale.Length) return;
        _profile.GearRatioScale[gear] = Denormalise(_gearTrims[gear].value, GearTrimRange);
        Refresh();
    }

    private void ToggleAdvanced()
    {
        _advancedOpen = !_advancedOpen;
        ShowAdvanced(_advancedOpen);
        Refresh();
    }

    private void ResetToStock()
    {
        if (_archetypes.Length == 0) return;
        // The stored setup for this car is cleared, then Load re-resolves the profile and rebinds
        // every slider.
        _store?.Clear(_archetypes[_index].Id);
        Load();
    }

    private void Commit()
    {
        // Without a profile or a store there is nothing to save.
        if (_profile is not null) _store?.Save(_profile);
    }

    private void Refresh()
    {
        if (_profile is null) return;

        // Each refresh materialises a new preview object, so the previous one is destroyed first
        // and only one stays alive.
        if (_preview != null) Object.DestroyImmediate(_preview);
        _preview = CarTuningProfile.Materialise(_archetypes[_index], _profile);

        // Both helpers read _preview, so they must run after it is rebuilt.
        RefreshUpgrades();
        RefreshFrontEnd();

        ShowOnStage();

        _finalDriveValue.text = $"{_preview.FinalDriveRatio:F2}";
        _powerbandValue.text = $"{_preview.PeakTorqueRpm:F0} rpm";

        // Responses above 1.05 read as progressive and below 0.95 as aggressive. The band between,
        // for example 1.0, reads as linear.
        _throttleValue.text = _profile.ThrottleResponse > 1.05f
            ? "progressiva"
            : _profile.ThrottleResponse < 0.95f
                ? "agressiva"
                : "linear";

        // Gear speeds in m/s are multiplied by 3.6 for km/h. Labels beyond the preview's gear
        // count are left untouched.
        for (int i = 0; i < _gearValues.Length && i < _preview.GearCount; i++)
        {
            _gearValues[i].text = $"{_preview.GearTopSpeed(i) * 3.6f:F0} km/h";
        }

        // Validate returns null for a valid setup; any message replaces the summary and turns it
        // to the warning colour.
        string invalid = _preview.Validate();
        _summary.text = invalid ?? $"1ª até {_preview.GearTopSpeed(0) * 3.6f:F0} km/h · " +
            $"máxima {VehicleStats.Of(_preview).TopSpeed * 3.6f:F0} km/h" + StageCarCount();
        _summary.color = invalid is null ? HudTheme.TextSecondary : HudTheme.TextWarning;
    }

    private void RefreshUpgrades()
    {
        for (int i = 0; i < _upgradeValues.Length; i++)
        {
            string id = CarUpgrades.All[i].Id;
            // Every upgrade other than the angle kit only shows installed or a dash.
            if (id != "angle-kit")
            {
                _upgradeValues[i].text = _profile.HasUpgrade(id) ? "instalado" : "—";
                continue;
            }

            // With the kit installed, the requested lock is 1.85 × the factory lock, so 40°
            // becomes 74°. ClearanceLimits reports whether the wheel arch caps it at the current
            // track increase.
            bool capped = SteeringGeometry.ClearanceLimits(
                _profile.HasUpgrade(id) ? _preview.FactoryLock * 1.85f : _preview.FactoryLock,
                _preview.FactoryLock, _preview.FrontTrackIncrease);

            _upgradeValues[i].text = capped
                ? $"{_preview.MaximumSteeringAngleDegrees:F0}° · a cava limita"
                : $"{_preview.MaximumSteeringAngleDegrees:F0}° de esterço";
            _upgradeValues[i].color = capped ? HudTheme.TextWarning : HudTheme.TextSecondary;
        }
    }

    private void RefreshFrontEnd()
    {
        // The preview's maximum steering angle is the full-lock angle used by both the camber and
        // the load readouts.
        float reach = _preview.MaximumSteeringAngleDegrees;

        // Anything under 0.5 mm counts as original. Metres are multiplied by 1000 for millimetres,
        // so 0.03 shows "+30 mm".
        _trackValue.text = _preview.FrontTrackIncrease < 0.0005f
            ? "original"
            : $"+{_preview.FrontTrackIncrease * 1000f:F0} mm · " +
              $"libera {SteeringGeometry.ClearanceLimitDegrees(_preview.FactoryLock, _preview.FrontTrackIncrease):F0}°";

        // The wheel inclination is evaluated at the full-lock reach angle from camber, caster and
        // steering axis inclination.
        float outer = CamberModel.InclinationDegrees(
            _preview.FrontCamberDegrees, _preview.FrontCasterDegrees,
            _preview.SteeringAxisInclinationDegrees, reach, true, 0f);
        _camberValue.text = $"{_preview.FrontCamberDegrees:F1}° · externa {outer:F1}° no batente";

        float load = SteeringJacking.LoadTransferNewtons(
            _preview.FrontCasterDegrees, reach, _preview.SpringRate,
            _preview.StaticCornerLoad);
        // The transferred load is shown as a share of the static corner load: 600 N out of 3000 N
        // shows +20%. A zero static load shows 0 instead of dividing by zero.
        float grip = _preview.StaticCornerLoad > 0f
            ? load / _preview.StaticCornerLoad * 100f
            : 0f;
        _casterValue.text = $"{_preview.FrontCasterDegrees:F1}° · +{grip:F0}% na externa";
    }

    public override void SetVisible(bool visible)
    {
        // Hiding saves the setup, closes the popup and hides the stage. Showing refreshes only
        // when there are cars, because Refresh indexes _archetypes.
        if (!visible)
        {
            Commit();
            _popup?.SetActive(false);

            _stage?.Hide();
        }
        else if (_archetypes.Length != 0)
        {
            Refresh();
        }

        base.SetVisible(visible);
    }
}
