// This program stands in for Microsoft SQL Server: it speaks the part of TDS 7.x that
// System.Data.SqlClient uses and hands the work to PostgreSQL.
// This file: rewriting T-SQL fragments (parsed by ScriptDom) into PostgreSQL SQL text.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>State a translation needs: variables, table variables, function parameters.</summary>
class TransContext
{
    public Dictionary<string, TVal> Vars = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> TableVars = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> FuncParams; // @name -> $n (inside CREATE FUNCTION)
    public long RowCount;
    public Func<string, List<string>> ColumnsOf; // column names of a PostgreSQL query (for PIVOT)
    public Func<string, string, string> ColType; // declared T-SQL type of table.column (lower case), or null
    public Func<string> Identity; // SCOPE_IDENTITY() before the statement, as a literal
    public Func<string, string> PrimaryKey; // the one-column primary key of a table (lower case), or null
}

class Translator
{
    readonly IList<TSqlParserToken> toks;
    readonly TransContext ctx;
    // special nodes by first token index, largest first
    readonly Dictionary<int, List<TSqlFragment>> specials = new();

    public Translator(TSqlFragment root, TransContext ctx)
    {
        toks = root.ScriptTokenStream;
        this.ctx = ctx;
        var c = new Collector();
        root.Accept(c);
        foreach (var n in c.TempInto) tempInto.Add(n);
        foreach (var n in c.Nodes)
        {
            if (n.FirstTokenIndex < 0) continue;
            if (!specials.TryGetValue(n.FirstTokenIndex, out var l)) specials[n.FirstTokenIndex] = l = new();
            l.Add(n);
        }
        foreach (var l in specials.Values) l.Sort((a, b) => a.LastTokenIndex != b.LastTokenIndex ? b.LastTokenIndex.CompareTo(a.LastTokenIndex) : Rank(b).CompareTo(Rank(a)));
    }

    readonly HashSet<TSqlFragment> tempInto = new();

    class Collector : TSqlFragmentVisitor
    {
        public List<TSqlFragment> Nodes = new();
        public List<TSqlFragment> TempInto = new();
        public override void Visit(TSqlFragment node)
        {
            if (IsSpecial(node)) Nodes.Add(node);
            if (node is SelectStatement ss && ss.Into?.BaseIdentifier?.Value?.StartsWith("#") == true) TempInto.Add(ss.Into);
        }
    }

    static bool IsSpecial(TSqlFragment n) => n switch
    {
        FunctionCall or CastCall or ConvertCall or TryCastCall or TryConvertCall or LeftFunctionCall or RightFunctionCall => true,
        IIfCall => true,
        ExpressionWithSortOrder => true,
        LikePredicate => true,
        BooleanComparisonExpression bc => bc.FirstExpression is StringLiteral or VariableReference || bc.SecondExpression is StringLiteral or VariableReference,
        QuerySpecification q => q.TopRowFilter != null,
        SchemaObjectName => true,
        SqlDataTypeReference or UserDataTypeReference => true,
        GlobalVariableExpression => true,
        UnqualifiedJoin => true,
        PivotedTableReference => true,
        NamedTableReference => true,
        UpdateSpecification or DeleteSpecification => true,
        ColumnDefinition => true,
        UniqueConstraintDefinition => true,
        ParameterlessCall => true,
        AssignmentSetClause => true,
        InsertSpecification => true,
        SelectScalarExpression => true,
        ExistsPredicate => true,
        _ => false
    };

    // ---------- emission ----------
    public string Emit(TSqlFragment f)
    {
        if (f.FirstTokenIndex >= 0 && specials.TryGetValue(f.FirstTokenIndex, out var l) && l.Contains(f)) return Special(f);
        return EmitRange(f.FirstTokenIndex, f.LastTokenIndex, f);
    }

    public string EmitRange(int a, int b, TSqlFragment self = null)
    {
        var sb = new StringBuilder();
        for (int i = a; i <= b; i++)
        {
            if (specials.TryGetValue(i, out var l))
            {
                TSqlFragment pick = null;
                foreach (var n in l)
                    if (n != self && n.LastTokenIndex <= b && !(n.FirstTokenIndex == self?.FirstTokenIndex && n.LastTokenIndex == self?.LastTokenIndex && Rank(n) <= Rank(self))) { pick = n; break; }
                if (pick != null)
                {
                    Sp(sb);
                    sb.Append(Special(pick));
                    i = pick.LastTokenIndex;
                    continue;
                }
            }
            sb.Append(Token(i));
        }
        return sb.ToString();
    }

    // nodes spanning the same tokens: outer ones first (statement-level before expression-level)
    static int Rank(TSqlFragment n) => n switch
    {
        UpdateSpecification or DeleteSpecification or InsertSpecification => 5,
        QuerySpecification => 4,
        NamedTableReference or PivotedTableReference or UnqualifiedJoin => 3,
        SchemaObjectName => 1,
        _ => 2
    };

    static void Sp(StringBuilder sb)
    {
        if (sb.Length > 0 && !char.IsWhiteSpace(sb[^1]) && sb[^1] != '(') sb.Append(' ');
    }

    static readonly HashSet<string> PgReserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "all","analyse","analyze","and","any","array","as","asc","asymmetric","both","case","cast","check","collate","column",
        "constraint","create","current_catalog","current_date","current_role","current_time","current_timestamp","current_user",
        "default","deferrable","desc","distinct","do","else","end","except","false","fetch","for","foreign","from","grant",
        "group","having","in","initially","intersect","into","lateral","leading","limit","localtime","localtimestamp","not",
        "null","offset","on","only","or","order","placing","primary","references","returning","select","session_user","some",
        "symmetric","table","then","to","trailing","true","union","unique","user","using","variadic","when","where","window","with",
        "authorization","binary","collation","concurrently","cross","current_schema","freeze","full","ilike","inner","is","isnull",
        "join","left","like","natural","notnull","outer","overlaps","right","similar","tablesample","verbose","value","year","month","day"
    };

    public static string Ident(string raw)
    {
        string s = raw;
        if (s.Length >= 2 && ((s[0] == '[' && s[^1] == ']') || (s[0] == '"' && s[^1] == '"')))
            s = s.Substring(1, s.Length - 2).Replace("]]", "]").Replace("\"\"", "\"");
        s = s.ToLowerInvariant();
        bool simple = s.Length > 0 && (char.IsAsciiLetterLower(s[0]) || s[0] == '_') && s.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '_');
        if (!simple || PgReserved.Contains(s)) return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    public static string Unquote(string raw)
    {
        string s = raw;
        if (s.Length >= 2 && ((s[0] == '[' && s[^1] == ']') || (s[0] == '"' && s[^1] == '"')))
            s = s.Substring(1, s.Length - 2);
        return s;
    }

    public static string StrLit(string s) => "'" + s.Replace("\0", "").Replace("'", "''") + "'";

    string Token(int i)
    {
        var t = toks[i];
        switch (t.TokenType)
        {
            case TSqlTokenType.Identifier:
            case TSqlTokenType.QuotedIdentifier:
                return Ident(t.Text);
            case TSqlTokenType.AsciiStringLiteral:
                return t.Text;
            case TSqlTokenType.UnicodeStringLiteral:
                return t.Text.Substring(1);
            case TSqlTokenType.Variable:
                return Var(t.Text);
            case TSqlTokenType.SingleLineComment:
            case TSqlTokenType.MultilineComment:
                return " ";
            case TSqlTokenType.Money:
                return t.Text.TrimStart('$', '£', '€');
            case TSqlTokenType.Integer:
            case TSqlTokenType.Numeric:
                // SQL Server reads "id=1and ..." as "1 and"; PostgreSQL wants the space
                return i + 1 < toks.Count && toks[i + 1].Text is { Length: > 0 } n && char.IsLetter(n[0]) ? t.Text + " " : t.Text;
            case TSqlTokenType.EndOfFile:
                return "";
            default:
                return t.Text;
        }
    }

    string Var(string name)
    {
        if (name.StartsWith("@@")) return Global(name);
        if (ctx.FuncParams != null && ctx.FuncParams.TryGetValue(name, out var p)) return p;
        if (ctx.TableVars.TryGetValue(name, out var tv)) return tv;
        if (ctx.Vars.TryGetValue(name, out var v)) return Literal(v);
        throw new TsqlException($"Must declare the scalar variable \"{name}\".", 137);
    }

    string Global(string name) => name.ToLowerInvariant() switch
    {
        "@@rowcount" => ctx.RowCount.ToString(CultureInfo.InvariantCulture),
        "@@identity" => ctx.Identity?.Invoke() ?? "tsql.scope_identity()",
        "@@error" => "0",
        "@@trancount" => "0",
        "@@version" => "'Microsoft SQL Server 2022 (stand-in on PostgreSQL)'",
        "@@servername" => "'SQLEXPRESS'",
        "@@spid" => "pg_backend_pid()",
        "@@fetch_status" => "0",
        _ => throw new TsqlException($"global variable {name} is not supported", 50000)
    };

    /// <summary>
    /// Every tinyint and bit value is held as smallint, so nothing limits a stored tinyint to 0 to
    /// 255, and a stored bit is not turned into 1 from any nonzero value as SQL Server does.
    /// datetime2 keeps three fractional digits, not SQL Server's default seven. timestamptz does
    /// not keep the offset a datetimeoffset carries.
    /// </summary>
    public static string PgTypeOf(string tsqlType) => tsqlType switch
    {
        "int" => "integer", "bigint" => "bigint", "smallint" or "tinyint" or "bit" => "smallint",
        "decimal" or "numeric" => "numeric", "money" => "numeric(19,4)", "smallmoney" => "numeric(10,4)",
        "float" => "double precision", "real" => "real",
        "datetime" or "smalldatetime" or "datetime2" => "timestamp(3)", "date" => "date", "time" => "time",
        "datetimeoffset" => "timestamptz",
        "varbinary" or "binary" or "image" => "bytea", "uniqueidentifier" => "uuid",
        _ => "text"
    };

    public static string Literal(TVal v)
    {
        if (v.Value == null)
            return v.Type is "nvarchar" or "varchar" or "char" or "nchar" or "text" or "ntext" ? "NULL" : $"CAST(NULL AS {PgTypeOf(v.Type)})";
        switch (v.Value)
        {
            case string s:
                // char(n) variables compare ignoring trailing blanks, as in SQL Server
                return v.PgType != null && v.PgType.StartsWith("char") ? StrLit(s.TrimEnd(' ')) : StrLit(s);
            case int or long or short or byte:
                {
                    long l = Convert.ToInt64(v.Value);
                    return l < 0 ? $"({l})" : l.ToString(CultureInfo.InvariantCulture);
                }
            case decimal d:
                {
                    string s = d.ToString(CultureInfo.InvariantCulture);
                    if (v.Type == "money") return $"CAST({s} AS numeric(19,4))";
                    return d < 0 ? $"({s})" : s;
                }
            case double or float:
                return $"CAST({Convert.ToDouble(v.Value).ToString("R", CultureInfo.InvariantCulture)} AS double precision)";
            case bool b: return b ? "1" : "0";
            case DateTime dt:
                return v.Type == "date"
                    ? $"CAST('{dt:yyyy-MM-dd}' AS date)"
                    : $"CAST('{dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}' AS timestamp(3))";
            case TimeSpan ts: return $"CAST('{ts}' AS time)";
            case byte[] bytes: return "'\\x" + Convert.ToHexString(bytes) + "'::bytea";
            case Guid g: return $"CAST('{g}' AS uuid)";
            default: return StrLit(Convert.ToString(v.Value, CultureInfo.InvariantCulture));
        }
    }

    // ---------- data types ----------
    public static string TsqlTypeName(DataTypeReference dt) => dt switch
    {
        SqlDataTypeReference s => s.SqlDataTypeOption.ToString().ToLowerInvariant(),
        _ => dt.Name?.BaseIdentifier?.Value?.ToLowerInvariant() ?? "nvarchar"
    };

    public static string PgType(DataTypeReference dt, bool inCast = false)
    {
        if (dt is not SqlDataTypeReference s)
        {
            string n = dt.Name?.BaseIdentifier?.Value?.ToLowerInvariant() ?? "";
            // Every user-defined type except sysname becomes text, whereas SQL Server resolves an
            // alias type to its base type.
            return n switch { "sysname" => "varchar(128)", _ => "text" };
        }
        var ps = s.Parameters;
        bool max = ps.Count > 0 && ps[0] is MaxLiteral;
        string P(int i) => ps[i].Value;
        switch (s.SqlDataTypeOption)
        {
            case SqlDataTypeOption.Int: return "integer";
            case SqlDataTypeOption.BigInt: return "bigint";
            case SqlDataTypeOption.SmallInt: case SqlDataTypeOption.TinyInt: case SqlDataTypeOption.Bit: return "smallint";
            case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric:
                return ps.Count == 0 ? "numeric(18,0)" : ps.Count == 1 ? $"numeric({P(0)},0)" : $"numeric({P(0)},{P(1)})";
            case SqlDataTypeOption.Money: return "numeric(19,4)";
            case SqlDataTypeOption.SmallMoney: return "numeric(10,4)";
            case SqlDataTypeOption.Float: return ps.Count > 0 && int.TryParse(P(0), out var fp) && fp <= 24 ? "real" : "double precision";
            case SqlDataTypeOption.Real: return "real";
            // As in PgTypeOf, datetime2 keeps only milliseconds, and any precision given with
            // datetime2 is ignored.
            case SqlDataTypeOption.DateTime: case SqlDataTypeOption.SmallDateTime: case SqlDataTypeOption.DateTime2: return "timestamp(3)";
            case SqlDataTypeOption.Date: return "date";
            case SqlDataTypeOption.Time: return "time";
            case SqlDataTypeOption.DateTimeOffset: return "timestamptz";
            case SqlDataTypeOption.Char: case SqlDataTypeOption.NChar:
                return ps.Count == 0 ? (inCast ? "char(30)" : "char(1)") : $"char({P(0)})";
            case SqlDataTypeOption.VarChar: case SqlDataTypeOption.NVarChar:
                // A varchar or nvarchar declared without a length outside a CAST becomes unbounded
                // here, whereas SQL Server treats it as length 1.
                return max || ps.Count == 0 ? (max ? "text" : inCast ? "varchar(30)" : "varchar") : $"varchar({P(0)})";
            case SqlDataTypeOption.Text: case SqlDataTypeOption.NText: return "text";
            case SqlDataTypeOption.Binary: case SqlDataTypeOption.VarBinary: case SqlDataTypeOption.Image: return "bytea";
            case SqlDataTypeOption.UniqueIdentifier: return "uuid";
            default: return "text";
        }
    }

    // ---------- special nodes ----------
    string Special(TSqlFragment n)
    {
        switch (n)
        {
            case SchemaObjectName so:
                return so.BaseIdentifier == null ? Emit(so) : (tempInto.Contains(so) ? "TEMP " : "") + Ident(BaseName(so));
            case SqlDataTypeReference or UserDataTypeReference:
                return PgType((DataTypeReference)n, true);
            case GlobalVariableExpression g:
                return Global(g.Name);
            case ParameterlessCall pc:
                // CURRENT_USER, SESSION_USER, SYSTEM_USER and USER always give 'dbo' here, whereas
                // SQL Server gives the name of the session's user or login.
                return pc.ParameterlessCallType switch
                {
                    ParameterlessCallType.CurrentTimestamp => "tsql.getdate()",
                    ParameterlessCallType.CurrentUser or ParameterlessCallType.SessionUser or ParameterlessCallType.SystemUser or ParameterlessCallType.User => "'dbo'",
                    _ => Emit(pc)
                };
            case CastCall cc:
                return CastTo(Emit(cc.Parameter), cc.DataType);
            case TryCastCall tc:
                return CastTo(Emit(tc.Parameter), tc.DataType);
            case ConvertCall cv:
                return Convert_(cv.DataType, cv.Parameter, cv.Style);
            case TryConvertCall tcv:
                return Convert_(tcv.DataType, tcv.Parameter, tcv.Style);
            case LeftFunctionCall lf:
                return $"left(CAST({Emit(lf.Parameters[0])} AS text), {Emit(lf.Parameters[1])})";
            case RightFunctionCall rf:
                return $"right(CAST({Emit(rf.Parameters[0])} AS text), {Emit(rf.Parameters[1])})";
            case FunctionCall fc:
                return Function(fc);
            case QuerySpecification qs:
                return Top(qs);
            case UnqualifiedJoin uj:
                {
                    string a = Emit(uj.FirstTableReference), b = Emit(uj.SecondTableReference);
                    return uj.UnqualifiedJoinType switch
                    {
                        UnqualifiedJoinType.CrossApply => $"{a} CROSS JOIN LATERAL {b}",
                        UnqualifiedJoinType.OuterApply => $"{a} LEFT JOIN LATERAL {b} ON true",
                        _ => EmitRange(uj.FirstTokenIndex, uj.LastTokenIndex, uj)
                    };
                }
            case NamedTableReference nt:
                {
                    string s = Special(nt.SchemaObject);
                    if (nt.Alias != null) s += " AS " + Ident(nt.Alias.Value);
                    return s;
                }
            case PivotedTableReference pv:
                return Pivot(pv);
            case UpdateSpecification us:
                return Update(us);
            case DeleteSpecification ds:
                return Delete(ds);
            case InsertSpecification ins:
                return Insert(ins);
            case AssignmentSetClause asc:
                {
                    string col = asc.Column != null ? Ident(asc.Column.MultiPartIdentifier.Identifiers[^1].Value) : Var(asc.Variable.Name);
                    string val = Emit(asc.NewValue);
                    string op = asc.AssignmentKind switch
                    {
                        AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*",
                        AssignmentKind.DivideEquals => "/", _ => null
                    };
                    return op == null ? $"{col} = {val}" : $"{col} = {col} {op} ({val})";
                }
            case ColumnDefinition cd:
                return ColumnDef(cd);
            case BooleanComparisonExpression bc:
                {
                    // x = '': a number compares with 0, a string with '' (through the text comparison operators)
                    string a = IsBlank(bc.FirstExpression) ? "CAST('' AS text)" : Emit(bc.FirstExpression);
                    string c = IsBlank(bc.SecondExpression) ? "CAST('' AS text)" : Emit(bc.SecondExpression);
                    string op = EmitRange(bc.FirstExpression.LastTokenIndex + 1, bc.SecondExpression.FirstTokenIndex - 1).Trim();
                    return $"{a} {op} {c}";
                }
            case LikePredicate lp: // SQL Server's default collation is case-insensitive
                return $"CAST({Emit(lp.FirstExpression)} AS text) {(lp.NotDefined ? "NOT " : "")}ILIKE {Emit(lp.SecondExpression)}" +
                       (lp.EscapeExpression != null ? " ESCAPE " + Emit(lp.EscapeExpression) : "");
            case ExpressionWithSortOrder eso: // SQL Server sorts NULL as the smallest value
                return Emit(eso.Expression) + (eso.SortOrder == SortOrder.Descending ? " DESC NULLS LAST" : " ASC NULLS FIRST");
            case IIfCall iif:
                return $"(CASE WHEN {Emit(iif.Predicate)} THEN {Emit(iif.ThenExpression)} ELSE {Emit(iif.ElseExpression)} END)";
            case ExistsPredicate ep: // ScriptDom's range for it leaves out the EXISTS keyword
                return "EXISTS " + Emit(ep.Subquery);
            case SelectScalarExpression sse:
                return sse.ColumnName == null ? Emit(sse.Expression) : Emit(sse.Expression) + " AS " + Ident(sse.ColumnName.Value);
            case UniqueConstraintDefinition uc:
                {
                    var sb = new StringBuilder();
                    if (uc.ConstraintIdentifier != null) sb.Append("CONSTRAINT ").Append(Ident(uc.ConstraintIdentifier.Value)).Append(' ');
                    sb.Append(uc.IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE");
                    if (uc.Columns.Count > 0)
                        sb.Append(" (").Append(string.Join(", ", uc.Columns.Select(c => Ident(c.Column.MultiPartIdentifier.Identifiers[^1].Value)))).Append(')');
                    return sb.ToString();
                }
        }
        return EmitRange(n.FirstTokenIndex, n.LastTokenIndex, n);
    }

    public static string BaseName(SchemaObjectName so) => so.BaseIdentifier.Value;

    string CastTo(string expr, DataTypeReference dt)
    {
        string t = TsqlTypeName(dt);
        string pg = PgType(dt, true);
        if (t == "bit") return $"CAST(CASE WHEN CAST({expr} AS numeric) <> 0 THEN 1 ELSE 0 END AS smallint)";
        if (t is "int" or "bigint" or "smallint" or "tinyint") return $"tsql.to_int_{(t == "bigint" ? "8" : "4")}({expr})";
        return $"CAST({expr} AS {pg})";
    }

    string Convert_(DataTypeReference dt, ScalarExpression p, ScalarExpression style)
    {
        string t = TsqlTypeName(dt);
        if (style is IntegerLiteral sl && t is "varchar" or "nvarchar" or "char" or "nchar" && TimeFormat(p, sl.Value) is string tf)
            return $"CAST(to_char(TIMESTAMP '1900-01-01' + CAST({Emit(p)} AS time), '{tf}') AS {PgType(dt, true)})";
        if (style != null && t is "varchar" or "nvarchar" or "char" or "nchar")
            return $"CAST(tsql.datestr(CAST({Emit(p)} AS timestamp), {Emit(style)}) AS {PgType(dt, true)})";
        if (style != null && t is "datetime" or "date" or "smalldatetime" or "datetime2")
            return $"CAST(tsql.parsedate(CAST({Emit(p)} AS text), {Emit(style)}) AS {PgType(dt, true)})";
        return CastTo(Emit(p), dt);
    }

    // CONVERT(varchar, <a time value>, style): SQL Server writes only the time part of the style
    static string TimeFormat(ScalarExpression p, string style)
    {
        var dt = p is CastCall cc ? cc.DataType : p is ConvertCall cv ? cv.DataType : null;
        if (dt == null || TsqlTypeName(dt) != "time") return null;
        return style switch
        {
            "0" or "100" => "FMHH12:MIAM", "9" or "109" => "FMHH12:MI:SS:MSAM",
            "13" or "113" or "14" or "114" => "HH24:MI:SS:MS", "21" or "121" or "126" => "HH24:MI:SS.MS",
            _ => "HH24:MI:SS"
        };
    }

    static string DatePart(ScalarExpression e)
    {
        string s = e switch
        {
            ColumnReferenceExpression c => c.MultiPartIdentifier.Identifiers[^1].Value,
            StringLiteral sl => sl.Value,
            IdentifierLiteral il => il.Value,
            _ => null
        };
        if (s == null) return null;
        s = s.ToLowerInvariant();
        return s switch
        {
            "yy" or "yyyy" or "year" => "year",
            "qq" or "q" or "quarter" => "quarter",
            "mm" or "m" or "month" => "month",
            "dy" or "y" or "dayofyear" => "dayofyear",
            "dd" or "d" or "day" => "day",
            "wk" or "ww" or "week" => "week",
            "dw" or "w" or "weekday" => "weekday",
            "hh" or "hour" => "hour",
            "mi" or "n" or "minute" => "minute",
            "ss" or "s" or "second" => "second",
            "ms" or "millisecond" => "millisecond",
            _ => s
        };
    }

    string DateArg(ScalarExpression e)
    {
        // SQL Server converts an int to datetime as days since 1900-01-01
        if (e is IntegerLiteral || (e is UnaryExpression u && u.Expression is IntegerLiteral))
            return $"(TIMESTAMP '1900-01-01' + ({Emit(e)}) * INTERVAL '1 day')";
        return $"CAST({Emit(e)} AS timestamp)";
    }

    string Function(FunctionCall fc)
    {
        string name = fc.FunctionName.Value.ToLowerInvariant();
        var ps = fc.Parameters;
        string A(int i) => Emit(ps[i]);
        string T(int i) => $"CAST({Emit(ps[i])} AS text)";
        string over = fc.OverClause != null ? " " + Emit(fc.OverClause) : "";
        string distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        string all = string.Join(", ", ps.Select(Emit));
        bool userFn = fc.CallTarget != null; // dbo.fn(...)
        if (userFn) return Ident(fc.FunctionName.Value) + "(" + all + ")" + over;
        switch (name)
        {
            case "isnull": return $"tsql.isnull({A(0)}, {A(1)})";
            case "getdate": case "sysdatetime": case "current_timestamp": return "tsql.getdate()";
            case "getutcdate": case "sysutcdatetime": return "(now() AT TIME ZONE 'UTC')::timestamp(3)";
            // IDENT_CURRENT ignores its table argument here and gives the session's last identity.
            // SQL Server gives the last identity made for the named table by any session.
            case "scope_identity": case "ident_current": return ctx.Identity?.Invoke() ?? "tsql.scope_identity()";
            case "len": return $"tsql.len({T(0)})";
            // octet_length counts the bytes of the value's text form. SQL Server's DATALENGTH
            // counts two bytes per character for nchar and nvarchar, and gives the storage size
            // for numbers, such as 4 for any int.
            case "datalength": return $"octet_length({T(0)})";
            case "charindex": return ps.Count > 2 ? $"tsql.charindex({T(0)}, {T(1)}, {A(2)})" : $"tsql.charindex({T(0)}, {T(1)})";
            case "substring": return $"substr({T(0)}, {A(1)}, {A(2)})";
            case "reverse": return $"reverse({T(0)})";
            case "ltrim": return $"ltrim({T(0)})";
            case "rtrim": return $"rtrim({T(0)})";
            case "trim": return $"btrim({T(0)})";
            case "upper": return $"upper({T(0)})";
            case "lower": return $"lower({T(0)})";
            case "replace": return $"replace({T(0)}, {T(1)}, {T(2)})";
            case "replicate": return $"repeat({T(0)}, {A(1)})";
            case "space": return $"repeat(' ', {A(0)})";
            // When the rounded number has more characters than the length, lpad cuts the text down
            // to that length, whereas SQL Server's STR returns asterisks.
            case "str": return $"lpad(CAST(round(CAST({A(0)} AS numeric), {(ps.Count > 2 ? A(2) : "0")}) AS text), {(ps.Count > 1 ? A(1) : "10")})";
            case "concat": return "concat(" + all + ")";
            case "stuff": return $"overlay({T(0)} placing {T(3)} from {A(1)} for {A(2)})";
            case "patindex": return $"tsql.patindex({T(0)}, {T(1)})";
            case "year": return $"tsql.datepart('year', CAST({A(0)} AS timestamp))";
            case "month": return $"tsql.datepart('month', CAST({A(0)} AS timestamp))";
            case "day": return $"tsql.datepart('day', CAST({A(0)} AS timestamp))";
            case "datepart": return $"tsql.datepart('{DatePart(ps[0])}', {DateArg(ps[1])})";
            case "datename": return $"tsql.datename('{DatePart(ps[0])}', {DateArg(ps[1])})";
            case "dateadd": return $"tsql.dateadd('{DatePart(ps[0])}', {A(1)}, {DateArg(ps[2])})";
            case "datediff": return $"tsql.datediff('{DatePart(ps[0])}', {DateArg(ps[1])}, {DateArg(ps[2])})";
            case "eomonth": return $"tsql.eomonth(CAST({A(0)} AS timestamp))";
            case "format":
                return ps.Count > 2 ? $"tsql.format({A(0)}, {T(1)}, {T(2)})" : $"tsql.format({A(0)}, {T(1)})";
            case "round":
                if (ps.Count > 2) return $"tsql.round({A(0)}, {A(1)}, {A(2)})";
                return $"tsql.round({A(0)}, {A(1)})";
            case "isnumeric": return $"tsql.isnumeric({T(0)})";
            case "isdate": return $"tsql.isdate({T(0)})";
            case "newid": return "gen_random_uuid()";
            case "object_id": return $"tsql.object_id({T(0)})";
            case "object_name": return $"tsql.object_name({A(0)})";
            case "object_schema_name": return $"tsql.object_schema_name({A(0)})";
            case "quotename": return ps.Count > 1 ? $"tsql.quotename({T(0)}, {T(1)})" : $"tsql.quotename({T(0)})";
            // Any database id passed to DB_NAME is ignored, and the current PostgreSQL database
            // name is always returned.
            case "db_name": return "current_database()";
            case "square": return $"power({A(0)}, 2)";
            case "count_big": return $"count({distinct}{all}){over}";
            case "count": return $"count({distinct}{(ps.Count == 0 ? "*" : all)}){over}";
            case "iif": return Emit(fc);
            // chr gives the Unicode character for a code above 255, whereas SQL Server's CHAR
            // returns NULL for values outside 0 to 255.
            case "char": return $"chr({A(0)})";
            case "ascii": return $"ascii({T(0)})";
            case "abs": case "ceiling": case "floor": case "power": case "sqrt": case "sign": case "exp": case "log": case "log10": case "pi":
                return (name == "ceiling" ? "ceil" : name) + "(" + all + ")";
            case "avg": case "sum": case "min": case "max": case "row_number": case "rank": case "dense_rank": case "ntile": case "lag": case "lead":
            case "first_value": case "last_value": case "stdev": case "string_agg":
                return (name == "stdev" ? "stddev" : name) + "(" + distinct + all + ")" + over;
            case "coalesce": case "nullif": case "cast":
                return name + "(" + all + ")" + over;
            default:
                return Ident(fc.FunctionName.Value) + "(" + distinct + all + ")" + over;
        }
    }

    string Top(QuerySpecification qs)
    {
        var top = qs.TopRowFilter;
        string limit = top.Percent ? "" : $" LIMIT ({Emit(top.Expression)})";
        // the TOP clause sits between SELECT [DISTINCT] and the select list
        string before = EmitRange(qs.FirstTokenIndex, top.FirstTokenIndex - 1);
        string after = EmitRange(top.LastTokenIndex + 1, qs.LastTokenIndex);
        // TOP without ORDER BY on one table reads it as SQL Server scans it: in the order of its clustered primary key
        if (qs.OrderByClause == null && qs.GroupByClause == null && qs.UniqueRowFilter != UniqueRowFilter.Distinct
            && qs.FromClause?.TableReferences.Count == 1 && qs.FromClause.TableReferences[0] is NamedTableReference nt
            && !Enumerable.Range(top.LastTokenIndex + 1, Math.Max(0, nt.FirstTokenIndex - top.LastTokenIndex - 1))
                .Any(i => toks[i].Text.ToLowerInvariant() is "max" or "min" or "sum" or "count" or "avg")
            && ctx.PrimaryKey?.Invoke(nt.SchemaObject.BaseIdentifier.Value.ToLowerInvariant()) is string pk)
            after += " ORDER BY " + Ident(nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value) + "." + Ident(pk);
        return before + " " + after + limit;
    }

    string ColumnDef(ColumnDefinition cd)
    {
        var sb = new StringBuilder();
        sb.Append(Ident(cd.ColumnIdentifier.Value)).Append(' ');
        if (cd.DataType != null) sb.Append(PgType(cd.DataType));
        else if (cd.ComputedColumnExpression != null) sb.Append("text GENERATED ALWAYS AS (" + Emit(cd.ComputedColumnExpression) + ") STORED");
        if (cd.IdentityOptions != null)
        {
            string seed = cd.IdentityOptions.IdentitySeed != null ? Emit(cd.IdentityOptions.IdentitySeed) : "1";
            string inc = cd.IdentityOptions.IdentityIncrement != null ? Emit(cd.IdentityOptions.IdentityIncrement) : "1";
            sb.Append($" GENERATED BY DEFAULT AS IDENTITY (START WITH {seed} INCREMENT BY {inc})");
        }
        if (cd.DefaultConstraint != null)
        {
            if (cd.DefaultConstraint.ConstraintIdentifier != null) sb.Append(" CONSTRAINT ").Append(Ident(cd.DefaultConstraint.ConstraintIdentifier.Value));
            sb.Append(" DEFAULT (").Append(Emit(cd.DefaultConstraint.Expression)).Append(')');
        }
        foreach (var c in cd.Constraints)
        {
            sb.Append(' ');
            sb.Append(c switch
            {
                NullableConstraintDefinition nc => nc.Nullable ? "NULL" : "NOT NULL",
                UniqueConstraintDefinition uc => Special(uc),
                _ => Emit(c)
            });
        }
        return sb.ToString();
    }

    // UPDATE: with a FROM that names the target, rewrite through ctid
    string Update(UpdateSpecification us)
    {
        string where = us.WhereClause != null ? " " + Emit(us.WhereClause) : "";
        string sets = string.Join(", ", us.SetClauses.Select(Emit));
        string target = TargetName(us.Target, out string tableName);
        if (us.FromClause == null)
        {
            if (tableName != null && ctx.ColType != null)
                sets = string.Join(", ", us.SetClauses.Select(sc => sc is AssignmentSetClause a && a.Column != null && a.AssignmentKind == AssignmentKind.Equals
                    && Blank(a.NewValue, ctx.ColType(tableName.ToLowerInvariant(), a.Column.MultiPartIdentifier.Identifiers[^1].Value.ToLowerInvariant())) is string bl
                    ? Ident(a.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = " + bl : Emit(sc)));
            return $"UPDATE {Emit(us.Target)} SET {sets}{where}";
        }
        var refTable = FindInFrom(us.FromClause, target);
        if (refTable == null)
        {
            return $"UPDATE {Emit(us.Target)} SET {sets} {Emit(us.FromClause)}{where}";
        }
        // UPDATE t AS u__ SET c = s__.v1 FROM (SELECT alias.ctid AS ctid__, expr AS v1 ... FROM ... WHERE ...) s__ WHERE u__.ctid = s__.ctid__
        var cols = new List<string>(); var exprs = new List<string>();
        int k = 0;
        foreach (var sc in us.SetClauses)
        {
            if (sc is not AssignmentSetClause a || a.Column == null) throw new TsqlException("unsupported SET clause in UPDATE ... FROM", 50000);
            string col = Ident(a.Column.MultiPartIdentifier.Identifiers[^1].Value);
            string val = Emit(a.NewValue);
            string q = Ident(target) + "." + col;
            val = a.AssignmentKind switch
            {
                AssignmentKind.AddEquals => $"{q} + ({val})", AssignmentKind.SubtractEquals => $"{q} - ({val})",
                AssignmentKind.MultiplyEquals => $"{q} * ({val})", AssignmentKind.DivideEquals => $"{q} / ({val})", _ => val
            };
            cols.Add(col); exprs.Add($"{val} AS v{++k}__");
        }
        string tname = Special(refTable.SchemaObject);
        return $"UPDATE {tname} AS u__ SET {string.Join(", ", cols.Select((c, i) => $"{c} = s__.v{i + 1}__"))} FROM (SELECT {Ident(target)}.ctid AS ctid__, {string.Join(", ", exprs)} {Emit(us.FromClause)}{where}) AS s__ WHERE u__.ctid = s__.ctid__";
    }

    string Delete(DeleteSpecification ds)
    {
        string where = ds.WhereClause != null ? " " + Emit(ds.WhereClause) : "";
        string target = TargetName(ds.Target, out _);
        if (ds.FromClause == null) return $"DELETE FROM {Emit(ds.Target)}{where}";
        var refTable = FindInFrom(ds.FromClause, target);
        if (refTable == null) return $"DELETE FROM {Emit(ds.Target)} USING {Emit(ds.FromClause).Trim().Substring(4)}{where}";
        string tname = Special(refTable.SchemaObject);
        return $"DELETE FROM {tname} WHERE ctid IN (SELECT {Ident(target)}.ctid {Emit(ds.FromClause)}{where})";
    }

    string Insert(InsertSpecification ins)
    {
        var sb = new StringBuilder("INSERT INTO ");
        sb.Append(Emit(ins.Target));
        if (ins.Columns.Count > 0)
            sb.Append(" (").Append(string.Join(", ", ins.Columns.Select(c => Ident(c.MultiPartIdentifier.Identifiers[^1].Value)))).Append(')');
        sb.Append(' ');
        string table = TargetName(ins.Target, out var tn) != null ? tn : null;
        if (ins.Target is VariableTableReference vtr && ctx.TableVars.TryGetValue(vtr.Variable.Name, out var tvName)) table = tvName;
        if (ins.InsertSource is ValuesInsertSource vs && ins.Columns.Count > 0 && table != null && ctx.ColType != null)
        {
            var cols = ins.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value.ToLowerInvariant()).ToList();
            sb.Append("VALUES ");
            sb.Append(string.Join(", ", vs.RowValues.Select(rv => "(" + string.Join(", ", rv.ColumnValues.Select((v, i) =>
                i < cols.Count ? Blank(v, ctx.ColType(table.ToLowerInvariant(), cols[i])) ?? Emit(v) : Emit(v))) + ")")));
        }
        else sb.Append(Emit(ins.InsertSource));
        return sb.ToString();
    }

    bool IsBlank(ScalarExpression e) => e switch
    {
        StringLiteral sl => sl.Value.Trim().Length == 0,
        VariableReference vr => ctx.Vars.TryGetValue(vr.Name, out var tv) && tv.Value is string s && s.Trim().Length == 0,
        _ => false
    };

    // SQL Server converts '' to 0 for numbers and to 1900-01-01 for dates; PostgreSQL rejects it
    string Blank(ScalarExpression v, string type)
    {
        if (type == null) return null;
        string str = v switch
        {
            StringLiteral sl => sl.Value,
            VariableReference vr when ctx.Vars.TryGetValue(vr.Name, out var tv) && tv.Value is string sv => sv,
            _ => null
        };
        if (str == null) return null;
        if (type == "bit" && str.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return "1";
        if (type == "bit" && str.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return "0";
        if (str.Trim().Length > 0) return null;
        return type switch
        {
            "int" or "bigint" or "smallint" or "tinyint" or "bit" or "float" or "real" or "money" or "smallmoney" => "0",
            "datetime" or "smalldatetime" or "date" or "datetime2" => "'1900-01-01'",
            _ => null
        };
    }

    static string TargetName(TableReference t, out string tableName)
    {
        tableName = null;
        if (t is NamedTableReference nt)
        {
            tableName = nt.SchemaObject.BaseIdentifier.Value;
            return nt.Alias?.Value ?? tableName;
        }
        if (t is VariableTableReference vt) return vt.Variable.Name;
        return null;
    }

    static NamedTableReference FindInFrom(FromClause from, string target)
    {
        if (target == null) return null;
        NamedTableReference found = null;
        void Walk(TableReference r)
        {
            switch (r)
            {
                case NamedTableReference n:
                    if (found == null && (string.Equals(n.Alias?.Value, target, StringComparison.OrdinalIgnoreCase) ||
                        (n.Alias == null && string.Equals(n.SchemaObject.BaseIdentifier.Value, target, StringComparison.OrdinalIgnoreCase))))
                        found = n;
                    break;
                case JoinTableReference j: Walk(j.FirstTableReference); Walk(j.SecondTableReference); break;
                case JoinParenthesisTableReference p: Walk(p.Join); break;
            }
        }
        foreach (var r in from.TableReferences) Walk(r);
        return found;
    }

    string Pivot(PivotedTableReference pv)
    {
        string src = Emit(pv.TableReference);
        string valueCol = pv.ValueColumns.Count > 0 ? pv.ValueColumns[0].MultiPartIdentifier.Identifiers[^1].Value.ToLowerInvariant() : "";
        string pivotCol = pv.PivotColumn.MultiPartIdentifier.Identifiers[^1].Value.ToLowerInvariant();
        string agg = pv.AggregateFunctionIdentifier.Identifiers[^1].Value.ToLowerInvariant();
        var srcCols = ctx.ColumnsOf("SELECT * FROM " + src + " LIMIT 0");
        var groupCols = srcCols.Where(c => c != valueCol && c != pivotCol).Select(Ident).ToList();
        var sb = new StringBuilder("(SELECT ");
        foreach (var g in groupCols) sb.Append("p__.").Append(g).Append(", ");
        sb.Append(string.Join(", ", pv.InColumns.Select(ic =>
            $"{(agg == "count" ? "CAST(count" : agg)}(p__.{Ident(valueCol)}) FILTER (WHERE CAST(p__.{Ident(pivotCol)} AS text) = {StrLit(ic.Value)}){(agg == "count" ? " AS integer)" : "")} AS {Ident(ic.Value)}")));
        sb.Append(" FROM ").Append(Wrap(src)).Append(" AS p__");
        if (groupCols.Count > 0) sb.Append(" GROUP BY ").Append(string.Join(", ", groupCols.Select(g => "p__." + g)));
        sb.Append(") AS ").Append(Ident(pv.Alias?.Value ?? "pvt"));
        return sb.ToString();
    }

    // a derived table "(select ...) AS x" becomes "(select ...)"; a table name stays
    static string Wrap(string src)
    {
        src = src.Trim();
        int i = src.LastIndexOf(')');
        if (src.StartsWith("(") && i > 0) return src.Substring(0, i + 1);
        return src;
    }
}

class TsqlException : Exception
{
    public int Number;
    public TsqlException(string msg, int number) : base(msg) { Number = number; }
}
