/*
 * Keeps one production-limit record per grower and entity, along with the year's delivered
 * quantity. That quantity is recomputed by summing the grower's delivery lines from the line
 * repository. Setting a limit creates the record if none exists, while refreshing the quantity
 * leaves growers without a record untouched.
 */
using REU.Core.Models;
using REU.Core.Repositories;

namespace REU.Core.Services;

public class LimiteProducaoService
{
    private readonly ILimiteProducaoRepository _LimiteRepo;
    private readonly ILinhaEntregaRepository _LinhaRepo;

    public LimiteProducaoService(ILimiteProducaoRepository LimiteRepo, ILinhaEntregaRepository LinhaRepo)
    {
        _LimiteRepo = LimiteRepo;
        _LinhaRepo = LinhaRepo;
    }

    public async Task<List<LimiteProducao>> ObterPorEntidadeAsync(int EntidadeId)
    {
        return await _LimiteRepo.ObterPorEntidadeAsync(EntidadeId);
    }

    /// <summary>Define ou atualiza o limite de um viticultor. Recalcula a quantidade do ano.</summary>
    public async Task<LimiteProducao> DefinirLimiteAsync(int EntidadeId, string NumeroViticultor, int Limite)
    {
        // The lookup by (EntidadeId, NumeroViticultor) means a repeat call for the same grower
        // updates the existing record instead of adding another. The quantity is refreshed in the
        // same save.
        var Existente = await _LimiteRepo.ObterAsync(EntidadeId, NumeroViticultor);
        var QtdAno = await CalcularQuantidadeAnoAsync(EntidadeId, NumeroViticultor);

        var Registo = Existente ?? new LimiteProducao
        {
            EntidadeId = EntidadeId,
            NumeroViticultor = NumeroViticultor
        };

        Registo.Limite = Limite;
        Registo.QuantidadeAno = QtdAno;

        return await _LimiteRepo.GuardarAsync(Registo);
    }

    /// <summary>Atualiza a quantidade do ano para um viticultor.</summary>
    public async Task AtualizarQuantidadeAnoAsync(int EntidadeId, string NumeroViticultor)
    {
        var Limite = await _LimiteRepo.ObterAsync(EntidadeId, NumeroViticultor);
        // A grower without a limit record is skipped, so deliveries alone never create one.
        if (Limite == null) return;

        var Qtd = await CalcularQuantidadeAnoAsync(EntidadeId, NumeroViticultor);
        Limite.QuantidadeAno = Qtd;
        await _LimiteRepo.GuardarAsync(Limite);
    }

    private async Task<int> CalcularQuantidadeAnoAsync(int EntidadeId, string NumeroViticultor)
    {
        var Linhas = await _LinhaRepo.ObterPorViticultorAsync(EntidadeId, NumeroViticultor);
        // Sums Quantidade over whatever lines the repository returns for the grower; with no lines
        // the result is 0.
        return Linhas.Sum(L => L.Quantidade);
    }

    public async Task EliminarAsync(int Id)
    {
        await _LimiteRepo.EliminarAsync(Id);
    }
}
