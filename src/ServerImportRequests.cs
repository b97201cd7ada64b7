/*
 * Immutable records carry a bulk server import as a list of connection rows.
 */
using DatabaseMonitor.Api;

public sealed record ImportServersRequest(
    IReadOnlyList<ImportServerRow> Rows
);

/// <summary>
/// Enabled defaults to true when a row omits it.
/// </summary>
public sealed record ImportServerRow(
    string Name,
    DatabaseEngine Engine,
    string Host,
    int Port,
    string DatabaseName,
    string Environment,
    string Username,
    string Password,
    bool Enabled = true
);
