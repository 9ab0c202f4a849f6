-- Stand-in for an Oracle server over PostgreSQL 15: loaded by start-oracle.sh into database ora.
-- Schema sys holds what Oracle itself provides: dual, the data dictionary views that the library reads
-- (with Oracle's upper-case names, over PostgreSQL's catalogs) and the change-notification registrations.
-- The user's objects live in schema public; another schema of the user's plays an Oracle package.
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS sys;
ALTER DATABASE ora SET search_path = public, sys;
SET search_path = sys;

CREATE OR REPLACE VIEW dual AS SELECT 'X'::varchar(1) AS dummy, localtimestamp(0) AS sysdate;

-- the user's procedures: package_name is the schema (NULL for public), object_name the procedure
CREATE OR REPLACE VIEW user_procs AS
SELECT p.oid, p.proname, n.nspname, r.rolname AS owner,
       CASE WHEN n.nspname = 'public' THEN NULL ELSE upper(n.nspname) END::varchar AS package_name,
       upper(p.proname)::varchar AS object_name
FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace JOIN pg_roles r ON r.oid = p.proowner
WHERE p.prokind = 'p' AND n.nspname NOT IN ('sys', 'pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg\_%';

CREATE OR REPLACE VIEW all_objects AS
SELECT r.rolname::varchar AS owner, upper(c.relname)::varchar AS object_name,
       CASE WHEN c.relkind IN ('v', 'm') THEN 'VIEW' ELSE 'TABLE' END::varchar AS object_type,
       NULL::timestamp AS created, NULL::timestamp AS last_ddl_time
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_roles r ON r.oid = c.relowner
WHERE n.nspname = 'public' AND c.relkind IN ('r', 'p', 'v', 'm')
UNION ALL
SELECT owner, object_name, 'PROCEDURE', NULL::timestamp, NULL::timestamp FROM user_procs WHERE package_name IS NULL
UNION ALL
SELECT DISTINCT owner, package_name, 'PACKAGE', NULL::timestamp, NULL::timestamp FROM user_procs WHERE package_name IS NOT NULL;

CREATE OR REPLACE VIEW user_procedures AS
SELECT object_name, NULL::varchar AS procedure_name, 'PROCEDURE'::varchar AS object_type
FROM user_procs WHERE package_name IS NULL AND owner = current_user
UNION ALL
SELECT package_name, object_name, 'PACKAGE' FROM user_procs WHERE package_name IS NOT NULL AND owner = current_user;

CREATE OR REPLACE VIEW user_tab_columns AS
SELECT upper(c.relname)::varchar AS table_name, upper(a.attname)::varchar AS column_name,
       row_number() OVER (PARTITION BY c.oid ORDER BY a.attnum) AS column_id,
       upper(format_type(a.atttypid, NULL))::varchar AS data_type,
       CASE WHEN a.attnotnull THEN 'N' ELSE 'Y' END::varchar AS nullable,
       col_description(c.oid, a.attnum)::varchar AS comments
FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE n.nspname = 'public' AND c.relkind IN ('r', 'p', 'v', 'm') AND a.attnum > 0 AND NOT a.attisdropped
  AND pg_get_userbyid(c.relowner) = current_user;

CREATE OR REPLACE VIEW user_col_comments AS
SELECT table_name, column_name, comments FROM user_tab_columns;

CREATE OR REPLACE VIEW user_arguments AS
SELECT u.package_name, u.object_name, upper(a.name)::varchar AS argument_name,
       a.pos::int AS position, a.pos::int AS sequence, NULL::varchar AS overload,
       CASE a.mode WHEN 'o' THEN 'OUT' WHEN 'b' THEN 'IN/OUT' ELSE 'IN' END::varchar AS in_out,
       CASE WHEN t.typname IN ('int2', 'int4', 'int8', 'numeric', 'float4', 'float8') THEN 'NUMBER'
            WHEN t.typname IN ('varchar', 'text') THEN 'VARCHAR2'
            WHEN t.typname = 'bpchar' THEN 'CHAR'
            WHEN t.typname IN ('date', 'timestamp', 'timestamptz') THEN 'DATE'
            WHEN t.typname = 'refcursor' THEN 'REF CURSOR'
            WHEN t.typname = 'bytea' THEN 'BLOB'
            ELSE upper(t.typname) END::varchar AS data_type
FROM user_procs u JOIN pg_proc p ON p.oid = u.oid
CROSS JOIN LATERAL unnest(coalesce(p.proallargtypes, p.proargtypes::oid[]), p.proargmodes, p.proargnames)
     WITH ORDINALITY AS a(typ, mode, name, pos)
JOIN pg_type t ON t.oid = a.typ
WHERE u.owner = current_user;

CREATE TABLE IF NOT EXISTS dba_cq_notification_queries (
    queryid serial PRIMARY KEY,
    regid serial,
    querytext varchar,
    table_name varchar
);

-- row trigger of a registered table: payload TABLE|OWNER.TABLE|operation|rowid
CREATE OR REPLACE FUNCTION cq_notify() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM sys.dba_cq_notification_queries WHERE table_name = upper(TG_TABLE_NAME)) THEN
        PERFORM pg_notify('oracle_cq', upper(TG_TABLE_NAME) || '|' || upper(TG_TABLE_SCHEMA || '.' || TG_TABLE_NAME)
            || '|' || TG_OP || '|' || CASE WHEN TG_OP = 'DELETE' THEN OLD.ctid ELSE NEW.ctid END);
    END IF;
    RETURN NULL;
END $$;
