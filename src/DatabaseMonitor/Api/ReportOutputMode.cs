using System.Data.Common;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Oracle.ManagedDataAccess.Client;
using MySqlConnector;
using Npgsql;

namespace DatabaseMonitor.Api;

/// <summary>
/// Zero is ConsolidatedDatasets, so an unspecified mode defaults to consolidated output.
/// </summary>
public enum ReportOutputMode
{
    ConsolidatedDatasets = 0,
    PerServer = 1
}
