/*
 * Declares the asynchronous persistence contract for Entidade records, listed per centro vinico or
 * fetched singly by id.
 */
using REU.Core.Models;

namespace REU.Core.Repositories;

public interface IEntidadeRepository
{
    Task<List<Entidade>> ObterPorCentroVinicoAsync(int CentroVinicoId);
    Task<Entidade?> ObterPorIdAsync(int Id);
    Task<Entidade> AdicionarAsync(Entidade Entidade);
    Task<Entidade> AtualizarAsync(Entidade Entidade);
    Task EliminarAsync(int Id);
}
