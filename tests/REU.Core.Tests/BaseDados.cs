using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using REU.Core.Data;
using REU.Core.Models;
using REU.Core.Repositories;
using REU.Core.Services;

// DatabaseManager.BaseDir e estatico: os testes correm um de cada vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REU.Core.Tests;

/// <summary>
/// Cada teste tem a sua pasta temporaria como BaseDir, com ficheiros SQLite reais.
/// </summary>
public abstract class BaseDados : IDisposable
{
    protected readonly string Pasta = Directory.CreateTempSubdirectory("reu-testes").FullName;
    protected readonly DbContextOptions<REUDbContext> OptionsBase = new DbContextOptionsBuilder<REUDbContext>().Options;
    protected readonly DatabaseService DbService = new();
    protected CentroVinico Centro = null!;
    protected Entidade Entidade = null!;

    protected BaseDados()
    {
        DatabaseManager.BaseDir = Pasta;
    }

    /// <summary>
    /// Cria e ativa o ano, com um centro, uma entidade, o viticultor "V1" e o Dicofre "010101".
    /// </summary>
    protected async Task PrepararAnoAsync(int Ano = 2025)
    {
        await DatabaseManager.CriarNovoAnoAsync(Ano, OptionsBase);
        DbService.DefinirAnoAtivo(Ano, OptionsBase);
        Centro = new CentroVinico { NumeroIVV = "IVV1", Dicofre = "010101", Localizacao = "Adega" };
        await using (var Db = DbService.CriarContexto())
        {
            Db.CentrosVinicos.Add(Centro);
            Db.Set<ConcelhoFreguesia>().Add(new ConcelhoFreguesia { Dicofre = "010101", Concelho = "Águeda", Freguesia = "Aguada" });
            await Db.SaveChangesAsync();
        }
        Entidade = await new EntidadeRepository(DbService).AdicionarAsync(new Entidade { CentroVinicoId = Centro.Id, NumeroEntidade = "E1", Nome = "Adega" });
        await new ViticultorRepository(DbService).AdicionarAsync(new Viticultor { EntidadeId = Entidade.Id, CentroVinicoId = Centro.Id, NumeroViticultor = "V1", Nome = "Ana" });
    }

    protected LinhaEntregaService CriarLinhaService() =>
        new(new LinhaEntregaRepository(DbService), new LimiteProducaoRepository(DbService),
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["HmacKey"] = Convert.ToBase64String(new byte[32]) }).Build());

    protected static LinhaEntrega NovaLinha(int EntidadeId, int Quantidade, int Data = 20250915, string Viticultor = "V1") =>
        new() { EntidadeId = EntidadeId, Data = Data, Hora = 905, NumeroViticultor = Viticultor, Dicofre = "010101", Matricula = "AA-12-BB", Cor = 'T', Quantidade = Quantidade };

    /// <summary>
    /// Executa SQL numa ligacao propria, sem chaves estrangeiras, para montar ficheiros antigos ou alterados.
    /// </summary>
    protected static void ExecutarSql(string Caminho, string Sql)
    {
        using var Conexao = new SqliteConnection($"Data Source={Caminho};Pooling=False");
        Conexao.Open();
        using var Cmd = Conexao.CreateCommand();
        Cmd.CommandText = "PRAGMA foreign_keys=OFF;" + Sql;
        Cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Pasta, true);
    }
}
