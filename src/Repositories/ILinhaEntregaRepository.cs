/*
 * Declares asynchronous access to an entidade's LinhaEntrega rows, its next sequence number and a
 * refresh of its accumulated totals.
 */
using REU.Core.Models;

namespace REU.Core.Repositories;

public interface ILinhaEntregaRepository
{
    Task<List<LinhaEntrega>> ObterPorEntidadeAsync(int EntidadeId, bool IncluirEliminados = false);
    /// <summary>
    /// Period bounds are plain int values, not DateTime.
    /// </summary>
    Task<List<LinhaEntrega>> ObterPorEntidadeEPeriodoAsync(int EntidadeId, int DataInicio, int DataFim);
    Task<List<LinhaEntrega>> ObterPorViticultorAsync(int EntidadeId, string NumeroViticultor);
    Task<LinhaEntrega?> ObterPorIdAsync(int Id);
    Task<int> ProximoSequencialAsync(int EntidadeId);
    Task<LinhaEntrega> AdicionarAsync(LinhaEntrega Linha);
    Task<LinhaEntrega> AtualizarAsync(LinhaEntrega Linha);
    Task AtualizarAcumuladosAsync(int EntidadeId);
}
