namespace BRABELIX.Import.Planilha;

/// <summary>
/// Uma linha da grade na prévia: a categoria sugerida e o que a tela escolheu (trazer ou não, e
/// para qual categoria).
/// </summary>
public sealed class LinhaDaPrevia(LinhaDaGrade linha, long? sugerida)
{
    public LinhaDaGrade Linha { get; } = linha;
    /// <summary>A categoria que a leitura sugeriu pelo nome, ou <c>null</c>.</summary>
    public long? Sugerida { get; } = sugerida;
    /// <summary>A categoria escolhida; começa na sugerida.</summary>
    public long? CategoriaId { get; set; } = sugerida;
    public bool Trazer { get; set; } = true;
}

/// <summary>
/// Um mês (coluna) da grade na prévia: o mês que já tem lançamentos no BRABELIX, ou que ainda não
/// começou, nasce desmarcado.
/// </summary>
public sealed class MesDaPrevia(string mes, int lancamentosNoBrabelix, bool aindaNaoComecou)
{
    /// <summary>aaaa-mm.</summary>
    public string Mes { get; } = mes;
    public int LancamentosNoBrabelix { get; } = lancamentosNoBrabelix;
    public bool AindaNaoComecou { get; } = aindaNaoComecou;
    public bool Trazer { get; set; } = lancamentosNoBrabelix == 0 && !aindaNaoComecou;
}

/// <summary>Uma categoria que se pode escolher para uma linha: o caminho inteiro pai › filha.</summary>
public sealed record CategoriaDoMapa(long Id, string Caminho, bool Receita)
{
    /// <summary>O seletor de categoria mostra o caminho.</summary>
    public override string ToString() => Caminho;
}
