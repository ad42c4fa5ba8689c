/*
 * Reads and writes submission records through a fresh database context per call. The context is
 * disposed in a finally block, so it is released even when a query throws. Every read except
 * ObterErrosAsync eagerly loads Erros, and list reads can be narrowed to one site and come back
 * newest first by DataSubmissao. Because each context is gone when a method returns, results are
 * detached: changes made to them are not saved unless passed back through a tracking context.
 */
using Microsoft.EntityFrameworkCore;
using REU.Core.Data;
using REU.Core.Models;

namespace REU.Core.Repositories;

public class RegistoSubmissaoRepository : IRegistoSubmissaoRepository
{
	private readonly DatabaseService databaseService;

	public RegistoSubmissaoRepository(DatabaseService DbService)
	{
		databaseService = DbService;
	}

	/// <summary>
	/// Returns the key that SaveChangesAsync fills into registo, so callers can link ErroSubmissao
	/// rows to it; errors already in registo.Erros are inserted along with it.
	/// </summary>
	public async Task<int> AdicionarAsync(RegistoSubmissao registo)
	{
		var Db = await databaseService.CriarContextoAsync();
		try
		{
			Db.RegistosSubmissao.Add(registo);
			await Db.SaveChangesAsync();
			return registo.Id;
		}
		finally
		{
			if (Db != null)
				await Db.DisposeAsync();
		}
	}

	public async Task<IReadOnlyList<RegistoSubmissao>> ObterTodosAsync(int? centroVinicoId = null)
	{
		var Db = await databaseService.CriarContextoAsync();
		try
		{
			var query = Db.RegistosSubmissao
				.Include(r => r.Erros)
				.AsQueryable();

			// A null centroVinicoId means no filter, so records of every site are returned.
			if (centroVinicoId.HasValue)
				query = query.Where(r => r.CentroVinicoId == centroVinicoId.Value);

			return await query.OrderByDescending(r => r.DataSubmissao).ToListAsync();
		}
		finally
		{
			if (Db != null)
				await Db.DisposeAsync();
		}
	}

	public async Task<IReadOnlyList<RegistoSubmissao>> ObterPorEstadoAsync(EstadoSubmissao estado, int? centroVinicoId = null)
	{
		var Db = await databaseService.CriarContextoAsync();
		try
		{
			var query = Db.RegistosSubmissao
				.Include(r => r.Erros)
				.Where(r => r.Estado == estado);

			if (centroVinicoId.HasValue)
				query = query.Where(r => r.CentroVinicoId == centroVinicoId.Value);

			return await query.OrderByDescending(r => r.DataSubmissao).ToListAsync();
		}
		finally
		{
			if (Db != null)
				await Db.DisposeAsync();
		}
	}

	/// <summary>
	/// Oldest error first, and the parent record is not loaded.
	/// </summary>
	public async Task<IReadOnlyList<ErroSubmissao>> ObterErrosAsync(int registoSubmissaoId)
	{
		var Db = await databaseService.CriarContextoAsync();
		try
		{
			return await Db.ErrosSubmissao
				.Where(e => e.RegistoSubmissaoId == registoSubmissaoId)
				.OrderBy(e => e.DataErro)
				.ToListAsync();
		}
		finally
		{
			if (Db != null)
				await Db.DisposeAsync();
		}
	}

	public async Task<RegistoSubmissao?> ObterPorIdAsync(int id)
	{
		var Db = await databaseService.CriarContextoAsync();
		try
		{
			// Null when no record has that Id.
			return await Db.RegistosSubmissao
				.Include(r => r.Erros)
				.FirstOrDefaultAsync(r => r.Id == id);
		}
		finally
		{
			if (Db != null)
				await Db.DisposeAsync();
		}
	}

	public async Task<RegistoSubmissao?> ObterUltimaSubmissaoAsync(int? centroVinicoId = null)
	{
		var Db = await databaseService.CriarContextoAsync();
		try
		{
			var query = Db.RegistosSubmissao
				.Include(r => r.Erros)
				.AsQueryable();

			if (centroVinicoId.HasValue)
				query = query.Where(r => r.CentroVinicoId == centroVinicoId.Value);

			// Null when no record matches; when several share the latest DataSubmissao, the query
			// does not fix which one is returned.
			return await query.OrderByDescending(r => r.DataSubmissao).FirstOrDefaultAsync();
		}
		finally
		{
			if (Db != null)
				await Db.DisposeAsync();
		}
	}
}
