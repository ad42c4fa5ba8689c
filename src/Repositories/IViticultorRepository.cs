/*
 * Declares asynchronous lookup, search, saving and bulk import of Viticultor records;
 * PesquisarAsync can narrow by centro vinico and entidade, and ObterPorNumeroAsync requires the
 * centro vinico.
 */
using REU.Core.Models;

namespace REU.Core.Repositories;

public interface IViticultorRepository
{
    Task<List<Viticultor>> ObterTodosAsync();
    Task<List<Viticultor>> PesquisarAsync(string Termo, int? CentroVinicoId = null, int? EntidadeId = null);
    Task<Viticultor?> ObterPorNumeroAsync(int CentroVinicoId, string NumeroViticultor, int? EntidadeId = null);
    Task<Viticultor> AdicionarAsync(Viticultor Viticultor);
    Task<Viticultor> AtualizarAsync(Viticultor Viticultor);
    Task<int> ImportarDeListaAsync(IEnumerable<Viticultor> Viticultores);
}
