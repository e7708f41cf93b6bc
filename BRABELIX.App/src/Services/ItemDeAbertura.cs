namespace BRABELIX.App.Services;

/// <summary>
/// Uma linha do relatório de abertura: o item, a conta a que pertence, o valor, se está
/// ligado e a situação, com o valor informado pela instituição e a diferença quando houver.
/// </summary>
public sealed record ItemDeAbertura(
    string Tipo,
    string Descricao,
    long ContaId,
    string Conta,
    decimal Valor,
    bool Ligado,
    string Situacao,
    bool PossivelDuplicidade = false,
    decimal? ValorDaInstituicao = null,
    decimal? Diferenca = null,
    bool ConfiraComADeclaracao = false);
