// Stand-in for Microsoft.Data.SqlClient: hands commands to a local PostgreSQL through Npgsql; SQL Server cannot
// run on this machine. KAYAK_PG_CONNECTION holds the PostgreSQL connection (default below); the Database= (or
// Initial Catalog=) of the code's SQL Server string picks the database, lowercased. Its Server= is never used.
// The T-SQL is translated by TSql.cs.
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection(string connectionString) : IDisposable, IAsyncDisposable
{
    const string DefaultPg = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    static readonly HashSet<string> Ready = [];
    internal readonly NpgsqlConnection Pg = new(PgString(connectionString));

    static string PgString(string cs)
    {
        var b = new DbConnectionStringBuilder { ConnectionString = cs };
        var db = b.TryGetValue("Database", out var d) || b.TryGetValue("Initial Catalog", out d) ? d.ToString() : "postgres";
        return new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("KAYAK_PG_CONNECTION") ?? DefaultPg)
            { Database = db.ToLowerInvariant(), SearchPath = "dbo,public" }.ConnectionString;
    }

    public void Open()
    {
        try { Pg.Open(); }
        catch (PostgresException e) when (e.SqlState == "3D000") // no such database yet: create it
        {
            using (var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(PgString(connectionString)) { Database = "postgres", Pooling = false }.ConnectionString))
            {
                c.Open();
                try { new NpgsqlCommand($"CREATE DATABASE \"{Pg.Database}\"", c).ExecuteNonQuery(); }
                catch (PostgresException x) when (x.SqlState == "42P04") { }
            }
            Pg.Open();
        }
        lock (Ready)
            if (Ready.Add(Pg.Database!)) new NpgsqlCommand(TSql.Setup, Pg).ExecuteNonQuery();
    }

    /// <summary>
    /// Opens before returning an already completed task and never reads ct, whereas SqlClient opens
    /// asynchronously and honours cancellation.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default) { Open(); return Task.CompletedTask; }
    public ValueTask<SqlTransaction> BeginTransactionAsync(CancellationToken ct = default) => new(new SqlTransaction(Pg.BeginTransaction()));
    public void Dispose() => Pg.Dispose();
    public ValueTask DisposeAsync() { Dispose(); return default; }
}

public sealed class SqlTransaction(NpgsqlTransaction tx) : IAsyncDisposable
{
    public Task CommitAsync(CancellationToken ct = default) { tx.Commit(); return Task.CompletedTask; }
    public Task RollbackAsync(CancellationToken ct = default) { tx.Rollback(); return Task.CompletedTask; }
    public ValueTask DisposeAsync() { tx.Dispose(); return default; }
}

public sealed class SqlParameter(string name, SqlDbType? type, int size = 0)
{
    internal readonly string Name = name;
    internal readonly SqlDbType? Type = type;
    public object? Value { get; set; }

    internal NpgsqlParameter ToPg()
    {
        var v = Value ?? DBNull.Value;
        if (v is string s && size > 0 && s.Length > size) v = s.Substring(0, size); // SqlClient cuts to Size
        if (v is DateTime d) v = DateTime.SpecifyKind(d, DateTimeKind.Unspecified); // DATETIME2 has no kind
        var p = new NpgsqlParameter { Value = v };
        NpgsqlDbType? t = Type switch
        {
            SqlDbType.NVarChar => NpgsqlDbType.Text,
            SqlDbType.Int => NpgsqlDbType.Integer,
            SqlDbType.BigInt => NpgsqlDbType.Bigint,
            SqlDbType.Bit => NpgsqlDbType.Boolean,
            SqlDbType.DateTime2 => NpgsqlDbType.Timestamp,
            SqlDbType.Float => NpgsqlDbType.Double,
            _ => v is DateTime ? NpgsqlDbType.Timestamp : v is DBNull ? NpgsqlDbType.Text : null // SqlParameter's default type is NVarChar
        };
        if (t != null) p.NpgsqlDbType = t.Value;
        return p;
    }
}

public sealed class SqlParameterCollection
{
    internal readonly List<SqlParameter> Items = [];
    SqlParameter Add(SqlParameter p) { Items.Add(p); return p; }
    public SqlParameter Add(string name, SqlDbType type) => Add(new SqlParameter(name, type));
    public SqlParameter Add(string name, SqlDbType type, int size) => Add(new SqlParameter(name, type, size));
    public SqlParameter AddWithValue(string name, object value) => Add(new SqlParameter(name, null) { Value = value });
}

public sealed class SqlCommand(string text, SqlConnection connection, SqlTransaction? transaction = null) : IDisposable, IAsyncDisposable
{
    readonly SqlTransaction? _ = transaction; // Npgsql runs the command in the connection's open transaction by itself
    public CommandType CommandType { get; set; } = CommandType.Text;
    public SqlParameterCollection Parameters { get; } = new();

    TSqlRunner Runner() => new(connection.Pg, Parameters.Items.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase));

    List<TSqlNode> Batch() => TSql.Parse(CommandType != CommandType.StoredProcedure ? text // dbo.P becomes CALL dbo.P(p_x => @x, ...)
        : $"CALL {text} ({string.Join(", ", Parameters.Items.Select(p => $"p_{p.Name.TrimStart('@')} => {p.Name}"))})");

    public int ExecuteNonQuery() { var r = Runner(); return Batch().Sum(r.Exec); }
    public SqlDataReader ExecuteReader() => new(Runner().Reader(Batch()));

    public object? ExecuteScalar()
    {
        using var r = ExecuteReader();
        return r.Read() ? r.Value0 : null;
    }

    /// <summary>
    /// Each async method here does its work before returning a finished task and never reads ct,
    /// whereas SqlClient's run asynchronously and can be cancelled.
    /// </summary>
    public Task<int> ExecuteNonQueryAsync(CancellationToken ct = default) => Task.FromResult(ExecuteNonQuery());
    public Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct = default) => Task.FromResult(ExecuteReader());
    public Task<object?> ExecuteScalarAsync(CancellationToken ct = default) => Task.FromResult(ExecuteScalar());
    public void Dispose() { }
    public ValueTask DisposeAsync() => default;
}

public sealed class SqlDataReader(NpgsqlDataReader r) : IDisposable, IAsyncDisposable
{
    internal object Value0 => r.GetValue(0);
    public bool Read() => r.Read();
    public Task<bool> ReadAsync(CancellationToken ct = default) => Task.FromResult(r.Read());
    public object this[string name] => r.GetValue(r.GetOrdinal(name)); // names match case-insensitively
    public int GetOrdinal(string name) => r.GetOrdinal(name);
    public int GetInt32(int i) => r.GetInt32(i);
    public long GetInt64(int i) => r.GetInt64(i);
    public string GetString(int i) => r.GetString(i);
    public DateTime GetDateTime(int i) => r.GetDateTime(i);
    public bool GetBoolean(int i) => r.GetBoolean(i);
    public void Dispose() => r.Dispose();
    public ValueTask DisposeAsync() { Dispose(); return default; }
}
