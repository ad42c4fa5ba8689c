/*
 * Declares three enumerations with explicit numeric values, so any stored or transmitted numbers
 * stay fixed if members are reordered.
 */
namespace REU.Core.Models;

public enum EstadoSubmissao
{
    Pendente = 0,
    Sucesso = 1,
    Erro = 2
}

public enum TipoErro
{
    Validacao = 0,
    Servidor = 1,
    Rede = 2,
    Autenticacao = 3,
    Desconhecido = 4
}

public enum TipoOperacao
{
    SubmissaoEntregas = 0,
    PedidoEstado = 1,
    ReceberViticultores = 2,
    ReceberConcelhosFreguesias = 3,
    FecharVindima = 4,
    ValidarFecho = 5
}
