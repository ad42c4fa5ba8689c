using Microsoft.EntityFrameworkCore;
using REU.Core.Data;
using REU.Core.Models;

namespace REU.Core.Repositories
{
    public class LimiteProducaoRepository : ILimiteProducaoRepository
    {
        private readonly DatabaseService DbService;

        public LimiteProducaoRepository(DatabaseService DbService)
        {
            this.DbService = DbService;
        }

        public async Task<List<LimiteProducao>> ObterPorEntidadeAsync(int EntidadeId)
        {
            await using var Db = DbService.CriarContexto();
            return await Db.LimitesProducao
                .Where(L => L.EntidadeId == EntidadeId)
                .OrderBy(L => L.NumeroViticultor)
                .ToListAsync();
        }

        public async Task<LimiteProducao?> ObterAsync(int EntidadeId, string NumeroViticultor)
        {
            await using var Db = DbService.CriarContexto();
            return await Db.LimitesProducao
                .FirstOrDefaultAsync(L => L.EntidadeId == EntidadeId && L.NumeroViticultor == NumeroViticultor);
        }

        public async Task<LimiteProducao> GuardarAsync(LimiteProducao Limite)
        {
            await using var Db = DbService.CriarContexto();
            if (Limite.Id == 0)
                Db.LimitesProducao.Add(Limite);
            else
                Db.LimitesProducao.Update(Limite);
            await Db.SaveChangesAsync();
            return Limite;
        }

        public async Task EliminarAsync(int Id)
        {
            await using var Db = DbService.CriarContexto();
            await Db.LimitesProducao.Where(L => L.Id == Id).ExecuteDeleteAsync();
        }
    }
}
