using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using REU.Core.Data;
using REU.Core.Models;

namespace REU.Core.Tests;

public class AnosTests : BaseDados
{
    [Fact]
    public async Task AnosCriadosSaoListadosDoMaisRecente()
    {
        await DatabaseManager.CriarNovoAnoAsync(2024, OptionsBase);
        await DatabaseManager.CriarNovoAnoAsync(2025, OptionsBase);
        File.WriteAllText(Path.Combine(Pasta, "reuX.db"), "");
        File.WriteAllText(Path.Combine(Pasta, "reuabcd.db"), "");

        Assert.Equal(new[] { 2025, 2024 }, DatabaseManager.ListarAnosDisponiveis());
        Assert.True(DatabaseManager.ExisteAno(2024));
        Assert.False(DatabaseManager.ExisteAno(2023));
        Assert.Equal(2025, DatabaseManager.ObterAnoMaisRecente());
        Assert.Equal(Path.Combine(Pasta, "reu2024.db"), DatabaseManager.GetDatabasePath(2024));
        Assert.Equal(2024, DatabaseManager.ExtrairAnoDoCaminho(DatabaseManager.GetDatabasePath(2024)));
    }

    [Fact]
    public void SemAnosNaoHaMaisRecenteEUmNomeEstranhoDaOAnoAtual()
    {
        Assert.Empty(DatabaseManager.ListarAnosDisponiveis());
        Assert.Null(DatabaseManager.ObterAnoMaisRecente());
        Assert.Equal(DateTime.Now.Year, DatabaseManager.ExtrairAnoDoCaminho("/tmp/dados.db"));
    }

    [Fact]
    public async Task CopiaDeAnoLevaOsDadosComIdsNovos()
    {
        await PrepararAnoAsync(2025);
        await using (var Db = DbService.CriarContexto())
        {
            // O centro copiado fica com outro Id: o primeiro centro da origem e apagado
            var Outro = new CentroVinico { NumeroIVV = "IVV2" };
            Db.CentrosVinicos.Add(Outro);
            Db.LimitesProducao.Add(new LimiteProducao { EntidadeId = Entidade.Id, NumeroViticultor = "V1", Limite = 500, QuantidadeAno = 320 });
            Db.Matriculas.Add(new Matricula { NumeroMatricula = "AA-12-BB", CentroVinico = Outro });
            await Db.SaveChangesAsync();
            await Db.Entidades.ExecuteUpdateAsync(S => S.SetProperty(E => E.CentroVinicoId, Outro.Id));
            await Db.Viticultores.ExecuteUpdateAsync(S => S.SetProperty(V => V.CentroVinicoId, Outro.Id));
            await Db.CentrosVinicos.Where(C => C.Id == Centro.Id).ExecuteDeleteAsync();
        }

        await DatabaseManager.CriarNovoAnoComCopiaAsync(2026, 2025, OptionsBase, true, true, true, true, true);

        DbService.DefinirAnoAtivo(2026, OptionsBase);
        await using var Novo = DbService.CriarContexto();
        var Cv = Assert.Single(await Novo.CentrosVinicos.ToListAsync());
        var Ent = Assert.Single(await Novo.Entidades.ToListAsync());
        var Vit = Assert.Single(await Novo.Viticultores.ToListAsync());
        var Lim = Assert.Single(await Novo.LimitesProducao.ToListAsync());
        var Mat = Assert.Single(await Novo.Matriculas.ToListAsync());
        Assert.Equal(("IVV2", 1), (Cv.NumeroIVV, Cv.Id));
        Assert.Equal(("E1", Cv.Id), (Ent.NumeroEntidade, Ent.CentroVinicoId));
        Assert.Equal(("V1", "Ana", Ent.Id, Cv.Id), (Vit.NumeroViticultor, Vit.Nome, Vit.EntidadeId, Vit.CentroVinicoId));
        Assert.Equal((Ent.Id, "V1", 500, 0), (Lim.EntidadeId, Lim.NumeroViticultor, Lim.Limite, Lim.QuantidadeAno));
        Assert.Equal(("AA-12-BB", Cv.Id), (Mat.NumeroMatricula, Mat.CentroVinicoId));
    }

    [Fact]
    public async Task CopiaSemOrigemFalhaECopiaFalhadaNaoDeixaFicheiro()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DatabaseManager.CriarNovoAnoComCopiaAsync(2026, 2019, OptionsBase, true, true, true, true, true));

        // Entidades sem os seus centros falham na chave estrangeira
        await PrepararAnoAsync(2025);
        await Assert.ThrowsAsync<DbUpdateException>(() =>
            DatabaseManager.CriarNovoAnoComCopiaAsync(2026, 2025, OptionsBase, false, true, false, false, false));
        Assert.False(DatabaseManager.ExisteAno(2026));

        await DatabaseManager.CriarNovoAnoAsync(2026, OptionsBase);
        DbService.DefinirAnoAtivo(2026, OptionsBase);
        await using var Db = DbService.CriarContexto();
        Assert.Empty(await Db.Entidades.ToListAsync());

        // Um ano que ja existe nao recebe a copia nem e apagado
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DatabaseManager.CriarNovoAnoComCopiaAsync(2026, 2025, OptionsBase, false, true, false, false, false));
        Assert.True(DatabaseManager.ExisteAno(2026));
    }

    [Fact]
    public async Task AnoAtivoApontaContextosAoFicheiroDoAno()
    {
        var Servico = new DatabaseService();
        Assert.Throws<InvalidOperationException>(() => Servico.CriarContexto());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servico.CriarContextoAsync());
        Assert.Throws<InvalidOperationException>(() => Servico.CriarFactory(OptionsBase));

        var Avisos = 0;
        Servico.OnAnoChanged += () => Avisos++;
        Servico.DefinirAnoAtivo(2025, OptionsBase);

        var Caminho = DatabaseManager.GetDatabasePath(2025);
        Assert.Equal(1, Avisos);
        Assert.Equal((2025, Caminho), (Servico.AnoAtivo, Servico.DbPathAtivo));
        await using var Db1 = Servico.CriarContexto();
        await using var Db2 = await Servico.CriarContextoAsync();
        await using var Db3 = Servico.CriarFactory(OptionsBase).CreateDbContext();
        foreach (var Db in new[] { Db1, Db2, Db3 })
            Assert.Equal(Caminho, new SqliteConnectionStringBuilder(Db.Database.GetConnectionString()).DataSource);
    }

    [Fact]
    public async Task SchemaCriaFicheiroEmFaltaERecriaFicheiroSemTabelas()
    {
        DbService.DefinirAnoAtivo(2030, OptionsBase);
        await DbService.GarantirSchemaAsync();
        Assert.True(DatabaseManager.ExisteAno(2030));

        var Caminho = DatabaseManager.GetDatabasePath(2022);
        ExecutarSql(Caminho, "CREATE TABLE Outra (X INTEGER);");
        DbService.DefinirAnoAtivo(2022, OptionsBase);
        await DbService.GarantirSchemaAsync();

        Assert.True(File.Exists(Caminho));
        await using var Db = DbService.CriarContexto();
        Db.CentrosVinicos.Add(new CentroVinico { NumeroIVV = "IVV9" });
        await Db.SaveChangesAsync();
        Assert.Single(await Db.CentrosVinicos.ToListAsync());
        Assert.Empty(await Db.RegistosSubmissao.ToListAsync());

        // Um ficheiro com as tabelas e dados a que falta uma tabela nao e apagado
        await PrepararAnoAsync(2025);
        ExecutarSql(DatabaseManager.GetDatabasePath(2025), "DROP TABLE ErrosSubmissao; DROP TABLE RegistosSubmissao;");
        await Assert.ThrowsAsync<SqliteException>(DbService.GarantirSchemaAsync);
        await using var Dados = DbService.CriarContexto();
        Assert.Single(await Dados.Entidades.ToListAsync());
    }

    [Fact]
    public async Task SchemaAntigoDeViticultoresGanhaUmaLinhaPorEntidade()
    {
        await PrepararAnoAsync(2025);
        var Caminho = DatabaseManager.GetDatabasePath(2025);
        ExecutarSql(Caminho, $@"
            INSERT INTO Entidades (Id, CentroVinicoId, NumeroEntidade, Nome, Ativa, TemAlteracoesPorSubmeter) VALUES (7, {Centro.Id}, 'E7', 'Outra', 0, 0);
            ALTER TABLE Entidades DROP COLUMN Username;
            DROP TABLE Viticultores;
            CREATE TABLE Viticultores (NumeroViticultor TEXT NOT NULL PRIMARY KEY, CentroVinicoId INTEGER NOT NULL, Nome TEXT NOT NULL);
            INSERT INTO Viticultores VALUES ('12', {Centro.Id}, 'Ana'), ('13', {Centro.Id}, 'Rui');
            INSERT INTO LimitesProducao (EntidadeId, NumeroViticultor, Limite, QuantidadeAno) VALUES ({Entidade.Id}, '12', 100, 0);
            INSERT INTO LinhasEntrega (EntidadeId, Sequencial, Data, Hora, NumeroViticultor, Dicofre, Matricula, Cor, Quantidade, QuantidadeAcumulada, Estado, DataCriacao, Checksum)
                VALUES (7, 1, 20250915, 900, '12', '010101', 'AA-12-BB', 'T', 10, 10, '', '2025-09-15', '');");

        await DbService.GarantirSchemaAsync();

        await using (var Db = DbService.CriarContexto())
        {
            var Viticultores = await Db.Viticultores.OrderBy(V => V.NumeroViticultor).ThenBy(V => V.EntidadeId).ToListAsync();
            Assert.Equal(new[] { ("12", Entidade.Id, "Ana"), ("12", 7, "Ana"), ("13", Entidade.Id, "Rui") },
                Viticultores.Select(V => (V.NumeroViticultor, V.EntidadeId, V.Nome)));
        }
        // As chaves estrangeiras das entregas continuam a apontar para Viticultores
        await CriarLinhaService().AdicionarAsync(NovaLinha(Entidade.Id, 5, Viticultor: "12"));

        // Colunas de versoes posteriores em falta
        ExecutarSql(Caminho, "ALTER TABLE Entidades DROP COLUMN Username; ALTER TABLE CentrosVinicos DROP COLUMN Latitude;");
        await DbService.GarantirSchemaAsync();
        await using var Depois = DbService.CriarContexto();
        Assert.Equal(2, await Depois.Entidades.CountAsync(E => E.Username == null));
        Assert.Null((await Depois.CentrosVinicos.SingleAsync()).Latitude);
    }
}
