namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha por PJ no mês: valor, veredito e IRRF informado.</summary>
public sealed record PjDoMesVM(string Nome, string ValorFmt, string VereditoTxt, string IrrfFmt)
{
    public string NomeAcessivel => $"{Nome}: {ValorFmt} no mês — {VereditoTxt}, IRRF informado {IrrfFmt}";
}

/// <summary>
/// Uma linha de distribuição de lucros. <see cref="PessoaId"/> nulo = sem declarante.
/// </summary>
public sealed record DistribuicaoLinhaVM(long Id, int Ano, int Mes, decimal Valor, decimal Irrf, bool Estoque)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// The IRRF segment is left out when it is zero or less, while IrrfFmt always shows the number.
    /// </summary>
    public string Rotulo =>
        $"{Mes:D2}/{Ano} · {Valor.ToString("N2", Br)}"
        + (Irrf > 0 ? $" · IRRF {Irrf.ToString("N2", Br)}" : "")
        + (Estoque ? " · estoque pré-2026" : "");

    // Átomos para a tela trocar um campo e não regenerar a linha toda.
    public string CompetenciaFmt => $"{Mes:D2}/{Ano}";
    /// <summary>
    /// The stock flag is part of the formatted value itself, so any screen that shows only this
    /// atom still flags pre-2026 stock.
    /// </summary>
    public string ValorFmt => Valor.ToString("N2", Br) + (Estoque ? " (estoque pré-2026)" : "");
    public string IrrfFmt => Irrf.ToString("N2", Br);
    /// <summary>
    /// Set through init and left null when nobody declared this distribution; SemDeclarante reads
    /// only this field.
    /// </summary>
    public long? PessoaId { get; init; }
    public bool EhJcp { get; init; }
    public string TipoFmt => EhJcp ? "JCP" : "lucros";
    public string OrigemFmt { get; init; } = "registrada aqui";
    public string DeclaranteFmt { get; init; } = "sem declarante";
    public bool SemDeclarante => PessoaId is null;
}
