/*
 * Tests the repositories for entities, viticultores, production limits and submission records,
 * plus the XML import of viticultores, each on a freshly prepared year. Beyond basic add, update,
 * get and delete, the asserts pin down several behaviours. They fix the order of results and how
 * filters by centre and entity narrow them. They show how imports count new versus existing
 * numbers, and that a limit's year total follows the viticultor's deliveries only when recomputed.
 */
using System.Text;
using REU.Core.Models;
using REU.Core.Repositories;
using REU.Core.Services;

namespace REU.Core.Tests;

public class RepositoriosTests : BaseDados
{
    [Fact]
    public async Task EntidadesDoCentroSaoGeridas()
    {
        await PrepararAnoAsync();
        var Repo = new EntidadeRepository(DbService);
        var Nova = await Repo.AdicionarAsync(new Entidade { CentroVinicoId = Centro.Id, NumeroEntidade = "E0", Nome = "Primeira" });

        // E0 was added after E1 yet comes first, so the list is not in insertion order.
        Assert.Equal(new[] { "E0", "E1" }, (await Repo.ObterPorCentroVinicoAsync(Centro.Id)).Select(E => E.NumeroEntidade));
        // A centre id with no entities gives an empty list.
        Assert.Empty(await Repo.ObterPorCentroVinicoAsync(Centro.Id + 1));
        Nova.Nome = "Renomeada";
        await Repo.AtualizarAsync(Nova);
        Assert.Equal("Renomeada", (await Repo.ObterPorIdAsync(Nova.Id))!.Nome);
        await Repo.EliminarAsync(Nova.Id);
        Assert.Null(await Repo.ObterPorIdAsync(Nova.Id));
    }

    [Fact]
    public async Task ViticultoresSaoGeridosPesquisadosEImportados()
    {
        await PrepararAnoAsync();
        var Repo = new ViticultorRepository(DbService);
        await Repo.AdicionarAsync(new Viticultor { EntidadeId = Entidade.Id, CentroVinicoId = Centro.Id, NumeroViticultor = "AB12", Nome = "Bruno" });

        // Results come ordered by name.
        Assert.Equal(new[] { "Ana", "Bruno" }, (await Repo.ObterTodosAsync()).Select(V => V.Nome));
        // The search matches the name regardless of case, so AN finds only Ana.
        Assert.Equal("V1", Assert.Single(await Repo.PesquisarAsync("AN")).NumeroViticultor);
        // The search also matches the number, narrowed here by centre and entity.
        Assert.Equal("Bruno", Assert.Single(await Repo.PesquisarAsync("AB12", Centro.Id, Entidade.Id)).Nome);
        Assert.Empty(await Repo.PesquisarAsync("Ana", EntidadeId: Entidade.Id + 1));
        Assert.Empty(await Repo.PesquisarAsync("Ana", CentroVinicoId: Centro.Id + 1));

        var Bruno = (await Repo.ObterPorNumeroAsync(Centro.Id, "AB12", Entidade.Id))!;
        Bruno.Nome = "Bruno Costa";
        await Repo.AtualizarAsync(Bruno);
        Assert.Equal("Bruno Costa", (await Repo.ObterPorNumeroAsync(Centro.Id, "AB12"))!.Nome);
        // With an entity filter, a viticultor of another entity is not found.
        Assert.Null(await Repo.ObterPorNumeroAsync(Centro.Id, "AB12", Entidade.Id + 1));

        // V1 already exists and is renamed to Ana Maria, while V2 is new, so the count of added
        // records is 1.
        Assert.Equal(1, await Repo.ImportarDeListaAsync(new[] { Novo("V1", "Ana Maria"), Novo("V2", "Carla") }));
        // The order is still by name, giving Ana Maria, Bruno Costa, Carla.
        Assert.Equal(new[] { ("V1", "Ana Maria"), ("AB12", "Bruno Costa"), ("V2", "Carla") },
            (await Repo.ObterTodosAsync()).Select(V => (V.NumeroViticultor, V.Nome)));
    }

    [Fact]
    public async Task NumeroRepetidoNaListaContaComoConhecido()
    {
        await PrepararAnoAsync();
        var Repo = new ViticultorRepository(DbService);

        // The second V2 is matched to the one just added from the same list, so only one record is
        // created and the later name wins.
        Assert.Equal(1, await Repo.ImportarDeListaAsync(new[] { Novo("V2", "Carla"), Novo("V2", "Carla Dias") }));
        Assert.Equal("Carla Dias", (await Repo.ObterPorNumeroAsync(Centro.Id, "V2"))!.Nome);
    }

    /// <summary>
    /// Uses the centre and entity set by PrepararAnoAsync, so it only works after that call.
    /// </summary>
    Viticultor Novo(string Numero, string Nome) => new() { EntidadeId = Entidade.Id, CentroVinicoId = Centro.Id, NumeroViticultor = Numero, Nome = Nome };

    [Fact]
    public async Task ImportacaoXmlGuardaViticultoresDoCentroEEntidade()
    {
        await PrepararAnoAsync();
        var Repo = new ViticultorRepository(DbService);
        var Servico = new ImportExportService(Repo);
        static MemoryStream Xml(string Texto) => new(Encoding.UTF8.GetBytes(Texto));

        // The number is trimmed, so " V1 " matches the existing V1.
        var (Importados, Ignorados, Erros) = await Servico.ImportarViticultoresXmlAsync(Xml(
            "<Viticultores><Viticultor><Numero> V1 </Numero><Nome>Ana Sousa</Nome></Viticultor><Viticultor><Numero>V2</Numero><Nome>Rui</Nome></Viticultor></Viticultores>"),
            Centro.Id, Entidade.Id);

        // V1 counts as ignored, yet its name still becomes Ana Sousa, as the next check shows.
        // Only V2 counts as imported.
        Assert.Equal((1, 1), (Importados, Ignorados));
        Assert.Empty(Erros);
        // An empty search text returns all viticultores of the centre and entity.
        Assert.Equal(new[] { ("V1", "Ana Sousa"), ("V2", "Rui") },
            (await Repo.PesquisarAsync("", Centro.Id, Entidade.Id)).Select(V => (V.NumeroViticultor, V.Nome)));

        (Importados, Ignorados, Erros) = await Servico.ImportarViticultoresXmlAsync(Xml("<Viticultores><Viticultor>"), Centro.Id, Entidade.Id);
        // Malformed XML imports nothing and reports a single error instead of throwing.
        Assert.Equal((0, 0), (Importados, Ignorados));
        Assert.StartsWith("Erro a ler XML", Assert.Single(Erros));
        // The two earlier records are left as they were.
        Assert.Equal(2, (await Repo.ObterTodosAsync()).Count);
    }

    [Fact]
    public async Task LimiteSegueAsEntregasDoViticultor()
    {
        await PrepararAnoAsync();
        var LinhaRepo = new LinhaEntregaRepository(DbService);
        var Servico = new LimiteProducaoService(new LimiteProducaoRepository(DbService), LinhaRepo);
        // The line is added through the repository, not the line service, so no limit total is
        // updated here.
        await LinhaRepo.AdicionarAsync(NovaLinha(Entidade.Id, 40));

        // Defining the limit computes the year total from the existing lines: 40.
        var Limite = await Servico.DefinirLimiteAsync(Entidade.Id, "V1", 100);
        Assert.Equal(40, Limite.QuantidadeAno);
        // Redefining the limit updates the same record rather than adding a new one.
        await Servico.DefinirLimiteAsync(Entidade.Id, "V1", 120);
        await LinhaRepo.AdicionarAsync(NovaLinha(Entidade.Id, 15));
        // The 15 is counted only after an explicit recompute: 40 + 15 = 55.
        await Servico.AtualizarQuantidadeAnoAsync(Entidade.Id, "V1");
        // A viticultor without a limit creates no record and raises no error.
        await Servico.AtualizarQuantidadeAnoAsync(Entidade.Id, "V9");

        var Guardado = Assert.Single(await Servico.ObterPorEntidadeAsync(Entidade.Id));
        Assert.Equal((Limite.Id, 120, 55), (Guardado.Id, Guardado.Limite, Guardado.QuantidadeAno));
        await Servico.EliminarAsync(Limite.Id);
        Assert.Empty(await Servico.ObterPorEntidadeAsync(Entidade.Id));
    }

    [Fact]
    public async Task RegistoDeSubmissoesGuardaEOrdena()
    {
        await PrepararAnoAsync();
        var Repo = new RegistoSubmissaoRepository(DbService);
        // Records differ only by day, so their order depends on the date.
        RegistoSubmissao Registo(int CentroId, int Dia, EstadoSubmissao Estado) =>
            new() { CentroVinicoId = CentroId, DataSubmissao = new DateTime(2025, 9, Dia), Estado = Estado };
        var Antigo = Registo(Centro.Id, 1, EstadoSubmissao.Erro);
        Antigo.Erros.Add(new ErroSubmissao { Descricao = "segundo", DataErro = new DateTime(2025, 9, 1, 10, 0, 0) });
        // The errors are added out of time order so that the order on read can be checked.
        Antigo.Erros.Add(new ErroSubmissao { Descricao = "primeiro", DataErro = new DateTime(2025, 9, 1, 9, 0, 0) });
        var IdAntigo = await Repo.AdicionarAsync(Antigo);
        var IdNovo = await Repo.AdicionarAsync(Registo(Centro.Id, 3, EstadoSubmissao.Sucesso));
        var IdOutro = await Repo.AdicionarAsync(Registo(Centro.Id + 1, 2, EstadoSubmissao.Erro));

        // Submissions come newest first across centres: day 3, then 2, then 1.
        Assert.Equal(new[] { IdNovo, IdOutro, IdAntigo }, (await Repo.ObterTodosAsync()).Select(R => R.Id));
        Assert.Equal(new[] { IdNovo, IdAntigo }, (await Repo.ObterTodosAsync(Centro.Id)).Select(R => R.Id));
        Assert.Equal(new[] { IdOutro, IdAntigo }, (await Repo.ObterPorEstadoAsync(EstadoSubmissao.Erro)).Select(R => R.Id));
        Assert.Equal(new[] { IdAntigo }, (await Repo.ObterPorEstadoAsync(EstadoSubmissao.Erro, Centro.Id)).Select(R => R.Id));
        // Errors come back oldest first by DataErro, not in insertion order.
        Assert.Equal(new[] { "primeiro", "segundo" }, (await Repo.ObterErrosAsync(IdAntigo)).Select(E => E.Descricao));
        Assert.Equal(IdOutro, (await Repo.ObterUltimaSubmissaoAsync(Centro.Id + 1))!.Id);
        Assert.Equal(IdNovo, (await Repo.ObterUltimaSubmissaoAsync())!.Id);
        // A centre with no submissions gives null.
        Assert.Null(await Repo.ObterUltimaSubmissaoAsync(Centro.Id + 9));
        // Getting a record by id loads its errors with it.
        Assert.Equal(2, (await Repo.ObterPorIdAsync(IdAntigo))!.Erros.Count);
    }
}
