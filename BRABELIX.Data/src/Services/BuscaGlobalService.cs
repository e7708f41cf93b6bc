namespace BRABELIX.Data.Services;

//lancamento encontrado, com o nome da conta e da categoria
public sealed record AchadoLancamento(long Id, long ContaId, string Conta, string ContaTipo,
                                      string Data, decimal Valor, string Descricao, string Categoria);

public sealed record AchadoConta(long Id, string Nome, string Tipo, string Instituicao, bool Ativa);

public sealed record AchadoAtivo(long Id, string Ticker, string Nome, string Classe);

//o resultado da busca, já dividido por tipo e com o total de lançamentos encontrados
public sealed record ResultadoDaBusca(string           Texto,
                                      IReadOnlyList<AchadoLancamento> Lancamentos,
                                      int              TotalDeLancamentos,
                                      IReadOnlyList<AchadoConta>     Contas,
                                      IReadOnlyList<AchadoAtivo>     Ativos)
{
    /// <summary>
    /// checks the total rather than Lancamentos.Count, so a result whose transaction list is empty
    /// but whose total is nonzero still counts as having matches
    /// </summary>
    public bool Vazio => TotalDeLancamentos == 0 && Contas.Count == 0 && Ativos.Count == 0;
}
