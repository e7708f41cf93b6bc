/*
 * Maps each menu route of the app to a factory that builds the view model for its screen, or to a
 * direct action such as backup, theme change or exit, and answers lookups from a route to its
 * entry and its view model type. Each factory receives an opening context with the service
 * provider and the current selection. It pulls services from the provider and gets the open
 * database connection through Conexao, which throws when no base is open. One Open Finance screen
 * is cached in static fields and handed to several routes and to the "update everything" run, so
 * work started there goes on after the user leaves the screen. Helpers supply today's local date
 * and the current UTC instant from the process clock, build a fresh HTTP-backed source for each
 * quote or catalog feed, and run the manual backup with its follow-up bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Backup;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Nota;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace BRABELIX.App.Services;

/// <summary>
/// Os destinos de navegação do app.
///
/// Cada destino liga UMA rota da barra da janela a UMA fábrica de ViewModel
/// ou a uma ação direta (backup, tema, sair).
/// </summary>
public static class RegistroTelas
{
    // A tela do Open Finance da sessão: reaproveitada enquanto a base e o dia
    // forem os mesmos e ela não estiver no meio de uma importação.
    private static OpenFinanceViewModel? _ofAberta;
    /// <summary>
    /// The connection object the cached screen was built on. TelaDoOpenFinance compares it by
    /// reference, so a different connection object, as after switching bases, forces a new screen
    /// even when the day has not changed.
    /// </summary>
    private static SqliteConnection? _ofConexao;
    /// <summary>
    /// The day on which the cached screen was built, as the yyyy-MM-dd text from HojeIso. Once the
    /// local date moves on, the next request builds a fresh screen.
    /// </summary>
    private static string? _ofDia;

    /// <summary>O andamento da atualização, compartilhado pelas telas da sessão.</summary>
    public static AndamentoDaAtualizacao AndamentoDaSessao { get; } = new();

    /// <summary>
    /// Built once, when the class is first used. The lambdas are only stored here and run when a
    /// route opens, so they may read statics declared further down, such as EsquemaDoApp. Most
    /// factories call Conexao(c) and so need an open base. Entries with a null factory carry an
    /// action that returns a ResultadoDaAcao instead of a screen. Some routes share an identical
    /// factory and differ only in label and menu: the two review routes, the two month-summary
    /// routes and the two referral routes. Achar returns the first entry with a matching route, so
    /// a repeated route string would never be reached.
    /// </summary>
    public static IReadOnlyList<Destino> Destinos { get; } =
        new Destino[]
        {
            new("tela.busca", "Buscar", "Editar",
                c => new BuscaViewModel(Conexao(c), AbrirSobreDe(c))),
            new("tela.a-tratar", "A tratar", "Lançamentos",
                c => new ARevisarViewModel(Conexao(c), HojeIso(), NavegarDe(c))),
            new("tela.a-revisar", "Para revisar", "Lançamentos",
                c => new ARevisarViewModel(Conexao(c), HojeIso(), NavegarDe(c))),
            new("tela.contas", "Contas", "Cadastros",
                c => new ContasViewModel(Conexao(c), c.Sp.GetService<SelecaoDePessoa>(), HojeIso())
                {
                    Navegar = NavegarDe(c),
                    ConexoesConhecidas = () =>
                    {
                        // As desta sessão ou, na ausência delas, as guardadas na nuvem.
                        var aberta = OpenFinanceViewModel.UltimasConexoes;
                        // A null list and an empty list both fall back to the connections kept in
                        // the cloud config. Without the config service the result is null.
                        return aberta is { Count: > 0 }
                            ? aberta
                            : c.Sp.GetService<NuvemConfigService>()?.Atual.ConexoesConhecidas;
                    },
                    // A atualização usa a mesma tela do Open Finance da sessão.
                    AtualizarOpenFinance = async () =>
                    {
                        // This can be the cached screen already shown under the Open Finance
                        // routes, so this update shares its progress and its cancellation with
                        // that screen.
                        var of = TelaDoOpenFinance(c);
                        // The write guard is set on every call, because the cached screen may have
                        // been built elsewhere without one.
                        of.Guarda = c.Sp.GetService<GuardaDeEscrita>();
                        // The update is awaited here, so the caller's task completes only after
                        // the whole run has ended.
                        await of.AtualizarTudoAsync(true);
                    },
                    CancelarOpenFinance = () => _ofAberta?.CancelarImportacaoCommand.Execute(null),
                    Andamento = AndamentoDaSessao
                }.Sobre(c.Selecionado),
                true, null, null, "Contas", null, "conta", typeof(ContasViewModel)),
            new("tela.categorias", "Categorias", "Cadastros",
                c => new CategoriasViewModel(Conexao(c))),
            new("tela.regras-categoria", "Regras de categoria", "Cadastros",
                c => new RegrasDeCategoriaViewModel(Conexao(c))),
            new("tela.pessoas", "Pessoas", "Cadastros",
                c => new PessoasViewModel(Conexao(c), HojeIso()) { Navegar = NavegarDe(c) }
                    .AbrirSobre(c.Selecionado),
                Entidade: "Pessoas"),
            new("tela.instituicoes", "Instituições", "Cadastros",
                c => new InstituicoesViewModel(Conexao(c)),
                Entidade: "Instituições"),

            new("tela.extrato", "Extrato da conta", "Lançamentos",
                c => IncluirSePedido(new ExtratoViewModel(Conexao(c),
                        c.Selecionado!.Id, InicioDoHistorico(Conexao(c), c.Selecionado!.Id),
                        UltimoDiaDoAno(), HojeIso(),
                        c.Sp.GetService<PreferenciasService>())
                    { SoSemCategoria = c.Selecionado!.Pedido == "sem-categoria",
                      EditarAoAbrir = PseudoRota.LerLancamentoDoPedido(c.Selecionado!.Pedido) },
                    c.Selecionado!.Pedido),
                true, null, "conta", "Contas"),
            new("tela.cartao", "Cartão de crédito", "Lançamentos",
                c => new CartaoViewModel(Conexao(c), c.Selecionado!.Id, HojeIso()),
                true, null, "conta", "Contas"),
            new("tela.importar", "Importar arquivo", "Arquivo",
                c => new ImportarArquivoViewModel
                {
                    Navegar = NavegarDe(c),
                    Conexao = Conexao(c),
                }),
            new("tela.import-ofx", "Importar extratos", "Lançamentos",
                c => ComArquivos(new ImportOfxViewModel(Conexao(c),
                        c.Sp.GetService<PreferenciasService>())
                        { Navegar = NavegarDe(c) }, "tela.import-ofx",
                    (vm, ps) => { vm.CaminhoArquivo = ps[0];
                                  // The first path is opened directly, and the others are queued
                                  // before the analysis starts.
                                  vm.PorNaFila(ps.Skip(1));
                                  vm.AnalisarCommand.Execute(null);
                                  // The queue is pruned of repeated files only after the first
                                  // analysis has run.
                                  vm.PularOsRepetidosDaFila(); })),
            new("tela.import-avenue", "Importar extrato Avenue", "Lançamentos",
                c => ComArquivos(new ImportAvenueViewModel(Conexao(c), HojeIso(),
                        FonteDeCotacoes())
                        { Selecao = c.Sp.GetService<SelecaoDePessoa>() }, "tela.import-avenue",
                    (vm, ps) => { vm.CaminhoDigitado = string.Join(";", ps);
                                  // All paths go as one ";"-joined string through the same add
                                  // command the screen uses for typed text, and then one analysis
                                  // runs.
                                  vm.AdicionarCaminhoCommand.Execute(null);
                                  vm.AnalisarCommand.Execute(null); })),
            new("tela.import-b3", "Importar planilha da B3", "Lançamentos",
                c => ComArquivos(new ImportB3ViewModel(Conexao(c)), "tela.import-b3",
                    (vm, ps) => { vm.CaminhoArquivo = ps[0];
                                  // Same order as the statement import: the first file is opened,
                                  // the rest are queued, then the analysis runs once.
                                  vm.PorNaFila(ps.Skip(1));
                                  vm.AnalisarCommand.Execute(null); })),
            new("tela.import-dec", "Importar a declaração do IRPF (.DEC)", "Lançamentos",
                c => ComArquivos(new ImportDecViewModel(Conexao(c))
                    { Navegar = NavegarDe(c) }, "tela.import-dec",
                    (vm, ps) => { vm.CaminhoArquivo = ps[0];
                                  // Here the analysis is called as a method rather than through a
                                  // command, after the queue is filled.
                                  vm.PorNaFila(ps.Skip(1)); vm.Analisar(); })),
            new("tela.import-planilha", "Trazer a sua planilha (as categorias por mês)", "Lançamentos",
                c => ComArquivos(new ImportPlanilhaViewModel(Conexao(c), HojeIso()),
                    "tela.import-planilha",
                    (vm, ps) => { vm.CaminhoArquivo = ps[0]; vm.Analisar(); })),
            new("tela.open-finance", "Conectar instituição (Open Finance)", "Cadastros",
                c => { var vm = TelaDoOpenFinance(c);
                       // The panel load is started but not awaited. The screen is returned at once
                       // and fills in when the load ends.
                       vm.AoAbrirPainelAsync(); return vm; }),
            // Entrar ou sair da tela não interrompe o que já está em andamento.
            new("tela.open-finance.trazer", "Trazer novidades do Open Finance", "Lançamentos",
                c => { var vm = TelaDoOpenFinance(c);
                       // Not awaited, so the run that brings everything in keeps going after the
                       // factory returns and after the user moves to another route.
                       vm.AoAbrirETrazerTudoAsync();
                       return vm; }),
            new("tela.ativos", "Ativos", "Investimentos",
                c => new AtivosViewModel(Conexao(c), AgoraIso(),
                        FonteDeCatalogo(), DestinoDePendencia()).AbrirSobre(c.Selecionado),
                true, null, null, "Investimentos", null, "ativo", typeof(AtivosViewModel)),
            new("tela.proventos-do-of", "Proventos que chegaram", "Investimentos",
                c => new ProventosDoOfViewModel(Conexao(c))),
            new("tela.operacoes", "Operações", "Investimentos",
                c => new OperacoesViewModel(Conexao(c), HojeIso(),
                        c.Selecionado is { Tipo: "ativo" } sel ? sel.Id : null)
                { Navegar = NavegarDe(c) },
                Entidade: "Investimentos", UsaSelecao: "ativo"),
            new("tela.apuracao-rv", "Apuração de renda variável", "Investimentos",
                c => new ApuracaoRvViewModel(Conexao(c), HojeIso())
                    { Navegar = NavegarDe(c) }.AbrirSobre(c.Selecionado)),
            new("tela.futuros", "Futuros", "Investimentos",
                c => new FuturosViewModel(Conexao(c), HojeIso())),
            new("tela.termo", "Termo de ações", "Investimentos",
                c => new ContratoATermoViewModel(Conexao(c), HojeIso())),
            new("tela.aluguel", "Aluguel de ações", "Investimentos",
                c => new AluguelViewModel(Conexao(c), HojeIso())),
            new("tela.retroativo-rv", "DARFs em atraso", "IRPF",
                c => new RetroativoRvViewModel(Conexao(c), HojeIso())),
            // O simulador abre também sem base: só usa a conexão se houver uma aberta.
            new("tela.simulador", "Imposto mínimo (IRPFM)", "IRPF",
                c =>
                {
                    // The session service may be missing or its base closed. In either case the
                    // simulator gets a null connection, instead of going through Conexao, which
                    // would throw.
                    var sessao = c.Sp.GetService<SessaoBanco>();
                    return new SimuladorViewModel(
                        sessao is { Aberto: true } ? sessao.Conexao : null, HojeIso());
                },
                false),
            new("tela.daa", "Ajuste anual (DAA)", "IRPF",
                c => new DaaViewModel(Conexao(c), HojeIso()).AbrirSobre(c.Selecionado)),
            new("tela.carne", "Carnê-leão", "IRPF",
                c => new CarneViewModel(Conexao(c), HojeIso())
                    { Navegar = NavegarDe(c) }),
            new("tela.darf", "DARFs", "IRPF",
                c => new DarfViewModel(Conexao(c), HojeIso()).AbrirSobre(c.Selecionado)),
            new("tela.exterior", "Exterior", "IRPF",
                c => new ExteriorViewModel(Conexao(c), HojeIso(), FonteDeCotacoes(),
                    FonteDeCotacoesEua(), AgoraIso(), PedidoDeCotacao())
                    { Selecao = c.Sp.GetService<SelecaoDePessoa>() }),
            new("tela.dividendo-pj", "Dividendo / MEI / PJ", "IRPF",
                c => new DividendoPjViewModel(Conexao(c), HojeIso())),
            new("tela.declaracoes", "Declarações", "IRPF",
                c => new DeclaracoesViewModel(Conexao(c), HojeIso())
                    { Navegar = NavegarDe(c) }),
            new("tela.conferir-informe", "Conferir com o informe de rendimentos", "IRPF",
                c => new ConferirInformeViewModel(Conexao(c), HojeIso())),
            new("tela.espelho-dirpf", "Espelho DIRPF", "IRPF",
                c => new EspelhoDirpfViewModel(Conexao(c), HojeIso())
                    .AbrirNaPessoa(c.Sp.GetService<SelecaoDePessoa>()?.Id)
                    .AbrirSobre(c.Selecionado)),
            new("tela.agenda", "Compromissos: a pagar e a receber", "Agenda",
                c => TelaDaAgenda(c, "lista")),
            new("tela.calendario", "Calendário da previsão", "Agenda",
                c => TelaDaAgenda(c, "calendario")),
            new("tela.cockpit", "Início", "Exibir",
                c => TelaDoCockpit(c)),
            // A MESMA tela do Início, aberta e já disparando a atualização geral.
            new("tela.cockpit.atualizar", "Atualizar tudo (no Início)", "Exibir",
                c =>
                {
                    // Same home screen as the plain home route. The general update is fired right
                    // after the screen is built.
                    var vm = TelaDoCockpit(c);
                    // Sem esperar: a conclusão chega pelo canal de avisos.
                    _ = AtualizarEDizer(
                        vm.Atualizacao, c.Sp.GetService<CanalAvisos>());
                    // Returned before the update finishes. AtualizarEDizer reports the end through
                    // the notice channel, and when that service is absent nothing is said.
                    return vm;
                }),
            new("tela.o-mes", "O mês", "Planejamento",
                c => TelaDoMes(c, "resumo")),
            new("tela.orcamento", "Orçamento", "Planejamento",
                c => TelaDoMes(c, "por-categoria")),
            new("tela.resumo-do-mes", "Resumo do mês", "Planejamento",
                c => TelaDoMes(c, "resumo")),
            new("tela.metas", "Metas", "Relatórios",
                c => new MetasViewModel(Conexao(c), HojeIso()),
                Entidade: "Metas"),
            new("tela.inflacao", "Sua inflação", "Relatórios",
                c => new InflacaoPessoalViewModel(Conexao(c), HojeIso(),
                    new AtualizadorDeSerieService(Conexao(c), FonteDeSerie())),
                Entidade: "Sua inflação"),
            new("tela.dashboards", "Gráficos do Início", "Exibir",
                c =>
                {
                    // A freshly built home screen, switched into its customising mode before it is
                    // shown.
                    var vm = TelaDoCockpit(c);
                    vm.Personalizando = true;
                    return vm;
                }),
            new("tela.projecao", "Projeções", "Planejamento",
                c => new ProjecaoViewModel(Conexao(c), HojeIso(),
                    c.Sp.GetService<PreferenciasService>()),
                Entidade: "Projeções"),
            new("tela.kakeibo", "Kakeibo", "Planejamento",
                c => TelaDoMes(c, "kakeibo"),
                Entidade: "Kakeibo"),

            new("tela.relatorios", "Relatórios gerenciais", "Relatórios",
                c => new RelatoriosViewModel(Conexao(c), HojeIso(),
                        () => c.Sp.GetRequiredService<SessaoBanco>().AbrirConexaoParalela(),
                        c.Sp.GetService<TrabalhoEmCurso>())
                        { FabricaDaInflacao = () => TelaDaInflacao(c),
                          Navegar = NavegarDe(c) },
                Entidade: "Relatórios"),
            new("tela.relatorios.fluxo", "Fluxo de caixa: realizado e a vencer", "Relatórios",
                c => new RelatoriosViewModel(Conexao(c), HojeIso(),
                        () => c.Sp.GetRequiredService<SessaoBanco>().AbrirConexaoParalela(),
                        c.Sp.GetService<TrabalhoEmCurso>())
                        { AbrirNoFluxo = true,
                          FabricaDaInflacao = () => TelaDaInflacao(c),
                          Navegar = NavegarDe(c) }),
            new("tela.reconciliacao", "Conferir com o extrato", "Lançamentos",
                c => c.Selecionado is { Tipo: "conta" } sel
                    // A mesma tela do extrato, já na conferência da conta escolhida.
                    ? new ExtratoViewModel(Conexao(c), sel.Id,
                            InicioDoHistorico(Conexao(c), sel.Id),
                            UltimoDiaDoAno(), HojeIso(),
                            c.Sp.GetService<PreferenciasService>())
                        { ConferirAoAbrir = true }
                    : new ReconciliacaoViewModel(Conexao(c), HojeIso())
                        { Navegar = NavegarDe(c) },
                Entidade: "Reconciliação", UsaSelecao: "conta"),
            new("tela.implantacao", "Conferir a implantação", "Lançamentos",
                c => new ImplantacaoViewModel(Conexao(c), HojeIso())),
            new("tela.bens-lista", "Bens", "Investimentos",
                c => new BensListaViewModel(Conexao(c), null, HojeIso())
                    { Selecao = c.Sp.GetService<SelecaoDePessoa>(),
                      Navegar = NavegarDe(c) },
                true, null, null, "Bens", null, "bem", typeof(BensListaViewModel)),
            new("tela.bens", "Bem (detalhe do custo)", "Patrimônio",
                c => { var vm = new BensViewModel(Conexao(c), HojeIso());
                       // The pattern accepts any non-null selection. With no selection the screen
                       // opens empty and nothing is loaded.
                       if (c.Selecionado is { } bem) vm.Carregar(bem.Id);
                       return vm; },
                true, null, "bem", "Bens"),
            new("tela.financiamento", "Financiamento (SAC/PRICE)", "Investimentos",
                c => new FinanciamentoViewModel(Conexao(c), HojeIso())
                    { AbrirBem = (bemId, rotulo) => c.Sp.GetService<Navegador>()
                        ?.Abrir("tela.bens", new ItemSelecionado("bem", bemId, rotulo)) }
                    .Sobre(c.Selecionado),
                Entidade: "Financiamentos e dívidas", UsaSelecao: "contrato"),
            new("tela.emprestimos-concedidos", "Empréstimos concedidos", "Investimentos",
                c => new EmprestimosConcedidosViewModel(Conexao(c), HojeIso())),
            new("tela.cripto-lista", "Criptos", "Investimentos",
                c => new CriptoListaViewModel(Conexao(c),
                    FonteDeCotacoesCripto(), HojeIso(), AgoraIso(),
                    PedidoDeCotacao()).DaLinhaDoExtrato(c.Selecionado),
                true, null, null, "Investimentos", null, "cripto_ativo", typeof(CriptoListaViewModel)),
            new("tela.cripto", "Cripto (detalhe)", "Investimentos",
                c => { var vm = new CriptoViewModel(Conexao(c));
                       // Same rule as the asset detail: data is loaded only when a selection came
                       // with the route.
                       if (c.Selecionado is { } cripto) vm.Carregar(cripto.Id);
                       return vm; },
                true, null, "cripto_ativo", "Investimentos"),
            new("tela.gcap", "Ganho de capital", "IRPF",
                c => new ApuracaoGcapViewModel(Conexao(c), HojeIso())
                    { Navegar = NavegarDe(c) }.AbrirSobre(c.Selecionado)),
            new("tela.apuracao-cripto", "Apuração de cripto", "IRPF",
                c => new ApuracaoCriptoViewModel(Conexao(c), HojeIso())
                    { Navegar = NavegarDe(c) }),
            new("tela.previdencia", "Previdência (resgates)", "IRPF",
                c => new PrevidenciaViewModel(Conexao(c), AnoCorrente(), HojeIso())
                    { Abas = AbasDaRendaFixa(c, "tela.previdencia") }),
            new("tela.aplicacoes", "Aplicações (renda fixa e fundos)", "Investimentos",
                c => TelaDasAplicacoes(c),
                Entidade: "Investimentos"),
            new("tela.come-cotas", "Come-cotas", "Investimentos",
                c => new ComeCotasViewModel(Conexao(c), FonteDeCotasDeFundo(),
                        AgoraIso(), HojeIso()) { Abas = AbasDaRendaFixa(c, "tela.come-cotas") },
                Entidade: "Investimentos"),

            new("banco.novo", "Nova base de dados…", "Arquivo",
                c => PortaDeEntrada(c, IntencaoDeEntrada.Criar),
                false, null, null, null, null, null, typeof(BaseDeDadosViewModel)),
            new("banco.abrir", "Abrir base…", "Arquivo",
                c => PortaDeEntrada(c, IntencaoDeEntrada.Abrir),
                false, null, null, null, null, null, typeof(BaseDeDadosViewModel)),
            new("banco.recentes", "Bases recentes", "Arquivo",
                c => PortaDeEntrada(c, IntencaoDeEntrada.Recentes),
                false, null, null, null, null, null, typeof(BaseDeDadosViewModel)),
            new("banco.senha.definir", "Definir senha…", "Arquivo",
                c => new DefinirSenhaViewModel(c.Sp.GetRequiredService<SessaoBanco>())
                {
                    CopiasDaBase = c.Sp.GetService<BackupAutomaticoService>() is { } auto
                        ? () => auto.CopiasGuardadas()
                        : null,
                }),
            new("banco.senha.trocar", "Trocar senha…", "Arquivo",
                c => new TrocarSenhaViewModel(
                    c.Sp.GetRequiredService<SqlCipherProvider>(),
                    c.Sp.GetRequiredService<SessaoBanco>())),
            new("banco.senha.remover", "Remover senha…", "Arquivo",
                c => new RemoverSenhaViewModel(
                    c.Sp.GetRequiredService<SqlCipherProvider>(),
                    c.Sp.GetRequiredService<SessaoBanco>())),
            // O tema é uma preferência desta máquina: vale também sem base aberta.
            new("app.tema.sistema", "Tema: seguir o Windows", "Exibir",
                null, false, c => TrocarTema(c, "sistema")),
            new("app.tema.claro", "Tema: claro", "Exibir",
                null, false, c => TrocarTema(c, "claro")),
            new("app.tema.escuro", "Tema: escuro", "Exibir",
                null, false, c => TrocarTema(c, "escuro")),
            // Sair do programa: avisa o backup automático, fecha a base e encerra
            // pelo ciclo de vida do Avalonia.
            new("app.sair", "Sair", "Arquivo",
                null, false,
                c =>
                {
                    // The automatic backup is told first, while the base is still open, and only
                    // then is the session closed.
                    c.Sp.GetService<BackupAutomaticoService>()?.AoFechar(null);
                    c.Sp.GetService<SessaoBanco>()?.Fechar();
                    // Shutdown runs only under the classic desktop lifetime. Under any other
                    // lifetime the base is still closed and the result still says the app is
                    // leaving.
                    if (Avalonia.Application.Current?.ApplicationLifetime
                        is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        desktop.Shutdown();
                    }
                    return ResultadoDaAcao.Feito("Saindo…");
                }),

            new("tela.relato", "Reportar problema", "Ajuda",
                c =>
                {
                    // The config service comes from the provider, and the server address is
                    // resolved again each time the screen opens.
                    var cfg = c.Sp.GetService<NuvemConfigService>();
                    var url = EnderecoDaNuvem.Resolver().Url;
                    // This client has a five second timeout. It is shared by the list of the
                    // user's own reports, while sending uses its own client.
                    var http = ClienteHttp.Novo(TimeSpan.FromSeconds(5));
                    var vm = new RelatoViewModel(
                        cfg, HttpRelatoEnvio.Novo(url),
                        new HttpMeusRelatosFonte(http, url,
                            () => cfg.Atual.InstallId,
                            () => cfg.ProvaDaInstalacao()),
                        c.Sp.GetService<PreferenciasService>(),
                        null,
                        () =>
                        {
                            // Runs only when the callback is invoked, so the context reflects the
                            // license phase, the latest routes and the open base at that moment. A
                            // missing service becomes "?", an empty route list or a null path.
                            var politica = c.Sp.GetService<PoliticaLicenca>();
                            return ContextoDoRelato.Montar(
                                VersaoLocal(),
                                politica?.Fase().ToString() ?? "?",
                                System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                                c.Sp.GetService<Navegador>()?.Historico.Ultimas
                                    ?? System.Array.Empty<string>(),
                                c.Sp.GetService<SessaoBanco>()?.CaminhoAtual,
                                CarimboDaBuild.Origem,
                                cfg.ProvaDaInstalacao());
                        });
                    // Both loads are fire-and-forget. The screen is returned at once, while the
                    // user's own reports reload and the stored reports are resent in the
                    // background.
                    _ = vm.RecarregarMeusAsync();
                    _ = vm.ReenviarGuardadosAsync();
                    return vm;
                },
                false),
            new("tela.suporte", "Fale com o suporte", "Ajuda",
                c =>
                {
                    // Same address resolution as the report screen. The license policy is read
                    // once here and reused by the context callback below.
                    var cfg = c.Sp.GetService<NuvemConfigService>();
                    var url = EnderecoDaNuvem.Resolver().Url;
                    var politica = c.Sp.GetService<PoliticaLicenca>();
                    string? emailDaNuvem = null;
                    // Any exception while reading the license state is swallowed and the e-mail
                    // stays null, so the support screen still opens, just without a prefilled
                    // address.
                    try
                    {
                        emailDaNuvem = politica?.Estado().Email;
                    }
                    catch
                    {
                        emailDaNuvem = null;
                    }
                    // The context callback mirrors the one on the report screen and is likewise
                    // evaluated when the message is sent, not when the screen opens.
                    return new FaleComOSuporteViewModel(cfg,
                        HttpRelatoEnvio.Novo(url), emailDaNuvem,
                        // Contexto montado no momento do envio.
                        () => ContextoDoRelato.Montar(
                            VersaoLocal(),
                            politica?.Fase().ToString() ?? "?",
                            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                            c.Sp.GetService<Navegador>()?.Historico.Ultimas
                                ?? System.Array.Empty<string>(),
                            c.Sp.GetService<SessaoBanco>()?.CaminhoAtual,
                            CarimboDaBuild.Origem,
                            cfg.ProvaDaInstalacao()));
                },
                false),
            new("app.licenca", "Licença e assinatura", "Ajuda",
                c => TelaDaLicenca(c, SecaoDaLicenca.Estado),
                false),
            new("app.licenca.assinar", "Assinar ou estender", "Ajuda",
                c => TelaDaLicenca(c, SecaoDaLicenca.Assinar),
                false),
            new("app.licenca.cancelar", "Cancelar a assinatura", "Ajuda",
                c => TelaDaLicenca(c, SecaoDaLicenca.Cancelar),
                false),
            new("app.licenca.devolucao", "Pedir devolução (7 dias)", "Ajuda",
                c => TelaDaLicenca(c, SecaoDaLicenca.Devolucao),
                false),
            new("app.indicacao", "Indicar o BRABELIX", "Ajuda",
                c => TelaDaCampanhaDeIndicacao(c),
                false),
            new("tela.indique", "Indique e ganhe", "Ajuda",
                c => TelaDaCampanhaDeIndicacao(c),
                false),
            new("app.termo", "Termo de licença", "Ajuda",
                c => new TermoViewModel(c.Sp.GetService<NuvemConfigService>(), c.Sp.GetService<IClienteDeAssinatura>()),
                false),
            // O que cada instituição conectada envia, para o suporte conferir.
            new("app.of-inventario", "Ver o que as instituições enviam (para o suporte)", "Ajuda",
                c =>
                {
                    // Reuses the cached Open Finance screen and starts the inventory sequence
                    // without awaiting it, so the screen shows up while the sequence runs.
                    var vm = TelaDoOpenFinance(c);
                    _ = AbrirEInventariarAsync(vm);
                    return vm;
                }),
            new("app.atalhos", "Atalhos de teclado", "Ajuda",
                _ => new AtalhosViewModel(),
                false),
            new("app.sobre", "Sobre", "Ajuda",
                c => new SobreViewModel(c.Sp.GetRequiredService<SessaoBanco>()),
                false),

            new("banco.backup", "Backup agora", "Ferramentas",
                null, true, c => FazerBackup(c)),

            // Exportar os dados para CSV.
            new("dados.exportar", "Exportar dados (CSV)…", "Ferramentas",
                c => new ExportacaoViewModel(Conexao(c),
                    c.Sp.GetRequiredService<SessaoBanco>())),

            new("banco.restaurar", "Restaurar backup…", "Ferramentas",
                c => new RestauracaoViewModel(
                    c.Sp.GetRequiredService<SessaoBanco>(),
                    new RestauracaoService(c.Sp.GetRequiredService<SqlCipherProvider>()),
                    EsquemaDoApp,
                    c.Sp.GetService<BackupAutomaticoService>(),
                    c.Sp.GetService<PreferenciasService>())
                {
                    // The restore screen gets the tuple-returning backup, so it can check the very
                    // copy it just made before restoring. A route request from the screen goes to
                    // the navigator, which may be absent.
                    Nuvem = c.Sp.GetService<NuvemConfigService>(),
                    Politica = c.Sp.GetService<PoliticaLicenca>(),
                    FazerBackupAgora = () => FazerBackupAgora(c.Sp),
                    PedidoDeRota = rota => c.Sp.GetService<Navegador>()?.Abrir(rota),
                },
                false),

            new("tela.carteira", "Carteira consolidada", "Investimentos",
                c => new CarteiraViewModel(Conexao(c), FonteDeCotacoes(), HojeIso(), HojeIso())
                    { Renovador = c.Sp.GetService<RenovadorDeLicenca>(), FonteB3 = FonteDeCotacoesB3(), FonteDosFechamentos = FonteDeCotacoesB3(), FonteEua = FonteDeCotacoesEua(), PedidoEua = PedidoDeCotacao() },
                Entidade: "Investimentos"),

            // Importação da nota de corretagem.
            new("tela.import-nota", "Importar nota de corretagem", "Lançamentos",
                c => ComArquivos(new ImportNotaViewModel(Conexao(c),
                        new PdfSharpNotaExtractor()), "tela.import-nota",
                    (vm, ps) => { vm.CaminhoArquivo = ps[0]; if (ps.Count > 1) vm.AnalisarVarios(ps); else vm.AnalisarCommand.Execute(null); })),

            new("tela.tabelas-fiscais", "Tabelas fiscais", "IRPF",
                c => new TabelasFiscaisViewModel(
                    new ParametrosFiscaisService(
                        c.Sp.GetRequiredService<OrigemDaChave>().Pem),
                    new HttpParametrosFonte(
                        ClienteHttp.Novo(TimeSpan.FromSeconds(8)),
                        EnderecoDaNuvem.Resolver().Url)),
                false),

            new("tela.update", "Verificar atualização", "Ferramentas",
                c =>
                {
                    // Verifica ao ABRIR a tela e procura o instalador já baixado.
                    var vm = new UpdateViewModel(
                        new HttpVersaoFonte(
                            ClienteHttp.Novo(TimeSpan.FromSeconds(5)),
                            EnderecoDaNuvem.Resolver().Url),
                        c.Sp.GetService<NuvemConfigService>(),
                        VersaoLocal())
                    { Instalador = new AtualizadorDoInstalador() };
                    // The version check runs as the screen opens. The search for an installer that
                    // is already downloaded is then started without being awaited.
                    vm.Verificar();
                    vm.ProcurarNoInstaladorAsync();
                    return vm;
                },
                false),

            new("tela.privacidade", "Privacidade e telemetria", "Ferramentas",
                c => new TelemetriaViewModel(
                    c.Sp.GetService<NuvemConfigService>(),
                    new HttpTelemetriaEnvio(
                        ClienteHttp.Novo(),
                        EnderecoDaNuvem.Resolver().Url),
                    VersaoLocal())
                { Uso = c.Sp.GetService<UsoDeFuncoes>() },
                false),

            new("tela.assistente", "Assistente de começo", "Ajuda",
                c => new AssistenteViewModel(c.Sp, Conexao(c), HojeIso())),

            new("tela.primeiros-passos", "Primeiros passos", "Ajuda",
                c => c.Sp.GetService<PrimeirosPassosViewModel>(),
                false),

            new("tela.preferencias", "Preferências", "Editar",
                c => new PreferenciasViewModel(
                    c.Sp.GetService<PreferenciasService>(),
                    c.Sp.GetService<BackupAutomaticoService>(),
                    null),
                false),
        };

    /// <summary>
    /// Taken once, as an array, when the class is initialised. The entry screen and the restore
    /// screen both receive this same array.
    /// </summary>
    private static readonly IMigration[] EsquemaDoApp = EsquemaBrabelix.Aplicaveis.ToArray();

    /// <summary>
    /// A tela do Open Finance da sessão: a mesma enquanto a base e o dia não mudam
    /// e ela não está importando nem lendo o painel; senão, uma nova.
    /// </summary>
    private static OpenFinanceViewModel TelaDoOpenFinance(ContextoAbertura c)
    {
        // The current connection and day are read first, so they can be compared with the values
        // recorded when the cached screen was built.
        var conexao = Conexao(c);
        var dia = HojeIso();
        // Copied to a local, so the checks and the returned value refer to one instance even if
        // the field changes meanwhile.
        var aberta = _ofAberta;
        // Reuse needs all of these: a cached screen, the very same connection object, the same day
        // string, and no import or panel read in progress. Example: open the route twice on one
        // day with the same base while idle, and the second call returns the first screen. Open it
        // while an import runs, and a new screen replaces the cached one while the busy one
        // carries on with its import.
        if (aberta is not null && ReferenceEquals(_ofConexao, conexao) && _ofDia == dia
            && !aberta.Importando && !aberta.LendoPainel)
            return aberta;

        // The three fields are written together, so the next comparison sees the connection and
        // the day that belong to this screen.
        var nova = TelaNovaDoOpenFinance(c);
        _ofAberta = nova;
        _ofConexao = conexao;
        _ofDia = dia;
        return nova;
    }

    private static OpenFinanceViewModel TelaNovaDoOpenFinance(ContextoAbertura c)
    {
        // The client may not be registered. Then the wrapper is not built either, and the screen
        // receives a null client.
        var cliente = c.Sp.GetService<IClienteDeOpenFinance>();
        // O cliente que guarda tudo o que chega na base aberta.
        var guardaTudo = cliente is not null
            ? new ClienteQueGuardaTudo(cliente, Conexao(c))
            : null;

        // Declared before construction so the PodeGravar lambda below can capture the variable.
        // That lambda reads vm only when invoked, after construction.
        OpenFinanceViewModel vm = null!;
        // When a wrapper exists it is passed instead of the raw client, so what arrives is stored
        // in the open base. The cast lets the null-coalescing operator choose either one as the
        // same interface.
        vm = new OpenFinanceViewModel(Conexao(c),
                c.Sp.GetService<PoliticaLicenca>(),
                c.Sp.GetService<NuvemConfigService>(),
                (IClienteDeOpenFinance?)guardaTudo ?? cliente,
                HojeIso(),
                c.Sp.GetService<PreferenciasService>())
        {
            IrParaLicenca = () => c.Sp.GetService<Navegador>()?.Abrir("app.licenca"),
            IrParaContas = () => c.Sp.GetService<Navegador>()?.Abrir("tela.contas"),
            Selecao = c.Sp.GetService<SelecaoDePessoa>(),
            Andamento = AndamentoDaSessao,
        };
        // The import part and the screen itself both navigate through the same helper, so both
        // report a failed navigation the same way.
        vm.Importacao.Navegar = NavegarDe(c);
        // The wrapper writes only while the screen says writing is allowed right now.
        if (guardaTudo is not null)
            guardaTudo.PodeGravar = () => vm.PodeEscreverAgora;
        vm.Navegar = NavegarDe(c);
        // These callbacks look up the navigator and the open-time update when called, not when the
        // screen is built. A missing service yields null.
        vm.RotaAtivaAgora = () => c.Sp.GetService<Navegador>()?.RotaAtiva;
        vm.PassadaGeral = () => c.Sp.GetService<AtualizacaoAoAbrir>()?.Geral;
        return vm;
    }

    private static async Task AbrirEInventariarAsync(OpenFinanceViewModel vm)
    {
        // Order matters: the message goes up first, then the screen finishes opening, and only
        // after that does the inventory command run.
        vm.DizerQueConfereAsConexoes();
        await vm.AoAbrirAsync();
        await vm.InventarioCommand.ExecuteAsync(null);
    }

    private static AplicacoesViewModel TelaDasAplicacoes(ContextoAbertura c)
    {
        // A new screen with its own set of network sources each time it is built, used both by the
        // route and by several update steps.
        var vm = new AplicacoesViewModel(Conexao(c), HojeIso(), FonteDeCatalogoDeFundos(),
            DestinoDePendencia(), AgoraIso(), FonteDeCotasDeFundo(), FonteDeTaxasDiarias(),
            FonteDeTesouro())
        {
            IrParaContas = () => c.Sp.GetService<Navegador>()?.Abrir("tela.contas"),
            Navegar = NavegarDe(c),
            Abas = AbasDaRendaFixa(c, "tela.aplicacoes"),
        };
        // Only a selection of type aplicacao narrows the screen to that one investment. Other
        // selection types are ignored and the full list opens.
        if (c.Selecionado is { Tipo: "aplicacao" } sel)
        {
            vm.Escolhida = sel.Id;
            vm.SoAEscolhida = true;
        }
        return vm;
    }

    private static LicencaViewModel TelaDaLicenca(ContextoAbertura c, SecaoDaLicenca secao)
    {
        // Required services throw if unregistered. The policy, the renewer and the subscription
        // client may be null.
        var vm = new LicencaViewModel(
            c.Sp.GetRequiredService<LicencaAppService>(),
            c.Sp.GetRequiredService<NuvemConfigService>(),
            c.Sp.GetService<PoliticaLicenca>(),
            null)
        {
            Secao = secao,
            Chave = c.Sp.GetRequiredService<OrigemDaChave>(),
            Renovador = c.Sp.GetService<RenovadorDeLicenca>(),
            Diagnostico = new DiagnosticoDeConexao(EnderecoDaNuvem.Resolver().Url, null, null, null),
            Assinatura = c.Sp.GetService<IClienteDeAssinatura>(),
            EnderecoPorCep = new HttpEnderecoPorCep(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url),
        };
        // Two sections preload data first: Indicacao loads the referral data and Assinar loads the
        // price. The other sections return the screen as built.
        switch (secao)
        {
            case SecaoDaLicenca.Indicacao:
                return vm.ComIndicacaoCarregada();
            case SecaoDaLicenca.Assinar:
                return vm.ComPrecoCarregado();
        }
        return vm;
    }

    /// <summary>Com o pedido «novo», a tela do extrato já abre incluindo uma linha.</summary>
    internal static ExtratoViewModel IncluirSePedido(ExtratoViewModel vm, string? pedido)
    {
        // Any other request value, null included, leaves the statement as it opens, with no line
        // being added.
        if (pedido == "novo")
            vm.ComecarInclusaoNaLinha();
        return vm;
    }

    /// <summary>
    /// Uses the shared open-time update when that service exists, and otherwise builds a new
    /// AtualizacaoGeral just for this screen.
    /// </summary>
    private static CockpitViewModel TelaDoCockpit(ContextoAbertura c)
        => new(Conexao(c), 10, HojeIso(), NavegarDe(c),
               c.Sp.GetService<AtualizacaoAoAbrir>()?.Geral ?? AtualizacaoGeral(c))
        { Preferencias = c.Sp.GetService<PreferenciasService>() };

    /// <summary>As etapas do «Atualizar tudo», na ordem em que rodam.</summary>
    public static AtualizacaoGeral AtualizacaoGeral(ContextoAbertura c)
    {
        // Each of these services is optional, and a null one is passed on unchanged to the steps
        // and to AtualizacaoGeral.
        var guarda = c.Sp.GetService<GuardaDeEscrita>();
        var trabalho = c.Sp.GetService<TrabalhoEmCurso>();
        var renovador = c.Sp.GetService<RenovadorDeLicenca>();
        // Shared between the Open Finance step, which writes progress into it, and that step's
        // Relato property, which exposes it.
        var relatoDoOf = new RelatoDaEtapa();

        // Returns a fresh screen on each call, so each step that uses it works on its own instance
        // with the write guard attached.
        AplicacoesViewModel AplicacoesComGuarda()
        {
            var vm = TelaDasAplicacoes(c);
            vm.Guarda = guarda;
            return vm;
        }

        // Steps run in list order, so moving an entry changes when its data is fetched relative to
        // the others.
        var etapas = new List<EtapaDaAtualizacao>
        {
            new EtapaDaAtualizacao("Open Finance (as novidades das contas vinculadas)", async ct =>
            {
                // Without a client the step reports no answer rather than throwing.
                if (c.Sp.GetService<IClienteDeOpenFinance>() is null)
                    return ResultadoDaEtapa.SemResposta("sem conexão com o servidor nesta sessão");
                var vm = TelaDoOpenFinance(c);
                // A license without Open Finance counts as done, not as no answer, so it does not
                // raise the no-answer count that AtualizarEDizer checks.
                if (!vm.PodeConectarOf)
                    return ResultadoDaEtapa.Feita("a licença não inclui o Open Finance — nada a buscar");
                // Set on the possibly cached screen, so the screen obeys the same guard as every
                // other step.
                vm.Guarda = guarda;
                // O progresso da tela vira o relato da etapa.
                vm.PropertyChanged += (_, e) =>
                {
                    // Only non-empty progress text reaches the step report.
                    if (e.PropertyName == "Progresso" && vm.Progresso is { Length: > 0 } progresso)
                        relatoDoOf.Dizer(progresso);
                };
                // Cancelling the step's token cancels the screen's import. The registration is
                // disposed after the await, so later cancellation of the token no longer touches
                // the screen.
                using (ct.Register(() => vm.CancelarImportacaoCommand.Execute(null)))
                {
                    await vm.AtualizarTudoAsync(true);
                    // Success is the opposite of the screen's own failure flag, and the screen's
                    // closing notice becomes the step message.
                    return new ResultadoDaEtapa(!vm.TrazerTudoFalhou, vm.AvisoDoFim);
                }
            }) { Relato = relatoDoOf },
            new EtapaDaAtualizacao("Cotações da carteira (B3, PTAX e índices)", async _ =>
            {
                // Built with the write guard, the renewer and the local quote sources. Foreign
                // prices are left to the next step.
                var vm = new CarteiraViewModel(Conexao(c), FonteDeCotacoes(), HojeIso(), HojeIso())
                {
                    Renovador = renovador,
                    Guarda = guarda,
                    FonteB3 = FonteDeCotacoesB3(),
                    FonteDosFechamentos = FonteDeCotacoesB3(),
                };
                var sincronizadas = await vm.AtualizarCotacoesAsync(HojeIso());
                // A sync error turns the step into no answer. Otherwise the count is worded by
                // Plural.De, and a null from it becomes an empty message.
                return vm.ErroSync is { } erro
                    ? ResultadoDaEtapa.SemResposta(erro)
                    : ResultadoDaEtapa.Feita(Plural.De(sincronizadas, "cotação sincronizada", "cotações sincronizadas") ?? "");
            }),
            new EtapaDaAtualizacao("Cotações dos EUA", async _ =>
            {
                var vm = new ExteriorViewModel(Conexao(c), HojeIso(), FonteDeCotacoes(),
                    FonteDeCotacoesEua(), AgoraIso(), PedidoDeCotacao())
                {
                    Selecao = c.Sp.GetService<SelecaoDePessoa>(),
                    Guarda = guarda,
                };
                var leitura = await vm.BuscarCotacoesEuaAsync();
                // A null reading means no fetch result came back, so success falls back to the
                // screen's last-fetch flag. Otherwise success means the reading carries no error.
                return new ResultadoDaEtapa(
                    leitura is null ? !vm.UltimaBuscaFalhou : leitura.Erro is null,
                    vm.ResultadoEua ?? "");
            }),
            new EtapaDaAtualizacao("Cotações das criptos", async _ =>
            {
                var vm = new CriptoListaViewModel(Conexao(c), FonteDeCotacoesCripto(), HojeIso(),
                    AgoraIso(), PedidoDeCotacao()) { Guarda = guarda };
                var leitura = await vm.BuscarCotacoesAsync();
                // Same success rule as the foreign quote step, using the crypto screen's flag and
                // message.
                return new ResultadoDaEtapa(
                    leitura is null ? !vm.UltimaBuscaFalhou : leitura.Erro is null,
                    vm.ResultadoCotacao ?? "");
            }),
            new EtapaDaAtualizacao("Cotas dos fundos", async _ =>
            {
                var vm = AplicacoesComGuarda();
                var leituras = await vm.AtualizarCotasAsync();
                // All is true for an empty sequence, so a run that produced no readings at all
                // counts as success.
                return new ResultadoDaEtapa(leituras.All(l => l.Erro is null), vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Taxas do CDI e da SELIC", async _ =>
            {
                var vm = AplicacoesComGuarda();
                var leituras = await vm.AtualizarTaxasAsync();
                // Same rule as the fund quotes: every rate reading must be free of errors, and
                // none at all counts as success.
                return new ResultadoDaEtapa(leituras.All(l => l.Erro is null), vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Títulos do Tesouro (a lista)", async _ =>
            {
                var vm = AplicacoesComGuarda();
                var leitura = await vm.AtualizarTitulosAsync();
                // With no reading, success depends only on whether a Treasury source is
                // configured.
                return new ResultadoDaEtapa(
                    leitura is null ? vm.TemFonteDeTesouro : leitura.Erro is null,
                    vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Preços dos títulos do Tesouro", async _ =>
            {
                var vm = AplicacoesComGuarda();
                var leituras = await vm.AtualizarPusAsync();
                // Same all-readings rule, applied to the Treasury bond prices.
                return new ResultadoDaEtapa(leituras.All(l => l.Erro is null), vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Catálogo de ativos", async _ =>
            {
                var vm = new AtivosViewModel(Conexao(c), AgoraIso(), FonteDeCatalogo(),
                    DestinoDePendencia()) { Guarda = guarda };
                await vm.AtualizarCatalogoAsync();
                // Success follows whether the last catalog refresh got an answer, not how many
                // items came back.
                return new ResultadoDaEtapa(vm.UltimaAtualizacaoRespondeu, vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Catálogo de fundos", async _ =>
            {
                var vm = AplicacoesComGuarda();
                var leitura = await vm.AtualizarCatalogoDeFundosAsync();
                // Zero items received counts as failure even when the request completed. Example:
                // an empty catalog reply gives a failed step with the screen's message.
                return new ResultadoDaEtapa(leitura.Recebidos > 0, vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Séries do IBGE (inflação e índices)", async _ =>
            {
                var vm = new InflacaoPessoalViewModel(Conexao(c), HojeIso(),
                    new AtualizadorDeSerieService(Conexao(c), FonteDeSerie()), AgoraIso())
                { Guarda = guarda };
                await vm.AtualizarSeriesAsync();
                // Same answer-based rule as the asset catalog.
                return new ResultadoDaEtapa(vm.UltimaAtualizacaoRespondeu, vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Avisos de proventos da CVM", async ct =>
            {
                // The notices feed and the values feed each get their own client with a twenty
                // second timeout and the step's token. An exception from either propagates out of
                // the step.
                var voz = await new AvisosDeProventoDoRobo(Conexao(c)).AtualizarAsync(
                    new HttpAvisosDeProventoFonte(ClienteHttp.Novo(TimeSpan.FromSeconds(20)),
                        EnderecoDaNuvem.Resolver().Url),
                    AgoraIso(), ct);
                var anunciados = new ProventosAnunciados(Conexao(c));
                var valores = await new HttpValoresDeProventoFonte(
                        ClienteHttp.Novo(TimeSpan.FromSeconds(20)), EnderecoDaNuvem.Resolver().Url)
                    .ObterAsync(ct);
                // The values are stored before commitments are created, so the commitments can use
                // the values just received.
                anunciados.Guardar(valores);
                var compromissos = anunciados.CriarCompromissos(HojeIso(), AgoraIso());
                // When it returns, the step is reported as done. The commitments text is appended
                // after a semicolon only when it is not empty.
                return ResultadoDaEtapa.Feita(compromissos.Length == 0 ? voz : voz + "; " + compromissos);
            }),
            new EtapaDaAtualizacao("Rótulos de classificação (B3 e debêntures)", async ct =>
                ResultadoDaEtapa.Feita(await new RotulosDoRobo(Conexao(c)).AtualizarAsync(
                    new HttpRotulosFonte(ClienteHttp.Novo(TimeSpan.FromSeconds(20)),
                        EnderecoDaNuvem.Resolver().Url),
                    AgoraIso(), ct))),
            new EtapaDaAtualizacao("Tabelas fiscais do servidor", async _ =>
            {
                // The key origin is dereferenced with the null-forgiving operator, so this step
                // relies on that service being registered.
                var vm = new TabelasFiscaisViewModel(
                    new ParametrosFiscaisService(c.Sp.GetService<OrigemDaChave>()!.Pem),
                    new HttpParametrosFonte(ClienteHttp.Novo(TimeSpan.FromSeconds(8)),
                        EnderecoDaNuvem.Resolver().Url));
                await vm.AtualizarDaNuvemCommand.ExecuteAsync(null);
                // Success means the server's version of the tables was read.
                return new ResultadoDaEtapa(vm.VersaoDoServidor is not null, vm.Resultado ?? "");
            }),
            new EtapaDaAtualizacao("Versão do BRABELIX", async ct =>
            {
                var vm = new UpdateViewModel(
                    new HttpVersaoFonte(ClienteHttp.Novo(TimeSpan.FromSeconds(5)),
                        EnderecoDaNuvem.Resolver().Url),
                    c.Sp.GetService<NuvemConfigService>(),
                    VersaoLocal());
                // The check runs on a worker thread. The token stops it only if it is cancelled
                // before the work starts.
                await Task.Run(() => vm.Verificar(), ct);
                // Three outcomes: the failure message, a notice naming the new version, or the
                // notice that the installed version is current.
                return new ResultadoDaEtapa(!vm.Falhou,
                    vm.Falhou
                        ? vm.MensagemFmt
                        : vm.HaNovidade
                            ? "há uma versão nova (" + vm.VersaoNova + ") — veja em Ajuda › Verificar atualização"
                            : "esta versão está em dia");
            }),
        };

        // The steps the user switched off are read from preferences, and the callback saves a new
        // list of names. Without preferences the list is null and the callback does nothing.
        var prefs = c.Sp.GetService<PreferenciasService>();
        return new AtualizacaoGeral(etapas, guarda, trabalho,
            prefs?.Atual.EtapasDesligadasDoAtualizarTudo,
            nomes => prefs?.Mutar(p => p.EtapasDesligadasDoAtualizarTudo = nomes.ToList()));
    }

    private static IndiqueEGanheViewModel TelaDaCampanhaDeIndicacao(ContextoAbertura c)
    {
        // Under the recording profile the referral client and the license token come from local
        // recorded values, instead of the server and the cloud config.
        IClienteIndiqueEGanhe cliente = PerfilDoProcesso.EmGravacao
            ? new IndiqueEGanheDaGravacao()
            : new HttpClienteIndiqueEGanhe(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);
        Func<string?> licenca = PerfilDoProcesso.EmGravacao
            ? () => "licenca-da-gravacao"
            : () => c.Sp.GetService<NuvemConfigService>()?.Atual.LicencaJwt;
        // ComCarga is called before the screen is returned, so loading starts as the route opens.
        return new IndiqueEGanheViewModel(cliente, licenca).ComCarga();
    }

    /// <summary>Roda a atualização geral e diz o fim dela no canal de avisos.</summary>
    internal static async Task AtualizarEDizer(AtualizacaoGeral geral, CanalAvisos? avisos)
    {
        // Awaits the whole run, then raises one notice: attention if any step got no answer,
        // information if there is a closing message, and nothing otherwise. Example: two steps
        // without an answer give an attention notice even when the rest succeeded.
        await geral.ExecutarAsync();
        if (geral.SemResposta > 0)
            avisos?.Atencao(geral.VozDoFim);
        else if (geral.VozDoFim.Length > 0)
            avisos?.Info(geral.VozDoFim);
    }

    /// <summary>
    /// Toma todos os arquivos deixados para a rota e os entrega à tela; a tela
    /// decide o que abre e o que vai para a fila.
    /// </summary>
    private static T ComArquivos<T>(T vm, string rota, System.Action<T, IReadOnlyList<string>> abrir)
    {
        // Takes every file left for this route, which is why each caller passes its own route
        // string. A different string would leave the files waiting under the real route.
        var arquivos = ArquivoParaImportar.TomarTodos(rota);
        if (arquivos is { Count: > 0 })
        {
            // Any exception while opening is swallowed, so the screen is returned in whatever
            // state the callback reached.
            try { abrir(vm, arquivos); }
            catch { /* o arquivo não abrir não derruba a tela: ela segue vazia */ }
        }
        return vm;
    }

    /// <summary>
    /// Single-file variant: it takes one path left for the route and applies the same rule that a
    /// failed open still returns the screen.
    /// </summary>
    private static T ComArquivo<T>(T vm, string rota, System.Action<T, string> abrir)
    {
        string? caminho;
        caminho = ArquivoParaImportar.Tomar(rota);
        if (caminho is not null)
        {
            // O arquivo não abrir não derruba a tela: ela volta vazia, como antes dele.
            try { abrir(vm, caminho); } catch { /* de propósito — a tela segue de pé */ }
        }
        return vm;
    }

    /// <summary>
    /// Shared by the list and calendar routes; only the mode string differs.
    /// </summary>
    private static AgendaViewModel TelaDaAgenda(ContextoAbertura c, string modo)
        => new(Conexao(c), HojeIso(), modo) { Navegar = NavegarDe(c) };

    /// <summary>
    /// Shared by the month, budget, summary and kakeibo routes; the tab string picks what opens.
    /// </summary>
    private static OMesViewModel TelaDoMes(ContextoAbertura c, string aba)
        => new(Conexao(c), HojeIso(), aba) { Navegar = NavegarDe(c) };

    /// <summary>
    /// Same construction as the inflation route. It is handed to the reports screen as a factory,
    /// so that screen builds it on demand.
    /// </summary>
    private static InflacaoPessoalViewModel TelaDaInflacao(ContextoAbertura c)
        => new(Conexao(c), HojeIso(),
               new AtualizadorDeSerieService(Conexao(c), FonteDeSerie()));

    /// <summary>As abas da renda fixa, com a aba onde o usuário está marcada.</summary>
    private static AbasDaRendaFixaViewModel AbasDaRendaFixa(
        ContextoAbertura c, string ativa)
        => new(ativa, NavegarDe(c));

    /// <summary>Navega para a rota e devolve o problema (ou null) para a tela
    /// mostrar onde precisa.</summary>
    private static Func<string, string?> NavegarDe(ContextoAbertura c) => rota =>
        c.Sp.GetService<Navegador>() is not { } nav
            ? "Esta tela não tem navegador."
            : nav.AbrirRota(rota) ? null
            : nav.AvaliarRota(rota).Motivo ?? "A tela não abriu.";

    /// <summary>
    /// Abre a tela natural de um item escolhido (pelo tipo e subtipo) e devolve o
    /// problema, ou null se abriu.
    /// </summary>
    private static Func<string, long, string?, string?, string?> AbrirSobreDe(ContextoAbertura c)
        => (tipo, id, rotulo, subtipo) =>
        {
            // The texts returned here are shown by the calling screen, and null means the route
            // opened.
            if (c.Sp.GetService<Navegador>() is not { } nav)
                return "Esta tela não tem navegador.";
            // Throws ArgumentException for a selection type that has no natural route, and that
            // exception leaves the lambda.
            var rota = RotaSobre(tipo, subtipo);
            var item = new ItemSelecionado(tipo, id, rotulo);
            // On failure, the destination's own evaluation against the session gives the reason.
            // SessaoBanco is required there, and a missing reason falls back to a generic text.
            return nav.Abrir(rota, item)
                ? null
                : Achar(rota)?.Avaliar(c.Sp.GetRequiredService<SessaoBanco>(), item).Motivo
                  ?? "A tela não abriu.";
        };

    /// <summary>
    /// A conexão SÓ de dentro de uma fábrica de tela: o Navegador já barra a
    /// montagem com a base fechada — chegar aqui sem sessão é bug de fiação.
    /// </summary>
    private static SqliteConnection Conexao(ContextoAbertura c)
        => c.Sp.GetService<SessaoBanco>()?.Conexao
           ?? throw new InvalidOperationException(
               "Fábrica chamada sem base aberta — o Navegador deveria ter barrado antes.");

    /// <summary>
    /// A porta de entrada: abrir, criar e escolher a base.
    /// </summary>
    /// <param name="intencao">O que a porta deve fazer ao abrir.</param>
    private static ViewModelBase PortaDeEntrada(ContextoAbertura c,
        IntencaoDeEntrada intencao = IntencaoDeEntrada.Nenhuma)
        => new BaseDeDadosViewModel(
                c.Sp.GetRequiredService<SessaoBanco>(),
                c.Sp.GetRequiredService<PreferenciasService>(),
                c.Sp.GetRequiredService<MigracaoAoAbrir>(),
                EsquemaDoApp,
                c.Sp.GetRequiredService<CanalAvisos>(),
                intencao)
        {
            // Abrir a base manda para a rota pedida (o cockpit).
            PedidoDeRota = rota => c.Sp.GetService<Navegador>()?.Abrir(rota),
        }.ComOPadrao(c.Sp.GetService<PadraoDaBase>());

    /// <summary>«Backup agora»: grava na pasta de backup e diz o caminho na faixa.</summary>
    private static ResultadoDaAcao FazerBackup(ContextoAbertura c)
        => FazerBackupAgora(c.Sp).Item1;

    /// <summary>Grava a escolha do tema nas preferências e aplica.</summary>
    private static ResultadoDaAcao TrocarTema(ContextoAbertura c, string escolha)
    {
        // Without the preferences service the theme is applied but not saved, and the message uses
        // the lowercase label.
        var prefs = c.Sp.GetService<PreferenciasService>();
        if (prefs is null)
        {
            TemaDaCasa.Aplicar(escolha);
            return ResultadoDaAcao.Feito("Tema: " + TemaDaCasa.Rotulo(escolha).ToLowerInvariant() + ".");
        }
        // When saving fails the theme is not applied, so the screen stays matched to what is
        // stored.
        if (!prefs.Mutar(p => p.Tema = escolha))
            return ResultadoDaAcao.NaoFez(
                "Não consegui gravar a preferência do tema (o disco recusou); o tema ficou como estava.");
        TemaDaCasa.Aplicar(escolha);
        // The system choice gets its own wording, while the other choices use the lowercase label.
        return ResultadoDaAcao.Feito(escolha == "sistema"
            ? "Tema: o BRABELIX segue o do Windows."
            : "Tema: " + TemaDaCasa.Rotulo(escolha).ToLowerInvariant() + ".");
    }

    /// <remarks>
    /// Devolve o caminho gravado além do resultado: a tela de restauração precisa
    /// conferir o próprio backup. Nos demais pedidos só o resultado interessa.
    /// </remarks>
    public static (ResultadoDaAcao, string?) FazerBackupAgora(IServiceProvider sp)
    {
        // The cast relies on the session service being registered.
        var sessao = (SessaoBanco)sp.GetService(typeof(SessaoBanco))!;
        // A connection and a path are both needed: the path names the copy and the connection is
        // what gets copied.
        if (sessao.Conexao is null || sessao.CaminhoAtual is null)
            return (ResultadoDaAcao.NaoFez(
                    "Nenhuma base está aberta: abra a base para fazer o backup dela."), null);

        var avisos = sp.GetService<CanalAvisos>();
        var caminho = sessao.CaminhoAtual;
        var alvoBackup = sp.GetService<BackupAutomaticoService>();
        // Uses the automatic backup's folder for this base when that service exists, and otherwise
        // the folder of the base file itself.
        var pasta = alvoBackup?.PastaDe(caminho)
                    ?? Path.GetDirectoryName(caminho)!;
        // The name is the base name, an underscore, the local time stamp and .db3. For example,
        // financas.db3 becomes financas_ plus yyyyMMdd_HHmmss plus .db3. Invariant culture keeps
        // the digits and layout independent of the user's locale. Two backups in the same second
        // get the same name.
        var nome = Path.GetFileNameWithoutExtension(caminho) + "_"
                   + PerfilDoProcesso.Relogio().Agora.ToLocalTime()
                       .ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".db3";
        var destino = Path.Combine(pasta, nome);
        try
        {
            // Checked before copying, so a folder that cannot be written to returns its reason
            // without anything being created.
            if (!BackupService.PastaGravavel(pasta, out var recusa))
                return (ResultadoDaAcao.NaoFez(recusa), null);
            var svc = new BackupService();
            svc.BackupNow(sessao.Conexao, destino);
        }
        // SQLITE_CORRUPT/NOTADB: a base tem dano; as cópias antigas ficam.
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            // SQLite codes 11 and 26 mark a corrupt file or a file that is not a database. The
            // copy is refused and earlier copies stay where they are.
            return (ResultadoDaAcao.NaoFez(
                $"O backup NÃO foi feito: a base tem um dano no arquivo e a cópia foi recusada "
                + $"(código {ex.SqliteErrorCode}). As cópias antigas foram mantidas; restaure a "
                + $"mais recente em Arquivo › Restaurar backup."), null);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 13)
        {
            // Code 13 is SQLite's disk full error. Nothing is returned as a path.
            return (ResultadoDaAcao.NaoFez(
                "O backup NÃO foi feito: o disco está cheio. "
                + "Libere espaço ou escolha outra pasta de backup e tente de novo."), null);
        }
        catch (Exception ex)
        {
            // Any other failure still returns a result, with the exception type and message and no
            // path.
            return (ResultadoDaAcao.NaoFez($"O backup NÃO foi feito ({ex.GetType().Name}): {ex.Message}"), null);
        }

        // Reached only after the copy succeeded, so the automatic backup service hears only of
        // copies that exist.
        alvoBackup?.BackupDeuCerto();

        // A data do último backup fica na própria base.
        try
        {
            if (sessao.Conexao is not null)
            {
                var contador = new ContadorBackupRepository(sessao.Conexao);
                // The stored time is UTC in round-trip format. A failure here only raises a
                // warning, because the copy already exists.
                contador.Atualizar(0, PerfilDoProcesso.Relogio().Agora.UtcDateTime.ToString("O"));
            }
        }
        catch (Exception ex)
        {
            avisos?.Atencao(
                "A cópia foi gravada, mas a data do último backup não foi salva ("
                + ex.GetType().Name + "): o BRABELIX pode continuar pedindo um backup novo.");
        }

        try
        {
            var prefs = sp.GetService<PreferenciasService>();
            // Packing the configuration and rotating old copies both need preferences and the
            // automatic backup service. Without either of them, only the .db3 is written.
            if (prefs is not null && alvoBackup is not null)
            {
                new BackupBundleService().EmpacotarConfig(destino, prefs.Arquivo, alvoBackup.CaminhoNuvem());
                // Rotation gets the folder, the base path, the maximum number of copies from
                // preferences and the bases that preferences remember.
                BackupAutomaticoService.RotacionarCopias(pasta, caminho,
                    prefs.Atual.BackupMaxCopias, BackupAutomaticoService.BasesLembradas(prefs.Atual));
            }
        }
        catch
        {
            // A config NÃO acompanhou, mas o .db3 do backup acima está íntegro.
            avisos?.Atencao(
                "A config NÃO acompanhou esta cópia (o .db3 do backup está íntegro).");
        }

        // Success gives the path both inside the message and as the second item of the tuple.
        return (ResultadoDaAcao.Feito("Backup gravado em «" + destino + "»."), destino);
    }

    /// <summary>
    /// Public entry points, so code outside this class gets the same cloud quote source and quote
    /// request the screens use.
    /// </summary>
    public static ISnapshotFonte FonteDeCotacoesDaNuvem() => FonteDeCotacoes();

    public static IPedidoDeCotacao PedidoDeCotacaoDaNuvem() => PedidoDeCotacao();

    /// <summary>
    /// Each source helper builds a new HTTP client and resolves the server address at call time, so
    /// screens never share a source instance.
    /// </summary>
    private static ISnapshotFonte FonteDeCotacoes()
        => new HttpSnapshotFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static ICotacaoB3Fonte FonteDeCotacoesB3()
        => new HttpCotacaoB3Fonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    /// <summary>O catálogo de ativos.</summary>
    private static ICatalogoFonte FonteDeCatalogo()
        => new HttpCatalogoFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    /// <summary>O catálogo de fundos — a mesma fonte, por outro contrato.</summary>
    private static ICatalogoFundosFonte FonteDeCatalogoDeFundos()
        => new HttpCatalogoFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static ICotaFundoFonte FonteDeCotasDeFundo()
        => new HttpCotaFundoFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static ITaxasDiariasFonte FonteDeTaxasDiarias()
        => new HttpTaxasDiariasFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static ITesouroFonte FonteDeTesouro()
        => new HttpTesouroFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    /// <summary>
    /// The foreign and crypto sources are returned through the same quote contract as the local
    /// one, so screens can take them where a local source is expected.
    /// </summary>
    private static ICotacaoB3Fonte FonteDeCotacoesEua()
        => new HttpCotacaoEuaFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static ICotacaoB3Fonte FonteDeCotacoesCripto()
        => new HttpCotacaoCriptoFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static IPedidoDeCotacao PedidoDeCotacao()
        => new HttpPedidoDeCotacao(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static ISerieFonte FonteDeSerie()
        => new HttpSerieFonte(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    private static IPendenciaDestino DestinoDePendencia()
        => new HttpPendenciaDestino(ClienteHttp.Novo(), EnderecoDaNuvem.Resolver().Url);

    /// <summary>A data local de hoje.</summary>
    private static DateTime Hoje()
        => PerfilDoProcesso.Relogio().Agora.LocalDateTime.Date;

    /// <summary>
    /// Local date as yyyy-MM-dd with invariant culture. Fixed-width text like this sorts correctly
    /// with an ordinal comparison, which InicioDoHistorico relies on.
    /// </summary>
    private static string HojeIso() => Hoje().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null or empty build number falls back to a fixed text, so reports and update checks always
    /// get a string.
    /// </summary>
    internal static string VersaoLocal() =>
        CarimboDaBuild.NumeroDaVersao is { Length: > 0 } lida ? lida : "(desconhecida)";

    /// <summary>
    /// Year and month come from the same local date as HojeIso, not from UTC.
    /// </summary>
    private static int AnoCorrente() => Hoje().Year;

    private static int MesCorrente() => Hoje().Month;

    /// <summary>
    /// Built from the local year: year Y gives Y-01-01.
    /// </summary>
    private static string PrimeiroDiaDoAno() => $"{Hoje().Year}-01-01";

    /// <summary>
    /// De quando o extrato começa de verdade: o primeiro lançamento da conta, se
    /// for anterior ao primeiro dia do ano; sem lançamento, o primeiro dia do ano.
    /// </summary>
    public static string InicioDoHistorico(SqliteConnection conn, long contaId)
    {
        // Ordinal comparison works because both strings are yyyy-MM-dd. A first entry from an
        // earlier year comes before the year's first day and becomes the start. A first entry
        // later in the current year, or no entry at all, leaves the start at the first day of the
        // year.
        var primeira = new LancamentoRepository(conn).PrimeiraData(contaId);
        var hojePadrao = PrimeiroDiaDoAno();
        return primeira is not null && string.CompareOrdinal(primeira, hojePadrao) < 0
            ? primeira : hojePadrao;
    }

    /// <summary>
    /// Used with InicioDoHistorico as the end of the statement range, so the statement opens
    /// covering the rest of the current year.
    /// </summary>
    private static string UltimoDiaDoAno() => $"{Hoje().Year}-12-31";

    /// <summary>
    /// The current instant in UTC, in round-trip format, unlike the local dates above; it is used
    /// for timestamps passed to screens and update steps.
    /// </summary>
    private static string AgoraIso()
        => PerfilDoProcesso.Relogio().Agora.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// O destino natural da seleção compartilhada: um cadastro escolhido manda na
    /// tela que o opera pelo mesmo tipo. Tipo desconhecido não tem destino.
    /// </summary>
    public static string RotaSobre(string tipoDeSelecao, string? subtipo = null) => tipoDeSelecao switch
    {
        // O subtipo separa o cartão de crédito da conta comum.
        "conta" when subtipo == "cartao" => "tela.cartao",
        "conta" => "tela.extrato",
        "grupo" => "tela.contas",
        "ativo" => "tela.operacoes",
        "bem" => "tela.bens",
        "contrato" => "tela.financiamento",
        _ => throw new ArgumentException(
            "Nenhum destino natural para a seleção «" + tipoDeSelecao + "».",
            nameof(tipoDeSelecao)),
    };

    /// <summary>O destino de uma rota, pelo catálogo vivo.</summary>
    public static Destino? Achar(string rota)
        => Destinos.FirstOrDefault(d => d.Rota == rota);

    /// <summary>Qual viewmodel uma rota abre — pelo catálogo vivo.</summary>
    public static Type? TipoDaTela(string rota)
        => Achar(rota)?.Tela;
}
