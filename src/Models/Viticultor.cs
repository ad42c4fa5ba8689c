/*
 * Represents a Viticultor within one entity and site; it has no Id of its own, so lookups and
 * imports match it on site, entity and NumeroViticultor.
 */
namespace REU.Core.Models
{
	public class Viticultor
	{
		public int EntidadeId { get; set; }
		public int CentroVinicoId { get; set; }
		public string NumeroViticultor { get; set; } = "";
		public string Nome { get; set; } = "";

		public CentroVinico? CentroVinico { get; set; }
		public Entidade? Entidade { get; set; }
		public ICollection<LinhaEntrega> Linhas { get; set; } = [];
		public ICollection<LimiteProducao> Limites { get; set; } = [];
	}
}
