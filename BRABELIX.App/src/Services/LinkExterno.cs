using System.Diagnostics;

namespace BRABELIX.App.Services;

/// <summary>
/// Os links externos da tela Sobre (site e repositório público).
///
/// Por que a regra de quais endereços são aceitos mora AQUI e não no XAML: a regra que decide fica no
/// comportamento, testável — o XAML só entrega o valor.
///
/// Por que só `https`: abrir qualquer endereço com o shell aceitaria também esquemas como `file:`, e um
/// endereço mal digitado viraria execução de programa qualquer.
/// </summary>
public static class LinkExterno
{
    /// <summary>É endereço web? `https` sempre; `http` só em loopback.</summary>
    public static bool EhEnderecoWeb(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var enderecoWeb)
           && (enderecoWeb.Scheme == Uri.UriSchemeHttps
               || (enderecoWeb.Scheme == Uri.UriSchemeHttp && enderecoWeb.IsLoopback));

    /// <summary>
    /// Abre o endereço no navegador. Devolve "" se abriu, ou a frase da falha.
    ///
    /// `abrir` injeta o lançador para o teste NÃO subir o navegador de verdade.
    /// </summary>
    public static string Visitar(string? url, Action<string>? abrir = null)
    {
        // This is stricter than EhEnderecoWeb, because here even loopback http is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var endereco) || endereco.Scheme != Uri.UriSchemeHttps)
        {
            return $"Endereço recusado: «{url}» não é um link https.";
        }

        try
        {
            if (abrir is not null)
            {
                // AbsoluteUri hands over the URI's normalized form, not the raw text that was
                // received.
                abrir(endereco.AbsoluteUri);
            }
            else
            {
                // UseShellExecute is what makes the system open the URL in the default browser
                // instead of treating it as an executable.
                Process.Start(new ProcessStartInfo(endereco.AbsoluteUri) { UseShellExecute = true });
            }
            return "";
        }
        catch (Exception ex)
        {
            // Any failure at launch becomes a message, and the address is included so the user can
            // copy it.
            return $"Não consegui abrir o navegador ({ex.GetType().Name}). O endereço é {endereco.AbsoluteUri}";
        }
    }
}
