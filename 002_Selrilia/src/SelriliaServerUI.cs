/*
 * Builds and runs the server's UI Toolkit window at runtime. Start loads the layout and row
 * templates, falling back to Resources when fields are empty. It hosts them in a UIDocument on a
 * child GameObject, wires each control to a controller setter through Bind, and subscribes
 * RefreshControls to the controller's Changed event. Every frame, Update rescales the panel and
 * redraws the preview: PreviewOverride, a 2x2 grid for two or more views, or a single view. Every
 * LiveInterval, RefreshLive copies controller state into labels, lists, the pairing modal and the
 * placement editor, rebuilding row lists only when their key sequences change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Selrilia.VR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The server window (UI Toolkit): preview of the headsets' views, connected and
/// paired headsets, pairing requests, scene library with placement, and the
/// movement, video and render settings of <see cref="SelriliaServerController"/>.
/// </summary>
public class SelriliaServerUI : MonoBehaviour
{
    /// <summary>
    /// Each row or layout asset left empty is loaded from Resources in Start; if any of them is
    /// still null afterwards, the component disables itself and no window is built.
    /// </summary>
    [Tooltip("Window layout; empty: Resources/SelriliaServerUI/SelriliaServer")]
    public VisualTreeAsset layout;
    [Tooltip("List rows; empty: Resources/SelriliaServerUI/PlayerRow, PairedRow, SceneRow")]
    public VisualTreeAsset playerRow;
    [Tooltip("List rows; empty: Resources/SelriliaServerUI/PlayerRow, PairedRow, SceneRow")]
    public VisualTreeAsset pairedRow;
    [Tooltip("List rows; empty: Resources/SelriliaServerUI/PlayerRow, PairedRow, SceneRow")]
    public VisualTreeAsset sceneRow;
    /// <summary>
    /// When left empty, Start creates settings that scale with screen size; the first UpdateUiScale
    /// call then switches them to constant pixel size with a computed scale.
    /// </summary>
    [Tooltip("Empty: created at launch with the theme Resources/SelriliaServerUI/SelriliaRuntimeTheme")]
    public PanelSettings panelSettings;

    /// <summary>
    /// UpdateGlass clamps this to 1..8, and each step halves the preview once more. For example, a
    /// 1920x1080 preview with 3 steps gives 960x540, then 480x270, then 240x135, and the last one
    /// backs every glass panel.
    /// </summary>
    [Tooltip("Glass blur: times the preview is halved for the backdrop of k-glass elements (more = blurrier)")]
    [Range(1f, 8f)]
    public int glassBlurSteps = 3;

    /// <summary>
    /// When set, UpdatePreview shows this texture instead of any headset view and hides the tile
    /// labels.
    /// </summary>
    [NonSerialized]
    public Texture PreviewOverride;

    const string ResourceDir = "SelriliaServerUI/";
    /// <summary>
    /// Minimum time in unscaled seconds between two RefreshLive calls from Update, so labels and
    /// lists refresh at most ten times a second while the preview updates every frame.
    /// </summary>
    const float LiveInterval = 0.1f;
    /// <summary>
    /// PlayerPrefs keys that restore the last tab and the advanced toggle on the next launch; the
    /// command-line arguments read in Start take precedence over both.
    /// </summary>
    const string PrefTab = "selrilia.ui.tab";
    const string PrefAdvanced = "selrilia.ui.advanced";
    /// <summary>
    /// Fixed size of previewCopy in grid mode, whatever the size of the headset textures.
    /// </summary>
    const int GridWidth = 1920;
    const int GridHeight = 1080;
    /// <summary>
    /// Margin on each side of a tile inside its cell, so two neighbouring tiles are separated by
    /// twice this value.
    /// </summary>
    const int TileGap = 4;
    /// <summary>
    /// Panel size the layout needs; UpdateUiScale divides the screen size by these values to find
    /// the largest scale that still fits.
    /// </summary>
    const float LayoutWidth = 1500f;
    const float LayoutHeight = 860f;

    /// <summary>
    /// Each name must match a "tab-" button and a "page-" element in the layout, because Bind and
    /// ShowTab query both without null checks.
    /// </summary>
    static readonly string[] Tabs = { "home", "headsets", "scenes", "movement", "video", "render" };
    /// <summary>
    /// These tabs can only be shown while the "advanced" toggle is on; ShowTab sends any request
    /// for them to home otherwise.
    /// </summary>
    static readonly string[] AdvancedTabs = { "video", "render" };

    SelriliaServerController controller;
    UIDocument document;
    VisualElement root;
    Image preview;
    RenderTexture previewCopy;
    VisualElement tileLabelLayer;
    float nextLive;
    /// <summary>
    /// The first pending request as of the last RefreshPairingDialog call; the accept and refuse
    /// buttons answer this one.
    /// </summary>
    SelriliaPairingServer.Request shownRequest;
    /// <summary>
    /// Name of the library item whose placement panel is open, or null. RefreshPlacement clears it
    /// whenever that item is missing or not loaded.
    /// </summary>
    string placing;
    /// <summary>
    /// Screen size and dpi that the panel scale was last computed for, so UpdateUiScale recomputes
    /// only when one of them changes.
    /// </summary>
    int scaledWidth;
    int scaledHeight;
    float scaledDpi;
    /// <summary>
    /// Cached result of VpnAddress, reused for ten seconds.
    /// </summary>
    string vpnAddress;

    /// <summary>
    /// One render texture per grid slot, reused while the tile size stays the same and released in
    /// OnDestroy.
    /// </summary>
    readonly List<RenderTexture> gridTiles = new List<RenderTexture>();
    readonly List<TileLabel> tileLabels = new List<TileLabel>();
    /// <summary>
    /// Successively halved copies of the preview; the last entry is the blurred image shown behind
    /// glass panels.
    /// </summary>
    readonly List<RenderTexture> blurChain = new List<RenderTexture>();
    /// <summary>
    /// One absolutely positioned image per glass element, repositioned every frame by UpdateGlass.
    /// </summary>
    readonly List<Image> glassBackdrops = new List<Image>();
    string currentTab = "home";
    readonly List<VisualElement> playerRows = new List<VisualElement>();
    /// <summary>
    /// pairedIds and sceneNames record the key order the current rows were built from; when the
    /// controller's sequence differs, the whole list is rebuilt.
    /// </summary>
    readonly List<uint> pairedIds = new List<uint>();
    readonly List<string> sceneNames = new List<string>();
    readonly Dictionary<string, VisualElement> sceneRows = new Dictionary<string, VisualElement>();
    float uiScaleFactor = -1f;
    /// <summary>
    /// Starts far in the past so that the first VpnAddress call always scans the network
    /// interfaces.
    /// </summary>
    float vpnCheckedAt = -100f;

    /// <summary>
    /// Pill drawn over the preview that names a view and carries the headset status badge of its
    /// slot.
    /// </summary>
    class TileLabel
    {
        public VisualElement root;
        public Label name;
        public SelriliaHeadsetStatusBadge status;
    }

    public VisualElement Root => root;

    /// <summary>
    /// Disables the component when there is no controller or a required asset is missing, so Update
    /// and OnDestroy never run with a half-built window.
    /// </summary>
    void Start()
    {
        controller = SelriliaServerController.Instance;
        if (controller == null)
        {
            Debug.LogWarning("[SelriliaServerUI] no SelriliaServerController: no server window");
            enabled = false;
            return;
        }
        if (layout == null) layout = Resources.Load<VisualTreeAsset>(ResourceDir + "SelriliaServer");
        if (playerRow == null) playerRow = Resources.Load<VisualTreeAsset>(ResourceDir + "PlayerRow");
        if (pairedRow == null) pairedRow = Resources.Load<VisualTreeAsset>(ResourceDir + "PairedRow");
        if (sceneRow == null) sceneRow = Resources.Load<VisualTreeAsset>(ResourceDir + "SceneRow");
        if (panelSettings == null)
        {
            // Fallback panel settings: reference size 1600x900, matching width and height equally
            // (match 0.5).
            panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            panelSettings.themeStyleSheet = Resources.Load<ThemeStyleSheet>(ResourceDir + "SelriliaRuntimeTheme");
            panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panelSettings.referenceResolution = new Vector2Int(1600, 900);
            panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            panelSettings.match = 0.5f;
        }
        if (layout == null || playerRow == null || pairedRow == null || sceneRow == null || panelSettings.themeStyleSheet == null)
        {
            Debug.LogWarning("[SelriliaServerUI] Resources/SelriliaServerUI missing or not imported: no server window");
            enabled = false;
            return;
        }

        // The host is created inactive so the UIDocument gets its panel settings and tree asset
        // before the component is enabled; the host is activated only after both are assigned.
        var host = new GameObject("SelriliaServerUI");
        host.SetActive(false);
        host.transform.SetParent(transform, false);
        document = host.AddComponent<UIDocument>();
        document.panelSettings = panelSettings;
        document.visualTreeAsset = layout;
        host.SetActive(true);

        // Every later query starts from the element named "root" inside the document, not from
        // rootVisualElement.
        root = document.rootVisualElement.Q("root");
        preview = new Image { scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
        preview.AddToClassList("k-preview");
        root.Q("preview-host").Add(preview);
        controller.DrawWindowPreview = false;

        // The decoration elements are inserted once, before the callbacks are wired. Changed is
        // subscribed after Bind so controller updates reach controls that already exist.
        SetupGlass();
        SetupSwitches();
        Bind();
        controller.Changed += RefreshControls;

        // Saved preferences come first, and arguments override them. For example,
        // --selrilia-ui-tab=render together with --selrilia-ui-advanced opens the render tab;
        // without the advanced flag, ShowTab falls back to home.
        string tab = PlayerPrefs.GetString(PrefTab, "home");
        bool advanced = PlayerPrefs.GetInt(PrefAdvanced, 0) == 1;
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg.StartsWith("--selrilia-ui-tab=", StringComparison.Ordinal))
                tab = arg.Substring("--selrilia-ui-tab=".Length);
            else if (arg == "--selrilia-ui-advanced")
                advanced = true;
        }
        // The toggle is set without notify, so its callback does not rewrite PlayerPrefs; the
        // class is applied by hand instead. It must be set before ShowTab, which reads the toggle
        // to allow advanced tabs.
        root.Q<Toggle>("advanced").SetValueWithoutNotify(advanced);
        root.EnableInClassList("k-root--advanced", advanced);
        ShowTab(tab);
        RefreshControls();
        RefreshLive();

        // The subtitle is optional in the layout; when it is absent, no build text is shown.
        var subtitle = root.Q<Label>(className: "k-subtitle");
        if (subtitle != null)
        {
            subtitle.text = "Cloud Renderer  ·  " + SelriliaBuildInfo.Short;
            subtitle.tooltip = SelriliaBuildInfo.Label;
        }
        SelriliaScenarioEditor.Attach(this, controller);
    }

    /// <summary>
    /// Unsubscribes from the controller and releases the render textures this component created; UI
    /// elements go away with the document.
    /// </summary>
    void OnDestroy()
    {
        if (controller != null) controller.Changed -= RefreshControls;
        if (previewCopy != null) previewCopy.Release();
        foreach (var texture in blurChain) texture.Release();
        foreach (var texture in gridTiles) texture.Release();
    }

    /// <summary>
    /// The query is copied to a list before AddGlass inserts children into the matched elements.
    /// </summary>
    void SetupGlass()
    {
        foreach (var element in root.Query(className: "k-glass").ToList())
            AddGlass(element);
    }

    /// <summary>Gives an element the blurred-preview backdrop of the glass panels.</summary>
    public void AddGlass(VisualElement element)
    {
        var tint = new VisualElement { pickingMode = PickingMode.Ignore };
        tint.AddToClassList("k-glass__tint");
        var backdrop = new VisualElement { pickingMode = PickingMode.Ignore };
        backdrop.AddToClassList("k-glass__backdrop");
        var image = new Image { scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
        image.style.position = Position.Absolute;
        backdrop.Add(image);
        element.Insert(0, tint);
        element.Insert(0, backdrop);
        glassBackdrops.Add(image);
    }

    /// <summary>
    /// Adds a knob element inside the checkmark of each toggle with the k-switch class; toggles
    /// without a checkmark are skipped.
    /// </summary>
    void SetupSwitches()
    {
        foreach (var toggle in root.Query<Toggle>(className: "k-switch").ToList())
        {
            var checkmark = toggle.Q(className: "unity-toggle__checkmark");
            if (checkmark == null) continue;
            var knob = new VisualElement { pickingMode = PickingMode.Ignore };
            knob.AddToClassList("k-switch__knob");
            checkmark.Add(knob);
        }
    }

    /// <summary>
    /// The final scale is the smaller of the dpi scale and the fit scale, clamped to 0.5..4. For
    /// example, at 2560x1440 and 144 dpi, dpiScale = 1.5 and fitScale = min(1.707, 1.674) = 1.674,
    /// so the scale is 1.5. At 1280x720 and 96 dpi, fitScale = 0.837 wins.
    /// </summary>
    void UpdateUiScale()
    {
        if (panelSettings == null || Screen.width <= 0 || Screen.height <= 0) return;
        // A negative value means the --selrilia-ui-scale argument has not been read yet, so it is
        // parsed only once. Values outside (0.2, 5) or unparsable values leave the factor at 1.
        if (uiScaleFactor < 0f)
        {
            uiScaleFactor = 1f;
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("--selrilia-ui-scale=", StringComparison.Ordinal)
                    && float.TryParse(arg.Substring("--selrilia-ui-scale=".Length), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float factor)
                    && factor > 0.2f && factor < 5f)
                    uiScaleFactor = factor;
            }
        }
        // Screen.dpi is 0 when unknown, so 96 is used in that case.
        float dpi = Screen.dpi > 0f ? Screen.dpi : 96f;
        // The early return also requires constant pixel size, so the first call always converts
        // the ScaleWithScreenSize settings created in Start.
        if (Screen.width == scaledWidth && Screen.height == scaledHeight && Mathf.Approximately(dpi, scaledDpi)
            && panelSettings.scaleMode == PanelScaleMode.ConstantPixelSize)
            return;
        scaledWidth = Screen.width;
        scaledHeight = Screen.height;
        scaledDpi = dpi;
        // The dpi part never goes below 1 or above 3 before the command-line factor multiplies it.
        float dpiScale = Mathf.Clamp(dpi / 96f, 1f, 3f) * uiScaleFactor;
        float fitScale = Mathf.Min(Screen.width / LayoutWidth, Screen.height / LayoutHeight);
        panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
        panelSettings.scale = Mathf.Clamp(Mathf.Min(dpiScale, fitScale), 0.5f, 4f);
    }

    /// <summary>
    /// F1 only flips the controller flag; RefreshControls applies the collapsed class, at the
    /// latest on the next live refresh.
    /// </summary>
    void Update()
    {
        if (root == null) return;
        UpdateUiScale();
        if (Input.GetKeyDown(KeyCode.F1))
            controller.PanelVisible = !controller.PanelVisible;
        UpdatePreview();
        // The preview is redrawn every frame, but the labels and lists refresh only once per
        // LiveInterval.
        if (Time.unscaledTime < nextLive) return;
        nextLive = Time.unscaledTime + LiveInterval;
        RefreshLive();
    }

    /// <summary>
    /// Every queried name must exist in the layout, since each result is used without a null check.
    /// Slider ranges are set here, not in the layout.
    /// </summary>
    void Bind()
    {
        foreach (string tabName in Tabs)
        {
            string t = tabName;
            root.Q<Button>("tab-" + t).clicked += () => ShowTab(t);
        }
        root.Q<Toggle>("advanced").RegisterValueChangedCallback(e =>
        {
            PlayerPrefs.SetInt(PrefAdvanced, e.newValue ? 1 : 0);
            root.EnableInClassList("k-root--advanced", e.newValue);
            // Turning advanced off while an advanced tab is open sends the window back to home.
            if (!e.newValue && AdvancedTabs.Contains(currentTab)) ShowTab("home");
        });
        root.Q<Button>("hide-panel").clicked += () => controller.PanelVisible = false;
        root.Q<Button>("show-panel").clicked += () => controller.PanelVisible = true;
        root.Q<Button>("home-go-scenes").clicked += () => ShowTab("scenes");
        root.Q<Button>("home-go-headsets").clicked += () => ShowTab("headsets");
        root.Q<Button>("home-unload-all").clicked += () => controller.UnloadAll();
        root.Q<Button>("pairing-accept").clicked += () => AnswerPairing(true);
        root.Q<Button>("pairing-refuse").clicked += () => AnswerPairing(false);

        var folder = root.Q<TextField>("library-folder");
        root.Q<Button>("library-use").clicked += () => controller.SetLibraryFolder(folder.value);
        root.Q<Button>("library-open").clicked += () => controller.OpenLibraryFolder();
        root.Q<Button>("library-refresh").clicked += () => controller.RescanLibrary();
        root.Q<Button>("scenes-unload-all").clicked += () => controller.UnloadAll();
        // Closing only clears the name; the panel hides on the next RefreshPlacement.
        root.Q<Button>("placement-close").clicked += () => placing = null;

        // Position and scale move by 0.1 per click, and yaw moves by 15 degrees.
        BindNudge("x", 0.1f);
        BindNudge("y", 0.1f);
        BindNudge("z", 0.1f);
        BindNudge("yaw", 15f);
        BindNudge("scale", 0.1f);
        // Both placement buttons look the item up again at click time and do nothing when no item
        // is being placed.
        root.Q<Button>("placement-frame").clicked += () =>
        {
            var item = FindItem(placing);
            if (item != null) controller.NextSourceFrame(item);
        };
        root.Q<Button>("placement-thumb").clicked += () =>
        {
            var item = FindItem(placing);
            if (item != null) controller.CaptureThumbnail(item);
        };

        // Each callback writes the new value into the controller. RefreshControls writes
        // controller values back with SetValueWithoutNotify, so the two never call each other in a
        // loop.
        BindSlider("speed", 0.5f, 6f, v => controller.LocomotionSpeed = v);
        BindSlider("snap", 15f, 90f, v => controller.SnapTurnDegrees = v);
        BindToggle("group-movement", v => controller.GroupMovement = v);
        BindToggle("host-steers", v => controller.HostSteers = v);
        BindToggle("walk-in-portal", v => controller.WalkInPortal = v);
        BindToggle("show-room-debug", v => controller.ShowRoomDebug = v);
        BindToggle("portal-hand", v => controller.PortalAtHand = v);
        BindSlider("portal-distance", 0.5f, 4f, v => controller.PortalDistance = v);
        root.Q<Button>("place-portal").clicked += () => controller.PlaceWalkInPortal();
        BindToggle("bitrate-auto", v => controller.BitrateAuto = v);
        // The slider is continuous, but the controller takes whole Mbit/s, so the value is rounded
        // (for example, 49.6 becomes 50).
        BindSlider("bitrate", 10f, 200f, v => controller.BitrateMbps = Mathf.RoundToInt(v));
        BindToggle("foveated", v => controller.Foveated = v);
        BindToggle("hevc", v => controller.Hevc = v);
        BindSlider("capture-fps", 30f, 120f, v => controller.CaptureFps = v);
        BindSlider("render-fps", 30f, 144f, v => controller.RenderFps = Mathf.RoundToInt(v));
        BindToggle("splats-visible", v => controller.SplatsVisible = v);
        BindToggle("cuda", v => controller.CudaEnabled = v);
        BindSlider("lod-budget", 0.5f, 12f, v => controller.LodBudgetMillions = v);

        // Integer ranges: sh 0..3, max players 1..4, sort interval 1..4 frames.
        var sh = root.Q<SliderInt>("sh");
        sh.lowValue = 0;
        sh.highValue = 3;
        sh.RegisterValueChangedCallback(e => controller.ShDegree = e.newValue);

        var maxPlayers = root.Q<SliderInt>("max-players");
        maxPlayers.lowValue = 1;
        maxPlayers.highValue = 4;
        maxPlayers.RegisterValueChangedCallback(e => controller.Players = e.newValue);

        var sort = root.Q<SliderInt>("sort");
        sort.lowValue = 1;
        sort.highValue = 4;
        sort.RegisterValueChangedCallback(e => controller.SortEveryNFrames = e.newValue);
    }

    /// <summary>
    /// Sets the slider range and forwards every user change to the setter.
    /// </summary>
    void BindSlider(string name, float low, float high, Action<float> set)
    {
        var slider = root.Q<Slider>(name);
        slider.lowValue = low;
        slider.highValue = high;
        slider.RegisterValueChangedCallback(e => set(e.newValue));
    }

    void BindToggle(string name, Action<bool> set)
    {
        root.Q<Toggle>(name).RegisterValueChangedCallback(e => set(e.newValue));
    }

    /// <summary>
    /// Minus and plus add or subtract the step. The field is delayed, so it commits only when
    /// editing ends, and then it replaces the value outright. For example, yaw 350 plus 15 gives
    /// 365, which EditPlacement wraps to 5.
    /// </summary>
    void BindNudge(string axis, float step)
    {
        root.Q<Button>("placement-" + axis + "-minus").clicked += () => EditPlacement(axis, v => v - step);
        root.Q<Button>("placement-" + axis + "-plus").clicked += () => EditPlacement(axis, v => v + step);
        var field = root.Q<FloatField>("placement-" + axis);
        field.isDelayed = true;
        field.RegisterValueChangedCallback(e => EditPlacement(axis, _ => e.newValue));
    }

    /// <summary>
    /// Unknown tab names, or advanced tabs while advanced is off, become home. The choice is saved,
    /// each page and tab button is toggled, scrolling resets to the top, and a live refresh fills
    /// the new page at once.
    /// </summary>
    void ShowTab(string tab)
    {
        if (!Tabs.Contains(tab) || (AdvancedTabs.Contains(tab) && !root.Q<Toggle>("advanced").value))
            tab = "home";
        currentTab = tab;
        PlayerPrefs.SetString(PrefTab, tab);
        foreach (string t in Tabs)
        {
            root.Q("page-" + t).EnableInClassList("k-page--hidden", t != tab);
            root.Q("tab-" + t).EnableInClassList("k-tab--selected", t == tab);
        }
        root.Q<ScrollView>("pages").scrollOffset = Vector2.zero;
        RefreshLive();
    }

    /// <summary>
    /// The modal hides immediately; if another request is still pending, the next
    /// RefreshPairingDialog shows it.
    /// </summary>
    void AnswerPairing(bool accept)
    {
        if (shownRequest != null) controller.AnswerPairing(shownRequest, accept);
        shownRequest = null;
        root.Q("pairing-modal").RemoveFromClassList("k-modal--visible");
    }

    /// <summary>
    /// Uses one of three modes. An override texture is copied as is; two or more views go to
    /// UpdateGrid. Otherwise the controller's preview texture is cropped by PreviewUV, unless the
    /// single view sits in a slot other than 0, in which case that view's texture is cropped by
    /// EyeUV at the preview aspect.
    /// </summary>
    void UpdatePreview()
    {
        if (PreviewOverride != null)
        {
            ShowTileLabels(0);
            root.EnableInClassList("k-root--no-preview", false);
            EnsurePreviewCopy(PreviewOverride.width, PreviewOverride.height);
            Graphics.Blit(PreviewOverride, previewCopy);
            preview.image = previewCopy;
            UpdateGlass(PreviewOverride.width, PreviewOverride.height);
            return;
        }

        var views = controller.ConnectedViews();
        if (views.Count >= 2)
        {
            UpdateGrid(views);
            return;
        }
        PlaceSingleLabel(views);

        RenderTexture source = controller.PreviewTexture;
        Rect uv = controller.PreviewUV;
        // A lone view in slot 0 keeps the controller's own preview texture and UV.
        if (views.Count == 1 && views[0].slot != 0)
        {
            source = views[0].texture;
            uv = controller.EyeUV(controller.PreviewAspect);
        }
        // With no source, the no-preview class is set, and the preview and every glass backdrop
        // are emptied.
        root.EnableInClassList("k-root--no-preview", source == null);
        if (source == null)
        {
            preview.image = null;
            foreach (var backdrop in glassBackdrops) backdrop.image = null;
            return;
        }
        // The copy has the size of the UV rectangle, with at least 16 pixels per side. For
        // example, a 3840x1920 source with uv 0.5 x 1 gives a 1920x1920 copy.
        int width = Mathf.Max(16, Mathf.RoundToInt(source.width * uv.width));
        int height = Mathf.Max(16, Mathf.RoundToInt(source.height * uv.height));
        EnsurePreviewCopy(width, height);
        // The scale and offset make the blit read only the UV rectangle of the source.
        Graphics.Blit(source, previewCopy, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
        preview.image = previewCopy;
        UpdateGlass(width, height);
    }

    /// <summary>
    /// Both formats are floating point, so HDR values survive the copy; the 11-11-10 format is
    /// preferred when supported.
    /// </summary>
    static RenderTextureFormat PreviewFormat =>
        SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
            ? RenderTextureFormat.RGB111110Float
            : RenderTextureFormat.ARGBHalf;

    /// <summary>
    /// Reallocates only when the size changes; the blur chain then sees a new first-level size and
    /// rebuilds too.
    /// </summary>
    void EnsurePreviewCopy(int w, int h)
    {
        if (previewCopy != null && previewCopy.width == w && previewCopy.height == h) return;
        if (previewCopy != null) previewCopy.Release();
        previewCopy = new RenderTexture(w, h, 0, PreviewFormat) { name = "SelriliaServerUI preview" };
        previewCopy.Create();
    }

    /// <summary>
    /// Shows at most four views, always in two columns, with one row for two views and two rows for
    /// three or four. For example, three views give 960x540 cells and 952x532 tiles, and the fourth
    /// cell stays black.
    /// </summary>
    void UpdateGrid(List<SelriliaServerController.ConnectedView> views)
    {
        root.EnableInClassList("k-root--no-preview", false);
        int count = Mathf.Min(views.Count, 4);
        int cols = 2;
        int rows = count <= 2 ? 1 : 2;
        int cellW = GridWidth / cols;
        int cellH = GridHeight / rows;
        int tileW = cellW - 2 * TileGap;
        int tileH = cellH - 2 * TileGap;

        EnsurePreviewCopy(GridWidth, GridHeight);
        // The whole target is cleared to black so empty cells and gaps show no stale content; the
        // previously active render texture is restored afterwards.
        var previous = RenderTexture.active;
        RenderTexture.active = previewCopy;
        GL.Clear(false, true, Color.black);
        RenderTexture.active = previous;

        // One crop rectangle at the tile aspect is shared by all tiles.
        Rect uv = controller.EyeUV((float)tileW / tileH);
        for (int i = 0; i < count; i++)
        {
            if (gridTiles.Count <= i) gridTiles.Add(null);
            if (gridTiles[i] == null || gridTiles[i].width != tileW || gridTiles[i].height != tileH)
            {
                if (gridTiles[i] != null) gridTiles[i].Release();
                gridTiles[i] = new RenderTexture(tileW, tileH, 0, PreviewFormat) { name = $"SelriliaServerUI tile {i}" };
                gridTiles[i].Create();
            }
            // The blit scales the cropped view into a tile of exact size, because CopyTexture
            // copies a region without scaling. The tile shares PreviewFormat with previewCopy,
            // which CopyTexture needs.
            Graphics.Blit(views[i].texture, gridTiles[i], new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
            int col = i % cols;
            int row = i / cols;
            int x = col * cellW + TileGap;
            // The destination y is flipped, so row 0 goes to the half with the higher y: with two
            // rows it lands at y = 540 + 4.
            int y = (rows - 1 - row) * cellH + TileGap;
            Graphics.CopyTexture(gridTiles[i], 0, 0, 0, 0, tileW, tileH, previewCopy, 0, 0, x, y);
        }
        preview.image = previewCopy;
        UpdateGlass(GridWidth, GridHeight);
        PlaceTileLabels(views, count, cols, cellW, cellH);
    }

    /// <summary>
    /// Maps grid pixels to panel coordinates the way ScaleAndCrop draws them: the larger scale
    /// covers the box, and the excess is cropped evenly. For example, in a 1500x700 box the scale
    /// is 0.78125 and the offset y is (700 - 843.75) / 2 = -71.9. Labels sit 12 px inside each
    /// tile's left edge and 36 px above its bottom, clamped into the box.
    /// </summary>
    void PlaceTileLabels(List<SelriliaServerController.ConnectedView> views, int n, int cols, int cellW, int cellH)
    {
        ShowTileLabels(n);
        Rect rect = preview.contentRect;
        // Before the first layout the content rect is empty, so positions are skipped, but the
        // labels are already shown.
        if (rect.width <= 0f || rect.height <= 0f) return;
        float scale = Mathf.Max(rect.width / GridWidth, rect.height / GridHeight);
        float offsetX = (rect.width - GridWidth * scale) * 0.5f;
        float offsetY = (rect.height - GridHeight * scale) * 0.5f;
        for (int i = 0; i < n; i++)
        {
            int col = i % cols;
            int row = i / cols;
            var label = tileLabels[i];
            SetTileLabel(label, views[i]);
            label.root.style.left = Mathf.Max(12f, offsetX + (col * cellW + TileGap) * scale + 12f);
            label.root.style.top = Mathf.Min(rect.height - 36f, offsetY + ((row + 1) * cellH - TileGap) * scale - 36f);
        }
    }

    /// <summary>
    /// With exactly one view, its label goes to the lower-left corner of the preview; otherwise all
    /// labels are hidden.
    /// </summary>
    void PlaceSingleLabel(List<SelriliaServerController.ConnectedView> views)
    {
        ShowTileLabels(views.Count == 1 ? 1 : 0);
        if (views.Count != 1) return;
        Rect rect = preview.contentRect;
        SetTileLabel(tileLabels[0], views[0]);
        tileLabels[0].root.style.left = 16f;
        tileLabels[0].root.style.top = Mathf.Max(0f, rect.height - 52f);
    }

    /// <summary>
    /// The badge is filled from the slot's latest tracking packet when a player occupies the slot,
    /// and hidden otherwise.
    /// </summary>
    void SetTileLabel(TileLabel label, SelriliaServerController.ConnectedView view)
    {
        label.name.text = view.label;
        var player = controller.Player(view.slot);
        if (player != null)
        {
            VRTrackingPacket packet = player.LatestPacket;
            label.status.Set(in packet);
            return;
        }
        label.status.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The label layer is created once inside preview-area. Labels are only ever added, never
    /// removed, and those beyond count are hidden.
    /// </summary>
    void ShowTileLabels(int count)
    {
        if (tileLabelLayer == null)
        {
            tileLabelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            tileLabelLayer.AddToClassList("k-tile-labels");
            root.Q("preview-area").Add(tileLabelLayer);
        }
        while (tileLabels.Count < count)
        {
            var label = new TileLabel { root = new VisualElement { pickingMode = PickingMode.Ignore } };
            label.root.AddToClassList("k-pill");
            label.root.AddToClassList("k-tile-label");
            label.name = new Label { pickingMode = PickingMode.Ignore };
            label.name.AddToClassList("k-tile-label__name");
            label.status = new SelriliaHeadsetStatusBadge();
            label.root.Add(label.name);
            label.root.Add(label.status);
            tileLabelLayer.Add(label.root);
            tileLabels.Add(label);
        }
        for (int i = 0; i < tileLabels.Count; i++)
            tileLabels[i].root.style.display = i < count ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Rebuilds the chain when the step count or the first level's size no longer matches. Each
    /// blit halves the previous image with bilinear filtering, so blur grows with every step. Each
    /// backdrop image is then moved and sized to cover the root, so the blur lines up with the
    /// preview behind the panel. It reads previewCopy's format, so it must run after
    /// EnsurePreviewCopy.
    /// </summary>
    void UpdateGlass(int w, int h)
    {
        if (glassBackdrops.Count == 0) return;
        int steps = Mathf.Clamp(glassBlurSteps, 1, 8);
        if (blurChain.Count != steps || blurChain[0].width != Mathf.Max(8, w / 2) || blurChain[0].height != Mathf.Max(8, h / 2))
        {
            foreach (var texture in blurChain) texture.Release();
            blurChain.Clear();
            int width = w;
            int height = h;
            for (int i = 0; i < steps; i++)
            {
                width = Mathf.Max(8, width / 2);
                height = Mathf.Max(8, height / 2);
                blurChain.Add(new RenderTexture(width, height, 0, previewCopy.format)
                {
                    name = $"SelriliaServerUI glass {i}",
                    filterMode = FilterMode.Bilinear
                });
            }
        }

        Texture blurred = previewCopy;
        foreach (var texture in blurChain)
        {
            Graphics.Blit(blurred, texture);
            blurred = texture;
        }

        // Before layout, the root bounds are empty, and backdrop positioning waits for a later
        // frame.
        Rect rootBounds = root.worldBound;
        if (rootBounds.width <= 0f || rootBounds.height <= 0f) return;
        foreach (var image in glassBackdrops)
        {
            Rect bounds = image.parent.worldBound;
            if (bounds.width <= 0f || bounds.height <= 0f) continue;
            image.image = blurred;
            image.style.left = rootBounds.xMin - bounds.xMin;
            image.style.top = rootBounds.yMin - bounds.yMin;
            image.style.width = rootBounds.width;
            image.style.height = rootBounds.height;
        }
    }

    /// <summary>
    /// Copies every controller value into its control without notifying. It runs on the
    /// controller's Changed event and again on every live refresh.
    /// </summary>
    void RefreshControls()
    {
        if (root == null) return;
        root.EnableInClassList("k-root--collapsed", !controller.PanelVisible);
        SetSlider("speed", controller.LocomotionSpeed);
        SetText("speed-value", string.Format("{0:F1} m/s", controller.LocomotionSpeed));
        SetSlider("snap", controller.SnapTurnDegrees);
        SetText("snap-value", string.Format("{0:F0}°", controller.SnapTurnDegrees));
        SetToggle("group-movement", controller.GroupMovement);
        SetToggle("host-steers", controller.HostSteers);
        SetToggle("walk-in-portal", controller.WalkInPortal);
        SetToggle("show-room-debug", controller.ShowRoomDebug);
        SetToggle("portal-hand", controller.PortalAtHand);
        SetSlider("portal-distance", controller.PortalDistance);
        SetText("portal-distance-value", string.Format("{0:F2} m", controller.PortalDistance));
        // Portal distance only matters when the portal is not placed at the hand, so its row is
        // disabled otherwise.
        root.Q("portal-distance-row")?.SetEnabled(!controller.PortalAtHand);
        // The host-steers switch is shown only while group movement is on.
        Show("host-steers", controller.GroupMovement);
        SetText("group-hint", !controller.GroupMovement
            ? "Each headset moves on its own: people in the same room no longer match the scene."
            : controller.HostSteers
                ? "The host (first headset of the room) moves the whole group; the others' sticks do nothing."
                : "Every headset's sticks move the whole group.");
        Show("movement-missing", !controller.HasTrackingReceiver);
        SetToggle("bitrate-auto", controller.BitrateAuto);
        Show("bitrate-row", !controller.BitrateAuto);
        SetSlider("bitrate", controller.BitrateMbps);
        SetText("bitrate-value", string.Format("{0} Mbit/s", controller.BitrateMbps));
        SetText("bitrate-hint", controller.BitrateAuto
            ? "The headset requests its bitrate when it connects (50 Mbit/s by default)."
            : "Higher = sharper, but beyond what the Wi-Fi can carry, latency shoots up (~50 recommended).");
        SetToggle("foveated", controller.Foveated);
        SetText("foveated-hint", controller.Foveated
            ? "The center of the view gets ~2.3x more detail for about the same rendering cost. The headset follows automatically."
            : "Uniform image: less sharp at the center.");
        SetToggle("hevc", controller.Hevc);
        SetSlider("capture-fps", controller.CaptureFps);
        SetText("capture-fps-value", string.Format("{0:F0} /s", controller.CaptureFps));
        SetSlider("render-fps", controller.RenderFps);
        SetText("render-fps-value", string.Format("{0} fps", controller.RenderFps));
        SetToggle("splats-visible", controller.SplatsVisible);
        SetToggle("cuda", controller.CudaEnabled);
        SetSlider("lod-budget", controller.LodBudgetMillions);
        // The invariant culture keeps the decimal point fixed, whatever the machine's culture.
        SetText("lod-value", Invariant($"{controller.LodBudgetMillions:F1} M splats"));
        root.Q<SliderInt>("sh").SetValueWithoutNotify(controller.ShDegree);
        SetText("sh-value", controller.ShDegree == 0 ? "0 (flat color, fastest)" : controller.ShDegree.ToString());
        root.Q<SliderInt>("sort").SetValueWithoutNotify(controller.SortEveryNFrames);
        root.Q<SliderInt>("max-players").SetValueWithoutNotify(controller.Players);
        SetText("max-players-value", controller.Players.ToString());
        SetText("max-players-hint", controller.PlayersNeedRestart
            ? string.Format("Serving {0} now: restart the server to apply.", controller.SessionCount)
            : "Each headset gets its own view and video stream; one more is told the server is full.");
        SetText("sort-value", string.Format("{0} frames", controller.SortEveryNFrames));
        Show("render-missing", !controller.HasSplats);
    }

    /// <summary>
    /// Also refreshes the controls, then the status chips, the home page, the lists and the video
    /// and render hints.
    /// </summary>
    void RefreshLive()
    {
        if (root == null) return;
        RefreshControls();
        Show("preview-empty", controller.PreviewTexture == null);

        // Counts only session slots that currently have a player, not the number of sessions.
        int connected = Enumerable.Range(0, controller.SessionCount).Count(s => controller.Player(s) != null);
        var active = controller.LibraryItems.Where(SelriliaServerController.IsActive).ToList();

        SetText("chip-fps", string.Format("{0:F0} fps", controller.PcFps));
        SetText("chip-headsets", connected == 0 ? "No headset"
            : connected == 1 ? "1 headset"
            : string.Format("{0} headsets", connected));
        SetText("chip-scene", active.Count == 0 ? "No scene" : string.Join(", ", active.Select(i => ShortName(i.Name))));
        SetText("home-scene", active.Count == 0 ? "No scene loaded" : string.Join("\n", active.Select(i => ShortName(i.Name))));
        SetText("home-scene-state", active.Count == 0
            ? "Load one from the Scenes tab, or from a headset (Menu / Y)."
            : string.Join(" · ", active.Select(i => StateText(i.State) + LodText(controller.ItemLod(i)))));
        Show("home-unload-all", active.Count > 0);

        int paired = controller.PairedHeadsets().Count;
        SetText("home-headsets", connected == 0 ? "No headset connected"
            : connected == 1 ? "1 headset connected"
            : string.Format("{0} headsets connected", connected));
        SetText("home-paired", paired == 0 ? "No paired headset: pair one from the Headsets tab." : string.Format("{0} paired", paired));
        SetText("home-fps", string.Format("PC rendering: {0:F0} fps", controller.PcFps));
        SetText("home-encoder", controller.EncoderName.Length > 0 ? "Encoder: " + controller.EncoderName : "");

        // The library refresh runs last because it ends with RefreshPlacement, which depends on
        // the scene rows being current.
        RefreshPairingDialog();
        RefreshPlayers();
        RefreshPaired();
        RefreshLibrary();

        SetText("codec-hint", (controller.Hevc
                ? "Same decode cost on the Quest (hardware), finer detail at the same bitrate."
                : "H.264: the fallback if HEVC misbehaves.")
            + (controller.CodecNeedsRestart ? " Restart the server to apply."
                : controller.EncoderName.Length > 0 ? " Encoder: " + controller.EncoderName : ""));
        Show("cuda-row", controller.CudaPresent);
        SetText("cuda-hint", controller.CudaAvailable
            ? controller.CudaEnabled
                ? "Splats drawn front to back by CUDA, stopping once a pixel is opaque."
                : "Splats drawn by gsplat (blended quads)."
            : "CUDA unavailable: " + controller.CudaStatus + ". gsplat draws the splats.");
        Show("lod-row", controller.CudaAvailable && controller.CudaEnabled);
        SetText("lod-stats", controller.LodDrawnMillions > 0f
            ? Invariant($"Drawn now: {controller.LodDrawnMillions:F2} M splats (cut {controller.LodCutMs:F0} ms)")
            : "No .rad scene loaded.");
    }

    /// <summary>
    /// Only the first pending request is shown. A zero-width space after each "&lt;" keeps a
    /// headset name from forming a rich-text tag in the label.
    /// </summary>
    void RefreshPairingDialog()
    {
        var pending = controller.PendingPairings();
        shownRequest = pending.Count > 0 ? pending[0] : null;
        root.Q("pairing-modal").EnableInClassList("k-modal--visible", shownRequest != null);
        if (shownRequest == null) return;
        SetText("pairing-name", "\"" + shownRequest.questName.Replace("<", "<\u200B") + "\" wants to pair with " + controller.ServerName + ".");
        SetText("pairing-code", SelriliaServerController.FormatCode(shownRequest.code));
    }

    /// <summary>
    /// Rows are added or removed to match SessionCount and reused otherwise; slots are shown
    /// 1-based.
    /// </summary>
    void RefreshPlayers()
    {
        var list = root.Q("players-list");
        int count = controller.SessionCount;
        while (playerRows.Count < count)
        {
            var row = Clone(playerRow, "player-row");
            list.Add(row);
            playerRows.Add(row);
        }
        while (playerRows.Count > count)
        {
            playerRows[playerRows.Count - 1].RemoveFromHierarchy();
            playerRows.RemoveAt(playerRows.Count - 1);
        }

        for (int slot = 0; slot < count; slot++)
        {
            var row = playerRows[slot];
            var player = controller.Player(slot);
            var state = controller.SessionState(slot);
            row.Q<Label>("player-slot").text = (slot + 1).ToString();
            row.Q<Label>("player-name").text = player != null ? controller.HeadsetName(player.ClientId) : "No headset";

            string details = controller.RoomStatus(player);
            string occlusion = controller.OcclusionStatus(player);
            if (occlusion.Length > 0)
                details = details.Length > 0 ? details + "\n" + occlusion : occlusion;
            // The build line has three cases: build 0 or below shows "unknown"; a build equal to
            // this server's, or an unknown server build, shows just the number. For example,
            // headset 41 against server 42 shows both numbers.
            if (player != null && player.HasPose && player.LatestPacket.hasBuild)
            {
                int build = player.LatestPacket.buildNumber;
                string buildText = build <= 0 ? "app build unknown"
                    : build == SelriliaBuildInfo.Number || SelriliaBuildInfo.Number <= 0 ? string.Format("app build {0}", build)
                    : string.Format("app build {0} (this server is build {1})", build, SelriliaBuildInfo.Number);
                details = details.Length > 0 ? details + "\n" + buildText : buildText;
            }

            var address = row.Q<Label>("player-address");
            address.style.whiteSpace = WhiteSpace.Normal;
            address.text = player != null
                ? player.EndPoint?.Address?.ToString() + (details.Length > 0 ? "  ·  " + details : "")
                : "Waiting for a headset";

            // The badge is created once per row, next to the address label, and found again by
            // type on later refreshes.
            var badge = row.Q<SelriliaHeadsetStatusBadge>();
            if (badge == null)
            {
                badge = new SelriliaHeadsetStatusBadge();
                address.parent.Add(badge);
            }
            if (player != null && player.HasPose)
            {
                VRTrackingPacket packet = player.LatestPacket;
                badge.Set(in packet);
            }
            else
            {
                badge.style.display = DisplayStyle.None;
            }

            row.Q<Label>("player-state").text = SelriliaServerController.StateName(state);
            // Any earlier k-state-- class is removed before the current one is added.
            SetStateClass(row, "k-state--", StateKey(state));
        }

        // The remote-address line is added only when VpnAddress finds one.
        string vpn = VpnAddress();
        SetText("pairing-help", controller.PairingUnavailableReason != null
            ? "Pairing unavailable: " + controller.PairingUnavailableReason + "."
            : "To add a headset: in the Quest app, X opens the server list; pick \"" + controller.ServerName
              + "\", then accept the code here."
              + (vpn != null ? "\nFrom another network (Tailscale on the headset): \"Add by address\" in that list, then type " + vpn + "." : ""));
    }

    /// <summary>The PC's address in the 100.64.0.0/10 range (Tailscale), checked every 10 s.</summary>
    string VpnAddress()
    {
        if (Time.unscaledTime - vpnCheckedAt < 10f) return vpnAddress;
        vpnCheckedAt = Time.unscaledTime;
        vpnAddress = null;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    byte[] bytes = unicast.Address.GetAddressBytes();
                    if (bytes[0] == 100 && (bytes[1] & 192) == 64)
                    {
                        vpnAddress = unicast.Address.ToString();
                        return vpnAddress;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[SelriliaServerUI] network interfaces: " + e.Message);
        }
        return vpnAddress;
    }

    /// <summary>
    /// The list is rebuilt only when the paired id sequence changes; each remove button captures
    /// its own id. Names and dates are rewritten by index on every refresh.
    /// </summary>
    void RefreshPaired()
    {
        var paired = controller.PairedHeadsets();
        Show("paired-empty", paired.Count == 0);
        if (!paired.Select(h => h.id).SequenceEqual(pairedIds))
        {
            var list = root.Q("paired-list");
            list.Clear();
            pairedIds.Clear();
            foreach (var headset in paired)
            {
                uint id = headset.id;
                var row = Clone(pairedRow, "paired-row");
                row.Q<Button>("paired-remove").clicked += () => controller.RemoveHeadset(id);
                list.Add(row);
                pairedIds.Add(id);
            }
        }
        var rows = root.Q("paired-list").Children().ToList();
        for (int i = 0; i < paired.Count && i < rows.Count; i++)
        {
            rows[i].Q<Label>("paired-name").text = paired[i].name;
            rows[i].Q<Label>("paired-since").text = "Paired " + paired[i].pairedAt
                + (string.IsNullOrEmpty(paired[i].lastAddress) ? "" : " · " + paired[i].lastAddress);
        }
    }

    /// <summary>
    /// The folder field is filled from the controller only when it is empty and not focused, so
    /// text being typed is never overwritten.
    /// </summary>
    void RefreshLibrary()
    {
        var folder = root.Q<TextField>("library-folder");
        if (!HasFocus(folder) && folder.value != controller.LibraryFolder && string.IsNullOrEmpty(folder.value))
            folder.SetValueWithoutNotify(controller.LibraryFolder);
        SetText("library-status", controller.LibraryStatus);
        SetText("converter-hint", !controller.ConverterAvailable
            ? "build-lod.exe missing (StreamingAssets/Tools): no conversion to .rad."
            : ".rad = level-of-detail version of a .ply (\"Convert\", the .ply stays): opens at once and streams from the disk, finer where the headsets look (CUDA).");
        Show("scenes-unload-all", controller.AnyActive);

        IReadOnlyList<SelriliaSplatLibrary.Item> items = controller.LibraryItems;
        // The empty hint appears only when the folder exists but holds no items.
        Show("scene-empty", controller.LibraryFolderExists && items.Count == 0);

        // Rows are rebuilt only when the name sequence changes. The click handlers capture the
        // name and look the item up at click time, so they always act on the controller's current
        // item.
        if (!items.Select(i => i.Name).SequenceEqual(sceneNames))
        {
            var list = root.Q("scene-list");
            list.Clear();
            sceneNames.Clear();
            sceneRows.Clear();
            foreach (var entry in items)
            {
                string name = entry.Name;
                var row = Clone(sceneRow, "scene-row");
                row.Q<Button>("scene-load").clicked += () =>
                {
                    var item = FindItem(name);
                    if (item == null) return;
                    if (SelriliaServerController.IsActive(item))
                    {
                        controller.Unload(item);
                        return;
                    }
                    controller.Load(item);
                };
                row.Q<Button>("scene-convert").clicked += () =>
                {
                    var item = FindItem(name);
                    if (item != null) controller.Convert(item);
                };
                // The same button opens the placement panel for this scene or closes it if it is
                // already open.
                row.Q<Button>("scene-place").clicked += () => placing = placing == name ? null : name;
                list.Add(row);
                sceneNames.Add(name);
                sceneRows[name] = row;
            }
        }

        // Updates every row in place; items without a row are skipped.
        foreach (var item in items)
        {
            if (!sceneRows.TryGetValue(item.Name, out var row)) continue;
            bool loaded = item.State == SelriliaLibraryProtocol.EntryState.Loaded;
            bool isActive = SelriliaServerController.IsActive(item);
            var lod = controller.ItemLod(item);

            row.Q<Label>("scene-name").text = item.Name;
            Texture2D thumbnail = controller.Thumbnail(item);
            var thumb = row.Q("scene-thumb");
            // The background is replaced only when the thumbnail texture has changed.
            if (thumb != null && thumb.style.backgroundImage.value.texture != thumbnail)
                thumb.style.backgroundImage = thumbnail != null ? new StyleBackground(thumbnail) : new StyleBackground(StyleKeyword.None);
            row.Q<Label>("scene-info").text = FormatSize(item.SizeKB) + " · " + StateText(item.State);
            row.EnableInClassList("k-scene--loaded", loaded);
            row.EnableInClassList("k-scene--loading", item.State == SelriliaLibraryProtocol.EntryState.Loading);
            row.EnableInClassList("k-scene--failed", item.State == SelriliaLibraryProtocol.EntryState.Failed);
            row.EnableInClassList("k-scene--rad", !item.IsSource);

            var badge = row.Q<Label>("scene-badge");
            // LodText starts with " · " for use after other text; the badge strips it.
            badge.text = LodText(lod).TrimStart(' ', '·');
            badge.EnableInClassList("k-badge--ready", lod.status == SelriliaServerController.LodStatus.Ready);
            badge.EnableInClassList("k-badge--busy", lod.status == SelriliaServerController.LodStatus.Converting
                || lod.status == SelriliaServerController.LodStatus.Queued
                || lod.status == SelriliaServerController.LodStatus.Streaming);
            badge.EnableInClassList("k-badge--failed", lod.status == SelriliaServerController.LodStatus.Failed);
            badge.EnableInClassList("k-badge--lod", lod.status == SelriliaServerController.LodStatus.Rad);

            var progress = row.Q<ProgressBar>("scene-progress");
            // The progress bar shows only while converting or streaming.
            bool busy = lod.status == SelriliaServerController.LodStatus.Converting || lod.status == SelriliaServerController.LodStatus.Streaming;
            progress.EnableInClassList("k-hidden", !busy);
            if (busy) progress.value = lod.progress;

            row.Q<Button>("scene-convert").EnableInClassList("k-hidden", !controller.CanConvert(item));
            var load = row.Q<Button>("scene-load");
            load.text = isActive ? "Unload" : "Load";
            load.EnableInClassList("k-button--primary", !isActive);
            load.EnableInClassList("k-button--danger", isActive);
            var place = row.Q<Button>("scene-place");
            place.EnableInClassList("k-hidden", !loaded);
            place.text = placing == item.Name ? "Close" : "Place";
        }
        RefreshPlacement();
    }

    /// <summary>
    /// The panel shows only for a loaded item; SetField skips a field while it has focus, so typing
    /// is not interrupted.
    /// </summary>
    void RefreshPlacement()
    {
        var item = FindItem(placing);
        bool visible = item != null && item.State == SelriliaLibraryProtocol.EntryState.Loaded;
        if (!visible) placing = null;
        root.Q("placement").EnableInClassList("k-placement--hidden", !visible);
        if (!visible) return;
        // A missing placement is shown as a default one.
        var placement = item.Placement ?? new SelriliaSplatLibrary.Placement();
        SetText("placement-title", "Placement · " + ShortName(item.Name));
        SetField("placement-x", placement.position.x);
        SetField("placement-y", placement.position.y);
        SetField("placement-z", placement.position.z);
        SetField("placement-yaw", placement.yaw);
        SetField("placement-scale", placement.scale);
        root.Q<Button>("placement-frame").text = SelriliaServerController.SourceFrame(item) + "  ▸";
    }

    /// <summary>
    /// Copies every field of the current placement, changes the one axis and rounds it to three
    /// decimals, then hands the new value to the controller and redraws the panel. Yaw wraps into
    /// 0..360, and scale stays at 0.01 or above. An unknown axis sends an unchanged copy.
    /// </summary>
    void EditPlacement(string axis, Func<float, float> edit)
    {
        var item = FindItem(placing);
        if (item == null) return;
        var current = item.Placement ?? new SelriliaSplatLibrary.Placement();
        var next = new SelriliaSplatLibrary.Placement
        {
            position = current.position,
            yaw = current.yaw,
            scale = current.scale,
            coordinates = current.coordinates,
            hasView = current.hasView,
            viewPosition = current.viewPosition,
            viewDirection = current.viewDirection,
            viewTanHalf = current.viewTanHalf
        };
        switch (axis)
        {
            case "x": next.position.x = Round(edit(current.position.x)); break;
            case "y": next.position.y = Round(edit(current.position.y)); break;
            case "z": next.position.z = Round(edit(current.position.z)); break;
            case "yaw": next.yaw = Round(Mathf.Repeat(edit(current.yaw), 360f)); break;
            case "scale": next.scale = Round(Mathf.Max(0.01f, edit(current.scale))); break;
        }
        controller.SetPlacement(item, next);
        RefreshPlacement();
    }

    /// <summary>
    /// Looks up the item by exact name, first match; a null name returns null without searching.
    /// </summary>
    SelriliaSplatLibrary.Item FindItem(string name)
    {
        if (name == null) return null;
        return controller.LibraryItems.FirstOrDefault(i => i.Name == name);
    }

    /// <summary>
    /// Returns the named row inside the instantiated template, or the template container itself if
    /// the name is not found.
    /// </summary>
    static VisualElement Clone(VisualTreeAsset template, string rowName)
    {
        TemplateContainer container = template.Instantiate();
        return container.Q(rowName) ?? container;
    }

    /// <summary>
    /// Missing labels are ignored, and the text is assigned only when it differs.
    /// </summary>
    void SetText(string name, string text)
    {
        var label = root.Q<Label>(name);
        if (label != null && label.text != text) label.text = text;
    }

    /// <summary>
    /// Visibility is controlled through the k-hidden class, and missing elements are ignored.
    /// </summary>
    void Show(string name, bool visible)
    {
        root.Q(name)?.EnableInClassList("k-hidden", !visible);
    }

    void SetToggle(string name, bool value)
    {
        root.Q<Toggle>(name)?.SetValueWithoutNotify(value);
    }

    void SetSlider(string name, float value)
    {
        root.Q<Slider>(name)?.SetValueWithoutNotify(value);
    }

    void SetField(string name, float value)
    {
        var field = root.Q<FloatField>(name);
        if (field != null && !HasFocus(field)) field.SetValueWithoutNotify(value);
    }

    /// <summary>
    /// True when the focused element is e or one of its descendants, such as the inner text input
    /// of a field.
    /// </summary>
    static bool HasFocus(VisualElement e)
    {
        var focused = e.focusController?.focusedElement as VisualElement;
        return focused != null && (focused == e || e.Contains(focused));
    }

    static void SetStateClass(VisualElement e, string prefix, string key)
    {
        foreach (string cls in e.GetClasses().Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            e.RemoveFromClassList(cls);
        e.AddToClassList(prefix + key);
    }

    /// <summary>
    /// Any state not listed maps to "not-started".
    /// </summary>
    static string StateKey(SelriliaServerController.VideoState state)
    {
        switch (state)
        {
            case SelriliaServerController.VideoState.Connecting: return "connecting";
            case SelriliaServerController.VideoState.Connected: return "connected";
            case SelriliaServerController.VideoState.Streaming: return "streaming";
            case SelriliaServerController.VideoState.Error: return "error";
            case SelriliaServerController.VideoState.Stopping: return "stopping";
            default: return "not-started";
        }
    }

    static string StateText(SelriliaLibraryProtocol.EntryState state)
    {
        switch (state)
        {
            case SelriliaLibraryProtocol.EntryState.Loaded: return "loaded";
            case SelriliaLibraryProtocol.EntryState.Loading: return "loading…";
            case SelriliaLibraryProtocol.EntryState.Failed: return "failed (see the log)";
            default: return "not loaded";
        }
    }

    static string LodText(SelriliaServerController.LodInfo lod)
    {
        switch (lod.status)
        {
            case SelriliaServerController.LodStatus.Streaming: return string.Format(" · reading {0:F0} %", lod.progress * 100f);
            case SelriliaServerController.LodStatus.Rad: return " · LoD";
            case SelriliaServerController.LodStatus.Ready: return " · .rad ready";
            case SelriliaServerController.LodStatus.Converting: return " · " + SelriliaServerController.ConvertingText(lod);
            case SelriliaServerController.LodStatus.Queued: return " · conversion queued";
            case SelriliaServerController.LodStatus.Failed: return " · conversion failed";
            default: return "";
        }
    }

    /// <summary>
    /// Keeps the part after the last '/', for example "folder/sub/scene.ply" becomes "scene.ply";
    /// backslashes are not treated as separators.
    /// </summary>
    static string ShortName(string name)
    {
        int slash = name.LastIndexOf('/');
        return slash < 0 ? name : name.Substring(slash + 1);
    }

    /// <summary>
    /// Sizes below 1048576 KB are shown in MB without decimals, for example 512000 gives "500 MB";
    /// larger ones are shown in GB with one decimal, for example 2097152 gives "2.0 GB".
    /// </summary>
    static string FormatSize(uint kb)
    {
        if (kb < 1048576u) return string.Format("{0:F0} MB", kb / 1024f);
        return string.Format("{0:F1} GB", kb / 1048576f);
    }

    /// <summary>
    /// Rounds to three decimals, for example 0.30000001 becomes 0.3.
    /// </summary>
    static float Round(float v) => Mathf.Round(v * 1000f) / 1000f;

    static string Invariant(FormattableString s) => FormattableString.Invariant(s);
}
