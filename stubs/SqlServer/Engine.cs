// This program stands in for Microsoft SQL Server: it speaks the part of TDS 7.x that
// System.Data.SqlClient uses and hands the work to PostgreSQL.
// This file: running T-SQL batches: the interpreted parts (variables, control flow, table
// variables, transactions) and handing each statement, rewritten, to PostgreSQL.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

namespace SqlServerStandIn;

class Engine : IDisposable
{
    readonly NpgsqlConnection conn;
    NpgsqlTransaction tx;
    public long TxId;
    static long txSeq = 0x1000;
    int tvSeq;
    // declared T-SQL spelling and type of table columns: relation oid -> attnum -> (name, type)
    readonly Dictionary<uint, Dictionary<short, (string name, string type)>> declCache = new();
    // temp tables (table variables, #tables): relname -> column (lower) -> (name, type)
    readonly Dictionary<string, Dictionary<string, (string name, string type)>> tempDecl = new(StringComparer.OrdinalIgnoreCase);

    public static string ConnString(string pgBase, string db)
        => new NpgsqlConnectionStringBuilder(pgBase) { Database = db, Options = "-c search_path=public,tsql -c DateStyle=ISO,MDY", Enlist = false }.ToString();

    public Engine(string pgBase, string db)
    {
        if (db == "master") db = "postgres";
        conn = new NpgsqlConnection(ConnString(pgBase, db));
        conn.Open();
        Compat.Ensure(conn);
    }

    public void Dispose()
    {
        try { tx?.Rollback(); } catch { }
        conn.Dispose();
    }

    // ---------- transactions ----------
    public long Begin(byte iso)
    {
        // The isolation-level byte is ignored and the PostgreSQL transaction starts at the
        // server's default level, while SQL Server applies the level the client asked for.
        if (tx == null) { tx = conn.BeginTransaction(); TxId = Interlocked.Increment(ref txSeq); }
        return TxId;
    }
    public void Commit() { if (tx != null) { tx.Commit(); tx.Dispose(); tx = null; } }
    public void Rollback() { if (tx != null) { try { tx.Rollback(); } catch { } tx.Dispose(); tx = null; } }
    /// <summary>
    /// Without an open transaction this does nothing, while SQL Server rejects SAVE TRANSACTION
    /// when no transaction is active.
    /// </summary>
    public void Savepoint(string name) => tx?.Save(Translator.Ident(name).Trim('"'));

    public void ResetConnection()
    {
        Rollback();
        tempDecl.Clear();
        using var c = new NpgsqlCommand("DISCARD TEMP", conn);
        c.ExecuteNonQuery();
    }

    // ---------- batches ----------
    class ReturnSignal : Exception { }
    class BreakSignal : Exception { }
    class ContinueSignal : Exception { }

    sealed class Batch
    {
        public TransContext Ctx;
        public Sink Sink;
        public List<string> TempTables = new();
    }

    public void RunBatch(string sql, Dictionary<string, TVal> pars, Sink sink)
    {
        var parser = new TSql160Parser(true);
        var frag = parser.Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            Program.Log($"syntax error: {e.Message} (line {e.Line})\n  in: {sql}");
            sink.Error($"Incorrect syntax: {e.Message}", 102);
            sink.End();
            return;
        }
        var b = new Batch { Sink = sink, Ctx = new TransContext() };
        if (pars != null) foreach (var kv in pars) b.Ctx.Vars[kv.Key] = kv.Value;
        b.Ctx.ColumnsOf = ColumnsOf;
        b.Ctx.ColType = ColType;
        b.Ctx.Identity = Identity;
        b.Ctx.PrimaryKey = PrimaryKey;
        try
        {
            foreach (var batch in ((TSqlScript)frag).Batches)
                foreach (var st in batch.Statements) Exec(st, b);
        }
        catch (ReturnSignal) { }
        catch (TsqlException e) { sink.Error(e.Message, e.Number); }
        catch (Exception e)
        {
            Program.Log("internal error: " + e + "\n  in: " + sql);
            sink.Error(e.Message, 50000);
        }
        finally
        {
            foreach (var t in b.TempTables)
            {
                try { Pg($"DROP TABLE IF EXISTS {t}", b, null, quiet: true); } catch { }
                tempDecl.Remove(t);
            }
        }
        sink.End();
    }

    void ExecList(IEnumerable<TSqlStatement> list, Batch b)
    {
        foreach (var s in list) Exec(s, b);
    }

    void Exec(TSqlStatement st, Batch b)
    {
        var ctx = b.Ctx;
        switch (st)
        {
            case BeginEndBlockStatement be: ExecList(be.StatementList.Statements, b); return;
            case IfStatement ifs:
                if (Predicate(ifs.Predicate, b)) Exec(ifs.ThenStatement, b);
                else if (ifs.ElseStatement != null) Exec(ifs.ElseStatement, b);
                return;
            case WhileStatement ws:
                {
                    int guard = 0;
                    while (Predicate(ws.Predicate, b))
                    {
                        // After a million passes the loop fails with error 50000; SQL Server puts
                        // no limit on WHILE.
                        if (++guard > 1_000_000) throw new TsqlException("WHILE loop ran too long", 50000);
                        try { Exec(ws.Statement, b); }
                        catch (BreakSignal) { break; }
                        catch (ContinueSignal) { }
                    }
                    return;
                }
            case BreakStatement: throw new BreakSignal();
            case ContinueStatement: throw new ContinueSignal();
            case ReturnStatement: throw new ReturnSignal();
            case PrintStatement ps: b.Sink.Info(Convert.ToString(Scalar(ps.Expression, b), CultureInfo.InvariantCulture)); return;
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    string type = Translator.TsqlTypeName(d.DataType);
                    var v = new TVal(type, null, Scale(d.DataType)) { PgType = Translator.PgType(d.DataType) };
                    ctx.Vars[d.VariableName.Value] = v;
                    if (d.Value != null) Assign(v, d.DataType, d.Value, b);
                    else ctx.Vars[d.VariableName.Value] = v;
                    DeclTypes[d.VariableName.Value] = d.DataType;
                }
                return;
            case DeclareTableVariableStatement dt:
                {
                    var body = dt.Body;
                    string name = "tv_" + body.VariableName.Value.TrimStart('@').ToLowerInvariant() + "_" + (++tvSeq);
                    CreateTable(name, body.Definition, b, temp: true);
                    ctx.TableVars[body.VariableName.Value] = name;
                    b.TempTables.Add(name);
                    return;
                }
            case SetVariableStatement sv:
                {
                    string n = sv.Variable.Name;
                    if (!ctx.Vars.TryGetValue(n, out var v)) throw new TsqlException($"Must declare the scalar variable \"{n}\".", 137);
                    ScalarExpression e = sv.Expression;
                    DeclTypes.TryGetValue(n, out var dtr);
                    if (sv.AssignmentKind != AssignmentKind.Equals)
                    {
                        string op = sv.AssignmentKind switch { AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*", _ => "/" };
                        var tr = new Translator(e, ctx);
                        var val = ScalarSql($"({Translator.Literal(v)}) {op} ({tr.Emit(e)})", dtr, v.Type, b);
                        ctx.Vars[n] = new TVal(v.Type, val, v.Scale) { PgType = v.PgType };
                    }
                    else Assign(v, dtr, e, b, n);
                    return;
                }
            case PredicateSetStatement pss:
                // Of these options only NOCOUNT takes effect. XACT_ABORT, ANSI_NULLS and the other
                // options SQL Server honours are accepted and ignored here.
                if ((pss.Options & SetOptions.NoCount) != 0) b.Sink.NoCount = pss.IsOn;
                return;
            // These are accepted and do nothing: SET ROWCOUNT does not limit rows, USE does not
            // switch database, and IDENTITY_INSERT and the isolation level stay as they were,
            // unlike SQL Server.
            case SetCommandStatement: case SetIdentityInsertStatement: case SetTransactionIsolationLevelStatement:
            case SetRowCountStatement: case UseStatement:
                return;
            case BeginTransactionStatement:
                // A nested BEGIN TRANSACTION does nothing here. SQL Server raises @@TRANCOUNT, so
                // that only the matching outermost COMMIT commits.
                if (tx == null) { Begin(0); b.Sink.Env(8, BitConverter.GetBytes(TxId), Array.Empty<byte>()); }
                return;
            case CommitTransactionStatement:
                // The first COMMIT commits all the work, even inside a nested BEGIN TRANSACTION,
                // while SQL Server commits only at the outermost level.
                if (tx != null) { long id = TxId; Commit(); b.Sink.Env(9, Array.Empty<byte>(), BitConverter.GetBytes(id)); }
                return;
            case RollbackTransactionStatement:
                // A savepoint name is ignored, so ROLLBACK TRANSACTION name undoes the whole
                // transaction, while SQL Server rolls back only to that savepoint.
                if (tx != null) { long id = TxId; Rollback(); b.Sink.Env(10, Array.Empty<byte>(), BitConverter.GetBytes(id)); }
                return;
            case CreateTableStatement ct:
                {
                    string name = ct.SchemaObjectName.BaseIdentifier.Value;
                    bool temp = name.StartsWith("#");
                    CreateTable(name, ct.Definition, b, temp); // #tables live until the connection is reset or closed
                    return;
                }
            case CreateFunctionStatement cf: CreateFunction(cf, b); return;
            case AlterTableAddTableElementStatement aa: AlterAdd(aa, b); return;
            case AlterTableAlterColumnStatement ac: AlterColumn(ac, b); return;
            case SelectStatement sel when HasSetVariable(sel):
                SelectAssign(sel, b); return;
            case SelectStatement sel:
                {
                    var names = SelectNames(sel.QueryExpression);
                    var tr = new Translator(sel, ctx);
                    string sql = tr.EmitRange(sel.FirstTokenIndex, sel.LastTokenIndex);
                    Pg(sql, b, st, names: names, spellings: Spellings(sel));
                    return;
                }
            case InsertStatement: case UpdateStatement: case DeleteStatement:
                {
                    var tr = new Translator(st, ctx);
                    string sql = tr.EmitRange(st.FirstTokenIndex, st.LastTokenIndex);
                    int cmd = st is InsertStatement ? 0xC3 : st is UpdateStatement ? 0xC5 : 0xC4;
                    Pg(sql, b, st, curcmd: cmd);
                    return;
                }
            case DropTableStatement: case DropFunctionStatement: case CreateIndexStatement: case DropIndexStatement: case CreateViewStatement:
            case TruncateTableStatement:
                {
                    var tr = new Translator(st, ctx);
                    string sql = tr.EmitRange(st.FirstTokenIndex, st.LastTokenIndex);
                    // An existing view is silently replaced, while SQL Server's CREATE VIEW fails
                    // when the view already exists.
                    if (st is CreateViewStatement) sql = sql.Replace("CREATE VIEW", "CREATE OR REPLACE VIEW");
                    Pg(sql, b, st, ddl: true);
                    return;
                }
            default:
                {
                    var tr = new Translator(st, ctx);
                    string sql = tr.EmitRange(st.FirstTokenIndex, st.LastTokenIndex);
                    Pg(sql, b, st);
                    return;
                }
        }
    }

    readonly Dictionary<string, DataTypeReference> DeclTypes = new(StringComparer.OrdinalIgnoreCase);

    static int Scale(DataTypeReference dt)
    {
        if (dt is SqlDataTypeReference s)
        {
            if (s.SqlDataTypeOption is SqlDataTypeOption.Money or SqlDataTypeOption.SmallMoney) return 4;
            if (s.SqlDataTypeOption is SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric && s.Parameters.Count > 1 && int.TryParse(s.Parameters[1].Value, out int sc)) return sc;
        }
        return 0;
    }

    static bool HasSetVariable(SelectStatement sel)
        => sel.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable);

    // ---------- variables ----------
    void Assign(TVal v, DataTypeReference dt, ScalarExpression e, Batch b, string name = null)
    {
        var tr = new Translator(e, b.Ctx);
        object val = ScalarSql(tr.Emit(e), dt, v.Type, b);
        v.Value = val is DBNull ? null : val;
    }

    object ScalarSql(string expr, DataTypeReference dt, string tsqlType, Batch b)
    {
        string pgType = dt != null ? Translator.PgType(dt) : Translator.PgTypeOf(tsqlType);
        string sql = tsqlType == "bit"
            ? $"SELECT CAST(CASE WHEN CAST(({expr}) AS numeric) <> 0 THEN 1 WHEN ({expr}) IS NULL THEN NULL ELSE 0 END AS integer)"
            : $"SELECT CAST(({expr}) AS {pgType})";
        var rs = Query(sql, b);
        object v = rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
        return Normalize(v, tsqlType);
    }

    static object Normalize(object v, string tsqlType)
    {
        if (v == null || v is DBNull) return null;
        switch (tsqlType)
        {
            case "int": case "smallint": case "tinyint": case "bit": return Convert.ToInt32(v);
            case "bigint": return Convert.ToInt64(v);
            case "decimal": case "numeric": case "money": case "smallmoney": return Convert.ToDecimal(v);
            case "float": case "real": return Convert.ToDouble(v);
            case "datetime": case "date": case "smalldatetime": case "datetime2": return TdsWriter.ToDateTime(v);
            case "varbinary": case "binary": case "image": return v as byte[];
            default: return v is string s ? s : TdsWriter.ToText(v);
        }
    }

    object Scalar(ScalarExpression e, Batch b)
    {
        var tr = new Translator(e, b.Ctx);
        var rs = Query("SELECT " + tr.Emit(e), b);
        return rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
    }

    bool Predicate(BooleanExpression p, Batch b)
    {
        var tr = new Translator(p, b.Ctx);
        var rs = Query($"SELECT CASE WHEN {tr.Emit(p)} THEN 1 ELSE 0 END", b);
        return rs.Rows.Count > 0 && Convert.ToInt32(rs.Rows[0][0]) == 1;
    }

    void SelectAssign(SelectStatement sel, Batch b)
    {
        var qs = (QuerySpecification)sel.QueryExpression;
        var tr = new Translator(sel, b.Ctx);
        // the select list becomes the plain expressions; the rest of the query stays
        var items = new List<(string var, string expr)>();
        foreach (var el in qs.SelectElements)
        {
            if (el is not SelectSetVariable ssv) throw new TsqlException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 141);
            string ex = tr.Emit(ssv.Expression);
            if (ssv.AssignmentKind != AssignmentKind.Equals)
            {
                string op = ssv.AssignmentKind switch { AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*", _ => "/" };
                ex = $"({tr.EmitRange(ssv.Variable.FirstTokenIndex, ssv.Variable.LastTokenIndex)}) {op} ({ex})";
            }
            items.Add((ssv.Variable.Name, ex));
        }
        int firstEl = qs.SelectElements[0].FirstTokenIndex, lastEl = qs.SelectElements[^1].LastTokenIndex;
        string head = tr.EmitRange(sel.FirstTokenIndex, firstEl - 1);
        if (qs.TopRowFilter != null) head = tr.EmitRange(sel.FirstTokenIndex, qs.TopRowFilter.FirstTokenIndex - 1) + " " + (qs.TopRowFilter.FirstTokenIndex > 0 ? tr.EmitRange(qs.TopRowFilter.LastTokenIndex + 1, firstEl - 1) : "");
        string tail = tr.EmitRange(lastEl + 1, sel.LastTokenIndex).TrimEnd().TrimEnd(';');
        string list = string.Join(", ", items.Select((it, i) =>
        {
            var v = b.Ctx.Vars.TryGetValue(it.var, out var tv) ? tv : throw new TsqlException($"Must declare the scalar variable \"{it.var}\".", 137);
            DeclTypes.TryGetValue(it.var, out var dtr);
            string pgType = dtr != null ? Translator.PgType(dtr) : Translator.PgTypeOf(v.Type);
            return $"CAST(({it.expr}) AS {pgType}) AS a{i}__";
        }));
        string sql = head + " " + list + " " + tail;
        // TOP n PERCENT adds no LIMIT, so every row is read and the last one assigned, while SQL
        // Server applies the percentage.
        if (qs.TopRowFilter != null && !qs.TopRowFilter.Percent) sql += $" LIMIT ({tr.Emit(qs.TopRowFilter.Expression)})";
        var rs = Query(sql, b, st: sel);
        if (rs.Rows.Count > 0)
        {
            var last = rs.Rows[^1];
            for (int i = 0; i < items.Count; i++)
            {
                var v = b.Ctx.Vars[items[i].var];
                b.Ctx.Vars[items[i].var] = new TVal(v.Type, Normalize(last[i], v.Type), v.Scale) { PgType = v.PgType };
            }
        }
        b.Ctx.RowCount = rs.Rows.Count;
    }

    // ---------- DDL ----------
    void CreateTable(string name, TableDefinition def, Batch b, bool temp)
    {
        var tr = new Translator(def, b.Ctx);
        var parts = new List<string>();
        foreach (var cd in def.ColumnDefinitions) parts.Add(tr.Emit(cd));
        foreach (var tc in def.TableConstraints) parts.Add(tr.Emit(tc));
        string pgName = name.StartsWith("tv_") ? name : Translator.Ident(name);
        string sql = $"CREATE {(temp ? "TEMP " : "")}TABLE {pgName} ({string.Join(", ", parts)})";
        Pg(sql, b, null, ddl: true);
        var cols = def.ColumnDefinitions.Select((cd, i) => (cd.ColumnIdentifier.Value, cd.DataType != null ? Translator.TsqlTypeName(cd.DataType) : "varchar")).ToList();
        string rel = Translator.Unquote(pgName).ToLowerInvariant();
        if (temp)
        {
            tempDecl[rel] = cols.ToDictionary(c => c.Item1.ToLowerInvariant(), c => (c.Item1, c.Item2));
        }
        else
        {
            Record(rel, Translator.Unquote(name), cols, b);
        }
    }

    void Record(string rel, string declaredTable, List<(string name, string type)> cols, Batch b)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"INSERT INTO tsql.tables(tbl, name) VALUES ({Translator.StrLit(rel)}, {Translator.StrLit(declaredTable)}) ON CONFLICT (tbl) DO UPDATE SET name = EXCLUDED.name;");
        foreach (var (n, t) in cols)
            sb.Append($"INSERT INTO tsql.columns(tbl, col, name, type) VALUES ({Translator.StrLit(rel)}, {Translator.StrLit(n.ToLowerInvariant())}, {Translator.StrLit(n)}, {Translator.StrLit(t)}) ON CONFLICT (tbl, col) DO UPDATE SET name = EXCLUDED.name, type = EXCLUDED.type;");
        Pg(sb.ToString(), b, null, quiet: true);
        declCache.Clear();
        allDeclared = null;
        fnNames = null;
        colTypes = null;
    }

    void AlterAdd(AlterTableAddTableElementStatement aa, Batch b)
    {
        var tr = new Translator(aa, b.Ctx);
        string table = tr.Emit(aa.SchemaObjectName);
        var parts = aa.Definition.ColumnDefinitions.Select(cd => "ADD COLUMN " + tr.Emit(cd))
            .Concat(aa.Definition.TableConstraints.Select(tc => "ADD " + tr.Emit(tc)));
        Pg($"ALTER TABLE {table} {string.Join(", ", parts)}", b, aa, ddl: true);
        string rel = Translator.Unquote(table).ToLowerInvariant();
        if (aa.Definition.ColumnDefinitions.Count > 0)
            Record(rel, aa.SchemaObjectName.BaseIdentifier.Value, aa.Definition.ColumnDefinitions.Select(cd => (cd.ColumnIdentifier.Value, cd.DataType != null ? Translator.TsqlTypeName(cd.DataType) : "varchar")).ToList(), b);
    }

    void AlterColumn(AlterTableAlterColumnStatement ac, Batch b)
    {
        var tr = new Translator(ac, b.Ctx);
        string table = tr.Emit(ac.SchemaObjectName);
        string col = Translator.Ident(ac.ColumnIdentifier.Value);
        var parts = new List<string>();
        if (ac.DataType != null)
        {
            string pg = Translator.PgType(ac.DataType);
            parts.Add($"ALTER COLUMN {col} TYPE {pg} USING CAST(CAST({col} AS text) AS {pg})");
        }
        // "ALTER COLUMN c type NOT NULL" / "NULL"
        for (int i = ac.DataType?.LastTokenIndex + 1 ?? ac.LastTokenIndex + 1; i <= ac.LastTokenIndex; i++)
        {
            var t = ac.ScriptTokenStream[i];
            if (t.TokenType == TSqlTokenType.Null)
            {
                bool not = false;
                for (int j = i - 1; j > ac.DataType.LastTokenIndex; j--) if (ac.ScriptTokenStream[j].TokenType == TSqlTokenType.Not) not = true;
                parts.Add($"ALTER COLUMN {col} {(not ? "SET" : "DROP")} NOT NULL");
            }
        }
        if (parts.Count == 0) return;
        Pg($"ALTER TABLE {table} {string.Join(", ", parts)}", b, ac, ddl: true);
        if (ac.DataType != null)
            Record(Translator.Unquote(table).ToLowerInvariant(), ac.SchemaObjectName.BaseIdentifier.Value, new() { (ac.ColumnIdentifier.Value, Translator.TsqlTypeName(ac.DataType)) }, b);
    }

    void CreateFunction(CreateFunctionStatement cf, Batch b)
    {
        string name = Translator.Ident(cf.Name.BaseIdentifier.Value);
        var fctx = new TransContext { FuncParams = new(StringComparer.OrdinalIgnoreCase), ColumnsOf = ColumnsOf };
        var probe = new TransContext { Vars = new(StringComparer.OrdinalIgnoreCase), ColumnsOf = ColumnsOf };
        var sig = new List<string>();
        int k = 0;
        foreach (var p in cf.Parameters)
        {
            string pg = Translator.PgType(p.DataType);
            string pgSig = pg.StartsWith("varchar") || pg.StartsWith("char") ? "text" : pg.StartsWith("numeric") ? "numeric" : pg.StartsWith("timestamp") ? "timestamp" : pg;
            fctx.FuncParams[p.VariableName.Value] = $"CAST(${++k} AS {pg})";
            probe.Vars[p.VariableName.Value] = new TVal(Translator.TsqlTypeName(p.DataType), null);
            sig.Add(pgSig);
        }
        if (cf.ReturnType is SelectFunctionReturnType sft)
        {
            var body = sft.SelectStatement;
            string probeSql = new Translator(body, probe).EmitRange(body.FirstTokenIndex, body.LastTokenIndex);
            var cols = ColumnsWithTypes($"SELECT * FROM ({probeSql}) AS f__ LIMIT 0", b);
            string bodySql = new Translator(body, fctx).EmitRange(body.FirstTokenIndex, body.LastTokenIndex);
            string ret = string.Join(", ", cols.Select(c => $"{Translator.Ident(c.name)} {c.type}"));
            Pg($"DROP FUNCTION IF EXISTS {name}({string.Join(", ", sig)})", b, null, quiet: true);
            Pg($"CREATE FUNCTION {name}({string.Join(", ", sig)}) RETURNS TABLE({ret}) LANGUAGE sql STABLE AS $f__$ {bodySql} $f__$", b, cf, ddl: true);
            // the declared spelling of its columns, for results
            var names = SelectNames(body.QueryExpression);
            if (names != null && names.Count == cols.Count)
                Record(Translator.Unquote(name).ToLowerInvariant() + "()", cf.Name.BaseIdentifier.Value, names.Select((n, i) => (n, "")).ToList(), b);
        }
        else throw new TsqlException("only inline table-valued functions (RETURNS TABLE AS RETURN (...)) are supported", 50000);
    }

    List<(string name, string type)> ColumnsWithTypes(string sql, Batch b)
    {
        var res = new List<(string, string)>();
        Savepoint_(b);
        try
        {
            using var cmd = new NpgsqlCommand(sql, conn, tx);
            using var r = cmd.ExecuteReader();
            for (int i = 0; i < r.FieldCount; i++)
            {
                string t = r.GetDataTypeName(i);
                if (t == "unknown") t = "text";
                if (t.StartsWith("character varying") || t.StartsWith("character(") || t == "character") t = "text";
                if (t.StartsWith("numeric")) t = "numeric";
                if (t.StartsWith("timestamp without")) t = "timestamp";
                res.Add((r.GetName(i), t));
            }
        }
        catch (PostgresException pe) { RollbackSavepoint(); Program.Log($"failed: {sql}\n  error: {pe.MessageText}"); throw new TsqlException(pe.MessageText, MapError(pe)); }
        Release();
        return res;
    }

    List<string> ColumnsOf(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, conn, tx);
        using var r = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
        var l = new List<string>();
        for (int i = 0; i < r.FieldCount; i++) l.Add(r.GetName(i));
        return l;
    }

    // ---------- result column names ----------
    /// <summary>Names SQL Server gives the select list: alias, column as written, "" for an expression; null for "*".</summary>
    static List<string> SelectNames(QueryExpression q)
    {
        while (q is BinaryQueryExpression bq) q = bq.FirstQueryExpression;
        while (q is QueryParenthesisExpression pq) q = pq.QueryExpression;
        if (q is not QuerySpecification qs) return null;
        var l = new List<string>();
        foreach (var e in qs.SelectElements)
        {
            switch (e)
            {
                case SelectScalarExpression sse:
                    if (sse.ColumnName != null) l.Add(sse.ColumnName.Value);
                    else if (sse.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null) l.Add(cr.MultiPartIdentifier.Identifiers[^1].Value);
                    else l.Add("");
                    break;
                default: l.Add(null); break; // * or t.*
            }
        }
        return l;
    }

    // spellings for result columns that are not table columns: the output columns of the
    // table-valued functions the statement calls, then the identifiers as written in it
    class AliasVisitor : TSqlFragmentVisitor
    {
        public Dictionary<string, string> D;
        public override void Visit(SelectScalarExpression node)
        {
            if (node.ColumnName != null) D.TryAdd("as " + node.ColumnName.Value.ToLowerInvariant(), node.ColumnName.Value);
        }
    }

    Dictionary<string, string> Spellings(TSqlFragment f)
    {
        var d = new Dictionary<string, string>();
        f.Accept(new AliasVisitor { D = d });
        var fns = new List<string>();
        for (int i = f.FirstTokenIndex; i + 1 <= f.LastTokenIndex; i++)
        {
            var t = f.ScriptTokenStream[i];
            if (t.TokenType is TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier && f.ScriptTokenStream[i + 1].TokenType == TSqlTokenType.LeftParenthesis)
                fns.Add(Translator.Unquote(t.Text).ToLowerInvariant() + "()");
        }
        if (fnNames == null)
        {
            fnNames = new();
            using var c = new NpgsqlCommand("SELECT DISTINCT tbl FROM tsql.columns WHERE tbl LIKE '%()'", conn, tx);
            using var r = c.ExecuteReader();
            while (r.Read()) fnNames.Add(r.GetString(0));
        }
        fns.RemoveAll(x => !fnNames.Contains(x));
        if (fns.Count > 0)
        {
            using var c = new NpgsqlCommand("SELECT col, name FROM tsql.columns WHERE tbl = ANY(@t)", conn, tx);
            c.Parameters.AddWithValue("t", fns.Distinct().ToArray());
            using var r = c.ExecuteReader();
            while (r.Read()) d.TryAdd(r.GetString(0), r.GetString(1));
        }
        for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
        {
            var t = f.ScriptTokenStream[i];
            if (t.TokenType is TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier)
            {
                string s = Translator.Unquote(t.Text);
                d.TryAdd(s.ToLowerInvariant(), s);
            }
        }
        return d;
    }

    // ---------- running SQL on PostgreSQL ----------
    void Savepoint_(Batch b)
    {
        if (tx != null) { using var c = new NpgsqlCommand("SAVEPOINT tsql_stmt__", conn, tx); c.ExecuteNonQuery(); }
    }
    void RollbackSavepoint()
    {
        if (tx != null) { try { using var c = new NpgsqlCommand("ROLLBACK TO SAVEPOINT tsql_stmt__", conn, tx); c.ExecuteNonQuery(); } catch { } }
    }
    void Release()
    {
        if (tx != null) { using var c = new NpgsqlCommand("RELEASE SAVEPOINT tsql_stmt__", conn, tx); c.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Only these PostgreSQL states get a SQL Server number; every other error is reported as
    /// 50000, where SQL Server would give its own specific number.
    /// </summary>
    static int MapError(PostgresException pe) => pe.SqlState switch
    {
        "23505" => 2627, "23503" => 547, "23502" => 515, "42P01" => 208, "42703" => 207, "42883" => 195,
        "22P02" => 245, "22003" => 8115, "22012" => 8134, "42601" => 102, "22001" => 8152, _ => 50000
    };

    ResultSet Query(string sql, Batch b, TSqlStatement st = null)
    {
        ResultSet result = null;
        Run(sql, b, st, (r) => { result = Read(r, null, null); }, quiet: false);
        return result ?? new ResultSet();
    }

    void Pg(string sql, Batch b, TSqlStatement st, List<string> names = null, Dictionary<string, string> spellings = null, int curcmd = 0, bool ddl = false, bool quiet = false)
    {
        Run(sql, b, st, r =>
        {
            do
            {
                if (r.FieldCount > 0)
                {
                    var rs = Read(r, names, spellings);
                    b.Ctx.RowCount = rs.Rows.Count;
                    if (!quiet) b.Sink.Result(rs);
                    break; // Read closed the reader
                }
                else if (!quiet && !ddl && r.RecordsAffected >= 0)
                {
                    b.Ctx.RowCount = r.RecordsAffected;
                    b.Sink.Count(r.RecordsAffected, curcmd);
                }
            } while (r.NextResult());
        }, quiet);
        if (ddl) declCache.Clear();
    }

    void Run(string sql, Batch b, TSqlStatement st, Action<NpgsqlDataReader> consume, bool quiet)
    {
        if (Program.Verbose) Console.WriteLine("pg: " + sql);
        Savepoint_(b);
        try
        {
            using var cmd = new NpgsqlCommand(sql, conn, tx);
            using var r = cmd.ExecuteReader();
            consume(r);
        }
        catch (PostgresException pe)
        {
            RollbackSavepoint();
            string tsql = st != null ? string.Concat(Enumerable.Range(st.FirstTokenIndex, st.LastTokenIndex - st.FirstTokenIndex + 1).Select(i => st.ScriptTokenStream[i].Text)) : "";
            if (!quiet) Program.Log($"statement failed: {pe.MessageText}\n  T-SQL: {tsql.Trim()}\n  PostgreSQL: {sql}");
            throw new TsqlException(pe.MessageText, MapError(pe));
        }
        catch (NpgsqlException ne)
        {
            RollbackSavepoint();
            Program.Log($"statement failed: {ne.Message}\n  PostgreSQL: {sql}");
            throw new TsqlException(ne.Message, 50000);
        }
        Release();
    }

    Dictionary<short, (string name, string type)> Declared(uint oid)
    {
        if (oid == 0) return null;
        if (declCache.TryGetValue(oid, out var d)) return d;
        d = new();
        string relname = null;
        using (var c = new NpgsqlCommand("SELECT c.relname, c.relpersistence = 't' FROM pg_class c WHERE c.oid = @o", conn, tx))
        {
            c.Parameters.AddWithValue("o", NpgsqlTypes.NpgsqlDbType.Oid, oid);
            using var r = c.ExecuteReader();
            if (r.Read()) relname = r.GetString(0);
        }
        if (relname != null && tempDecl.TryGetValue(relname, out var td))
        {
            using var c = new NpgsqlCommand("SELECT attname, attnum FROM pg_attribute WHERE attrelid = @o AND attnum > 0", conn, tx);
            c.Parameters.AddWithValue("o", NpgsqlTypes.NpgsqlDbType.Oid, oid);
            using var r = c.ExecuteReader();
            while (r.Read()) if (td.TryGetValue(r.GetString(0), out var x)) d[r.GetInt16(1)] = x;
        }
        else if (relname != null)
        {
            using var c = new NpgsqlCommand("SELECT a.attnum, t.name, t.type FROM pg_attribute a JOIN tsql.columns t ON t.tbl = @rel AND t.col = a.attname WHERE a.attrelid = @o AND a.attnum > 0", conn, tx);
            c.Parameters.AddWithValue("o", NpgsqlTypes.NpgsqlDbType.Oid, oid);
            c.Parameters.AddWithValue("rel", relname);
            using var r = c.ExecuteReader();
            while (r.Read()) d[r.GetInt16(0)] = (r.GetString(1), r.GetString(2));
        }
        declCache[oid] = d;
        return d;
    }

    // SCOPE_IDENTITY() as it stands before the statement (an INSERT's own identity default must not count)
    string Identity()
    {
        using var c = new NpgsqlCommand("SELECT tsql.scope_identity()", conn, tx);
        object v = c.ExecuteScalar();
        return "CAST(" + (v is null or DBNull ? "NULL" : Convert.ToString(v, CultureInfo.InvariantCulture)) + " AS numeric(38,0))";
    }

    Dictionary<(string, string), string> colTypes;
    string ColType(string table, string col)
    {
        if (tempDecl.TryGetValue(table, out var td)) return td.TryGetValue(col, out var x) ? x.type : null;
        if (colTypes == null)
        {
            colTypes = new();
            using var c = new NpgsqlCommand("SELECT tbl, col, type FROM tsql.columns", conn, tx);
            using var r = c.ExecuteReader();
            while (r.Read()) colTypes[(r.GetString(0), r.GetString(1))] = r.GetString(2);
        }
        return colTypes.TryGetValue((table, col), out var t) ? t : null;
    }

    readonly Dictionary<string, string> primaryKeys = new();
    string PrimaryKey(string table)
    {
        if (primaryKeys.TryGetValue(table, out var pk)) return pk;
        using var c = new NpgsqlCommand("SELECT a.attname FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = i.indkey[0] "
            + "WHERE i.indisprimary AND i.indnatts = 1 AND i.indrelid = to_regclass(@t)", conn, tx);
        c.Parameters.AddWithValue("t", table);
        return primaryKeys[table] = c.ExecuteScalar() as string;
    }

    Dictionary<string, string> allDeclared;
    HashSet<string> fnNames;
    string AnyDeclared(string lower)
    {
        if (allDeclared == null)
        {
            allDeclared = new();
            using var c = new NpgsqlCommand("SELECT col, name FROM tsql.columns ORDER BY tbl", conn, tx);
            using var r = c.ExecuteReader();
            while (r.Read()) allDeclared.TryAdd(r.GetString(0), r.GetString(1));
        }
        return allDeclared.TryGetValue(lower, out var s) ? s : null;
    }

    ResultSet Read(NpgsqlDataReader r, List<string> names, Dictionary<string, string> spellings)
    {
        var schema = r.GetColumnSchema();
        int n = r.FieldCount;
        var rs = new ResultSet();
        var pgTypes = new string[n];
        var pgNames = new string[n];
        for (int i = 0; i < n; i++) { pgTypes[i] = r.GetDataTypeName(i); pgNames[i] = r.GetName(i); }
        while (r.Read())
        {
            var row = new object[n];
            for (int i = 0; i < n; i++)
            {
                if (r.IsDBNull(i)) { row[i] = null; continue; }
                try { row[i] = r.GetValue(i); }
                catch (Exception) { row[i] = r.GetFieldValue<string>(i); }
            }
            rs.Rows.Add(row);
        }
        r.Close();
        // names: the select list where it is known
        string[] final = new string[n];
        if (names != null && names.All(x => x != null) && names.Count == n)
            for (int i = 0; i < n; i++) final[i] = names[i];
        else if (names != null && names.Count(x => x == null) == 1)
        {
            // one "*": the named items before and after it are aligned
            int star = names.IndexOf(null);
            int after = names.Count - star - 1;
            for (int i = 0; i < star && i < n; i++) final[i] = names[i];
            for (int j = 0; j < after; j++) if (n - after + j >= 0) final[n - after + j] = names[star + 1 + j];
        }
        bool newDecl = false;
        for (int i = 0; i < n; i++)
        {
            var col = schema[i];
            uint oid = col.TableOID;
            short att = col.ColumnAttributeNumber ?? 0;
            (string name, string type) decl = default;
            var d = Declared(oid);
            if (d != null) d.TryGetValue(att, out decl);
            string pgName = pgNames[i];
            string name = final[i];
            if (name == null)
            {
                if (spellings != null && spellings.TryGetValue("as " + pgName, out var al)) name = al; // an alias written in the query
                else if (decl.name != null) name = decl.name;
                else if (spellings != null && spellings.TryGetValue(pgName, out var sp)) name = sp;
                else if (pgName == "?column?") name = "";
                else name = AnyDeclared(pgName) ?? pgName;
            }
            var ci = new ColInfo { Name = name };
            string pt = pgTypes[i];
            string dt = decl.type ?? "";
            if (pt == "smallint" && dt == "bit") ci.Kind = ColKind.Bit;
            else if (pt == "smallint" && dt == "tinyint") ci.Kind = ColKind.TinyInt;
            else if (pt == "smallint") ci.Kind = dt == "smallint" ? ColKind.SmallInt : ColKind.Bit; // an expression of smallint stems from a bit (bit is stored as smallint)
            else if (pt == "integer") ci.Kind = ColKind.Int;
            else if (pt == "bigint") ci.Kind = dt == "bigint" || rs.Rows.Any(x => x[i] != null && (Convert.ToInt64(x[i]) > int.MaxValue || Convert.ToInt64(x[i]) < int.MinValue)) ? ColKind.BigInt : ColKind.Int;
            else if (pt.StartsWith("numeric"))
            {
                if (dt is "money" or "smallmoney") ci.Kind = ColKind.Money;
                else
                {
                    ci.Kind = ColKind.Decimal;
                    int sc = col.NumericScale ?? -1;
                    if (sc < 0 || pt == "numeric")
                    {
                        sc = 0;
                        foreach (var x in rs.Rows) if (x[i] is decimal dv) sc = Math.Max(sc, (decimal.GetBits(dv)[3] >> 16) & 0xFF);
                    }
                    // Scale is capped at 20, while SQL Server allows decimal scales up to 38.
                    ci.Scale = Math.Min(sc, 20);
                }
            }
            else if (pt == "double precision") ci.Kind = ColKind.Float;
            else if (pt == "real") ci.Kind = ColKind.Real;
            else if (pt == "boolean") ci.Kind = ColKind.Bit;
            else if (pt.StartsWith("timestamp")) ci.Kind = ColKind.DateTime;
            else if (pt == "date") ci.Kind = dt is "datetime" or "smalldatetime" or "datetime2" ? ColKind.DateTime : ColKind.Date;
            else if (pt.StartsWith("time")) ci.Kind = ColKind.Time;
            else if (pt == "bytea") { ci.Kind = ColKind.VarBinary; ci.Max = true; }
            else if (pt == "uuid") ci.Kind = ColKind.Guid;
            else
            {
                // Every other type, char and varchar included, is sent as nvarchar. It is max only
                // when some value is longer than 4000 characters, while SQL Server reports the
                // declared type and length.
                ci.Kind = ColKind.NVarChar;
                ci.Max = rs.Rows.Any(x => x[i] != null && TdsWriter.ToText(x[i]).Length > 4000);
                for (int k = 0; k < rs.Rows.Count; k++) if (rs.Rows[k][i] is not null and not string) rs.Rows[k][i] = TdsWriter.ToText(rs.Rows[k][i]);
            }
            rs.Cols.Add(ci);
        }
        if (newDecl) declCache.Clear();
        return rs;
    }
}
