namespace BRABELIX.App.Services;

/// <summary>
/// Uma célula do rascunho — <c>Coluna</c> é o CABEÇALHO de todas as linhas (TICKER, BRUTO(a), QTD), não um
/// texto de uso único; <c>ParaCopiar</c> é o texto puro que vai para o clipboard (sem símbolo, sem formatação);
/// <c>NomeAcessivel</c> lê cabeçalho e texto juntos porque o leitor de tela passa à frente do botão, e o
/// cabeçalho sozinho não diria nada.
/// </summary>
public sealed record CelulaDoPrograma(string Coluna, string Texto, string? ParaCopiar, string NomeAcessivel)
{
    /// <summary>
    /// An empty string still counts as a value; only null means there is nothing to copy.
    /// </summary>
    public bool TemValor => ParaCopiar is not null;
}

/// <summary>
/// Uma linha da grade — texto de linha inteira (rota) ou a linha de cabeçalho + valores. Para-copiar é a
/// linha inteira pronta para uma planilha; cada célula também tem o seu próprio valor para copiar. A nota é a
/// análise do mês em palavras.
/// </summary>
public sealed record LinhaDaGradeRv(int Mes, string MesTxt, string Cabecalho,
    IReadOnlyList<CelulaDoPrograma> Celulas, string? ParaCopiarALinha, string? Rota, string Nota)
{
    public bool TemCabecalho => Cabecalho.Length > 0;
    public bool TemRota => Rota is not null;
    public bool TemNota => Nota.Length > 0;
    public bool TemLinhaParaCopiar => ParaCopiarALinha is not null;
    /// <summary>
    /// For example "jan · TICKER: TICKER ABC3 · QTD 10"; the header and note parts are left out
    /// when empty.
    /// </summary>
    public string NomeAcessivel => MesTxt + (Cabecalho.Length > 0 ? " · " + Cabecalho : "") + ": "
        + string.Join(" · ", Celulas.Select(c => c.Coluna + " " + c.Texto)) + (Nota.Length > 0 ? " · " + Nota : "");
}
