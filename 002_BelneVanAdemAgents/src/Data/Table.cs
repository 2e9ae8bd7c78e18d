/*
 * Base of the SQLite tables: holds the connection and the table name, and creates the table and
 * its indices once, in one transaction, when the table is not there yet.
 */
using Microsoft.Data.Sqlite;

namespace BelneVan.Adem.Agents.Data;

public abstract class Table<T>
{
    private bool tableEnsured;

    protected Table(SqliteConnection connection, string name)
    {
        Connection = connection;
        Name = name;
    }

    public string Name { get; }

    protected SqliteConnection Connection { get; }

    protected abstract Task DoCreateTable(SqliteTransaction transaction, CancellationToken stoppingToken);

    protected virtual Task DoCreateIndices(SqliteTransaction transaction, CancellationToken stoppingToken) => Task.CompletedTask;

    public async Task EnsureTableExists(CancellationToken stoppingToken)
    {
        if (tableEnsured)
            return;

        await using var query = new SqliteCommand("select count(*) from sqlite_master where type = 'table' and name = @name;", Connection);
        query.Parameters.AddWithValue("@name", Name);
        if ((long)(await query.ExecuteScalarAsync(stoppingToken))! == 0)
        {
            await using var transaction = (SqliteTransaction)await Connection.BeginTransactionAsync(stoppingToken);
            await DoCreateTable(transaction, stoppingToken);
            await DoCreateIndices(transaction, stoppingToken);
            await transaction.CommitAsync(stoppingToken);
        }

        tableEnsured = true;
    }
}
