using System.Globalization;
using System.Linq;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// Uma conta de caixa na coluna esquerda da aba Patrimônio, pronta para a tela: o nome com o
/// banco e os dados da conta, a lembrança da instituição do Open Finance, a pergunta de ligar
/// com uma conta do banco e a recusa, a opção de ligar quando a conta recebe dados e ainda não
/// está ligada, o selo de conta arquivada ou encerrada, a pergunta de juntar contas e a opção de
/// excluir junto. A marca da instituição, a linha curta da última semana e a frase que o
/// programa leria; por último, o resumo do cartão com a fatura aberta e o limite usado, a
/// partir do esboço, que já vem calculado.
public sealed partial record ContaLinha(
    Conta Conta,
    decimal Saldo,
    bool PodeExcluir,
    decimal? SaldoBrl = null,
    decimal? Cotacao = null,
    string? Pergunta = null,
    string? DeQuem = null,
    bool LigadaAoOf = false,
    string? Recusa = null,
    // A pergunta de juntar conta e o rótulo do botão que a aceita.
    bool PodeExcluirJunto = false,
    string? PerguntaJunto = null,
    string? RotuloSimJunto = null,
    // A marca da instituição que acompanha o dado de quem veio e a linha curta ao lado do
    // valor com a última semana.
    MarcaDaInstituicao? Marca = null,
    DesenhoDoGrafico? LinhaCurta = null,
    // A frase que o programa leria da linha curta; vem calculada do desenho.
    string VozDaLinhaCurta = "",
    // O retrato do cartão com a fatura aberta, a próxima e o limite.
    CartaoDesenhado? Cartao = null)
{
    /// Tem o retrato do cartão para montar o resumo, ou não, caso a conta não seja cartão ou a
    /// montagem venha sem esse pedaço.
    public bool TemResumoDoCartao => Cartao is not null;
    /// O título do grupo do catálogo a que a linha vai agrupada, calculado na montagem da lista
    /// com os grupos do próprio programa, em vez do guardado no banco; `null` quando a arrumação
    /// é por tipo (a lista separa com a linha do tipo).
    public string? TituloDoGrupo { get; init; }

    /// Tem título de grupo calculado, para a tela decidir sem negar o valor anulável.
    public bool TemTituloDoGrupo => TituloDoGrupo is not null;

    /// O grupo de conta que a linha puxa para o cabeçalho; vazio quando a arrumação é por
    /// tipo (a lista, então, separa com a linha do tipo, seção 6.4).
    public CabecalhoDaInstituicao? Grupo { get; init; }

    /// Tem grupo, para a tela decidir sem negar o valor anulável.
    public bool TemGrupo => Grupo is not null;

    /// O quanto a barrinha mostra do cartão, com o teto de 100 por cento; sem cartão, zero.
    public double PercentualDoCartao => System.Math.Min(100, Cartao?.PercentualUsado ?? 0);

    /// Os dias de fechamento e de vencimento da fatura; vazio quando a linha não é de cartão.
    public string DiasDoCartaoFmt => Cartao is null
        ? ""
        : $"fecha dia {Cartao.DiaFechamento} · vence dia {Cartao.DiaVencimento}";

    /// O resumo que cabe embaixo da barrinha, com o limite, a fatura aberta e a próxima, vazio
    /// quando a linha não é de cartão; os valores saem em reais.
    public string ResumoDoCartaoFmt
    {
        get
        {
            var c = Cartao;
            if (c is null) return "";
            // Without a limit there is no percentage to show, so only the amount used appears,
            // with the note that the limit was not given.
            string limite = c.Limite is { } lim
                ? $"Limite usado: {EmReais(c.LimiteUsado)} de "
                  + $"{EmReais(lim)} ({c.PercentualUsado}%)"
                : "Limite usado: " + EmReais(c.LimiteUsado)
                  + " (o limite não foi informado)";
            // Both Aberta and Proxima are dereferenced, so any card snapshot that reaches here
            // must bring both bills.
            return $"{limite} · fatura aberta {EmReais(c.Aberta.Compras)}, " +
                   $"vence {DiaMes(c.Aberta.VencimentoIso)} · " +
                   $"próxima {EmReais(c.Proxima.Compras)}, " +
                   $"vence {DiaMes(c.Proxima.VencimentoIso)}";
        }
    }

    /// Tem marca a apontar junto do nome.
    public bool TemMarca => Marca is not null;

    /// A linha vem sem a marca; em XAML não há acesso à negação do valor anulável acima.
    public bool SemMarca => Marca is null;

    /// Tem pelo menos um traço na linha curta.
    public bool TemLinhaCurta
    {
        get
        {
            var curta = LinhaCurta;
            // Both the drawing and its stroke list may be missing; either one counts as no trend
            // line.
            return curta is not null && curta.Tracos is { Count: > 0 };
        }
    }

    /// Tem recusa para a linha e pergunta de juntar, para a tela decidir sem negar o valor
    /// anulável.
    public bool TemRecusa => Recusa is not null;
    public bool TemPerguntaJunto => PerguntaJunto is not null;

    /// Oferece a escolha de excluir junto a outra conta quando não há pergunta de juntar
    /// pendente (seção 6.6.6).
    public bool OfereceExcluirJunto => PodeExcluirJunto && PerguntaJunto is null;

    /// O selo de conta fora de uso: "encerrada em", quando há a data de encerramento, e
    /// "arquivada" quando não há.
    public string SeloForaDeUso
    {
        get
        {
            string? e = Conta.EncerradaEm;
            // Only the first 10 characters, the date part, are formatted. A shorter non-empty
            // value is shown as it is.
            return e is { Length: > 0 }
                ? "encerrada em " + (e.Length >= 10 ? DataDoDominio.ParaTela(e[..10]) : e)
                : "arquivada";
        }
    }

    /// Pode ser ligada com uma conta do Open Finance.
    public bool PodeLigarAoOf => Conta.Ativa && !LigadaAoOf
                                 && ContasViewModel.TipoRecebeOpenFinance(Conta.Tipo);
    /// <summary>
    /// Unlinking does not check whether the account is active or its type, only the link itself.
    /// </summary>
    public bool PodeDesligarDoOf => LigadaAoOf;

    /// A lembrança de quem é a instituição do Open Finance; vazia quando não se sabe.
    public string DeQuemTxt => string.IsNullOrWhiteSpace(DeQuem) ? "" : $"de {DeQuem}";
    public bool TemPergunta => Pergunta is not null;

    /// Não há pergunta nem recusa a mostrar.
    public bool SemPergunta => Pergunta is null && Recusa is null;
    public string Nome => Conta.Nome;

    /// A agência e o número da conta; vazio nas contas que não têm esses campos.
    public string DetalheBancario => string.Join(" · ",
        new[] { Conta.Agencia is { Length: > 0 } ag ? "ag. " + ag : null,
            Conta.Numero is { Length: > 0 } num ? "c/c " + num : null }
        .Where(x => x is not null));

    /// O nome com os dados bancários depois.
    public string NomeComBanco => DetalheBancario.Length == 0 ? Nome : Nome + "  ·  " + DetalheBancario;
    public bool Ativa => Conta.Ativa;
    /// <summary>
    /// The label names the action, so it is the opposite of the current state.
    /// </summary>
    public string RotuloOcultar => Conta.Oculta ? "Mostrar" : "Ocultar";
    public string Icone => ContasViewModel.IconeDoTipo(Conta.Tipo);
    public string SaldoFmt => DinheiroDaConta.ComEquivalente(Saldo, Conta.Moeda, SaldoBrl, Cotacao);
    /// <summary>
    /// Only a balance strictly below zero counts as negative; zero does not.
    /// </summary>
    public bool Negativo => Saldo < 0;
    /// <summary>
    /// Empty for an active account, which keeps NomeAcessivel from adding a trailing comma.
    /// </summary>
    public string Estado => Ativa ? "" : SeloForaDeUso;

    /// As vidas anteriores da conta, cada uma com o período em que ficou arquivada, e, na conta
    /// fora de uso, a data de encerramento na troca de titular ou a de arquivamento.
    public string HistoricoDeVidas
    {
        get
        {
            // A past life whose start and end are equal covers no period and is left out.
            var linhas = Conta.VidasAnteriores
                .Where(v => v.Inicio != v.Fim)
                .Select(v => "arquivada de " + DataDoDominio.ParaTela(v.Inicio)
                             + " a " + DataDoDominio.ParaTela(v.Fim)).ToList();
            if (!Ativa)
            {
                string? e = Conta.EncerradaEm;
                // Unlike the stamp, a closing date shorter than 10 characters is not shown. The
                // line then falls back to the archive date, and then to the text without a day.
                linhas.Add(e is { Length: >= 10 }
                    ? "encerrada em " + DataDoDominio.ParaTela(e[..10]) + ", na troca de titular"
                    : Conta.ArquivadaEm is { Length: >= 10 } a
                        ? "arquivada desde " + DataDoDominio.ParaTela(a[..10])
                        : "arquivada (sem o dia registrado)");
            }
            // With no lines at all the whole text is empty, so the heading never appears alone.
            return linhas.Count == 0 ? "" : "Histórico desta conta: " + string.Join(" · ", linhas) + ".";
        }
    }

    /// O nome com o saldo e o estado, para a folha de acessibilidade.
    public string NomeAcessivel => Nome + ", " + SaldoFmt + (Estado.Length > 0 ? ", " + Estado : "");

    /// Quanto ainda pode ser gasto da conta, com o limite, na moeda da conta; vazio quando não
    /// há o que mostrar.
    public bool TemDisponivel => Conta.Limite is not null;

    public string DisponivelFmt => TemDisponivel
        ? "disponível " + DinheiroDaConta.NaMoeda(Saldo + Conta.Limite!.Value, Conta.Moeda)
        : "";

    /// <summary>
    /// The culture is fixed to pt-BR so the value does not follow the machine's culture: 1234.5
    /// becomes "R$ 1.234,50".
    /// </summary>
    internal static string EmReais(decimal v) =>
        "R$ " + v.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Expects an ISO text starting "yyyy-MM-dd": the day is taken from positions 8–9 and the month
    /// from 5–6, giving "dd/MM". A text shorter than 10 characters throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static string DiaMes(string iso) =>
        iso.Substring(8, 2) + "/" + iso.Substring(5, 2);
}
