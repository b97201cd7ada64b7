/*
 * Immutable records describing per-engine threshold checks, their numeric fields with defaults and
 * bounds, and resolved field values.
 */
using System.Collections.Generic;

namespace DatabaseMonitor.Api;

/// <summary>
/// The record does not check that DefaultValue lies within Minimum and Maximum.
/// </summary>
public sealed record ThresholdFieldDefinition(string Key, string Label,
                                              double DefaultValue, double Minimum,
                                              double Maximum, string Unit);

public sealed record ThresholdCheckDefinition(DatabaseEngine Engine, string CheckId,
                                              string Label, string Description,
                                              bool LowerIsWorse,
                                              IReadOnlyList<ThresholdFieldDefinition>
                                              Fields);

/// <summary>
/// Copies a field's definition metadata alongside the Value in use and an Overridden flag.
/// </summary>
public sealed record ThresholdFieldValue(string Key, string Label, double Value,
                                         double DefaultValue, double Minimum,
                                         double Maximum, string Unit,
                                         bool Overridden);
