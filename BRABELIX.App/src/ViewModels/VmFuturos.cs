using BRABELIX.Data;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>A futures contract offered for choice: its code, the label shown,
/// and optionally the account it belongs to.</summary>
public sealed record OpcaoDeFuturo(string Codigo, string Rotulo, long? ContaId = null)
{
    /// <summary>
    /// List controls that display the object as text show Rotulo.
    /// </summary>
    public override string ToString() => Rotulo;
}

/// <summary>One operation on a future, ready to show: day, code, direction,
/// contracts, price, costs and the withheld IRRF.
/// </summary>
public sealed record OperacaoDeFuturoVM(OperacaoDeFuturoNaLista L)
{
    /// <summary>
    /// The pt-BR culture uses a dot for thousands and a comma for decimals, so N2 turns 1234.5 into
    /// "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public long Id => L.Id;
    /// <summary>
    /// Data is read as year-month-day, with the year in characters 0–3, the month in 5–6 and the
    /// day in 8–9, and is shown as day/month/year. Anything shorter than 10 characters is shown
    /// unchanged.
    /// </summary>
    public string DataFmt => L.Data.Length >= 10 ? $"{L.Data[8..10]}/{L.Data[5..7]}/{L.Data[..4]}" : L.Data;
    public string Codigo => L.Codigo;
    public string Conta => L.Conta;
    /// <summary>
    /// Any Tipo other than "compra", including null or unexpected text, shows as "venda".
    /// </summary>
    public string TipoFmt => L.Tipo == "compra" ? "compra" : "venda";
    /// <summary>
    /// The "0" format rounds away any fraction. The singular is used only when the value is exactly
    /// 1.
    /// </summary>
    public string QuantidadeFmt => L.Quantidade.ToString("0", Br) + (L.Quantidade == 1m ? " contrato" : " contratos");
    public string PrecoFmt => L.Preco.ToString("#,##0.####", Br);
    /// <summary>"custos" with the costs and, when present, the retained IRRF.</summary>
    public string CustosFmt => "custos " + L.Custos.ToString("N2", Br)
        + (L.Irrf != 0m ? " · IRRF " + L.Irrf.ToString("N2", Br) : "");
    /// <summary>An operation the user marked as not being a day trade shows that mark.</summary>
    public string MarcaFmt => L.NaoDayTrade ? "marcada: não foi day trade" : "";
    public bool TemMarca => L.NaoDayTrade;
    /// <summary>The row's whole fact as one sentence — the screen reader's Name.</summary>
    public string NomeAcessivel => $"{DataFmt}, {TipoFmt} de {QuantidadeFmt} {Codigo} a {PrecoFmt}, conta {Conta}, {CustosFmt}"
        + (TemMarca ? ", " + MarcaFmt : "");
}

/// <summary>One futures result ready to show: day, code, the modality spelled
/// out (operação comum / day trade), the value in pt-BR, and its sentence.
/// </summary>
public sealed record ResultadoDeFuturoVM(ResultadoDeFuturo R)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public string DataFmt => R.Data.Length >= 10 ? $"{R.Data[8..10]}/{R.Data[5..7]}/{R.Data[..4]}" : R.Data;
    public string Codigo => R.Codigo;
    public string ModalidadeFmt => R.DayTrade ? "day trade" : "operação comum";
    public string ValorFmt => R.Resultado.ToString("N2", Br);
    /// <summary>The result's sentence, closed with a full stop.</summary>
    public string Frase => R.Frase + ".";
    /// <summary>
    /// Curta receives the sentence with its closing full stop already added.
    /// </summary>
    public string FraseCurta => BRABELIX.App.Services.FraseSemNorma.Curta(Frase);
    public string NomeAcessivel => $"{DataFmt}, {Codigo}, {ModalidadeFmt}, resultado {ValorFmt}";
}

/// <summary>An open futures position, spoken as one sentence: contract,
/// account, count, side, mean price and maturity.
/// </summary>
public sealed record PosicaoDeFuturoVM(PosicaoDeFuturo P, string Conta)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public string Frase
    {
        get
        {
            string venc = P.Vencimento;
            return $"{P.Codigo}, conta {Conta}: " +
                (Math.Abs(P.Quantidade) == 1m ? "1 contrato" : Math.Abs(P.Quantidade).ToString("0.####", Br) + " contratos") +
                $" na ponta {P.Lado}, preço médio {P.PrecoMedio.ToString("#,##0.####", Br)}" +
                (venc is { Length: >= 10 } ? $", vence em {venc[8..10]}/{venc[5..7]}/{venc[..4]}" : "") +
                ". O resultado nasce quando a posição se encerra.";
        }
    }
    public string NomeAcessivel => Frase;
}
