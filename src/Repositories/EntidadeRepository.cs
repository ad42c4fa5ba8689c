/*
 * Provides create, read, update and delete access to Entidade rows, opening a fresh context from
 * DatabaseService in each method and disposing it when the method returns, so no entity stays
 * tracked between calls.
 */
using Microsoft.EntityFrameworkCore;
using REU.Core.Data;
using REU.Core.Models;

namespace REU.Core.Repositories
{
    public class EntidadeRepository : IEntidadeRepository
    {
        private readonly DatabaseService DbService;

        public EntidadeRepository(DatabaseService DbService)
        {
            this.DbService = DbService;
        }

        /// <summary>
        /// Returns an empty list when the CentroVinicoId has no entities, sorted by NumeroEntidade.
        /// </summary>
        public async Task<List<Entidade>> ObterPorCentroVinicoAsync(int CentroVinicoId)
        {
            await using var Db = DbService.CriarContexto();
            return await Db.Entidades
                .Where(E => E.CentroVinicoId == CentroVinicoId)
                .OrderBy(E => E.NumeroEntidade)
                .ToListAsync();
        }

        public async Task<Entidade?> ObterPorIdAsync(int Id)
        {
            await using var Db = DbService.CriarContexto();
            // FindAsync looks up by primary key and yields null when no row has that Id.
            return await Db.Entidades.FindAsync(Id);
        }

        public async Task<Entidade> AdicionarAsync(Entidade Entidade)
        {
            await using var Db = DbService.CriarContexto();
            Db.Entidades.Add(Entidade);
            await Db.SaveChangesAsync();
            return Entidade;
        }

        public async Task<Entidade> AtualizarAsync(Entidade Entidade)
        {
            await using var Db = DbService.CriarContexto();
            // Update attaches the entity as modified, so every column is written from the passed
            // object.
            Db.Entidades.Update(Entidade);
            await Db.SaveChangesAsync();
            return Entidade;
        }

        public async Task EliminarAsync(int Id)
        {
            await using var Db = DbService.CriarContexto();
            // Deletes in the database without loading the row; an unknown Id deletes nothing and
            // raises no error.
            await Db.Entidades.Where(E => E.Id == Id).ExecuteDeleteAsync();
        }
    }
}
