namespace BRABELIX.Data.Repositories;

/// <summary>
/// Evento societário do ativo (desdobramento/grupamento/bonificação). Convenção de <see cref="Fator"/>:
/// Desdobramento ⇒ fator &gt; 1 (uma ação antiga dá @fator ações novas); Grupamento ⇒ 0 &lt; fator &lt; 1
/// (cem ações novas por x antigas ⇒ fator = x/100); Bonificação ⇒ fator &gt; 0 (percentual em ações +
/// <see cref="CustoUnitario"/>).</summary>
public sealed record EventoCorporativo(long Id, long AtivoId, string Data, string Tipo,
    decimal Fator, decimal? CustoUnitario, string? Observacao, string CriadoEm)
{
    /// <summary>
    /// These exact lowercase strings are what Tipo must hold. Matching is ordinal, so
    /// "Desdobramento" would fall into the bonification branch of Rotulo. For example, a
    /// desdobramento with fator 1.5 shows "1:1,5" in pt-BR.
    /// </summary>
    public const string Desdobramento = "desdobramento";
    /// <summary>
    /// A grupamento with fator 0.1 shows "Grupamento 10:1". A fator of zero or below shows "?"
    /// instead of dividing by zero.
    /// </summary>
    public const string Grupamento = "grupamento";
    public const string Bonificacao = "bonificacao";

    /// <summary>Fábrica fina — o repositório recebe/retorna entidades tipadas, evita erro de aridade nos parâmetros.</summary>
    public static EventoCorporativo Novo(long ativoId, string data, string tipo, decimal fator,
        decimal? custoUnitario = null, string? observacao = null) =>
        new(0, ativoId, data, tipo, fator, custoUnitario, observacao, "");

    /// <summary>
    /// This is true only for the exact bonificacao string. Unknown types are false here, even
    /// though Rotulo labels them as bonificação.
    /// </summary>
    public bool EhBonificacao => Tipo == Bonificacao;

    /// <summary>Legenda em pt-BR. Desdobramento mostra 1:fator, Grupamento a razão inversa;
    /// qualquer outro tipo é rotulado como bonificação.</summary>
    public string Rotulo => Tipo switch
    {
        Desdobramento => $"Desdobramento 1:{Fator.ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}",
        Grupamento => $"Grupamento {(Fator > 0 ? (1m / Fator).ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) : "?")}:1",
        _ => $"Bonificação {(Fator * 100m).ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}%"
             + (CustoUnitario is { } c && c > 0
                 ? $" (custo {c.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} por ação nova)"
                 : " (sem custo atribuído)"),
    };
}
