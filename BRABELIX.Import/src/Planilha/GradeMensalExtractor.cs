namespace BRABELIX.Import.Planilha;

/// <summary>Uma linha da grade: a fonte de onde o dinheiro saiu em um mês.</summary>
/// <param name="Numero">Número da linha na aba.</param>
/// <param name="Rotulo">Nome da fonte pagadora, como está na planilha.</param>
/// <param name="Grupo">Grupo a que a linha pertence, quando há.</param>
/// <param name="Receita">Se é receita (<c>true</c>) ou despesa (<c>false</c>).</param>
/// <param name="Valores">Um valor por mês do ano, <c>null</c> o que está em branco.</param>
public sealed record LinhaDaGrade(
    int Numero,
    string Rotulo,
    string? Grupo,
    bool Receita,
    IReadOnlyList<decimal?> Valores)
{
    /// <summary>O total da linha ao longo dos doze meses.</summary>
    public decimal Total => Valores.Sum(v => v ?? 0);

    /// <summary>Em quantos meses a linha tem algum valor.</summary>
    public int MesesComValor => Valores.Count(v => v is not null and not 0);
}

/// <summary>
/// O que foi lido de uma aba de salários: as linhas e os meses de que elas falam.
/// </summary>
/// <param name="Aba">O nome da aba lida.</param>
/// <param name="Meses">O rótulo de cada coluna de mês, da esquerda para a direita, sem o ano.</param>
/// <param name="Linhas">Todas as linhas da aba.</param>
/// <param name="Recusa">Por que a aba não pôde ser lida, ou <c>null</c> quando foi.</param>
/// <param name="AnoAdivinhado">
/// Se o ano de cada mês precisou ser adivinhado, por não constar do rótulo do título.
/// </param>
public sealed record GradeLida(
    string Aba,
    IReadOnlyList<string> Meses,
    IReadOnlyList<LinhaDaGrade> Linhas,
    string? Recusa,
    bool AnoAdivinhado = false)
{
    /// <summary>Se a tabela foi lida.</summary>
    public bool Lida => Recusa is null;
}
