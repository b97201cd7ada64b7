/*
 * Defines an immutable record that carries only a run identifier.
 */
using System;

namespace DatabaseMonitor.Api;

/// <summary>
/// Records compare by value, so two items with the same RunId are equal.
/// </summary>
public sealed record RefreshWorkItem(Guid RunId);
