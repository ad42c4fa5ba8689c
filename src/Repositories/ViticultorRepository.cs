/*
 * Queries and saves Viticultor rows. Each method opens its own context with the synchronous
 * CriarContexto and disposes it in a finally block, so returned objects are no longer tracked.
 * PesquisarAsync and ObterPorNumeroAsync narrow by site and, optionally, by entity.
 * ImportarDeListaAsync merges a batch: it inserts entries it cannot find and renames the ones it
 * can, all in one save.
 */
using Microsoft.EntityFrameworkCore;
using REU.Core.Data;
using REU.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace REU.Core.Repositories
{
	public class ViticultorRepository : IViticultorRepository
	{
		readonly DatabaseService databaseService;

		public ViticultorRepository(DatabaseService DbService)
		{
			databaseService = DbService;
		}

		public async Task<List<Viticultor>> ObterTodosAsync()
		{
			var Db = databaseService.CriarContexto();
			try
			{
				return await Db.Viticultores.OrderBy(v => v.Nome).ToListAsync();
			}
			finally { if (Db != null) await Db.DisposeAsync(); }
		}

		/// <summary>
		/// A null Termo throws on ToLower. An empty one matches every row, so the first 50 by Nome
		/// within the filters come back.
		/// </summary>
		public async Task<List<Viticultor>> PesquisarAsync(string Termo, int? CentroVinicoId = null, int? EntidadeId = null)
		{
			var Db = databaseService.CriarContexto();
			try
			{
				// Name and number are both lower-cased for matching.
				var T = Termo.ToLower();
				var query = Db.Viticultores.AsQueryable();

				if (CentroVinicoId.HasValue)
					query = query.Where(V => V.CentroVinicoId == CentroVinicoId.Value);

				if (EntidadeId.HasValue)
					query = query.Where(V => V.EntidadeId == EntidadeId.Value);

				return await query
					.Where(V => V.Nome.ToLower().Contains(T) || V.NumeroViticultor.ToLower().Contains(T))
					.OrderBy(V => V.Nome)
					.Take(50)
					.ToListAsync();
			}
			finally { if (Db != null) await Db.DisposeAsync(); }
		}

		/// <summary>
		/// Without EntidadeId any entity of the site can supply the match, and with no ordering the
		/// row returned is not fixed.
		/// </summary>
		public async Task<Viticultor?> ObterPorNumeroAsync(int CentroVinicoId, string NumeroViticultor, int? EntidadeId = null)
		{
			var Db = databaseService.CriarContexto();
			try
			{
				var query = Db.Viticultores.AsQueryable();
				query = query.Where(V => V.CentroVinicoId == CentroVinicoId
					&& V.NumeroViticultor == NumeroViticultor);

				if (EntidadeId.HasValue)
					query = query.Where(V => V.EntidadeId == EntidadeId.Value);

				return await query.FirstOrDefaultAsync();
			}
			finally { if (Db != null) await Db.DisposeAsync(); }
		}

		public async Task<Viticultor> AdicionarAsync(Viticultor Viticultor)
		{
			var Db = databaseService.CriarContexto();
			try
			{
				Db.Viticultores.Add(Viticultor);
				await Db.SaveChangesAsync();
				return Viticultor;
			}
			finally { if (Db != null) await Db.DisposeAsync(); }
		}

		public async Task<Viticultor> AtualizarAsync(Viticultor Viticultor)
		{
			var Db = databaseService.CriarContexto();
			try
			{
				// Update marks the passed object as modified, so all its columns are written, not
				// just the changed ones.
				Db.Viticultores.Update(Viticultor);
				await Db.SaveChangesAsync();
				return Viticultor;
			}
			finally { if (Db != null) await Db.DisposeAsync(); }
		}

		public async Task<int> ImportarDeListaAsync(IEnumerable<Viticultor> Viticultores)
		{
			var Db = databaseService.CriarContexto();
			try
			{
				// Counts only inserted entries; entries that rename an existing row are not
				// counted.
				int Importados = 0;
				foreach (var V in Viticultores)
				{
					// Pending adds are looked up first, so a repeated entry in one list counts as known.
					Expression<Func<Viticultor, bool>> Chave = X =>
						X.CentroVinicoId == V.CentroVinicoId &&
						X.EntidadeId == V.EntidadeId &&
						X.NumeroViticultor == V.NumeroViticultor;
					// For a list A, A2, B, where A2 shares A's key and B already exists in
					// storage: A is added (count 1), A2 finds A in Local and overwrites its Nome,
					// and B is loaded, tracked and renamed, so the method returns 1.
					var Existente = Db.Viticultores.Local.AsQueryable().FirstOrDefault(Chave)
						?? await Db.Viticultores.FirstOrDefaultAsync(Chave);
					if (Existente == null)
					{
						Db.Viticultores.Add(V);
						Importados++;
					}
					else
					{
						// Only Nome is copied; every other field of the found row keeps its value.
						Existente.Nome = V.Nome;
					}
				}
				// All inserts and renames from the list are written by this single save at the
				// end.
				await Db.SaveChangesAsync();
				return Importados;
			}
			finally { if (Db != null) await Db.DisposeAsync(); }
		}
	}
}
