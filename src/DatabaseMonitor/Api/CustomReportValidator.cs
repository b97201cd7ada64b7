/*
 * Validates a request to save a custom SQL report. Validate checks the report name and the sheet
 * count, then passes each sheet to ValidateSheet, and all issues go into one shared list. Each
 * sheet's SQL is first masked so that comments and string literals can neither hide nor fake
 * keywords. The masked text is scanned with generated regexes for forbidden statements and for
 * write operations. The writes are replayed in text order against a set of temporary tables, so
 * INSERT, UPDATE, DELETE and DROP are accepted only on a temporary object that the same sheet
 * created earlier. The result is valid only when no issue was recorded.
 */
using System.Text.RegularExpressions;

namespace DatabaseMonitor.Api;

public static partial class CustomReportValidator
{
    public static CustomReportValidationResult Validate(CustomReportSaveRequest request)
    {
        // One list collects issues for the whole report; report-level issues use number 0 and the
        // label "Report" so they stay apart from 1-based sheet issues.
        var issues = new List<CustomReportValidationIssue>();
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            issues.Add(new CustomReportValidationIssue(0, "Report", "A report name is required."));
        }
        // The null-conditional makes a null name compare as false, so a null name reports only the
        // required-name issue; the length is measured after trimming.
        if (request.Name?.Trim().Length > 160)
        {
            issues.Add(new CustomReportValidationIssue(0, "Report", "The report name cannot exceed 160 characters."));
        }
        // The pattern holds only for a non-null array of 1 to 20 sheets, so null, empty and 21 or
        // more all give this one issue; the sheets present are still validated below.
        if (request.Sheets is not { Length: > 0 and <= 20 })
        {
            issues.Add(new CustomReportValidationIssue(0, "Report", "Add between 1 and 20 report sheets."));
        }
        if (request.Sheets is not null)
        {
            for (var index = 0; index < request.Sheets.Length; index++)
            {
                // Sheet numbers are 1-based so issues point at the sheet as the user counts them.
                ValidateSheet(request.Engine, request.Sheets[index], index + 1, issues);
            }
        }
        return new CustomReportValidationResult(issues.Count == 0, issues);
    }

    private static void ValidateSheet(DatabaseEngine engine, CustomReportSheetInput sheet, int number, List<CustomReportValidationIssue> issues)
    {
        // Blank names fall back to a positional label, so an unnamed third sheet reports its
        // issues as "Sheet 3".
        var name = string.IsNullOrWhiteSpace(sheet.Name) ? $"Sheet {number}" : sheet.Name.Trim();
        void Add(string message) => issues.Add(new CustomReportValidationIssue(number, name, message));
        if (string.IsNullOrWhiteSpace(sheet.Name)) Add("A sheet name is required.");
        if (sheet.Name?.Trim().Length > 80) Add("The sheet name cannot exceed 80 characters.");
        // The context is optional; when given, its trimmed form must start with a letter or
        // underscore and be at most 128 characters long (1 plus up to 127).
        if (!string.IsNullOrWhiteSpace(sheet.DatabaseContext) && !Regex.IsMatch(sheet.DatabaseContext.Trim(), @"^[A-Za-z_][A-Za-z0-9_$]{0,127}$"))
        {
            Add("Database context must be a simple database or schema name without spaces or punctuation.");
        }
        // The SQL checks below need usable text, so empty or oversized SQL ends this sheet's
        // checks after one issue.
        if (string.IsNullOrWhiteSpace(sheet.QueryText)) { Add("SQL text is required."); return; }
        if (sheet.QueryText.Length > 200_000) { Add("SQL text cannot exceed 200,000 characters."); return; }
        // Masking replaces characters one for one, so match indexes in the masked text still give
        // statement order.
        var masked = MaskCommentsAndStrings(sheet.QueryText, engine);
        // Only the opener of an unclosed block comment survives masking, and everything after it
        // is blanked; the sheet stops here because its remaining keywords can't be checked.
        if (UnterminatedBlockComment().IsMatch(masked)) { Add("The SQL contains an unterminated block comment."); return; }
        // Each occurrence adds its own issue, so "EXEC a; EXEC b" gives two.
        foreach (Match match in DangerousTokens().Matches(masked)) Add(match.Value.Trim() + " is not allowed in a custom report.");
        foreach (Match match in DangerousSet().Matches(masked)) Add(match.Value.Trim() + " is not allowed in a custom report.");
        if (engine == DatabaseEngine.SqlServer && GlobalTemp().IsMatch(masked)) Add("Global temporary tables (##name) are not allowed; use a session-local #name table.");
        // Each regex scans the whole text separately, so the matches are merged here and sorted by
        // position below.
        var operations = new List<MatchOperation>();
        AddOperations(operations, CreateTable(), masked, Operation.Create, targetGroup: 2, prefixGroup: 1);
        AddOperations(operations, DropTable(), masked, Operation.Drop, targetGroup: 1);
        AddOperations(operations, InsertTarget(), masked, Operation.Insert, targetGroup: 1);
        AddOperations(operations, UpdateTarget(), masked, Operation.Update, targetGroup: 1);
        AddOperations(operations, DeleteTarget(), masked, Operation.Delete, targetGroup: 1);
        if (engine is DatabaseEngine.SqlServer or DatabaseEngine.PostgreSql) AddOperations(operations, SelectIntoTarget(), masked, Operation.SelectInto, targetGroup: 2, prefixGroup: 1);
        if (engine == DatabaseEngine.SqlServer) AddOperations(operations, DeclareTable(), masked, Operation.DeclareTable, targetGroup: 1);
        // Names compare case-insensitively, so CREATE TABLE #T followed by INSERT INTO #t matches.
        var createdTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Order matters: with INSERT INTO #t at index 0 and CREATE TABLE #t at index 40, the
        // INSERT is checked first and is rejected.
        foreach (var operation in operations.OrderBy(item => item.Index))
        {
            // A comma list or a dotted name stays whole here, so it never equals one created name.
            var target = NormalizeTarget(operation.Target);
            switch (operation.Kind)
            {
                case Operation.Create:
                    // Only an accepted CREATE enters the set, so later writes to a rejected table
                    // are reported too.
                    if (!IsValidTemporaryCreate(engine, operation.Prefix, target)) Add("CREATE TABLE may target only a supported session-local temporary table; '" + target + "' is not allowed."); else createdTargets.Add(target);
                    break;
                case Operation.DeclareTable:
                    // A table variable declared as @name counts as a created object.
                    createdTargets.Add(target);
                    break;
                case Operation.SelectInto:
                    // A table created earlier is the INSERT target of a WITH query. PostgreSQL makes
                    // a new table temporary only with INTO TEMP.
                    if (createdTargets.Contains(target)) break;
                    // With PostgreSQL, even a plain name is refused unless INTO carries TEMP or
                    // TEMPORARY.
                    if (!IsTemporaryName(engine, target) || engine == DatabaseEngine.PostgreSql && !operation.Prefix.Contains("TEMP", StringComparison.OrdinalIgnoreCase)) Add("SELECT INTO may target only a temporary table; '" + target + "' is not allowed."); else createdTargets.Add(target);
                    break;
                case Operation.Insert or Operation.Update or Operation.Delete:
                    // The enum name upper-cased gives "INSERT", "UPDATE" or "DELETE" for the
                    // message.
                    if (!createdTargets.Contains(target)) Add(operation.Kind.ToString().ToUpperInvariant() + " may target only a temporary object created earlier in this sheet; '" + target + "' is not allowed.");
                    break;
                case Operation.Drop:
                    // Removal makes a later write or a second DROP of the same table fail.
                    if (!createdTargets.Contains(target)) Add("DROP TABLE may target only a temporary object created earlier in this sheet; '" + target + "' is not allowed."); else createdTargets.Remove(target);
                    break;
            }
        }
        var createCount = operations.Count(item => item.Kind == Operation.Create);
        // Each CREATE word must be one that CreateTable matched; "CREATE INDEX ix ON #t" has one
        // CREATE and no CreateTable match, so it is refused.
        if (CreateWord().Matches(masked).Count != createCount) Add("Only CREATE TABLE for a supported temporary table is allowed.");
        // "DROP INDEX" counts as a DROP word without a DropTable match, so it is refused the same
        // way.
        if (DropWord().Matches(masked).Count != operations.Count(item => item.Kind == Operation.Drop)) Add("Only DROP TABLE for a temporary table created by this sheet is allowed.");
        // Masking means a SELECT inside a comment or string does not satisfy this.
        if (!ReturnsRows().IsMatch(masked)) Add("The sheet must contain a SELECT statement that returns report rows.");
    }

    /// <summary>
    /// Index is the match position in the masked text; Prefix is empty when the regex has no prefix
    /// group.
    /// </summary>
    private sealed record MatchOperation(int Index, Operation Kind, string Target, string Prefix);

    private enum Operation
    {
        Create,
        Drop,
        Insert,
        Update,
        Delete,
        SelectInto,
        DeclareTable,
    }

    /// <summary>
    /// SQL Server needs only a single-# name; PostgreSQL and MySQL need a TEMP keyword and an
    /// unqualified name; Oracle needs PRIVATE TEMPORARY and the ORA$PTT_ prefix; any other engine
    /// is refused.
    /// </summary>
    private static bool IsValidTemporaryCreate(DatabaseEngine engine, string prefix, string target)
    {
        return engine switch
        {
            DatabaseEngine.SqlServer => target.StartsWith('#') && !target.StartsWith("##", StringComparison.Ordinal),
            DatabaseEngine.PostgreSql or DatabaseEngine.MySql => prefix.Contains("TEMP", StringComparison.OrdinalIgnoreCase) && IsPlainTemporaryName(target),
            DatabaseEngine.Oracle => prefix.Contains("PRIVATE TEMPORARY", StringComparison.OrdinalIgnoreCase) && target.StartsWith("ORA$PTT_", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Unlike a create, SQL Server also accepts @ table variables here; the PostgreSQL TEMP keyword
    /// is checked by the caller.
    /// </summary>
    private static bool IsTemporaryName(DatabaseEngine engine, string target)
    {
        return engine switch
        {
            DatabaseEngine.SqlServer => target.StartsWith('#') && !target.StartsWith("##", StringComparison.Ordinal) || target.StartsWith('@'),
            DatabaseEngine.Oracle => target.StartsWith("ORA$PTT_", StringComparison.OrdinalIgnoreCase),
            DatabaseEngine.PostgreSql or DatabaseEngine.MySql => IsPlainTemporaryName(target),
            _ => false,
        };
    }

    /// <summary>
    /// Dots, quotes and spaces fail, so a schema-qualified name is refused.
    /// </summary>
    private static bool IsPlainTemporaryName(string value) => Regex.IsMatch(value, @"^[A-Za-z_][A-Za-z0-9_$]*$");

    /// <summary>
    /// Strips wrapping quotes, so "[#t]" becomes "#t" and "`tmp`" becomes "tmp".
    /// </summary>
    private static string NormalizeTarget(string value) => value.Trim().Trim('[', ']', '`', '"').TrimEnd(';');

    /// <summary>
    /// A prefixGroup of 0 means no prefix, since group 0 would be the whole match.
    /// </summary>
    private static void AddOperations(List<MatchOperation> target, Regex regex, string sql, Operation kind, int targetGroup, int prefixGroup = 0)
    {
        foreach (Match match in regex.Matches(sql))
        {
            target.Add(new MatchOperation(match.Index, kind, match.Groups[targetGroup].Value, prefixGroup == 0 ? "" : match.Groups[prefixGroup].Value));
        }
    }

    /// <summary>
    /// Replaces comments and quoted strings, delimiters included, with spaces. Newlines that end
    /// line comments are kept, and so is the opener of a block comment that is never closed.
    /// </summary>
    private static string MaskCommentsAndStrings(string value, DatabaseEngine engine)
    {
        var characters = value.ToCharArray();
        // '\0' means outside a literal; otherwise it holds the opening quote character.
        char quote = '\0';
        var lineComment = false;
        var blockComment = false;
        // Holds the opener's position so it can be put back if the comment never closes.
        var blockStart = 0;
        var backslashEscapes = false;
        for (var i = 0; i < characters.Length; i++)
        {
            if (lineComment)
            {
                // The newline is kept, and either \r or \n ends the comment.
                if (characters[i] is '\n' or '\r') lineComment = false; else characters[i] = ' ';
                continue;
            }
            if (blockComment)
            {
                if (i + 1 < characters.Length && characters[i] == '*' && characters[i + 1] == '/') { characters[i++] = ' '; characters[i] = ' '; blockComment = false; }
                else characters[i] = ' ';
                continue;
            }
            if (quote != '\0')
            {
                // A doubled quote is an escaped quote and keeps the string open. For example,
                // 'it''s' is one literal. A backslash escapes the next character in MySQL strings
                // and PostgreSQL E'' strings, so 'it\'s' is one literal there.
                if (backslashEscapes && characters[i] == '\\' && i + 1 < characters.Length) { characters[i++] = ' '; characters[i] = ' '; }
                else if (characters[i] == quote && i + 1 < characters.Length && characters[i + 1] == quote) { characters[i++] = ' '; characters[i] = ' '; }
                else if (characters[i] == quote) { characters[i] = ' '; quote = '\0'; }
                else characters[i] = ' ';
                continue;
            }
            if (i + 1 < characters.Length && characters[i] == '-' && characters[i + 1] == '-') { characters[i++] = ' '; characters[i] = ' '; lineComment = true; continue; }
            // Only MySQL treats # as a comment; in SQL Server it begins temporary table names.
            if (engine == DatabaseEngine.MySql && characters[i] == '#') { characters[i] = ' '; lineComment = true; continue; }
            if (i + 1 < characters.Length && characters[i] == '/' && characters[i + 1] == '*') { blockStart = i; characters[i++] = ' '; characters[i] = ' '; blockComment = true; continue; }
            if (characters[i] is '\'' or '"')
            {
                // Chosen per literal: every MySQL literal, and in PostgreSQL only a single-quoted
                // one right after E or e.
                backslashEscapes = engine == DatabaseEngine.MySql || engine == DatabaseEngine.PostgreSql && characters[i] == '\'' && i > 0 && characters[i - 1] is 'E' or 'e';
                quote = characters[i]; characters[i] = ' ';
            }
        }
        if (blockComment) { characters[blockStart] = '/'; characters[blockStart + 1] = '*'; }
        return new string(characters);
    }

    /// <summary>
    /// Word boundaries stop partial hits, so a column named DONE does not match DO.
    /// </summary>
    [GeneratedRegex(@"(?is)\b(ALTER|TRUNCATE|MERGE|REPLACE\s+INTO|RENAME|GRANT|REVOKE|DENY|EXEC(?:UTE)?|CALL|DO|PREPARE|COPY|LOAD\s+DATA|INTO\s+OUTFILE|INTO\s+DUMPFILE|OPENROWSET|OPENDATASOURCE|BULK\s+INSERT|BACKUP|RESTORE|DBCC|KILL|SHUTDOWN|ATTACH|DETACH|VACUUM|REINDEX|CREATE\s+(?:OR\s+REPLACE\s+)?(?:PROCEDURE|FUNCTION|TRIGGER|VIEW|DATABASE|SCHEMA|USER|ROLE)|XP_[A-Z0-9_]+|SP_EXECUTESQL)\b")]
    private static partial Regex DangerousTokens();

    [GeneratedRegex(@"(?is)\bSET\s+(IDENTITY_INSERT|ROLE|SESSION\s+AUTHORIZATION|GLOBAL|PERSIST|SQL_LOG_BIN)\b")]
    private static partial Regex DangerousSet();

    /// <summary>
    /// The table a statement writes: bare or in bracket or backtick quotes, with any schema or
    /// database parts. A list of tables is captured whole, so it never names one temporary table.
    /// </summary>
    private const string NamePart = @"(?:\[[^\]]*\]|`[^`]*`|[#@A-Za-z_][#@$A-Za-z0-9_]*)";
    private const string TableName = NamePart + @"(?:\s*\.\s*" + NamePart + ")*";
    /// <summary>
    /// Group 1 captures a whole comma list of possibly dotted names.
    /// </summary>
    private const string TargetTables = "(" + TableName + @"(?:\s*,\s*" + TableName + ")*)";

    /// <summary>
    /// Group 1 is the optional temporary prefix and group 2 the name; only a bare name part is
    /// captured.
    /// </summary>
    [GeneratedRegex(@"(?is)\bCREATE\s+((?:(?:GLOBAL|LOCAL|PRIVATE)\s+)?TEMP(?:ORARY)?\s+)?TABLE\s+([#@A-Za-z_][#@$A-Za-z0-9_]*)")]
    private static partial Regex CreateTable();

    [GeneratedRegex(@"(?is)\bDROP\s+TABLE\s+(?:IF\s+EXISTS\s+)?" + TargetTables)]
    private static partial Regex DropTable();

    [GeneratedRegex(@"(?is)\bINSERT\s+(?:INTO\s+)?" + TargetTables)]
    private static partial Regex InsertTarget();

    [GeneratedRegex(@"(?is)\bUPDATE\s+" + TargetTables)]
    private static partial Regex UpdateTarget();

    [GeneratedRegex(@"(?is)\bDELETE\s+(?:FROM\s+)?" + TargetTables)]
    private static partial Regex DeleteTarget();

    /// <summary>
    /// The lazy match stops at the first INTO and cannot cross a semicolon, so it stays within one
    /// statement. The first group is PostgreSQL's TEMP or TEMPORARY.
    /// </summary>
    [GeneratedRegex(@"(?is)\bSELECT\b[^;]*?\bINTO\s+((?:(?:GLOBAL|LOCAL)\s+)?TEMP(?:ORARY)?\s+)?(?:TABLE\s+)?" + TargetTables)]
    private static partial Regex SelectIntoTarget();

    [GeneratedRegex(@"(?is)\bDECLARE\s+(@[A-Za-z_][A-Za-z0-9_]*)\s+TABLE\b")]
    private static partial Regex DeclareTable();

    /// <summary>
    /// No word boundary is used, so ## is found anywhere in the masked text.
    /// </summary>
    [GeneratedRegex(@"(?i)##[A-Za-z_][A-Za-z0-9_]*")]
    private static partial Regex GlobalTemp();

    [GeneratedRegex(@"(?i)\bCREATE\b")]
    private static partial Regex CreateWord();

    /// <summary>
    /// The lookahead leaves "DROP DEFINITION" uncounted.
    /// </summary>
    [GeneratedRegex(@"(?i)\bDROP\b(?!\s+DEFINITION\b)")]
    private static partial Regex DropWord();

    [GeneratedRegex(@"(?i)\bSELECT\b")]
    private static partial Regex ReturnsRows();

    [GeneratedRegex(@"/\*(?![\s\S]*\*/)")]
    private static partial Regex UnterminatedBlockComment();
}
