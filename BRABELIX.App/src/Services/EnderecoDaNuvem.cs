using BRABELIX.Data.Infra;

namespace BRABELIX.App.Services;

/// <summary>
/// O endereço de onde saem os dados da nuvem, junto com quem o definiu e um aviso opcional para a
/// pessoa.
/// </summary>
/// <param name="De">Quem define o endereço (texto para a pessoa).</param>
/// <param name="Aviso">A frase que o BRABELIX mostra, ou <c>null</c> quando nada muda o endereço embutido.</param>
public sealed record OrigemDoEndereco(string Url, string De, string? Aviso);

/// <summary>
/// Resolve o endereço da nuvem em uso. A variável <c>BRABELIX_NUVEM_URL</c> da máquina vence o endereço
/// embutido, desde que seja segura; sem ela, vale o embutido do canal de atualização (o servidor de
/// teste num exemplar de teste).
/// </summary>
public static class EnderecoDaNuvem
{
    /// <summary>O endereço de produção embutido no BRABELIX.</summary>
    public const string Embutido = "https://nuvem-api.example";
    /// <summary>O endereço no domínio próprio.</summary>
    public const string Proprio = "https://api.dominio-proprio.example";
    /// <summary>O endereço de reserva.</summary>
    public const string Reserva = "https://nuvem-api.example";

    /// <summary>O host do servidor de teste.</summary>
    public const string HostDoServidorDeTeste = "nuvem-api-teste.example";

    /// <summary>O endereço do servidor de teste.</summary>
    public const string DoTeste = "https://" + HostDoServidorDeTeste;

    /// <summary>O endereço embutido para o canal: o de teste no canal de teste, o de produção nos demais.</summary>
    public static string EmbutidoDoCanal(CanalDeAtualizacao canal)
        => canal == CanalDeAtualizacao.Teste ? DoTeste : Embutido;

    /// <summary>Onde <b>este</b> BRABELIX procura os dados da nuvem.</summary>
    public static OrigemDoEndereco Resolver(string? doAmbiente = null)
        => Resolver(doAmbiente, AmbienteDaInstalacao.Canal);

    /// <summary>
    /// A variável <c>BRABELIX_NUVEM_URL</c> (ou <paramref name="doAmbiente"/>) vence quando é um endereço
    /// seguro; quando não é, o BRABELIX segue no embutido do canal e avisa. Sem variável, vale o embutido
    /// do canal, sem aviso.
    /// </summary>
    public static OrigemDoEndereco Resolver(string? doAmbiente, CanalDeAtualizacao canal)
    {
        // An explicit argument wins over the machine variable, so callers and tests can pass a
        // value without touching the environment; null or blank falls through to the variable.
        doAmbiente ??= Environment.GetEnvironmentVariable("BRABELIX_NUVEM_URL");
        var embutido = canal == CanalDeAtualizacao.Teste ? DoTeste : Embutido;
        var desComo = canal == CanalDeAtualizacao.Teste
            ? "servidor de teste, embutido no BRABELIX de teste"
            : "embutido no BRABELIX";

        // Whitespace-only counts as unset, so a variable defined but left empty gives the built-in
        // address with no warning.
        if (!string.IsNullOrWhiteSpace(doAmbiente))
        {
            if (!EnderecoSeguro(doAmbiente.Trim()))
                return new OrigemDoEndereco(embutido, desComo,
                    "A variável BRABELIX_NUVEM_URL desta máquina pede um endereço sem cifra (ou ilegível) e foi ignorada: o BRABELIX usa o endereço embutido.");
            // Even an accepted override carries a warning, since a variable set outside the
            // program silently redirects all cloud traffic.
            return new OrigemDoEndereco(doAmbiente.Trim(), "variável BRABELIX_NUVEM_URL",
                "O endereço da nuvem veio de uma variável de ambiente desta máquina, e NÃO do BRABELIX. Numa instalação normal isso não acontece — se você não a definiu de propósito, o BRABELIX pode estar falando com o servidor errado.");
        }

        // Only this path returns a null warning, which the screen can read as "nothing changed the
        // built-in address".
        return new OrigemDoEndereco(embutido, desComo, null);
    }

    /// <summary>Aceita só endereço absoluto com cifra (HTTPS), ou HTTP na própria máquina.</summary>
    public static bool EnderecoSeguro(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps
               || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
}
