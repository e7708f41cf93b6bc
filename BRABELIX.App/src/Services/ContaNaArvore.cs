using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>
/// Conta tal como aparece na árvore da esquerda: o nome do nó, o saldo na própria
/// moeda e em reais, a nota quando a conta está fora de uso e as dicas da lateral.
/// </summary>
public sealed record ContaNaArvore(
    long Id,
    string Nome,
    string Tipo,
    long? PessoaId,
    string Moeda,
    decimal Saldo,
    decimal? SaldoBrl,
    bool Oculta = false,
    bool Encerrada = false,
    string? Instituicao = null,
    bool LigadaAoOf = false,
    int AtivosSemCotacao = 0,
    bool PelaTrocaDeTitular = false,
    IReadOnlyList<PosicaoNaConta>? Posicoes = null,
    // Cartão só com pagamentos de fatura, sem nenhuma compra: o nome da conta e a
    // dica da lateral avisam que as compras não chegaram.
    bool SoPagamentosDeFatura = false)
{
    // Valores formatados no padrão brasileiro (ponto no milhar, vírgula nos centavos).
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Caminho que o cartão sem detalhe aponta para consertar (veja a dica do nome).</summary>
    public const string CaminhoDasComprasSemDetalhe =
        "Relatórios › Relatórios, no link «Conferir a implantação»";

    /// <summary>Dica do cartão que guarda só os pagamentos da fatura, sem nenhuma compra.</summary>
    public string? DicaDoCartao => SoPagamentosDeFatura && Tipo == "cartao"
        ? "só tem os pagamentos da fatura, nenhuma compra: as compras não chegaram e o saldo "
          + "positivo não é dinheiro seu. Traga as faturas do cartão (em Arquivo › Importar "
          + "arquivo…, ou pelo Open Finance, «Trazer o histórico desde»), ou registre as "
          + $"compras de cada fatura pelo total, sem detalhe, em {CaminhoDasComprasSemDetalhe}, "
          + "botão «Registrar as compras da fatura»"
        : null;

    /// <summary>
    /// Dica da lateral: a dos ativos sem cotação e, se não houver, a do cartão que só
    /// tem pagamentos.
    /// </summary>
    public string? DicaNaLateral => DicaDosAtivos ?? DicaDoCartao;

    /// <summary>Posições guardadas na conta; lista vazia quando não houver.</summary>
    public IReadOnlyList<PosicaoNaConta> PosicoesNaConta => Posicoes ?? Array.Empty<PosicaoNaConta>();

    /// <summary>O saldo descontado o valor em R$ de cada posição da conta.</summary>
    public decimal SaldoSemOsAtivos
    {
        get
        {
            var restante = Saldo;
            // Each position's BRL value is subtracted from the balance as it stands, so with a
            // balance of 1000 and positions worth 300 and 200 the result is 500. No currency
            // conversion is applied to Saldo first.
            foreach (var posicao in PosicoesNaConta) restante -= posicao.ValorBrl;
            return restante;
        }
    }

    /// <summary>Palavra da nota: a espera pela troca de titular conta como encerrada.</summary>
    public string ForaDeUso => PelaTrocaDeTitular ? "encerrada" : "arquivada";

    /// <summary>Saldo na própria moeda, com o código dela quando não é real.</summary>
    public string SaldoFmt => Saldo.ToString("N2", Br) + (Moeda == "BRL" ? "" : " " + Moeda);

    /// <summary>
    /// BRL accounts get an empty string, so callers can append this without checking. When there is
    /// no conversion a dash is shown instead of a zero.
    /// </summary>
    public string SaldoBrlFmt => Moeda == "BRL"
        ? ""
        : SaldoBrl is { } brl ? " · R$ " + brl.ToString("N2", Br) : " · R$ —";

    // Nome, saldo (com a conversão em reais quando há) e a nota de fora de uso.
    public string RotuloComSaldo => $"{Nome} — {SaldoFmt}{SaldoBrlFmt}"
        + (Encerrada ? $" · {ForaDeUso}" : "");

    /// <summary>
    /// O que a árvore mostra como nome: «· arquivada» ou «· encerrada», quantos ativos
    /// a conta guarda sem cotação e «· sem as compras» no cartão só com pagamentos.
    /// </summary>
    public string NomeNaArvore
    {
        get
        {
            // The out-of-use note uses ForaDeUso, so an account waiting for the change of holder
            // reads "encerrada" rather than "arquivada".
            var nome = Nome + (Encerrada ? $" · {ForaDeUso}" : "");
            // Zero or negative counts add nothing. One asset gives "· guarda 1 ativo" and three
            // give "· guarda 3 ativos".
            var ativos = AtivosSemCotacao <= 0 ? "" : $" · guarda {AtivosSemCotacao} "
                + (AtivosSemCotacao == 1 ? "ativo" : "ativos");
            // The card suffix follows DicaDoCartao, so it appears only for card-type accounts
            // flagged as holding payments alone.
            return nome + ativos + (DicaDoCartao != null ? " · sem as compras" : "");
        }
    }

    /// <summary>
    /// O aviso por extenso dos ativos sem cotação na data, que ficam fora do valor
    /// mostrado.
    /// </summary>
    public string? DicaDosAtivos => AtivosSemCotacao <= 0
        ? null
        : $"guarda {AtivosSemCotacao} " + (AtivosSemCotacao == 1
            ? "ativo sem cotação"
            : "ativos sem cotação") + " na data, fora deste valor: veja em Investimentos › Carteira consolidada";

    /// <summary>Valor do nó: a conversão em R$ ao lado quando a conta não está em reais e tem saldo.</summary>
    public string ValorNaArvore => Moeda != "BRL" && Saldo != decimal.Zero
        ? SaldoFmt + SaldoBrlFmt
        : SaldoFmt;
}
