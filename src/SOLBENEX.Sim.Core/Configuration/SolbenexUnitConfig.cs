using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLBENEX.Sim.Core.Configuration;

/// <summary>
/// Complete static configuration for ONE synchronous generating unit built as a SOLBENEX drive-train:
/// DC motor-drive, fly-wheel shaft, gearbox and synchronous generating head.
/// The settings serialise to and from JSON.
/// </summary>
public sealed class SolbenexUnitConfig
{
    /// <summary>
    /// Shared by ToJson and FromJson so that saved files read back the same way: camelCase names
    /// and enum names as strings. Changing either one stops existing files from loading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Generator nameplate (MW). When set above 0 this is used;
    /// otherwise it is taken from <see cref="GenHeadConfig.RatedPowerMw"/> instead.
    /// </summary>
    [JsonIgnore]
    public double EffectiveNameplateMw => NameplateMw > 0 ? NameplateMw : GenHead.RatedPowerMw;

    /// <summary>Shaft speed (RPM) at which the generator runs at synchronous speed:
    /// the generator's synchronous speed × the gear ratio.</summary>
    [JsonIgnore]
    public double SynchronousShaftRpm => GenHead.SynchronousSpeedRpm * Gearbox.ShaftToGenRatio;

    /// <summary>Combined inertia referred to the shaft (kg·m²): fly-wheel + rotor/gear².</summary>
    [JsonIgnore]
    public double ShaftReferredInertiaKgM2 => Shaft.InertiaKgM2 + GenHead.RotorInertiaKgM2 / (Gearbox.ShaftToGenRatio * Gearbox.ShaftToGenRatio);

    /// <summary>Stored kinetic energy of the shaft at synchronous speed (MJ).</summary>
    [JsonIgnore]
    public double StoredEnergyMjAtSync => Shaft.StoredEnergyMjAt(SynchronousShaftRpm);

    /// <summary>How long the fly-wheel-only store would bridge the full nameplate load (s).
    /// Computed as KE / nameplate; 0 when there is no nameplate.</summary>
    [JsonIgnore]
    public double RideThroughSec => EffectiveNameplateMw > 1e-6 ? StoredEnergyMjAtSync / EffectiveNameplateMw : 0;

    /// <summary>
    /// Members marked JsonIgnore are not written; they are recomputed from the sections after
    /// loading.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

    /// <summary>
    /// Deserialize returns null for the JSON literal null, so throwing here keeps the result
    /// non-null. Properties absent from the JSON keep their initialiser defaults.
    /// </summary>
    public static SolbenexUnitConfig FromJson(string json) =>
        JsonSerializer.Deserialize<SolbenexUnitConfig>(json, JsonOpts)
        ?? throw new InvalidOperationException("SOLBENEX unit config JSON deserialised to null.");

    /// <summary>
    /// Overwrites any existing file at path.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, ToJson());

    public static SolbenexUnitConfig Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>One representative 10 MW unit with all default settings.</summary>
    public static SolbenexUnitConfig Default10Mw() => new();

    /// <summary>Identifier — human-readable only; never part of computation.</summary>
    public string Id { get; set; } = "001";

    /// <summary>Display name of the unit.</summary>
    public string Name { get; set; } = "SOLBENEX-Sim-Pro Unit 001";

    /// <summary>Continuous-rating nameplate of the WHOLE unit (MW). Distinct from
    /// <see cref="GenHeadConfig.RatedPowerMw"/>; a value of 0 or less falls back to
    /// GenHead.RatedPowerMw. Defaults to 10 MW.</summary>
    public double NameplateMw { get; set; } = 10.0;

    /// <summary>
    /// Sections omitted from the JSON keep these default instances.
    /// </summary>
    public DcDriveConfig DcDrive { get; set; } = new();

    public ShaftConfig Shaft { get; set; } = new();

    /// <summary>
    /// ShaftToGenRatio enters SynchronousShaftRpm and, squared, the inertia referral: a ratio of 2
    /// divides rotor inertia by 4.
    /// </summary>
    public GearboxConfig Gearbox { get; set; } = new();

    public GenHeadConfig GenHead { get; set; } = new();

    public DcSourceConfig DcSource { get; set; } = new();

    public BessConfig Bess { get; set; } = new();

    public AcTopologyConfig AcTopology { get; set; } = new();

    public AuxInverterConfig AuxInverter { get; set; } = new();

    public HeatersConfig Heaters { get; set; } = new();

    /// <summary>Protection trip thresholds and time-delays.</summary>
    public ProtectionConfig Protection { get; set; } = new();

    /// <summary>Environment &amp; ambient settings.</summary>
    public EnvironmentConfig Environment { get; set; } = new();

    /// <summary>Lubrication oil system settings.</summary>
    public LubeConfig Lube { get; set; } = new();
}
