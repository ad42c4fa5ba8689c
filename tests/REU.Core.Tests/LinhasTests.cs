/*
 * Checks the delivery line service end to end on real SQLite files: numbering per entity, running
 * totals, edits with change history, soft deletion, production-limit totals and the per-line
 * checksum. An edit takes the changed line together with a separately read copy of the stored one.
 * The checksum test tampers with the file directly, to show that lines written through the service
 * keep valid checksums and a line changed outside it does not.
 */
using Microsoft.EntityFrameworkCore;
using REU.Core.Models;
using REU.Core.Repositories;

namespace REU.Core.Tests;

public class LinhasTests : BaseDados
{
    [Fact]
    public async Task LinhasSaoNumeradasAcumuladasEditadasEEliminadas()
    {
        await PrepararAnoAsync();
        var Servico = CriarLinhaService();
        var Repo = new LinhaEntregaRepository(DbService);
        var LimiteRepo = new LimiteProducaoRepository(DbService);
        await LimiteRepo.GuardarAsync(new LimiteProducao { EntidadeId = Entidade.Id, NumeroViticultor = "V1", Limite = 100 });
        // A second entity with its own V1 shows that numbers and totals are kept per entity.
        var Outra = await new EntidadeRepository(DbService).AdicionarAsync(new Entidade { CentroVinicoId = Centro.Id, NumeroEntidade = "E2" });
        await new ViticultorRepository(DbService).AdicionarAsync(new Viticultor { EntidadeId = Outra.Id, CentroVinicoId = Centro.Id, NumeroViticultor = "V1", Nome = "Ana" });
        await new ViticultorRepository(DbService).AdicionarAsync(new Viticultor { EntidadeId = Entidade.Id, CentroVinicoId = Centro.Id, NumeroViticultor = "V2", Nome = "Rui" });
        await LimiteRepo.GuardarAsync(new LimiteProducao { EntidadeId = Entidade.Id, NumeroViticultor = "V2", Limite = 100 });
        await using (var Db = DbService.CriarContexto())
        {
            Db.Set<ConcelhoFreguesia>().Add(new ConcelhoFreguesia { Dicofre = "020202", Concelho = "Aveiro", Freguesia = "Esgueira" });
            await Db.SaveChangesAsync();
        }

        await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 10));
        var Segunda = await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 5, 20250916));
        await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 7, 20250917));
        // The other entity's first line starts again at sequence 1.
        Assert.Equal(1, (await Servico.AdicionarAsync(NovaLinha(Outra.Id, 3))).Sequencial);

        // Two separate reads are needed: one stays as the stored state for the change history, and
        // the other is edited.
        var Original = (await Repo.ObterPorIdAsync(Segunda.Id))!;
        var Editada = (await Repo.ObterPorIdAsync(Segunda.Id))!;
        Editada.Quantidade = 6;
        Editada.NumeroViticultor = "V2";
        Editada.Dicofre = "020202";
        await Servico.EditarAsync(Editada, Original);
        Editada = (await Repo.ObterPorIdAsync(Segunda.Id))!;
        // An edit marks the line with state C and can move it to another viticultor and Dicofre.
        Assert.Equal(("C", "V2", "020202"), (Editada.Estado, Editada.NumeroViticultor, Editada.Dicofre));
        // The history records the old values, here the quantity 5.
        Assert.Contains("\"Quantidade\":5", Editada.RegistoAlteracoes);
        Assert.Equal(new[] { 2 }, (await Repo.ObterPorViticultorAsync(Entidade.Id, "V2")).Select(L => L.Sequencial));
        Assert.Empty(await Servico.ObterLinhasComChecksumInvalidoAsync(Entidade.Id));
        Editada.Quantidade = 4;
        await Servico.EditarAsync(Editada, (await Repo.ObterPorIdAsync(Segunda.Id))!);
        // Each edit appends one entry to the history array.
        Assert.Equal(2, JsonArrayLength((await Repo.ObterPorIdAsync(Segunda.Id))!.RegistoAlteracoes!));
        // Limit totals are recomputed: V1 has 10 + 7 = 17 once sequence 2 moved to V2, and V2 has
        // 4.
        Assert.Equal(17, (await LimiteRepo.ObterAsync(Entidade.Id, "V1"))!.QuantidadeAno);
        Assert.Equal(4, (await LimiteRepo.ObterAsync(Entidade.Id, "V2"))!.QuantidadeAno);

        await Servico.EliminarAsync((await Repo.ObterPorIdAsync(Segunda.Id))!);

        var Todas = await Repo.ObterPorEntidadeAsync(Entidade.Id, true);
        // Deletion keeps the row with state D. Its accumulated value falls back to the previous
        // line's 10, and sequence 3 becomes 10 + 7 = 17.
        Assert.Equal(new[] { (1, 10, ""), (2, 10, "D"), (3, 17, "") }, Todas.Select(L => (L.Sequencial, L.QuantidadeAcumulada, L.Estado)));
        Assert.Equal(new[] { 1, 3 }, (await Repo.ObterPorEntidadeAsync(Entidade.Id)).Select(L => L.Sequencial));
        // Deleted sequence numbers are not reused.
        Assert.Equal(4, await Repo.ProximoSequencialAsync(Entidade.Id));
        Assert.Equal(17, (await LimiteRepo.ObterAsync(Entidade.Id, "V1"))!.QuantidadeAno);
        Assert.True((await new EntidadeRepository(DbService).ObterPorIdAsync(Entidade.Id))!.TemAlteracoesPorSubmeter);
        // Sequence 2 falls in the period by date but is left out because it is deleted.
        Assert.Equal(new[] { 1 }, (await Repo.ObterPorEntidadeEPeriodoAsync(Entidade.Id, 20250915, 20250916)).Select(L => L.Sequencial));
        Assert.Equal(new[] { 1, 3 }, (await Repo.ObterPorViticultorAsync(Entidade.Id, "V1")).Select(L => L.Sequencial));
        Assert.Empty(await Repo.ObterPorViticultorAsync(Entidade.Id, "V9"));
    }

    [Fact]
    public async Task ChecksumSoFalhaNaLinhaAlteradaNoFicheiro()
    {
        await PrepararAnoAsync();
        var Servico = CriarLinhaService();
        var Repo = new LinhaEntregaRepository(DbService);
        await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 10));
        var Segunda = await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 7));
        await Servico.AdicionarAsync(NovaLinha(Entidade.Id, 3));
        var Editada = (await Repo.ObterPorIdAsync(Segunda.Id))!;
        Editada.Quantidade = 8;
        await Servico.EditarAsync(Editada, (await Repo.ObterPorIdAsync(Segunda.Id))!);
        await Servico.EliminarAsync((await Repo.ObterPorIdAsync(1))!);
        Assert.Empty(await Servico.ObterLinhasComChecksumInvalidoAsync(Entidade.Id));

        // This writes straight to the file and bypasses the service, so the stored checksum of
        // sequence 3 no longer matches.
        await using (var Db = DbService.CriarContexto())
            await Db.LinhasEntrega.Where(L => L.Sequencial == 3).ExecuteUpdateAsync(S => S.SetProperty(L => L.Quantidade, 30));

        // Only the changed line is reported, because the edit and the deletion done through the
        // service left valid checksums.
        Assert.Equal(3, Assert.Single(await Servico.ObterLinhasComChecksumInvalidoAsync(Entidade.Id)).Sequencial);
    }

    /// <summary>
    /// Parsing throws if the JSON root is not an array.
    /// </summary>
    static int JsonArrayLength(string Json) => System.Text.Json.JsonDocument.Parse(Json).RootElement.GetArrayLength();
}
