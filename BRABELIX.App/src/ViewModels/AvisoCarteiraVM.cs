using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Um aviso captado da CVM (FCAdm.aspx), já em linguagem da tela.</summary>
public sealed record AvisoCarteiraVM(AvisoNaCarteira A)
{
    private static string D(string iso) => DataDoDominio.ParaTela(iso);

    private static readonly CultureInfo BrAviso = new("pt-BR");

    /// <summary>Dividendo, JCP ou rendimento — pelo teor do aviso em si, não pelo grupo da tela.
    /// Um aviso que fala de dividendo e de JCP ao mesmo tempo não escolhe nenhum dos dois.</summary>
    public static string TipoDoAviso(string categoria, string assunto)
    {
        // Lower-casing once lets every keyword test below match regardless of how the source
        // capitalises category or subject; invariant culture keeps the result the same on any
        // machine locale.
        var palavras = (categoria + " " + assunto).ToLowerInvariant();
        var jcp = palavras.Contains("juros sobre") || palavras.Contains("jcp") || palavras.Contains("jscp");
        var dividendo = palavras.Contains("dividend");
        // When both dividend and JCP words appear, neither branch fires and the text falls through
        // to "rendimento" or the generic "provento", so a mixed notice is never mislabelled as one
        // kind.
        if (jcp && !dividendo)
            return "juros sobre capital próprio";
        if (dividendo && !jcp)
            return "dividendo";
        if (palavras.Contains("rendimento"))
            return "rendimento";
        return "provento";
    }

    /// <summary>O assunto da CVM traz os dados usados — o ISIN entre eles (fato de registro da companhia,
    /// não do investidor). Na tela entram os números certos por outro caminho.</summary>
    public static string? SemIsin(string? assunto)
        => assunto is null ? null
           : Regex.Replace(
                 Regex.Replace(assunto, @"(?i)\(?\s*(c[óo]digo\s+)?isin[:\s]*BR[A-Z0-9]{10}\s*\)?|\bBR[A-Z0-9]{10}\b", ""),
                 @"\s{2,}", " ")
             .Trim(' ', ',', ';', '-');

    /// <summary>As convenções deste produto num aviso: datas por extenso, símbolo e números em pt-BR.</summary>
    public string Texto
    {
        get
        {
            var cabeca = $"{D(A.DataEntrega)} · {A.Ticker} · {A.Companhia}";
            if (A.Valores is { Count: > 0 } vs)
            {
                // The kind is worked out once per notice and reused for every value, so all items
                // in one notice share the same label.
                var tipo = TipoDoAviso(A.Categoria, A.Assunto);
                // Each value becomes one clause joined by "; "; the ticker is named only when the
                // notice carries more than one value, since a single value needs no
                // disambiguation.
                return cabeca + ": " + string.Join("; ", vs.Select(v =>
                    char.ToUpper(tipo[0]) + tipo[1..]
                    + (v.Ticker is null || vs.Count == 1 ? "" : " de " + v.Ticker)
                    + " de R$ " + v.PorAcao.ToString("0.00######", BrAviso) + " por ação (bruto)"
                    + (v.DataCom is null ? "" : ", data-com " + D(v.DataCom))
                    + (v.Pagamento is null ? "" : ", pagamento em " + D(v.Pagamento))));
            }
            // Without structured values, only category and subject are shown, with any ISIN
            // stripped; a subject left blank after stripping drops the colon entirely.
            var assunto = SemIsin(A.Assunto);
            return cabeca + " publicou «" + A.Categoria + "»"
                   + (string.IsNullOrWhiteSpace(assunto) ? "" : ": " + assunto);
        }
    }

    public string? Link => A.Link;
}
