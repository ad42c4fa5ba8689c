/*
 * Stores one line of an entity, with its sequence, integer date and time, Matricula, quantities,
 * state and checksum, plus navigations to its entity, Viticultor and Dicofre area.
 */
namespace REU.Core.Models;

public class LinhaEntrega
{
	public int Id { get; set; }
	public int EntidadeId { get; set; }
	public int Sequencial { get; set; }
	public int Data { get; set; }
	public int Hora { get; set; }
	public string NumeroViticultor { get; set; } = "";
	public string Dicofre { get; set; } = "";
	public string Matricula { get; set; } = "";
	/// <summary>
	/// One char, whereas LinhaItem carries Cor as a string.
	/// </summary>
	public char Cor { get; set; }
	public int Quantidade { get; set; }
	public int QuantidadeAcumulada { get; set; }
	public string Estado { get; set; } = "";
	public string? Observacoes { get; set; }
	/// <summary>
	/// Set to local time when the object is constructed; a value loaded from storage replaces it.
	/// </summary>
	public DateTime DataCriacao { get; set; } = DateTime.Now;
	public string Checksum { get; set; } = "";
	public string? RegistoAlteracoes { get; set; }

	public Entidade? Entidade { get; set; }
	public Viticultor? Viticultor { get; set; }
	public ConcelhoFreguesia? ConcelhoFreguesia { get; set; }
}
