/*
 * Describes one site with its NumeroIVV, Dicofre and location, optional owner and coordinates, an
 * active flag, optional API key details and the Entidade rows attached to it.
 */
namespace REU.Core.Models;

public class CentroVinico
{
	public int Id { get; set; }
	public string NumeroIVV { get; set; } = "";
	public string Dicofre { get; set; } = "";
	public string Localizacao { get; set; } = "";
	public string? Proprietario { get; set; }
	public string? Latitude { get; set; }
	public string? Longitude { get; set; }
	public bool Ativo { get; set; }
	public string? ApiKeyAtiva { get; set; }
	public int? ApiKeyAno { get; set; }
	public string? ApiKeyNumeroEntidade { get; set; }

	public ICollection<Entidade> Entidades { get; set; } = [];
}
