using System.ComponentModel.DataAnnotations;

namespace DatabaseMonitor.Api;

/// <summary>A monitoring check's editable thresholds for one engine.</summary>
public sealed record ThresholdCheckValue(
    DatabaseEngine Engine,
    string CheckId,
    string Label,
    string Description,
    bool LowerIsWorse,
    IReadOnlyList<ThresholdFieldValue> Fields);

/// <summary>Full threshold listing for the page.</summary>
public sealed record ThresholdPayload(
    string Environment,
    IReadOnlyList<string> EnvironmentOrder,
    IReadOnlyList<ThresholdCheckValue> Checks);

/// <summary>Save request: one check field identified by engine + check id + field key.</summary>
public sealed record ThresholdSaveValue(
    DatabaseEngine Engine,
    [Required] string CheckId,
    [Required] string FieldKey,
    double Value);
