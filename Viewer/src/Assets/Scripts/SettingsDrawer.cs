/*
 * Builds the UI size and model quality buttons of a settings drawer, applies the saved choices at
 * construction, and writes each new choice back to PlayerPrefs. The size choice is stored as a
 * multiplier and applied to the panel scale read at construction, which Restore puts back. Quality
 * changes are announced through QualityChanged, which is not raised for the value loaded at
 * startup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The settings drawer: UI size and model quality, persisted to PlayerPrefs. The UI size
/// option scales the whole panel, so pixel-based values (sizes, padding, stroke widths)
/// follow it.
/// </summary>
public sealed class SettingsDrawer
{
    private const string ScaleKey = "settings.uiScale";
    private const float DefaultScale = 1.15f;
    private const string QualityKey = "settings.lodQuality";

    private readonly PanelSettings panelSettings;
    /// <summary>
    /// The panel's scale at construction. Every size option multiplies this value rather than the
    /// current scale, so choices do not compound: a base of 1.0 with option 1.3 gives 1.3, and
    /// picking 1.15 afterwards gives 1.15.
    /// </summary>
    private readonly float baseScale;
    private readonly VisualElement drawer;
    private readonly Button toggleButton;
    private readonly List<(Button Button, float Value)> scaleButtons = new List<(Button, float)>();
    private readonly List<(Button Button, GltfLod.LodQuality Value)> qualityButtons = new List<(Button, GltfLod.LodQuality)>();

    private static readonly float[] ScaleOptions = { 1f, 1.15f, 1.3f, 1.5f };

    private static readonly (GltfLod.LodQuality Value, string Label)[] QualityOptions =
    {
        (GltfLod.LodQuality.Low, "Thấp"),
        (GltfLod.LodQuality.Medium, "Trung bình"),
        (GltfLod.LodQuality.High, "Cao"),
    };

    public bool IsOpen => drawer.ClassListContains("settings-drawer--open");

    /// <summary>The model LOD level.</summary>
    public GltfLod.LodQuality Quality { get; private set; }

    /// <summary>Raised when the quality changes.</summary>
    public event System.Action<GltfLod.LodQuality> QualityChanged;

    public SettingsDrawer(VisualElement root, PanelSettings panelSettings)
    {
        this.panelSettings = panelSettings;
        baseScale = panelSettings.scale;

        drawer = root.Q("settingsDrawer");
        toggleButton = root.Q<Button>("settingsButton");

        toggleButton.clicked += () => SetOpen(!IsOpen);
        root.Q<Button>("settingsCloseButton").clicked += () => SetOpen(false);

        var options = root.Q("scaleOptions");
        options.Clear();
        foreach (var value in ScaleOptions)
        {
            // The button text is the multiplier as a rounded percentage; for example, 1.15 becomes
            // 115%.
            var button = new Button(() => SetScale(value)) { text = Mathf.RoundToInt(value * 100) + "%" };
            button.AddToClassList("scale-option");
            options.Add(button);
            scaleButtons.Add((button, value));
        }

        var savedScale = PlayerPrefs.GetFloat(ScaleKey, DefaultScale);
        // A saved value that is not one of ScaleOptions is still applied, but no button is marked
        // active because none matches it.
        SetScale(savedScale);

        var qualityContainer = root.Q("qualityOptions");
        qualityContainer.Clear();
        foreach (var (value, label) in QualityOptions)
        {
            var button = new Button(() => SetQuality(value)) { text = label };
            button.AddToClassList("scale-option");
            qualityContainer.Add(button);
            qualityButtons.Add((button, value));
        }

        var savedQuality = PlayerPrefs.GetInt(QualityKey, (int)GltfLod.LodQuality.High);
        // A stored integer that is not a defined enum value falls back to High, as does a missing
        // key.
        Quality = System.Enum.IsDefined(typeof(GltfLod.LodQuality), savedQuality)
            ? (GltfLod.LodQuality)savedQuality
            : GltfLod.LodQuality.High;
        ShowQuality();
    }

    public void SetOpen(bool open)
    {
        drawer.EnableInClassList("settings-drawer--open", open);
        toggleButton.EnableInClassList("icon-button--active", open);
    }

    public void Restore()
    {
        panelSettings.scale = baseScale;
    }

    private void SetScale(float value)
    {
        panelSettings.scale = baseScale * value;
        // Only the multiplier is saved, never its product with baseScale.
        PlayerPrefs.SetFloat(ScaleKey, value);
        foreach (var (button, scale) in scaleButtons)
            button.EnableInClassList("scale-option--active", Mathf.Approximately(scale, value));
    }

    private void SetQuality(GltfLod.LodQuality value)
    {
        // Picking the current quality again neither saves nor raises QualityChanged.
        if (Quality == value) return;

        Quality = value;
        PlayerPrefs.SetInt(QualityKey, (int)value);
        ShowQuality();
        QualityChanged?.Invoke(value);
    }

    private void ShowQuality()
    {
        foreach (var (button, value) in qualityButtons)
            button.EnableInClassList("scale-option--active", value == Quality);
    }
}
