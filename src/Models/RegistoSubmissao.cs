/*
 * Logs one submission for a site and optionally one entity: when, which operation, its state,
 * counts sent and received, message, JSON reply and errors.
 */
namespace REU.Core.Models;

public class RegistoSubmissao
{
	public int Id { get; set; }
	public int CentroVinicoId { get; set; }
	public int? EntidadeId { get; set; }

	public DateTime DataSubmissao { get; set; }
	public TipoOperacao TipoOperacao { get; set; }
	public EstadoSubmissao Estado { get; set; }

	public int RegistosEnviados { get; set; }
	public int RegistosRecebidos { get; set; }
	public string? Mensagem { get; set; }
	public string? RespostaJson { get; set; }

	public Entidade? Entidade { get; set; }
	public ICollection<ErroSubmissao> Erros { get; set; } = [];
}
