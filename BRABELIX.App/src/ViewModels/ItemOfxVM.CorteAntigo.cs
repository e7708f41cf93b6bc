using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using static BRABELIX.App.Services.DividendoDoExterior;
using static BRABELIX.App.ViewModels.DividendoPjViewModel;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha na tela de revisão da importação: um movimento do extrato (ou do CSV) e
/// a forma como ele vira lançamento — conta do outro lado, marcação de pular, aplicação de
/// investimento, símbolo de corretora, e o cartão de crédito que recebe um pagamento.</summary>
public sealed partial class ItemOfxVM : ObservableObject
{
    /// <summary>
    /// Marks whether this movement should become an entry when the import is confirmed.
    /// </summary>
    [ObservableProperty] private bool _importar;
    /// <summary>
    /// Marks the movement as already reconciled with an existing entry.
    /// </summary>
    [ObservableProperty] private bool _conciliado;
    /// <summary>
    /// Declared non-nullable but starts as null through the null-forgiving operator, so the code
    /// that builds the row must assign a counterpart account before anything reads it, or a null
    /// slips through without a compiler warning.
    /// </summary>
    [ObservableProperty] private ContaVM _contaDeContrapartida = null!;
    // Categoria explícita; o padrão é Outro.
    [ObservableProperty] private Motores.CategoriaDespesa _categoria = Motores.CategoriaDespesa.Outro;
    /// <summary>Cartão de crédito cadastrado que recebe o pagamento: a linha vira o pagamento da fatura.</summary>
    [ObservableProperty] private ContaDoApp? _cartaoQueRecebe;
    /// <summary>Efeito da linha: só pagamento de fatura, pagamento de dívida ou nada.</summary>
    [ObservableProperty] private TipoDeEfeito _efeitoDoMovimento;
    /// <summary>Divida que recebe o pagamento (só quando é Pagamento de divida).</summary>
    [ObservableProperty] private DividaDoAppVM? _dividaQueRecebe;
    /// <summary>
    /// Starts empty rather than null, so bindings and readers can use it without a null check.
    /// </summary>
    [ObservableProperty] private string _observacao = "";

    /// <summary>Cartões de crédito que podem receber o pagamento desta linha (os com fatura a
    /// pagar): um item extra na lista "Conta"; quando escolhido, a linha pagará aquela fatura.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<ContaDoApp>? _cartoesPossiveis;
    /// <summary>A linha mostra a escolha do cartão cuja fatura ela paga.</summary>
    [ObservableProperty] private bool _mostraCartaoDaFatura;
    /// <summary>Dica da linha que paga uma fatura de cartão.</summary>
    [ObservableProperty] private string _dicaDaFatura = "";

    /// <summary>Dívidas que podem receber o pagamento desta linha (Efeito = Pagamento de dívida).</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<DividaDoAppVM>? _dividasPossiveis;

    /// <summary>Cartões de crédito cadastrados (para o pagamento de fatura), com nome e pessoa.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<ContaDoApp>? _cartoesDeCredito;

    /// <summary>Opções de "Aplicar em" quando a conta do outro lado é uma corretora ou banco de
    /// investimento. <c>null</c> até o extrato ser montado.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<OpcaoDeAplicacao>? _opcoesDeAplicacao;
    /// <summary>A aplicação escolhida para a linha; <c>null</c> a menos que "Aplicar em" → opção explícita.</summary>
    [ObservableProperty] private OpcaoDeAplicacao? _aplicacaoEscolhida;
    /// <summary>A linha é de uma corretora ou banco de investimento: mostra o painel "Aplicar em".</summary>
    [ObservableProperty] private bool _mostraAplicacao;
    /// <summary>Dica da linha que pede "Aplicar em": a aplicação deixa de gerar o gasto/receita
    /// automático, que capitalizaria o investimento sem mudar a posição real.</summary>
    [ObservableProperty] private string _dicaDaAplicacao = "";

    /// <summary>Opções de para-quem (uma entrada por pessoa cadastrada). Null antes do extrato ser montado.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<ExtratoViewModel.ParaQuemOpcao>? _paraQuemOpcoes;
    /// <summary>Opção de para-quem escolhida nesta linha (null = aplica a todas as pessoas em que a conta é compartilhada).</summary>
    [ObservableProperty] private ExtratoViewModel.ParaQuemOpcao? _paraQuem;
    /// <summary>A linha tem pessoas para escolher (mais de uma pessoa cadastrada): mostra a lista.</summary>
    [ObservableProperty] private bool _mostraParaQuem;

    /// <summary>Ativos possíveis para o provento (dividendo/JCP/rendimento) da linha. Null antes do
    /// extrato ser montado.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<OpcaoDeAtivo>? _opcoesDeAtivo;
    /// <summary>Ativo do provento escolhido nesta linha (null = não é provento).</summary>
    [ObservableProperty] private OpcaoDeAtivo? _ativoDoProvento;
    /// <summary>A linha pede o ativo do provento.</summary>
    [ObservableProperty] private bool _mostraAtivo;
    /// <summary>A conta do outro lado deste OFX é nova e ela pode virar cartão de crédito: a linha
    /// pergunta se as despesas do extrato são em cartão. Desmarcada, as despesas puxam de uma conta e
    /// a linha segue como antes.</summary>
    [ObservableProperty] private bool _podeCriarCartao;
    /// <summary>A linha pergunta a instituição do cartão (só quando marcado criar cartão).</summary>
    [ObservableProperty] private bool _perguntaAInstituicao;
    /// <summary>Instituições financeiras conhecidas para escolher.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<string>? _instituicoesParaCartao;
    /// <summary>A instituição escolhida (e/ou digitada na caixa ao lado).</summary>
    [ObservableProperty] private string _instituicaoEscolhidaParaCartao = "";
    /// <summary>Dia do fechamento do cartão (1 a 31) escolhido pelo usuário ou inferido na hora.</summary>
    [ObservableProperty] private string? _diaDoFechamentoDoCartao;
    /// <summary>Dia do vencimento da fatura (1 a 31) escolhido pelo usuário.</summary>
    [ObservableProperty] private string? _diaDoVencimentoDoCartao;
    /// <summary>A linha tem um texto curto de cada dia, para o usuário entender o que escolhe.</summary>
    [ObservableProperty] private string? _dicaDoFechamento;
    /// <summary>
    /// Short text for the due day, paired with DicaDoFechamento so each of the two day fields has
    /// its own explanation.
    /// </summary>
    [ObservableProperty] private string? _dicaDoVencimento;
    /// <summary>Rótulo do botão da linha que cria o cartão, com o efeito claro.</summary>
    [ObservableProperty] private string? _rotuloCriarCartao;
    /// <summary>A pergunta de voz desta linha para criar o cartão. Null quando não há pergunta
    /// preparada para a linha.</summary>
    [ObservableProperty] private string? _vozDoCartao;
    /// <summary>Os pedaços da pergunta da linha.</summary>
    [ObservableProperty] private PedacosDaPergunta? _pedacosDoPasso;
    /// <summary>Links da história da linha, para a voz.</summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<DicionarioPergunta.LinkNaFala>? _linksNaHistoria;
    /// <summary>A linha tem uma pergunta de voz (VozDoCartao preenchida): a tela mostra a fala isolada.</summary>
    [ObservableProperty] private bool _temVozDoCartao;

    /// <summary>A linha pergunta a empresa que recebe o dividendo. Mutuamente exclusiva com
    /// <see cref="MostraEmprestimo"/>.</summary>
    [ObservableProperty] private bool _mostraEmpresa;
    /// <summary>Empresas cadastradas (pessoa jurídica) para onde o dividendo desta linha vai.</summary>
    [ObservableProperty] private IReadOnlyList<Services.DividendoDoLancamento.EmpresaOpcao>? _opcoesDeEmpresa;
    /// <summary>A empresa escolhida (ou digitada na caixa "Outra empresa"): o provento lançado pertence a ela.</summary>
    [ObservableProperty] private Services.DividendoDoLancamento.EmpresaOpcao? _empresaDoDividendo;
    /// <summary>Competência do provento (AAAA-MM) escolhida pelo usuário.</summary>
    [ObservableProperty] private string? _competenciaDoDividendo;
    /// <summary>Verdadeiro quando a escolha da empresa é "(outra empresa)": mostra a caixa do nome.</summary>
    [ObservableProperty] private bool _pedeEmpresaNova;
    /// <summary>
    /// Read only while PedeEmpresaNova is true; it holds the name typed for the company to be
    /// created.
    /// </summary>
    [ObservableProperty] private string? _nomeDaEmpresaNova;
    /// <summary>Os setores, para escolher o da empresa nova.</summary>
    [ObservableProperty] private IReadOnlyList<SetorOpcao>? _setoresDaEmpresa;
    /// <summary>
    /// Sector chosen for the new company, from SetoresDaEmpresa; null while none is picked.
    /// </summary>
    [ObservableProperty] private SetorOpcao? _setorDaEmpresaNova;
    /// <summary>
    /// Null until assigned, like the other per-row commands; a bound button is inert until then.
    /// </summary>
    [ObservableProperty] private IRelayCommand? _criarEmpresaCommand;
    /// <summary>A pergunta de voz desta linha da empresa.</summary>
    [ObservableProperty] private string? _vozDaEmpresa;
    /// <summary>A linha tem uma pergunta de voz da empresa: a tela mostra a fala isolada.</summary>
    [ObservableProperty] private bool _temVozDaEmpresa;
    /// <summary>Links da história da linha da empresa, para a voz.</summary>
    [ObservableProperty] private IReadOnlyList<DicionarioPergunta.LinkNaFala>? _linksNaHistoriaEmpresa;

    /// <summary>A linha mostra o painel do empréstimo. Mutuamente exclusiva com <see cref="MostraEmpresa"/>.</summary>
    [ObservableProperty] private bool _mostraEmprestimo;
    /// <summary>
    /// Typed as a list of object, so the compiler checks nothing about its items; whatever the view
    /// binds against them must match the runtime type of what is put here.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<object>? _opcoesDeEmprestimo;

    /// <summary>A linha é de aplicação no exterior (moeda estrangeira): painel próprio para escolher
    /// a aplicação e o imposto retido no exterior. Os valores já vêm convertidos a BRL.</summary>
    [ObservableProperty] private bool _mostraAplicacaoDoExterior;
    /// <summary>
    /// Null until the row is set up for a foreign application; an empty list means there is nothing
    /// to choose.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AplicacaoOpcao>? _opcoesDeAplicacaoDoExterior;
    /// <summary>
    /// The application chosen for this foreign-currency row; null while nothing is chosen.
    /// </summary>
    [ObservableProperty] private AplicacaoOpcao? _aplicacaoDoExterior;
    /// <summary>
    /// Kept as text, so the amount is whatever the user types and the code that reads it must parse
    /// and validate it. Per the panel summary above, it is in BRL, not in the foreign currency.
    /// </summary>
    [ObservableProperty] private string? _retidoNoExterior;
    /// <summary>Igual ao do BR: a tela mostra a caixa "Criar esta aplicação e usar no lançamento".</summary>
    [ObservableProperty] private bool _pedeAplicacaoNovaDoExterior;
    /// <summary>
    /// Name of the application to create, used when the new-application box is showing.
    /// </summary>
    [ObservableProperty] private string? _nomeDaAplicacaoDoExterior;
    /// <summary>Tipos de aplicação do exterior.</summary>
    [ObservableProperty] private IReadOnlyList<TipoDoExterior>? _tiposDaAplicacaoDoExterior;
    /// <summary>
    /// Type chosen for the new foreign application; null while none is picked.
    /// </summary>
    [ObservableProperty] private TipoDoExterior? _tipoDaAplicacaoDoExterior;
    /// <summary>Países para o campo do país de destino da aplicação do exterior.</summary>
    [ObservableProperty] private IReadOnlyList<PaisOpcao>? _paisesDaAplicacaoDoExterior;
    /// <summary>País escolhido para a aplicação do exterior.</summary>
    [ObservableProperty] private PaisOpcao? _paisDaAplicacaoDoExterior;
    /// <summary>
    /// Null until assigned; the create-foreign-application button only acts on rows that receive a
    /// command.
    /// </summary>
    [ObservableProperty] private IRelayCommand? _criarAplicacaoDoExteriorCommand;
    /// <summary>
    /// Voice question for the foreign-application row; when it is null, TemVozDoExterior should be
    /// false so the view shows no isolated speech.
    /// </summary>
    [ObservableProperty] private string? _vozDoExterior;
    /// <summary>A linha tem uma pergunta de voz (VozDoExterior preenchida): a tela mostra a fala isolada.</summary>
    [ObservableProperty] private bool _temVozDoExterior;
    /// <summary>
    /// Competence period for the loan case, kept as free text; null when not filled.
    /// </summary>
    [ObservableProperty] private string? _competenciaSeEmprestimo;
    /// <summary>
    /// The venture linked to the loan, kept as free text.
    /// </summary>
    [ObservableProperty] private string? _empreendimentoDoEmprestimo;
    /// <summary>
    /// Voice question for the loan panel; null when the row has none prepared.
    /// </summary>
    [ObservableProperty] private string? _vozDoEmprestimo;
    /// <summary>
    /// Stays null until the row is given a command; a button bound to it does nothing while it is
    /// null, so the create-card action exists only on rows that receive one.
    /// </summary>
    [ObservableProperty] private IRelayCommand? _criarCartaoCommand;
}
