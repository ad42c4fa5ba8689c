using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using REU.Core.Models;

namespace REU.Core.Data;

/// <summary>
/// Encapsula a base de dados ativa (abstraí o DbContext).
/// Permite alterar o ano ativo em tempo de execução e criar contextos apontando
/// para o ficheiro correspondente.
/// </summary>
public class DatabaseService
{
    private int? _AnoAtivo;
    private string? _DbPathAtivo;
    private DbContextOptions<REUDbContext>? _OptionsAtivas;

    public int? AnoAtivo => _AnoAtivo;
    public string? DbPathAtivo => _DbPathAtivo;
    public bool TemBaseDadosAtiva => _AnoAtivo.HasValue && _OptionsAtivas != null;

    /// <summary>
    /// Evento disparado sempre que o ano ativo é alterado, permitindo aos
    /// componentes Blazor reagir e recarregar os dados.
    /// </summary>
    public event Action? OnAnoChanged;

    /// <summary>
    /// Define o ciclo anual ativo e regista as opções EF que apontam para o
    /// ficheiro respetivo. Pode ser chamado a qualquer momento para trocar
    /// de ano em tempo de execução.
    /// </summary>
    public void DefinirAnoAtivo(int Ano, DbContextOptions<REUDbContext> OptionsBase)
    {
        _AnoAtivo = Ano;
        _DbPathAtivo = DatabaseManager.GetDatabasePath(Ano);
        _OptionsAtivas = DatabaseManager.CreateOptionsForYear(Ano, OptionsBase);
        // Subscribers run synchronously on the calling thread after all three fields are updated.
        OnAnoChanged?.Invoke();
    }

    /// <summary>
    /// Cria um novo contexto apontado ao ficheiro do ano ativo.
    /// Lança <see cref="InvalidOperationException"/> se nenhum ano tiver sido definido.
    /// </summary>
    public REUDbContext CriarContexto()
    {
        if (_OptionsAtivas is null || _AnoAtivo is null)
            throw new InvalidOperationException(
                $"Nenhuma base de dados ativa definida. _AnoAtivo={_AnoAtivo?.ToString() ?? "null"}, _OptionsAtivas={(_OptionsAtivas == null ? "null" : "set")}.");
        return new REUDbContext(_OptionsAtivas);
    }

    /// <summary>
    /// Versão assíncrona de CriarContexto (mantida para compatibilidade).
    /// </summary>
    public async Task<REUDbContext> CriarContextoAsync()
    {
        if (_OptionsAtivas is null || _AnoAtivo is null)
            throw new InvalidOperationException(
                $"Nenhuma base de dados ativa definida. _AnoAtivo={_AnoAtivo?.ToString() ?? "null"}, _OptionsAtivas={(_OptionsAtivas == null ? "null" : "set")}.");
        // Completes synchronously. It exists only to offer an awaitable signature.
        await Task.CompletedTask;
        return new REUDbContext(_OptionsAtivas);
    }

    /// <summary>
    /// Cria um IDbContextFactory apontado à base de dados ativa.
    /// Necessário para serviços registados como singleton que não podem
    /// depender de DbContext scoped.
    /// </summary>
    public IDbContextFactory<REUDbContext> CriarFactory(DbContextOptions<REUDbContext> OptionsBase)
    {
        if (_AnoAtivo is null)
            throw new InvalidOperationException("Nenhuma base de dados ativa definida.");
        // Builds options from the year and OptionsBase passed here, not from the cached
        // _OptionsAtivas, so it does not see options replaced by GarantirSchemaAsync.
        return new DbContextFactory(DatabaseManager.CreateOptionsForYear(_AnoAtivo.Value, OptionsBase));
    }

    /// <summary>
    /// Garante que o ficheiro .db correspondente ao ano ativo tem o schema todo aplicado.
    /// Deve ser chamado quando o utilizador confirma um ano ativo.
    /// </summary>
    public async Task GarantirSchemaAsync()
    {
        // Does nothing until DefinirAnoAtivo has been called.
        if (_AnoAtivo == null || _OptionsAtivas == null) return;

        // Ficheiro inexistente: criar a base de dados de raiz
        if (!File.Exists(_DbPathAtivo))
        {
            var opcoesNovo = new DbContextOptionsBuilder<REUDbContext>();
            opcoesNovo.UseSqlite($"Data Source={_DbPathAtivo}");
            _OptionsAtivas = opcoesNovo.Options;
            using var ctxNovo = new REUDbContext(_OptionsAtivas);
            await ctxNovo.Database.EnsureCreatedAsync();
            return;
        }

        try
        {
            await using var ctx = CriarContexto();
            // Probes a table so that a file without the tables fails here and reaches the rebuild
            // handler.
            await ctx.RegistosSubmissao.AnyAsync();

            // Verificar se a tabela Viticultores existe
            bool tabelaViticultoresExiste = false;
            try
            {
                // The connection belongs to the context and stays open for the later steps, so the
                // pragmas set before the migration hold for all its statements.
                var conexao = ctx.Database.GetDbConnection();
                if (conexao.State != ConnectionState.Open)
                    await conexao.OpenAsync();
                using var cmd = conexao.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='Viticultores';";
                var resultado = await cmd.ExecuteScalarAsync();
                tabelaViticultoresExiste = resultado != null && resultado != DBNull.Value;
            }
            catch
            {
                tabelaViticultoresExiste = false;
            }

            // Verificar se a tabela Viticultores já tem a coluna EntidadeId
            bool precisaMigrar = false;
            if (tabelaViticultoresExiste)
            {
                try
                {
                    // A missing EntidadeId column makes this query fail, and that failure is the
                    // only signal that the old single-key layout needs rebuilding.
                    await ctx.Database.ExecuteSqlRawAsync("SELECT EntidadeId FROM Viticultores LIMIT 1;");
                }
                catch
                {
                    precisaMigrar = true;
                }
            }

            if (precisaMigrar)
            {
                // Stays 0 when Entidades is empty, so unreferenced growers are copied with
                // EntidadeId 0.
                int entidadeIdPadrao = 0;
                // Only the Id is read, so a file that also lacks later columns (Username) migrates.
                var entidade = await ctx.Entidades.Select(E => new { E.Id }).FirstOrDefaultAsync();
                if (entidade != null)
                    entidadeIdPadrao = entidade.Id;

                // legacy_alter_table keeps the rename from pointing the other tables' foreign keys
                // at Viticultores_old, which is dropped below.
                await ctx.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=OFF; PRAGMA legacy_alter_table=ON;");
                using var transacao = await ctx.Database.BeginTransactionAsync();
                try
                {
                    try
                    {
                        await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE Viticultores RENAME TO Viticultores_old;");
                        await ctx.Database.ExecuteSqlRawAsync(@"
                        CREATE TABLE Viticultores (
                            NumeroViticultor TEXT NOT NULL,
                            EntidadeId INTEGER NOT NULL,
                            CentroVinicoId INTEGER NOT NULL,
                            Nome TEXT NOT NULL,
                            PRIMARY KEY (EntidadeId, NumeroViticultor),
                            FOREIGN KEY (CentroVinicoId) REFERENCES CentrosVinicos (Id) ON DELETE RESTRICT,
                            FOREIGN KEY (EntidadeId) REFERENCES Entidades (Id) ON DELETE CASCADE
                        );
                    ");
                        // Each old grower is copied once per entity that references it in
                        // LimitesProducao or LinhasEntrega. UNION removes duplicate rows. Growers
                        // referenced nowhere get entidadeIdPadrao. For example, grower "12" seen
                        // under entities 3 and 5 becomes two rows, (3,"12") and (5,"12").
                        await ctx.Database.ExecuteSqlAsync($@"
                        INSERT INTO Viticultores (NumeroViticultor, EntidadeId, CentroVinicoId, Nome)
                        SELECT DISTINCT v.NumeroViticultor, l.EntidadeId, v.CentroVinicoId, v.Nome
                        FROM Viticultores_old v
                        INNER JOIN LimitesProducao l ON l.NumeroViticultor = v.NumeroViticultor
                        UNION
                        SELECT DISTINCT v.NumeroViticultor, le.EntidadeId, v.CentroVinicoId, v.Nome
                        FROM Viticultores_old v
                        INNER JOIN LinhasEntrega le ON le.NumeroViticultor = v.NumeroViticultor
                        UNION
                        SELECT DISTINCT v.NumeroViticultor, {entidadeIdPadrao}, v.CentroVinicoId, v.Nome
                        FROM Viticultores_old v
                        WHERE NOT EXISTS (SELECT 1 FROM LimitesProducao l WHERE l.NumeroViticultor = v.NumeroViticultor)
                          AND NOT EXISTS (SELECT 1 FROM LinhasEntrega le WHERE le.NumeroViticultor = v.NumeroViticultor);
                    ");
                        await ctx.Database.ExecuteSqlRawAsync("DROP TABLE Viticultores_old;");
                        await transacao.CommitAsync();
                    }
                    catch
                    {
                        await transacao.RollbackAsync();
                        throw;
                    }
                }
                finally
                {
                    // Re-enabled after commit or rollback, including when the migration throws.
                    await ctx.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON; PRAGMA legacy_alter_table=OFF;");
                }
            }

            // Registar viticultores em falta a partir das entregas e dos limites de produção
            try
            {
                var centro = await ctx.CentrosVinicos.FirstOrDefaultAsync();
                // With no wine centre there is no CentroVinicoId to assign, so the backfill is
                // skipped.
                if (centro != null)
                {
                    // Backfills growers that appear in deliveries but have no row for that entity.
                    // All of them are assigned to the first wine centre found. The name is taken
                    // from any existing row with the same number, otherwise "Viticultor <number>".
                    // INSERT OR IGNORE skips rows that would clash on the primary key.
                    await ctx.Database.ExecuteSqlAsync($@"
                        INSERT OR IGNORE INTO Viticultores (NumeroViticultor, EntidadeId, CentroVinicoId, Nome)
                        SELECT DISTINCT le.NumeroViticultor, le.EntidadeId, {centro.Id}, 
                            COALESCE((SELECT Nome FROM Viticultores v2 WHERE v2.NumeroViticultor = le.NumeroViticultor LIMIT 1), 'Viticultor ' || le.NumeroViticultor)
                        FROM LinhasEntrega le
                        WHERE NOT EXISTS (
                            SELECT 1 FROM Viticultores v 
                            WHERE v.NumeroViticultor = le.NumeroViticultor AND v.EntidadeId = le.EntidadeId
                        );
                    ");
                    // The same backfill for production limits. It runs after the deliveries pass,
                    // so names inserted there can be reused here.
                    await ctx.Database.ExecuteSqlAsync($@"
                        INSERT OR IGNORE INTO Viticultores (NumeroViticultor, EntidadeId, CentroVinicoId, Nome)
                        SELECT DISTINCT l.NumeroViticultor, l.EntidadeId, {centro.Id}, 
                            COALESCE((SELECT Nome FROM Viticultores v2 WHERE v2.NumeroViticultor = l.NumeroViticultor LIMIT 1), 'Viticultor ' || l.NumeroViticultor)
                        FROM LimitesProducao l
                        WHERE NOT EXISTS (
                            SELECT 1 FROM Viticultores v 
                            WHERE v.NumeroViticultor = l.NumeroViticultor AND v.EntidadeId = l.EntidadeId
                        );
                    ");
                }
            }
            catch
            {
            }

            // Colunas adicionadas em versões posteriores (ignorar se já existirem)
            try
            {
                await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE Entidades ADD COLUMN Username TEXT NULL;");
            }
            catch
            {
            }

            try
            {
                await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE CentrosVinicos ADD COLUMN Proprietario TEXT NULL;");
            }
            catch
            {
            }

            try
            {
                await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE CentrosVinicos ADD COLUMN Latitude TEXT NULL;");
            }
            catch
            {
            }

            try
            {
                await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE CentrosVinicos ADD COLUMN Longitude TEXT NULL;");
            }
            catch
            {
            }

            try
            {
                // Only if the column is new do the index swaps run: plate numbers become unique
                // per wine centre rather than globally. Existing rows get CentroVinicoId 0.
                await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE Matriculas ADD COLUMN CentroVinicoId INTEGER NOT NULL DEFAULT 0;");
                await ctx.Database.ExecuteSqlRawAsync("DROP INDEX IF EXISTS IX_Matriculas_NumeroMatricula;");
                await ctx.Database.ExecuteSqlRawAsync("CREATE UNIQUE INDEX IF NOT EXISTS IX_Matriculas_CentroVinicoId_NumeroMatricula ON Matriculas(CentroVinicoId, NumeroMatricula);");
            }
            catch
            {
            }

            try
            {
                // SQLite requires a constant default for a NOT NULL column added to a table that
                // has rows, so existing lines get this fixed timestamp.
                await ctx.Database.ExecuteSqlRawAsync("ALTER TABLE LinhasEntrega ADD COLUMN DataCriacao TEXT NOT NULL DEFAULT '2026-01-01 00:00:00';");
            }
            catch
            {
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR)
        {
            // "no such table" — as tabelas faltam todas. Apagar e recriar o banco.
            // Reached when SQLite reports SQLITE_ERROR (generic SQL error, which includes "no such
            // table") escaping the outer try. Only a file that holds none of the model's tables is
            // deleted and rebuilt empty; any other keeps its data and the error is rethrown.
            await using (var ctxTabelas = CriarContexto())
            {
                var Tabelas = await ctxTabelas.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type='table'").ToListAsync();
                if (ctxTabelas.Model.GetEntityTypes().Any(E => Tabelas.Contains(E.GetTableName()!)))
                    throw;
            }
            SqliteConnection.ClearAllPools();
            File.Delete(_DbPathAtivo);
            var opcoesNovo = new DbContextOptionsBuilder<REUDbContext>();
            opcoesNovo.UseSqlite($"Data Source={_DbPathAtivo}");
            // The options are replaced by plain SQLite options for the same path, so later
            // CriarContexto calls no longer use whatever OptionsBase had configured in
            // DefinirAnoAtivo.
            _OptionsAtivas = opcoesNovo.Options;
            using var ctxRecrear = new REUDbContext(_OptionsAtivas);
            await ctxRecrear.Database.EnsureCreatedAsync();
        }
    }

    /// <summary>
    /// Wrapper de fábrica que aponta para o banco de dados ativo.
    /// </summary>
    private class DbContextFactory : IDbContextFactory<REUDbContext>
    {
        private readonly DbContextOptions<REUDbContext> _Options;

        public DbContextFactory(DbContextOptions<REUDbContext> Options)
        {
            _Options = Options;
        }

        /// <summary>
        /// Every call returns a new context that the caller must dispose.
        /// </summary>
        public REUDbContext CreateDbContext() => new REUDbContext(_Options);
    }
}
