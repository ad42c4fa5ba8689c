/*
 * Declares asynchronous storage of RegistoSubmissao records and queries over them, with
 * ErroSubmissao entries fetched separately by registo id.
 */
using REU.Core.Models;

namespace REU.Core.Repositories;

public interface IRegistoSubmissaoRepository
{
    Task<int> AdicionarAsync(RegistoSubmissao registo);
    /// <summary>
    /// centroVinicoId defaults to null, as in ObterPorEstadoAsync and ObterUltimaSubmissaoAsync.
    /// </summary>
    Task<IReadOnlyList<RegistoSubmissao>> ObterTodosAsync(int? centroVinicoId = null);
    Task<IReadOnlyList<RegistoSubmissao>> ObterPorEstadoAsync(EstadoSubmissao estado, int? centroVinicoId = null);
    Task<IReadOnlyList<ErroSubmissao>> ObterErrosAsync(int registoSubmissaoId);
    Task<RegistoSubmissao?> ObterPorIdAsync(int id);
    Task<RegistoSubmissao?> ObterUltimaSubmissaoAsync(int? centroVinicoId = null);
}
