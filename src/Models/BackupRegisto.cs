/*
 * Records one backup attempt: time, path, optional description, success flag and error message.
 */
namespace REU.Core.Models;

public class BackupRegisto
{
	public int Id { get; set; }
	public DateTime DataHora { get; set; }
	public string Caminho { get; set; } = "";
	public string? Descricao { get; set; }
	public bool Sucesso { get; set; }
	public string? MensagemErro { get; set; }
}
