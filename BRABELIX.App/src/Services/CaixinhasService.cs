namespace BRABELIX.App.Services;

/// <summary>
/// Only Aplicado is optional; Saldo is always present and always formatted.
/// </summary>
public sealed record ItemDaCaixinha(long Id, string Nome, string Tipo, string Emissor, string Inicio,
    string Vencimento, string Indexador, string Taxa, decimal? Aplicado, decimal Saldo, bool DoOpenFinance)
{
    /// <summary>
    /// Fixed pt-BR so amounts read with comma decimals whatever the machine culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Unknown or empty types fall back to the generic label rather than failing.
    /// </summary>
    public string TipoTxt => Tipo switch { "cdb" => "CDB", "rdb" => "RDB", "lci" => "LCI", "lca" => "LCA", _ => "Renda fixa" };

    /// <summary>O emissor, como ficou escrito — e quando ninguém escreveu, a gente diz que não tem.</summary>
    public string EmissorTxt => string.IsNullOrWhiteSpace(Emissor) ? "emissor não informado" : Emissor;

    public string InicioFmt => BRABELIX.Vocabulario.DataDoDominio.ParaTela(Inicio);

    /// <summary>Vencimento como está escrito e, quando não tem, a gente diz que não tem.</summary>
    public string VencimentoFmt => Vencimento is { Length: 10 } v ? BRABELIX.Vocabulario.DataDoDominio.ParaTela(v) : "sem vencimento informado";

    public string TaxaTxt => SaldoEItensDaCaixinha.TaxaDaTela(Indexador, Taxa);

  /// <summary>
  /// An unknown invested amount shows a dash, unlike zero, which shows as 0,00.
  /// </summary>
  public string AplicadoFmt => Aplicado is { } a ? a.ToString("N2", Br) : "—";

    public string SaldoFmt => Saldo.ToString("N2", Br);

    public string OrigemTxt => DoOpenFinance ? "pelo Open Finance" : "informado por você";
}

public sealed record DetalheDaCaixinha(long Id, string Nome, long? ContaId, string ContaNome,
    string? DataDoSaldo, decimal? SaldoInformado, decimal SomaDosItens, decimal SemDetalhe, decimal Total,
    IReadOnlyList<ItemDaCaixinha> Itens, string Aviso)
{
  private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>O número escrito à mão e desde quando está nele.</summary>
    public string SaldoInformadoTxt => SaldoInformado is { } s && DataDoSaldo is { } d
        ? s.ToString("N2", Br) + " em " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(d)
        : "nenhum saldo informado ainda";

    public string SomaDosItensFmt => SomaDosItens.ToString("N2", Br);

    public string SemDetalheFmt => SemDetalhe.ToString("N2", Br);

    public string TotalFmt => Total.ToString("N2", Br);

    public string ItensFmt => Plural.De(Itens.Count, "item", "itens");

    /// <summary>O imposto de renda desta caixinha, ou null quando não se sabe.</summary>
    public ImpostoDaCaixinha? Imposto { get; init; }

    /// <summary>O bruto, a conta de baixo: o valor que está aqui. Com o imposto e o líquido, os três
    /// contam a mesma tela.</summary>
    public string BrutoFmt => Imposto is null ? "—" : Imposto.Bruto.ToString("N2", Br);

    /// <summary>Imposto conhecido, "não informado" quando a instituição não mandou o valor, "—"
    /// quando não há imposto para mostrar.</summary>
    public string ImpostoFmt => Imposto is null ? "—" :
        Imposto.BrutoSemInformacao > 0 && Imposto.Imposto == 0 ? "não informado"
        : Imposto.Imposto.ToString("N2", Br) + (Imposto.ImpostoEstimado > 0 ? " (estimado)" : "");

    public string LiquidoFmt => Imposto is null ? "—" : Imposto.Liquido.ToString("N2", Br);

    /// <summary>O que saiu como estimativa, numa linha: quanto é e pela proporção de qual
    /// instituição — e o que ficou de fora.</summary>
    public string ImpostoNotaTxt
    {
        get
        {
            // Without tax data there is nothing to note, so the empty string also turns
            // TemImpostoNota off.
            if (Imposto is not { } i) return "";
            // The estimate sentence needs both an estimated amount above zero and a known
            // proportion; an estimate without a proportion shows no sentence here.
            var nota = i.ImpostoEstimado > 0 && i.Proporcao is { } p
                ? $"Do imposto, {i.ImpostoEstimado.ToString("N2", Br)} são estimados pela proporção da instituição ({p.ToString("0.##", Br)}% do bruto), "
                  + "porque os CDBs ainda não estão ligados à caixinha. O número fica exato quando os CDBs chegam pelo Open Finance. " : "";
            // The two sentences are independent, so the note can hold one, both or neither.
            return nota + (i.BrutoSemInformacao > 0
                ? "Sobre " + i.BrutoSemInformacao.ToString("N2", Br) + " a instituição ainda não informou o imposto: o líquido conta esse valor sem imposto." : "");
        }
    }

    /// <summary>
    /// Derived from the note text, so the flag and the visible note always agree.
    /// </summary>
    public bool TemImpostoNota => ImpostoNotaTxt.Length > 0;
}
