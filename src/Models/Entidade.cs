/*
 * Describes one entity of a site, with its delivery lines and production limits.
 * IsAssinaturaValida reruns the signature check from NumeroEntidade, Nome and Username on every
 * read, and a null Username is checked as an empty string.
 */
using REU.Core.Services;

namespace REU.Core.Models;

public class Entidade
{
	public int Id { get; set; }
	public int CentroVinicoId { get; set; }
	public string NumeroEntidade { get; set; } = "";
	public string Nome { get; set; } = "";
	public bool Ativa { get; set; }
	public int? FimVindima { get; set; }
	public bool TemAlteracoesPorSubmeter { get; set; }
	public string? Username { get; set; }
	public string? Assinatura { get; set; }

	/// <summary>
	/// Valida se a assinatura é válida para esta entidade.
	/// Propriedade calculada (não persistida).
	/// </summary>
	public bool IsAssinaturaValida =>
		SecurityHelper.ValidarAssinatura(NumeroEntidade, Nome, Username ?? "", Assinatura);

	public CentroVinico? CentroVinico { get; set; }
	public ICollection<LinhaEntrega> Linhas { get; set; } = [];
	public ICollection<LimiteProducao> Limites { get; set; } = [];
}
