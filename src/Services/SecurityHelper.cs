using System.Security.Cryptography;
using System.Text;

namespace REU.Core.Services;

/// <summary>
/// Utilitário de segurança para validação de entidades
/// </summary>
public static class SecurityHelper
{
    /// <summary>
    /// Chave secreta da aplicação (derivada do nome da máquina e do utilizador)
    /// IMPORTANTE: Não pode ser alterada após primeiro registo
    /// </summary>
    private static string ObterChaveSecreta()
    {
        // The key depends on the machine name and the user name, so a signature made under one
        // machine or account will not validate under another.
        return "REU_App_Secret_2026_" + Environment.MachineName + "_" + Environment.UserName;
    }

    /// <summary>
    /// Calcula assinatura HMAC-SHA256 de identificação de entidade
    /// </summary>
    /// <param name="numeroEntidade">Número de identificação</param>
    /// <param name="nome">Nome da entidade</param>
    /// <param name="username">Username de login</param>
    /// <returns>Hash HMAC-SHA256 em hexadecimal</returns>
    public static string CalcularAssinatura(
        string numeroEntidade,
        string nome,
        string username)
    {
        var chaveSecreta = ObterChaveSecreta();
        // Signing and validation must join the fields in the same order, numero|nome|username.
        var dados = $"{numeroEntidade}|{nome}|{username}";

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(chaveSecreta));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(dados));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Valida se assinatura corresponde a dados fornecidos
    /// </summary>
    public static bool ValidarAssinatura(
        string numeroEntidade,
        string nome,
        string username,
        string assinatura)
    {
        // An empty or whitespace signature is rejected before any hash is computed.
        if (string.IsNullOrWhiteSpace(assinatura))
            return false;

        var assinaturaCalculada = CalcularAssinatura(numeroEntidade, nome, username);
        // The comparison ignores case, so a stored signature in upper-case hex still matches.
        return string.Equals(assinaturaCalculada, assinatura, StringComparison.OrdinalIgnoreCase);
    }
}
