// This program stands in for Microsoft SQL Server: it speaks the part of TDS 7.x that
// System.Data.SqlClient uses and hands the work to PostgreSQL.
// This file: the compatibility layer installed in each PostgreSQL database (schema "tsql"):
// the catalog of declared T-SQL names and types, and functions/operators for T-SQL built-ins.
// To add a built-in: add its function here (bump Version so existing databases get it) and,
// if its T-SQL call form differs, map the call in Translator.Function.
using Npgsql;

namespace SqlServerStandIn;

static class Compat
{
    const int Version = 7;
    static readonly object gate = new();

    public static void Ensure(NpgsqlConnection conn)
    {
        lock (gate)
        {
            using (var c = new NpgsqlCommand("SELECT to_regclass('tsql.version') IS NOT NULL", conn))
                if ((bool)c.ExecuteScalar())
                    using (var v = new NpgsqlCommand("SELECT coalesce(max(v), 0) FROM tsql.version", conn))
                        if (Convert.ToInt32(v.ExecuteScalar()) >= Version) return;
            using var tx = conn.BeginTransaction();
            using (var c = new NpgsqlCommand(Sql, conn, tx)) c.ExecuteNonQuery();
            using (var c = new NpgsqlCommand($"DELETE FROM tsql.version; INSERT INTO tsql.version VALUES ({Version})", conn, tx)) c.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Where these functions differ from SQL Server: CHARINDEX always ignores case, whatever the
    /// collation. PATINDEX finds a pattern with no leading % at any position, while SQL Server
    /// matches it only at the start. ISNUMERIC accepts only plain decimal or exponent numbers,
    /// while SQL Server also accepts currency signs and thousands separators. FORMAT ignores its
    /// culture argument. OBJECT_SCHEMA_NAME gives dbo for any object it finds, while SQL Server
    /// gives the real schema. SCOPE_IDENTITY returns lastval, the session's latest sequence value
    /// from any scope.
    /// </summary>
    const string Sql = """
CREATE SCHEMA IF NOT EXISTS tsql;
CREATE TABLE IF NOT EXISTS tsql.version (v int);
-- declared spelling and T-SQL type of every column created through the stand-in
CREATE TABLE IF NOT EXISTS tsql.tables (tbl text PRIMARY KEY, name text NOT NULL);
CREATE TABLE IF NOT EXISTS tsql.columns (tbl text, col text, name text NOT NULL, type text NOT NULL, PRIMARY KEY (tbl, col));

CREATE OR REPLACE FUNCTION tsql.getdate() RETURNS timestamp(3) LANGUAGE sql STABLE AS $$ SELECT statement_timestamp()::timestamp(3) $$;

CREATE OR REPLACE FUNCTION tsql.scope_identity() RETURNS numeric(38,0) LANGUAGE plpgsql VOLATILE AS $$
BEGIN RETURN lastval(); EXCEPTION WHEN others THEN RETURN NULL; END $$;

-- text + text is string concatenation
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace
                 WHERE n.nspname = 'tsql' AND o.oprname = '+' AND o.oprleft = 'text'::regtype AND o.oprright = 'text'::regtype) THEN
    CREATE OPERATOR tsql.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
  END IF;
END $$;

CREATE OR REPLACE FUNCTION tsql.len(s text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(rtrim(s, ' ')) $$;

CREATE OR REPLACE FUNCTION tsql.charindex(needle text, hay text) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT strpos(lower(hay), lower(needle)) $$;
CREATE OR REPLACE FUNCTION tsql.charindex(needle text, hay text, start integer) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN coalesce(start, 1) <= 1 THEN strpos(lower(hay), lower(needle))
               WHEN strpos(lower(substr(hay, start)), lower(needle)) = 0 THEN 0
               ELSE strpos(lower(substr(hay, start)), lower(needle)) + start - 1 END $$;

CREATE OR REPLACE FUNCTION tsql.patindex(pat text, s text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT coalesce((SELECT i FROM generate_series(1, greatest(length(s), 1)) i
                   WHERE substr(s, i) ILIKE ltrim(pat, '%') || CASE WHEN right(pat, 1) = '%' THEN '' ELSE '' END
                   ORDER BY i LIMIT 1), 0) $$;

CREATE OR REPLACE FUNCTION tsql.datepart(part text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE part
    WHEN 'year' THEN extract(year FROM d)::int
    WHEN 'quarter' THEN extract(quarter FROM d)::int
    WHEN 'month' THEN extract(month FROM d)::int
    WHEN 'dayofyear' THEN extract(doy FROM d)::int
    WHEN 'day' THEN extract(day FROM d)::int
    WHEN 'week' THEN ((extract(doy FROM d)::int + extract(dow FROM date_trunc('year', d))::int - 1) / 7) + 1
    WHEN 'weekday' THEN extract(dow FROM d)::int + 1
    WHEN 'hour' THEN extract(hour FROM d)::int
    WHEN 'minute' THEN extract(minute FROM d)::int
    WHEN 'second' THEN floor(extract(second FROM d))::int
    WHEN 'millisecond' THEN (extract(milliseconds FROM d)::int % 1000)
  END $$;

CREATE OR REPLACE FUNCTION tsql.datename(part text, d timestamp) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE part
    WHEN 'month' THEN to_char(d, 'FMMonth')
    WHEN 'weekday' THEN to_char(d, 'FMDay')
    ELSE tsql.datepart(part, d)::text END $$;

CREATE OR REPLACE FUNCTION tsql.dateadd(part text, n numeric, d timestamp) RETURNS timestamp(3) LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE part
    WHEN 'year' THEN d + make_interval(years => trunc(n)::int)
    WHEN 'quarter' THEN d + make_interval(months => 3 * trunc(n)::int)
    WHEN 'month' THEN d + make_interval(months => trunc(n)::int)
    WHEN 'week' THEN d + make_interval(days => 7 * trunc(n)::int)
    WHEN 'hour' THEN d + make_interval(hours => trunc(n)::int)
    WHEN 'minute' THEN d + make_interval(mins => trunc(n)::int)
    WHEN 'second' THEN d + make_interval(secs => trunc(n)::int)
    WHEN 'millisecond' THEN d + trunc(n) * interval '1 millisecond'
    ELSE d + make_interval(days => trunc(n)::int) END $$;

CREATE OR REPLACE FUNCTION tsql.datediff(part text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE part
    WHEN 'year' THEN extract(year FROM b)::int - extract(year FROM a)::int
    WHEN 'quarter' THEN (extract(year FROM b)::int - extract(year FROM a)::int) * 4 + extract(quarter FROM b)::int - extract(quarter FROM a)::int
    WHEN 'month' THEN (extract(year FROM b)::int - extract(year FROM a)::int) * 12 + extract(month FROM b)::int - extract(month FROM a)::int
    WHEN 'week' THEN ((b::date - extract(dow FROM b)::int) - (a::date - extract(dow FROM a)::int)) / 7
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600)::int
    WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60)::int
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::int
    WHEN 'millisecond' THEN (extract(epoch FROM b - a) * 1000)::int
    ELSE b::date - a::date END $$;

CREATE OR REPLACE FUNCTION tsql.eomonth(d timestamp) RETURNS date LANGUAGE sql IMMUTABLE AS
$$ SELECT (date_trunc('month', d) + interval '1 month' - interval '1 day')::date $$;

-- CONVERT(varchar, date, style)
CREATE OR REPLACE FUNCTION tsql.datestr(d timestamp, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE style
    WHEN 1 THEN to_char(d, 'MM/DD/YY')      WHEN 101 THEN to_char(d, 'MM/DD/YYYY')
    WHEN 2 THEN to_char(d, 'YY.MM.DD')      WHEN 102 THEN to_char(d, 'YYYY.MM.DD')
    WHEN 3 THEN to_char(d, 'DD/MM/YY')      WHEN 103 THEN to_char(d, 'DD/MM/YYYY')
    WHEN 4 THEN to_char(d, 'DD.MM.YY')      WHEN 104 THEN to_char(d, 'DD.MM.YYYY')
    WHEN 5 THEN to_char(d, 'DD-MM-YY')      WHEN 105 THEN to_char(d, 'DD-MM-YYYY')
    WHEN 6 THEN to_char(d, 'DD Mon YY')     WHEN 106 THEN to_char(d, 'DD Mon YYYY')
    WHEN 7 THEN to_char(d, 'Mon DD, YY')    WHEN 107 THEN to_char(d, 'Mon DD, YYYY')
    WHEN 8 THEN to_char(d, 'HH24:MI:SS')    WHEN 108 THEN to_char(d, 'HH24:MI:SS')
    WHEN 10 THEN to_char(d, 'MM-DD-YY')     WHEN 110 THEN to_char(d, 'MM-DD-YYYY')
    WHEN 11 THEN to_char(d, 'YY/MM/DD')     WHEN 111 THEN to_char(d, 'YYYY/MM/DD')
    WHEN 12 THEN to_char(d, 'YYMMDD')       WHEN 112 THEN to_char(d, 'YYYYMMDD')
    WHEN 13 THEN to_char(d, 'DD Mon YYYY HH24:MI:SS:MS') WHEN 113 THEN to_char(d, 'DD Mon YYYY HH24:MI:SS:MS')
    WHEN 14 THEN to_char(d, 'HH24:MI:SS:MS') WHEN 114 THEN to_char(d, 'HH24:MI:SS:MS')
    WHEN 20 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS') WHEN 120 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS')
    WHEN 21 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS') WHEN 121 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS')
    WHEN 23 THEN to_char(d, 'YYYY-MM-DD')
    WHEN 126 THEN to_char(d, 'YYYY-MM-DD"T"HH24:MI:SS.MS')
    WHEN 9 THEN to_char(d, 'Mon DD YYYY FMHH12:MI:SS:MSAM') WHEN 109 THEN to_char(d, 'Mon DD YYYY FMHH12:MI:SS:MSAM')
    ELSE to_char(d, 'Mon DD YYYY FMHH12:MIAM') END $$;

-- CONVERT(datetime, string, style)
CREATE OR REPLACE FUNCTION tsql.parsedate(s text, style integer) RETURNS timestamp LANGUAGE sql STABLE AS $$
  SELECT CASE
    WHEN style IN (3, 103, 4, 104, 5, 105) THEN to_timestamp(s, 'DD/MM/YYYY HH24:MI:SS')::timestamp
    WHEN style IN (1, 101, 10, 110) THEN to_timestamp(s, 'MM/DD/YYYY HH24:MI:SS')::timestamp
    WHEN style IN (12, 112) THEN to_timestamp(s, 'YYYYMMDD')::timestamp
    ELSE s::timestamp END $$;

-- FORMAT(value, .NET format): dates and the common numeric formats
CREATE OR REPLACE FUNCTION tsql.netfmt(f text) RETURNS text LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE r text := ''; i int := 1; c text; n int;
BEGIN
  WHILE i <= length(f) LOOP
    c := substr(f, i, 1); n := 1;
    WHILE substr(f, i + n, 1) = c LOOP n := n + 1; END LOOP;
    r := r || CASE
      WHEN c = 'y' AND n >= 4 THEN 'YYYY' WHEN c = 'y' THEN 'YY'
      WHEN c = 'M' AND n >= 4 THEN 'FMMonthFM' WHEN c = 'M' AND n = 3 THEN 'Mon' WHEN c = 'M' AND n = 2 THEN 'MM' WHEN c = 'M' THEN 'FMMMFM'
      WHEN c = 'd' AND n >= 4 THEN 'FMDayFM' WHEN c = 'd' AND n = 3 THEN 'Dy' WHEN c = 'd' AND n = 2 THEN 'DD' WHEN c = 'd' THEN 'FMDDFM'
      WHEN c = 'H' AND n >= 2 THEN 'HH24' WHEN c = 'H' THEN 'FMHH24FM'
      WHEN c = 'h' AND n >= 2 THEN 'HH12' WHEN c = 'h' THEN 'FMHH12FM'
      WHEN c = 'm' AND n >= 2 THEN 'MI' WHEN c = 'm' THEN 'FMMIFM'
      WHEN c = 's' AND n >= 2 THEN 'SS' WHEN c = 's' THEN 'FMSSFM'
      WHEN c = 'f' THEN 'MS' WHEN c = 't' THEN 'AM'
      WHEN c ~ '[A-Za-z]' THEN '"' || repeat(c, n) || '"'
      ELSE repeat(c, n) END;
    i := i + n;
  END LOOP;
  RETURN r;
END $$;
CREATE OR REPLACE FUNCTION tsql.format(d timestamp, f text) RETURNS text LANGUAGE sql STABLE AS $$ SELECT to_char(d, tsql.netfmt(f)) $$;
CREATE OR REPLACE FUNCTION tsql.format(d timestamp, f text, culture text) RETURNS text LANGUAGE sql STABLE AS $$ SELECT to_char(d, tsql.netfmt(f)) $$;
CREATE OR REPLACE FUNCTION tsql.format(d date, f text) RETURNS text LANGUAGE sql STABLE AS $$ SELECT to_char(d, tsql.netfmt(f)) $$;
CREATE OR REPLACE FUNCTION tsql.format(v numeric, f text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE
    WHEN f ~ '^[NnCc][0-9]*$' THEN ltrim(to_char(round(v, coalesce(nullif(substr(f, 2), '')::int, 2)),
         'FM999,999,999,999,999,990' || CASE WHEN coalesce(nullif(substr(f, 2), '')::int, 2) > 0 THEN '.' || repeat('0', coalesce(nullif(substr(f, 2), '')::int, 2)) ELSE '' END))
    WHEN f ~ '^[Ff][0-9]*$' THEN round(v, coalesce(nullif(substr(f, 2), '')::int, 2))::text
    WHEN f ~ '^[Dd][0-9]*$' THEN lpad(trunc(v)::text, coalesce(nullif(substr(f, 2), '')::int, 1), '0')
    ELSE to_char(v, 'FM' || replace(replace(f, '#', '9'), ',', ',')) END $$;

CREATE OR REPLACE FUNCTION tsql.round(v numeric, n integer) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT round(v, n) $$;
CREATE OR REPLACE FUNCTION tsql.round(v double precision, n integer) RETURNS double precision LANGUAGE sql IMMUTABLE AS $$ SELECT round(v::numeric, n)::double precision $$;
CREATE OR REPLACE FUNCTION tsql.round(v integer, n integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT round(v::numeric, n)::integer $$;
CREATE OR REPLACE FUNCTION tsql.round(v bigint, n integer) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT round(v::numeric, n)::bigint $$;
CREATE OR REPLACE FUNCTION tsql.round(v numeric, n integer, f integer) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN f = 0 THEN round(v, n) ELSE trunc(v, n) END $$;
CREATE OR REPLACE FUNCTION tsql.round(v double precision, n integer, f integer) RETURNS double precision LANGUAGE sql IMMUTABLE AS $$ SELECT (CASE WHEN f = 0 THEN round(v::numeric, n) ELSE trunc(v::numeric, n) END)::double precision $$;

-- CAST(x AS int): truncates like SQL Server
CREATE OR REPLACE FUNCTION tsql.to_int_4(v numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(v)::integer $$;
CREATE OR REPLACE FUNCTION tsql.to_int_4(v double precision) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(v)::integer $$;
CREATE OR REPLACE FUNCTION tsql.to_int_4(v integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION tsql.to_int_4(v bigint) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT v::integer $$;
CREATE OR REPLACE FUNCTION tsql.to_int_4(v smallint) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT v::integer $$;
CREATE OR REPLACE FUNCTION tsql.to_int_4(v text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT btrim(v)::integer $$;
CREATE OR REPLACE FUNCTION tsql.to_int_4(v timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT (v::date - date '1900-01-01') $$;
CREATE OR REPLACE FUNCTION tsql.to_int_8(v numeric) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(v)::bigint $$;
CREATE OR REPLACE FUNCTION tsql.to_int_8(v double precision) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT trunc(v)::bigint $$;
CREATE OR REPLACE FUNCTION tsql.to_int_8(v bigint) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION tsql.to_int_8(v text) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT btrim(v)::bigint $$;

CREATE OR REPLACE FUNCTION tsql.isnumeric(s text) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN s ~ '^\s*[-+]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][-+]?[0-9]+)?\s*$' THEN 1 ELSE 0 END $$;
CREATE OR REPLACE FUNCTION tsql.isdate(s text) RETURNS integer LANGUAGE plpgsql STABLE AS $$
BEGIN PERFORM s::timestamp; RETURN 1; EXCEPTION WHEN others THEN RETURN 0; END $$;

-- ISNULL(a, b): the type of a wins, as in SQL Server
CREATE OR REPLACE FUNCTION tsql.isnull(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a text, b numeric) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b::text) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a smallint, b integer) RETURNS smallint LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b::smallint) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a integer, b integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a integer, b text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN a IS NOT NULL THEN a WHEN b IS NULL THEN NULL WHEN btrim(b) = '' THEN 0 ELSE b::integer END $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a bigint, b bigint) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a numeric, b numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a numeric, b text) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b::numeric) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a double precision, b double precision) RETURNS double precision LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a timestamp, b timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a date, b date) RETURNS date LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a bytea, b bytea) RETURNS bytea LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;
CREATE OR REPLACE FUNCTION tsql.isnull(a boolean, b boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(a, b) $$;


-- comparing a string with a number compares numbers, as SQL Server converts the string
CREATE OR REPLACE FUNCTION tsql.num(s text) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE btrim(s)::numeric END $$;
-- and comparing a string with a date compares dates ('' is 1900-01-01)
CREATE OR REPLACE FUNCTION tsql.dt(s text) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN btrim(s) = '' THEN timestamp '1900-01-01' ELSE btrim(s)::timestamp END $$;
DO $$
DECLARE op text; fn text; l text; r text; pair text[];
BEGIN
  FOREACH pair SLICE 1 IN ARRAY ARRAY[['text','integer'],['integer','text'],['text','numeric'],['numeric','text'],
                                      ['text','date'],['date','text'],['text','timestamp'],['timestamp','text']] LOOP
    l := pair[1]; r := pair[2];
    FOREACH op IN ARRAY ARRAY['=','<>','<','>','<=','>='] LOOP
      fn := 'cmp_' || l || '_' || r || '_' || CASE op WHEN '=' THEN 'eq' WHEN '<>' THEN 'ne' WHEN '<' THEN 'lt' WHEN '>' THEN 'gt' WHEN '<=' THEN 'le' ELSE 'ge' END;
      EXECUTE format('CREATE OR REPLACE FUNCTION tsql.%s(a %s, b %s) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$ SELECT %s %s %s $f$',
        fn, l, r, CASE WHEN l <> 'text' THEN 'a' WHEN r IN ('date','timestamp') THEN 'tsql.dt(a)' ELSE 'tsql.num(a)' END, op,
                  CASE WHEN r <> 'text' THEN 'b' WHEN l IN ('date','timestamp') THEN 'tsql.dt(b)' ELSE 'tsql.num(b)' END);
      IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace
                     WHERE n.nspname = 'tsql' AND o.oprname = op AND o.oprleft = l::regtype AND o.oprright = r::regtype) THEN
        EXECUTE format('CREATE OPERATOR tsql.%s (LEFTARG = %s, RIGHTARG = %s, FUNCTION = tsql.%s)', op, l, r, fn);
      END IF;
    END LOOP;
  END LOOP;
END $$;


-- arithmetic between a string and a number converts the string, as SQL Server does
CREATE OR REPLACE FUNCTION tsql.add_ti(a text, b integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT btrim(a)::integer + b $$;
CREATE OR REPLACE FUNCTION tsql.add_it(a integer, b text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT a + btrim(b)::integer $$;
CREATE OR REPLACE FUNCTION tsql.sub_ti(a text, b integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT btrim(a)::integer - b $$;
CREATE OR REPLACE FUNCTION tsql.sub_it(a integer, b text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT a - btrim(b)::integer $$;
CREATE OR REPLACE FUNCTION tsql.add_tn(a text, b numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT tsql.num(a) + b $$;
CREATE OR REPLACE FUNCTION tsql.add_nt(a numeric, b text) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT a + tsql.num(b) $$;
CREATE OR REPLACE FUNCTION tsql.sub_tn(a text, b numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT tsql.num(a) - b $$;
CREATE OR REPLACE FUNCTION tsql.sub_nt(a numeric, b text) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT a - tsql.num(b) $$;
DO $$
DECLARE d text[];
BEGIN
  FOREACH d SLICE 1 IN ARRAY ARRAY[['+','text','integer','add_ti'],['+','integer','text','add_it'],['-','text','integer','sub_ti'],['-','integer','text','sub_it'],
                                   ['+','text','numeric','add_tn'],['+','numeric','text','add_nt'],['-','text','numeric','sub_tn'],['-','numeric','text','sub_nt']] LOOP
    IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace
                   WHERE n.nspname = 'tsql' AND o.oprname = d[1] AND o.oprleft = d[2]::regtype AND o.oprright = d[3]::regtype) THEN
      EXECUTE format('CREATE OPERATOR tsql.%s (LEFTARG = %s, RIGHTARG = %s, FUNCTION = tsql.%s)', d[1], d[2], d[3], d[4]);
    END IF;
  END LOOP;
END $$;


-- datetime + n / datetime - n: n days, as in SQL Server
CREATE OR REPLACE FUNCTION tsql.ts_add(a timestamp, n numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT a + n * interval '1 day' $$;
CREATE OR REPLACE FUNCTION tsql.ts_sub(a timestamp, n numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT a - n * interval '1 day' $$;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator o JOIN pg_namespace n ON n.oid = o.oprnamespace WHERE n.nspname = 'tsql' AND o.oprname = '+' AND o.oprleft = 'timestamp'::regtype) THEN
    CREATE OPERATOR tsql.+ (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = tsql.ts_add);
    CREATE OPERATOR tsql.- (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = tsql.ts_sub);
  END IF;
END $$;

-- object_id / object_name / object_schema_name / quotename
CREATE OR REPLACE FUNCTION tsql.object_id(name text) RETURNS integer LANGUAGE sql STABLE AS $$
  WITH n AS (SELECT lower(regexp_replace(regexp_replace(name, '[\[\]"]', '', 'g'), '^.*\.', '')) AS rel)
  SELECT coalesce(
    (SELECT c.oid::bigint::integer FROM pg_class c, n WHERE c.relname = n.rel AND c.relkind IN ('r', 'v', 'p')
       AND (c.relnamespace = 'public'::regnamespace OR c.relpersistence = 't') ORDER BY c.relpersistence DESC LIMIT 1),
    (SELECT p.oid::bigint::integer FROM pg_proc p, n WHERE p.proname = n.rel AND p.pronamespace = 'public'::regnamespace LIMIT 1)) $$;
CREATE OR REPLACE FUNCTION tsql.object_name(id integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT coalesce(
    (SELECT coalesce(t.name, c.relname) FROM pg_class c LEFT JOIN tsql.tables t ON t.tbl = c.relname WHERE c.oid = id::bigint::oid),
    (SELECT coalesce(t.name, p.proname) FROM pg_proc p LEFT JOIN tsql.tables t ON t.tbl = p.proname || '()' WHERE p.oid = id::bigint::oid)) $$;
CREATE OR REPLACE FUNCTION tsql.object_schema_name(id integer) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN EXISTS (SELECT 1 FROM pg_class WHERE oid = id::bigint::oid) OR EXISTS (SELECT 1 FROM pg_proc WHERE oid = id::bigint::oid)
              THEN 'dbo' END $$;
CREATE OR REPLACE FUNCTION tsql.quotename(s text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT '[' || replace(s, ']', ']]') || ']' $$;
CREATE OR REPLACE FUNCTION tsql.quotename(s text, q text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE q WHEN '[' THEN '[' || replace(s, ']', ']]') || ']' WHEN ']' THEN '[' || replace(s, ']', ']]') || ']'
                ELSE q || replace(s, q, q || q) || q END $$;
""";
}
