/*
 * Builds the garage screen. Its inputs are a tuning store, a list of car archetypes and an
 * optional stage. Each archetype's factory profile is kept by index as the reference for the
 * relative sliders. The screen lays out a stage pane beside a text panel holding the picker,
 * summary, stat bars and footer. It then builds the hidden tuning popup, whose rows the Actions
 * partial binds, reads and refreshes. The gear arrays are sized to the largest gear count among
 * the cars, so every car's gears have a row.
 */
using MimeLin.Core;
using MimeLin.UI;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Tuning;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation;

/// <summary>
/// O hangar. Escolha o carro, entre no tuning e veja o setup no carro que
/// gira no palco, ao lado das barras de leitura.
/// </summary>
public sealed partial class GarageScreen : MenuScreen
{
    /// <summary>Quanto o mapa de tração pode se afastar do de fábrica, para cada lado.</summary>
    public const float FinalDriveRange = 0.30f;

    /// <summary>Quanto cada marcha pode se afastar da relação de fábrica, para cada lado.</summary>
    public const float GearTrimRange = 0.20f;

    /// <summary>
    /// Onde a bancada começa, em fração da tela: à esquerda dela o carro
    /// continua à vista.
    /// </summary>
    public const float PopupLeftShare = 0.34f;

    /// <summary>Margem do conteúdo da garagem, em fração da tela.</summary>
    public const float MarginShare = 0.1f;

    /// <summary>
    /// Null is allowed; saving, clearing and selected-id writes are skipped without it.
    /// </summary>
    private readonly ICarTuningStore _store;
    private readonly VehicleDefinition[] _archetypes;
    /// <summary>
    /// Parallel to _archetypes by index; final drive is edited as a multiple of these stock values.
    /// </summary>
    private readonly CarTuningProfile[] _stockProfiles;
    private readonly ICarStage _stage;
    private readonly RectTransform _stagePane;
    private RawImage _carImage;
    private Text _carName;
    private Image[] _stats;
    /// <summary>
    /// Each stat row's share of the stats block height.
    /// </summary>
    private const float StatRowHeight = 28f;
    private const int StatFontSize = 15;
    private const float StatsWidthShare = 0.58f;
    private Text _summary;
    private Slider[] _upgradeSwitches;
    private Text[] _upgradeValues;

    private Slider _frontEnd;
    private Text _frontEndValue;
    private Slider _track;
    private Slider _camber;
    private Slider _caster;
    private Slider _finalDrive;
    private Slider _powerband;
    private Slider _throttle;
    private Text _trackValue;
    private Text _camberValue;
    private Text _casterValue;
    private Text _finalDriveValue;
    private Text _powerbandValue;
    private Text _throttleValue;
    private Slider[] _gearTrims;
    private Text[] _gearValues;
    private GameObject _advanced;

    private GameObject _popup;
    /// <summary>
    /// Index of the selected car in _archetypes; also indexes _stockProfiles.
    /// </summary>
    private int _index;
    private CarTuningProfile _profile;
    /// <summary>
    /// Rebuilt from _profile on every Refresh and destroyed before the next one replaces it.
    /// </summary>
    private VehicleDefinition _preview;
    /// <summary>
    /// Set only while Bind writes slider values, so the change handlers ignore those writes.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// The slider row objects that ShowAdvanced shows or hides.
    /// </summary>
    private System.Collections.Generic.List<GameObject> _advancedRows;
    private bool _advancedOpen;

    private string StageCarCount()
    {
        if (_stage is null) return string.Empty;
        // One car gives the lower-case suffix; any other count, zero included, gives the
        // upper-case form, such as "  ·  PALCO 3" for three cars.
        int n = _stage.CarsOnStage;
        return n == 1 ? "  ·  palco 1" : $"  ·  PALCO {n}";
    }

    public event System.Action BackRequested;
    public event System.Action DynoRequested;

    /// <summary>O carro marcado agora.</summary>
    public VehicleDefinition SelectedArchetype =>
        _archetypes is null || _archetypes.Length == 0 ? null : _archetypes[_index];

    /// <summary>
    /// O palco pode ser nulo: sem ele a seleção ainda funciona, só não há
    /// carro montado.
    /// </summary>
    public GarageScreen(
        Transform parent,
        ICarTuningStore store,
        VehicleDefinition[] archetypes,
        ICarStage stage = null)
        : base(parent, "GarageScreen")
    {
        _store = store;
        _stage = stage;
        // A null list becomes empty, so Length checks in Open, Step and the other handlers stop
        // early instead of throwing.
        _archetypes = archetypes ?? System.Array.Empty<VehicleDefinition>();

        // O setup de fábrica de cada um, a régua dos sliders.
        _stockProfiles = new CarTuningProfile[_archetypes.Length];
        for (int i = 0; i < _archetypes.Length; i++)
            _stockProfiles[i] = CarTuningProfile.FromDefaults(_archetypes[i]);

        MenuWidgets.Scrim(Root, "Dim", new Color(0.02f, 0.02f, 0.03f, 0.92f));
        var content = MenuWidgets.Fill(Root, "Content", typeof(RectTransform));
        // The content spans 0.1 to 0.9 on both axes, leaving 80% of the screen.
        content.anchorMin = new Vector2(MarginShare, MarginShare);
        content.anchorMax = new Vector2(0.9f, 0.9f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;

        _stagePane = MenuWidgets.Fill(content, "Stage", typeof(RectTransform));

        // O bloco de texto divide a tela com o palco, na horizontal.
        var panel = MenuWidgets.Fill(content, "Panel", typeof(RectTransform));

        // The split component receives the stage pane as Square and the text panel as Rest, with a
        // 36-unit gap between them.
        var split = content.gameObject.AddComponent<SquareStageSplit>();
        split.Gap = 36f;
        split.Square = _stagePane;
        split.Rest = panel;

        // This must come after _stage is assigned, because BuildStage hands the stage to the drag
        // component and reads its texture.
        BuildStage(_stagePane);

        var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 18f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childControlWidth = true;

        Text title = MenuWidgets.Label(panel.transform, "Title", "Garagem", 26, HudTheme.TextPrimary, TextAnchor.LowerLeft);
        title.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;

        // Children stack in creation order: title, picker, summary, stat bars, gap, footer.
        _carName = BuildCarPicker(panel.transform);
        _summary = MenuWidgets.Label(panel.transform, "Summary", string.Empty, 18, HudTheme.TextSecondary, TextAnchor.UpperLeft);
        _summary.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
        _stats = BuildStatBars(panel.transform);

        // Empurra o rodapé pro fundo do painel.
        var gap = new GameObject("Gap", typeof(RectTransform));
        gap.transform.SetParent(panel.transform, false);
        // The flexible spacer takes the leftover height, which pushes the footer to the bottom.
        gap.AddComponent<LayoutElement>().flexibleHeight = 1f;

        BuildFooter(panel.transform);

        // These arrays are filled by BuildControlRows, one slot per entry of CarUpgrades.All in
        // the same order.
        _upgradeSwitches = new Slider[CarUpgrades.All.Count];
        _upgradeValues = new Text[CarUpgrades.All.Count];

        // Cars with 5 and 6 gears give 6 trim rows. Rows beyond the selected car's gears are
        // hidden by ShowAdvanced.
        int widestRatioSet = 0;
        for (int i = 0; i < _archetypes.Length; i++)
            widestRatioSet = Mathf.Max(widestRatioSet, _archetypes[i].GearCount);

        _gearTrims = new Slider[widestRatioSet];
        _gearValues = new Text[widestRatioSet];

        // The popup is built last because its rows fill the arrays sized above.
        BuildTuningPopup();
    }

    // ------------------------------------------------------------ tuning popup

    /// <summary>A bancada de tuning, aberta por cima da garagem.</summary>
    private void BuildTuningPopup()
    {
        // The popup covers the whole root, with a lighter scrim than the screen's own.
        _popup = new GameObject("TuningPopup", typeof(RectTransform));
        _popup.transform.SetParent(Root, false);
        var sheet = (RectTransform)_popup.transform;
        sheet.anchorMin = Vector2.zero;
        sheet.anchorMax = Vector2.one;
        sheet.offsetMin = Vector2.zero;
        sheet.offsetMax = Vector2.zero;
        MenuWidgets.Scrim(_popup.transform, "Dim", new Color(0.02f, 0.02f, 0.03f, 0.55f));

        var card = new GameObject("Sheet", typeof(RectTransform), typeof(Image));
        card.transform.SetParent(_popup.transform, false);
        card.GetComponent<Image>().color = new Color(0.07f, 0.08f, 0.11f, 0.985f);
        var rect = (RectTransform)card.transform;
        // The card starts at 34% of the width, so the car stays visible to its left, and runs from
        // 5% to 95% vertically.
        rect.anchorMin = new Vector2(PopupLeftShare, 0.05f);
        rect.anchorMax = new Vector2(0.95f, 0.95f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var inner = MenuWidgets.Fill(card.transform, "Inner", typeof(RectTransform));
        inner.anchorMin = new Vector2(0f, 0f);
        inner.anchorMax = new Vector2(1f, 1f);
        inner.offsetMin = new Vector2(18f, 18f);
        inner.offsetMax = new Vector2(-18f, -18f);

        var layout = inner.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 18f;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        layout.childControlHeight = true;
        layout.childControlWidth = true;

        Text title = MenuWidgets.Label(inner.transform, "Title", "Preparar o carro", 26, HudTheme.TextPrimary, TextAnchor.LowerLeft);
        title.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;

        RectTransform list = MenuWidgets.ScrollList(inner.transform, "Controls");
        // The sizing is set on the scroll list's parent: at least 304 high and flexible beyond
        // that.
        var element = list.parent.GetComponent<LayoutElement>();
        element.minHeight = 304f;
        element.flexibleHeight = 1f;

        BuildControlRows(list);
        BuildPopupFooter(inner.transform);
        // The popup starts hidden; OpenTuning activates it.
        _popup.SetActive(false);
    }

    /// <summary>
    /// As linhas da bancada: kit de ângulo, mapa de tração, upgrades, bitola,
    /// cambagem, caster, acelerador, faixa de potência e uma linha por marcha.
    /// </summary>
    private void BuildControlRows(RectTransform list)
    {
        _frontEnd = MenuWidgets.ControlRow(list, "FrontEnd", "Kit de ângulo",
            "FÁBRICA", "MÁXIMO", out _frontEndValue);
        // The kit slider has its own handler instead of OnChanged, because it applies a preset to
        // several fields.
        _frontEnd.onValueChanged.AddListener(_ => OnFrontEnd());

        _finalDrive = MenuWidgets.ControlRow(list, "Gearbox", "Mapa de tração",
            "TORQUE", "VELOCIDADE", out _finalDriveValue);

        for (int i = 0; i < CarUpgrades.All.Count; i++)
        {
            var upgrade = CarUpgrades.All[i];
            _upgradeSwitches[i] = MenuWidgets.ControlRow(
                list,
                "Upgrade_" + upgrade.Id,
                upgrade.DisplayName,
                upgrade.OffCaption,
                upgrade.OnCaption,
                out _upgradeValues[i]);

            // Whole numbers from 0 to 1 make these sliders act as on/off switches.
            _upgradeSwitches[i].wholeNumbers = true;
            _upgradeSwitches[i].maxValue = 1f;
            _upgradeSwitches[i].onValueChanged.AddListener(_ => OnChanged());
        }

        _track = MenuWidgets.ControlRow(list, "Track", "Bitola dianteira",
            "ORIGINAL", "ALARGADA", out _trackValue);
        _camber = MenuWidgets.ControlRow(list, "Camber", "Cambagem",
            "RETA", "CURVA", out _camberValue);
        _caster = MenuWidgets.ControlRow(list, "Caster", "Caster",
            "LEVE", "PESADO", out _casterValue);
        _throttle = MenuWidgets.ControlRow(list, "Throttle", "Resposta do acelerador",
            "SUAVE", "AGRESSIVO", out _throttleValue);

        _powerband = MenuWidgets.ControlRow(list, "Powerband", "Faixa de potência",
            "Baixa rotação", "Alta rotação", out _powerbandValue);

        _advanced = new GameObject("Advanced", typeof(RectTransform));
        _advanced.transform.SetParent(list, false);
        // A zero-height placeholder in the list.
        _advanced.AddComponent<LayoutElement>().preferredHeight = 0f;

        for (int i = 0; i < _gearTrims.Length; i++)
        {
            // Each listener needs its own copy of the index; the loop variable would otherwise be
            // shared.
            int captured = i;
            _gearTrims[i] = MenuWidgets.ControlRow(
                list, $"Gear{i + 1}", $"{i + 1}ª marcha", "Longa", "Curta", out _gearValues[i]);
            _gearTrims[i].onValueChanged.AddListener(_ => OnGearTrim(captured));
        }

        // These listeners are attached after every row exists, so events can only reach OnChanged
        // once all the sliders it reads are built.
        _track.onValueChanged.AddListener(_ => OnChanged());
        _camber.onValueChanged.AddListener(_ => OnChanged());
        _caster.onValueChanged.AddListener(_ => OnChanged());
        _finalDrive.onValueChanged.AddListener(_ => OnChanged());
        _powerband.onValueChanged.AddListener(_ => OnChanged());
        _throttle.onValueChanged.AddListener(_ => OnChanged());

        // Avançado = os upgrades, bitola, cambagem, caster, acelerador, faixa
        // de potência e as marchas. Kit de ângulo e mapa de tração ficam sempre à vista.
        _advancedRows = new System.Collections.Generic.List<GameObject>();
        // Each slider's parent object is the one shown or hidden.
        foreach (var row in _upgradeSwitches)
            if (row != null) _advancedRows.Add(row.transform.parent.gameObject);
        foreach (var id in new[] { _track, _camber, _caster, _throttle, _powerband })
            _advancedRows.Add(id.transform.parent.gameObject);
        foreach (var row in _gearTrims)
            if (row != null) _advancedRows.Add(row.transform.parent.gameObject);

        // The popup starts with the advanced rows hidden.
        ShowAdvanced(false);
    }

    /// <summary>
    /// Mostra ou esconde as linhas avançadas. As marchas que o carro marcado
    /// não tem ficam sempre escondidas.
    /// </summary>
    private void ShowAdvanced(bool open)
    {
        if (_advancedRows is null) return;

        // The selected car's gear count; with no cars it is 0.
        int stockRatios = (_archetypes is not null && _archetypes.Length > 0)
            ? _archetypes[_index].GearCount
            : 0;

        foreach (var row in _advancedRows)
        {
            if (row == null) continue;

            bool isSteering = false;
            // A row is flagged when it belongs to a gear trim at or beyond that count. For
            // example, a 5-gear car with 6 trims flags the sixth trim's row.
            for (int i = stockRatios; i < _gearTrims.Length; i++)
            {
                if (_gearTrims[i] != null && _gearTrims[i].transform.parent.gameObject == row)
                {
                    isSteering = true;
                    break;
                }
            }

            // Marchas além das do carro marcado ficam escondidas.
            row.SetActive(open && !isSteering);
        }
    }
}
