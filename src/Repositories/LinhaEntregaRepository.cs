/*
 * Reads and writes LinhaEntrega rows for an entity, usually with their Viticultor and
 * ConcelhoFreguesia loaded, and treats lines whose Estado is "D" as deleted: most queries skip
 * them, while sequence numbering and the running total still walk over them. Each method opens and
 * disposes its own context. Adding or updating a line also sets TemAlteracoesPorSubmeter on the
 * owning Entidade. The running totals are only refreshed when AtualizarAcumuladosAsync is called,
 * which neither add nor update does.
 */
using Microsoft.EntityFrameworkCore;
using REU.Core.Data;
using REU.Core.Models;

namespace REU.Core.Repositories
{
    public class LinhaEntregaRepository : ILinhaEntregaRepository
    {
        private readonly DatabaseService DbService;

        public LinhaEntregaRepository(DatabaseService DbService)
        {
            this.DbService = DbService;
        }

        public async Task<List<LinhaEntrega>> ObterPorEntidadeAsync(int EntidadeId, bool IncluirEliminados = false)
        {
            await using var Db = DbService.CriarContexto();
            var Query = Db.LinhasEntrega
                .Include(L => L.Viticultor)
                .Include(L => L.ConcelhoFreguesia)
                .Where(L => L.EntidadeId == EntidadeId);

            // By default lines with Estado "D" are left out; passing true returns them too.
            if (!IncluirEliminados)
                Query = Query.Where(L => L.Estado != "D");

            return await Query.OrderBy(L => L.Sequencial).ToListAsync();
        }

        /// <summary>
        /// Data is compared as an int, and both DataInicio and DataFim are inclusive.
        /// </summary>
        public async Task<List<LinhaEntrega>> ObterPorEntidadeEPeriodoAsync(int EntidadeId, int DataInicio, int DataFim)
        {
            await using var Db = DbService.CriarContexto();
            return await Db.LinhasEntrega
                .Include(L => L.Viticultor)
                .Include(L => L.ConcelhoFreguesia)
                .Where(L => L.EntidadeId == EntidadeId
                         && L.Estado != "D"
                         && L.Data >= DataInicio
                         && L.Data <= DataFim)
                .OrderBy(L => L.Sequencial)
                .ToListAsync();
        }

        public async Task<List<LinhaEntrega>> ObterPorViticultorAsync(int EntidadeId, string NumeroViticultor)
        {
            await using var Db = DbService.CriarContexto();
            return await Db.LinhasEntrega
                .Include(L => L.Viticultor)
                .Include(L => L.ConcelhoFreguesia)
                .Where(L => L.EntidadeId == EntidadeId
                         && L.NumeroViticultor == NumeroViticultor
                         && L.Estado != "D")
                .OrderBy(L => L.Sequencial)
                .ToListAsync();
        }

        public async Task<LinhaEntrega?> ObterPorIdAsync(int Id)
        {
            await using var Db = DbService.CriarContexto();
            return await Db.LinhasEntrega
                .Include(L => L.Viticultor)
                .Include(L => L.ConcelhoFreguesia)
                .FirstOrDefaultAsync(L => L.Id == Id);
        }

        /// <summary>
        /// Deleted lines are counted, so a number is not reused after a deletion. Example: highest
        /// Sequencial 7 gives 8; an entity with no lines gives null, so the result is 1.
        /// </summary>
        public async Task<int> ProximoSequencialAsync(int EntidadeId)
        {
            await using var Db = DbService.CriarContexto();
            var Max = await Db.LinhasEntrega
                .Where(L => L.EntidadeId == EntidadeId)
                .MaxAsync(L => (int?)L.Sequencial);
            return (Max ?? 0) + 1;
        }

        public async Task<LinhaEntrega> AdicionarAsync(LinhaEntrega Linha)
        {
            await using var Db = DbService.CriarContexto();
            Db.LinhasEntrega.Add(Linha);
            await Db.SaveChangesAsync();
            // The flag is written by a separate statement that runs after the line is saved.
            await MarcarDirtyAsync(Db, Linha.EntidadeId);
            return Linha;
        }

        public async Task<LinhaEntrega> AtualizarAsync(LinhaEntrega Linha)
        {
            await using var Db = DbService.CriarContexto();
            // Only the line is attached: Update would take the keys back from the loaded Viticultor
            // and ConcelhoFreguesia, undoing a change of grower or Dicofre.
            Db.Entry(Linha).State = EntityState.Modified;
            await Db.SaveChangesAsync();
            await MarcarDirtyAsync(Db, Linha.EntidadeId);
            return Linha;
        }

        /// <summary>
        /// Rewrites QuantidadeAcumulada as a running sum in Sequencial order. Deleted lines add
        /// nothing but still store the current total. Example: quantities 10, 5 (Estado "D"), 20
        /// give 10, 10, 30. The lines are loaded with tracking, so SaveChangesAsync writes the
        /// changed totals.
        /// </summary>
        public async Task AtualizarAcumuladosAsync(int EntidadeId)
        {
            await using var Db = DbService.CriarContexto();
            var Linhas = await Db.LinhasEntrega
                .Where(L => L.EntidadeId == EntidadeId)
                .OrderBy(L => L.Sequencial)
                .ToListAsync();

            int Acumulado = 0;
            foreach (var Linha in Linhas)
            {
                if (Linha.Estado != "D")
                    Acumulado += Linha.Quantidade;
                Linha.QuantidadeAcumulada = Acumulado;
            }

            await Db.SaveChangesAsync();
        }

        /// <summary>
        /// ExecuteUpdateAsync changes the row directly in the database, so no SaveChangesAsync is
        /// needed and nothing else tracked in Db is saved by it.
        /// </summary>
        private async Task MarcarDirtyAsync(REUDbContext Db, int EntidadeId)
        {
            await Db.Entidades
                .Where(E => E.Id == EntidadeId)
                .ExecuteUpdateAsync(S => S.SetProperty(E => E.TemAlteracoesPorSubmeter, true));
        }
    }
}
