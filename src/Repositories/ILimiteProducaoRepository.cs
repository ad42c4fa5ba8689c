/*
 * Declares asynchronous storage of LimiteProducao records, where ObterAsync finds one by entidade
 * id plus viticultor number or yields null.
 */
using REU.Core.Models;

namespace REU.Core.Repositories;

public interface ILimiteProducaoRepository
{
    Task<List<LimiteProducao>> ObterPorEntidadeAsync(int EntidadeId);
    Task<LimiteProducao?> ObterAsync(int EntidadeId, string NumeroViticultor);
    Task<LimiteProducao> GuardarAsync(LimiteProducao Limite);
    Task EliminarAsync(int Id);
}
