/*
 * Maps a Dicofre value to its Concelho and Freguesia names.
 */
namespace REU.Core.Models;

public class ConcelhoFreguesia
{
	public int Id { get; set; }
	public string Dicofre { get; set; } = "";
	public string Concelho { get; set; } = "";
	public string Freguesia { get; set; } = "";
}
