/*
 * Holds one snapshot of readings and flags. Every property is init-only, so callers fill it with
 * an object initializer and make a changed copy with a with-expression. Equality is by value over
 * all properties, so two snapshots are equal only when every reading and flag matches. Record
 * equality uses double.Equals, under which NaN equals NaN.
 */
namespace SOLBENEX.Sim.Core.Telemetry;

/// <summary>
/// Snapshot of a machine's auxiliary readouts: lubrication, coolant, gearbox,
/// DC and auxiliary buses, generator, excitation, drive motor, bearings,
/// protection and vibration, plus the derived warning flags.
/// </summary>
public sealed record AuxReadouts
{
    /// <summary>
    /// Any property left out of the initializer keeps its default, 0 for numbers and false for
    /// flags, so an omitted reading looks the same as a measured zero.
    /// </summary>
    public double OilTempC { get; init; }
    public double OilPressureBarA { get; init; }
    public double OilPressureBarB { get; init; }
    public double OilPressurePumpA { get; init; }
    public double OilPressurePumpB { get; init; }
    public double OilLevelL { get; init; }
    public double OilFlowLpm { get; init; }
    public bool OilFlowAlarm { get; init; }

    public double CoolantTempC { get; init; }
    public double CoolantPressurePsi { get; init; }
    public double CoolantFlowLpm { get; init; }
    public bool CoolantFlowAlarm { get; init; }

    public double GearboxInputRpm { get; init; }
    public double GearboxOutputRpm { get; init; }
    public double GearboxTorqueNm { get; init; }
    public double GearboxOilTempC { get; init; }

    public double DcBusTempC { get; init; }
    public double DcProtectionTempC { get; init; }
    public double DcBusVoltageV { get; init; }
    public double DcBusCurrentA { get; init; }
    public bool DcBusEnergised { get; init; }

    public double AuxLoadKw { get; init; }
    public double AuxHeaterKw { get; init; }
    public double AuxInverterRatedKw { get; init; }
    public bool AuxBusEnergised { get; init; }
    public bool AuxInverterOverload { get; init; }

    public double GenTempC { get; init; }
    public double GenCoolantTempC { get; init; }
    public double GenCoolantFlowLpm { get; init; }
    public bool GenHeaterOn { get; init; }

    public double AvrSetpointV { get; init; }
    public double QSetpointMvar { get; init; }
    public double ExcitationPct { get; init; }
    public double PhaseAngleDeg { get; init; }
    public bool SynchroLocked { get; init; }

    public double MotorRpm { get; init; }
    public double MotorPowerInputMw { get; init; }
    public double InertiaGvas { get; init; }

    public double BearingATempC { get; init; }
    public double BearingBTempC { get; init; }

    public bool BrakesArmed { get; init; }
    public bool ThermalTripArmed { get; init; }
    public bool LubeTripArmed { get; init; }
    /// <summary>
    /// Because flags default to false, FuseHealth reads false unless the builder sets it to true.
    /// </summary>
    public bool FuseHealth { get; init; }
    public bool BrakeEngaged { get; init; }

    public double VibrationMmS { get; init; }
    public bool VibrationWarn { get; init; }

    public double DeRatePct { get; init; }
    public double AmbientAirTempC { get; init; }
    public double CoolingWaterInletC { get; init; }
    public double CoolingMarginC { get; init; }

    /// <summary>
    /// These warning flags are stored values. Nothing here computes them from the readings above,
    /// so they hold whatever the builder of the snapshot assigns.
    /// </summary>
    public bool StatorWarn { get; init; }
    public bool BearingWarn { get; init; }
    public bool OilWarn { get; init; }
    public bool GearboxWarn { get; init; }
    public bool DcBusWarn { get; init; }
    /// <summary>
    /// AnyWarning is not derived from the flags above it, so the code that builds a snapshot must
    /// set it to match them.
    /// </summary>
    public bool AnyWarning { get; init; }
}
