using System.Security.Cryptography;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>
/// A identidade deste equipamento para o servidor de licenças: derivada do computador e do
/// usuário, sempre a mesma aqui e outra em qualquer outro lugar. Não carrega nome nenhum: só o
/// resumo.
/// </summary>
public static class IdentidadeDaInstalacao
{
    public static string Derivar()
    {
        var fonte = Environment.MachineName.Trim().ToLowerInvariant() + "|"
                    + Environment.UserName.Trim().ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fonte)))[..32].ToLowerInvariant();
    }
}
