using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O código do ativo, pela vida dele: cadastrar, corrigir, inativar, mover a movimentação
/// de um código para o outro, converter a classe e excluir passam pelo
/// <c>AtivoRepository</c>, atrás da trava de escrita. Correção e exclusão não são a mesma
/// coisa: sem movimentação, o ativo se corrige ou se exclui; com movimentação, ela é movida
/// para o ativo certo antes. Mudança que alcança apurações gravadas as recalcula e diz o que
/// mudou no imposto.
/// <para>
/// A busca usa o catálogo local de ativos (<c>CatalogoAtivoService</c>): digita-se o nome da
/// empresa ou o código e o sistema completa, com a classe e o setor do catálogo. A rede entra
/// só na atualização do catálogo e no envio das pendências.
/// </para>
/// </summary>
public sealed class AtivosViewModel : ViewModelBase
{
    private readonly AtivoRepository _ativos;
    private readonly CatalogoAtivoService _catalogo;
    private readonly PendenciaCatalogoService _pendencias;
    private readonly BRABELIX.Data.Services.SincronizacaoService _sinc;
    /// <summary>
    /// Atualiza o catálogo que veio de fábrica. <c>null</c> quando não há fonte — e aí a
    /// atualização devolve que não há de onde atualizar, sem tocar a rede.
    /// </summary>
    private readonly BRABELIX.App.Services.AtualizadorDeCatalogoService? _atualizador;
    private readonly string _agoraIso;
    private readonly SqliteConnection _conn;

    public AtivosViewModel(SqliteConnection conn, string? agoraIso = null,
                           BRABELIX.App.Services.ICatalogoFonte? fonte = null,
                           BRABELIX.App.Services.IPendenciaDestino? destino = null)
    {
        _conn = conn;
        // PodeAgirNoSelecionado depends on PodeEscreverAgora, which is raised by the base class,
        // so its change is forwarded here.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
                OnPropertyChanged(nameof(PodeAgirNoSelecionado));
        };
        _ativos = new AtivoRepository(conn);
        _catalogo = new CatalogoAtivoService(conn);
        _pendencias = new PendenciaCatalogoService(conn);
        _sinc = new BRABELIX.Data.Services.SincronizacaoService(conn);
        _atualizador = fonte is null ? null : new BRABELIX.App.Services.AtualizadorDeCatalogoService(
            conn, fonte, destino, null);
        // A fixed time can be injected; without one the UTC round-trip format is used, whose first
        // ten characters are the ISO date used throughout.
        _agoraIso = agoraIso ?? DateTime.UtcNow.ToString("O");

        CriarCommand = new RelayCommand(() => Criar());
        UsarSugestaoCommand = new RelayCommand(UsarSugestao);
        AceitarPendenciaCommand = new RelayCommand(() => ResponderPendencia(true));
        RecusarPendenciaCommand = new RelayCommand(() => ResponderPendencia(false));
        AtualizarCatalogoCommand = new RelayCommand(async () =>
        {
            // Guards against a second refresh while one is in progress; the flag is cleared in
            // finally even when the refresh throws.
            if (Atualizando) return;        // sem segundo pedido no caminho
            Atualizando = true;
            try { await AtualizarCatalogoAsync(); }
            finally { Atualizando = false; }
        });

        Recarregar();
    }

    public ObservableCollection<AtivoLinha> Ativos { get; } = new();
    public ObservableCollection<SugestaoAtivo> Sugestoes { get; } = new();
    public IReadOnlyList<string> Classes { get; } = new[] { "acao", "fii", "etf", "bdr" };

    public bool Vazio => Ativos.Count == 0;

    public string MensagemVazio =>
        "Nenhum ativo cadastrado. Digite o código ou o nome da empresa acima — o catálogo é local.";

    // ------------------------------------------------------------------
    // BUSCA NO CATÁLOGO: nome OU código → o sistema completa, com a classe e o setor.
    // ------------------------------------------------------------------

    /// <summary>Quantos ativos o catálogo traz hoje.</summary>
    public int TamanhoDoCatalogo => _catalogo.Tamanho();

    public string CarimboCatalogo =>
        $"Catálogo local: {TamanhoDoCatalogo} ativos (CVM · sem consulta à rede)";

    /// <summary>Última sincronização do catálogo: a data do bloco trazido e quando foi trazido.</summary>
    public string CarimboSincronizacaoCatalogo
    {
        get
        {
            var marca = _sinc.Todas().FirstOrDefault(s => s.Serie == BRABELIX.Data.Services.FusaoCatalogoAtivosService.Catalogo.Serie);
            return marca is null
                ? "O catálogo de ativos ainda é o que veio com o BRABELIX — ele nunca foi atualizado por aqui (as cotações e índices do rodapé sincronizam à parte). Clique em «Atualizar catálogo» para buscar o que a CVM publicou desde então."
                : $"Última sincronização: bloco de {DataDoDominio.ParaTela(marca.DataValor)}, trazido em {BRABELIX.App.Services.CarimboLocal.DataHora(marca.ExtraidoEm)}.";
        }
    }

    public string Termo
    {
        get => _termo;
        set
        {
            // SetProperty returns false when the value did not change, so the search and the reset
            // below only run on real edits.
            if (!SetProperty(ref _termo, value)) return;
            // A palavra mudou depois de uma escolha da lista: a escolha deixa de valer.
            if (_tickerDaSugestao is not null && !string.Equals(value?.Trim(), _tickerDaSugestao, StringComparison.OrdinalIgnoreCase))
            {
                _tickerDaSugestao = null;
                Classe = null;
            }
            Buscar();
        }
    }
    private string _termo = "";
    private string? _tickerDaSugestao;

    public SugestaoAtivo? SugestaoSelecionada
    {
        get => _sugestaoSelecionada;
        set => SetProperty(ref _sugestaoSelecionada, value);
    }
    private SugestaoAtivo? _sugestaoSelecionada;

    public bool TemSugestoes => Sugestoes.Count > 0;

    /// <summary>
    /// Código bem formado que o catálogo não conhece — pode ser erro de digitação, pode ser
    /// ativo que o catálogo não cobre.
    /// </summary>
    public bool ForaDoCatalogo =>
        Termo.Trim().Length >= 4 && Sugestoes.Count == 0 && _catalogo.Obter(Termo) is null;

    public string AvisoForaDoCatalogo =>
        $"«{Termo.Trim().ToUpperInvariant()}» não está no catálogo local (companhias abertas brasileiras — exterior, FII e ETF não estão nele). Você pode cadastrar mesmo assim: escolha a classe e confirme.";

    /// <summary>A busca (<c>CatalogoAtivoService.Buscar</c>). Chamada a cada toque no termo —
    /// local, sem rede, barata.</summary>
    public void Buscar()
    {
        Sugestoes.Clear();
        foreach (var c in _catalogo.Buscar(Termo, 20))
            Sugestoes.Add(new SugestaoAtivo(c));
        OnPropertyChanged(nameof(TemSugestoes));
        OnPropertyChanged(nameof(ForaDoCatalogo));
        OnPropertyChanged(nameof(AvisoForaDoCatalogo));
    }

    public string? Classe
    {
        get => _classe;
        set => SetProperty(ref _classe, value);
    }
    private string? _classe;

    /// <summary>
    /// O que o catálogo traz do ticker; fora do catálogo, vale a classe escolhida na tela.
    /// </summary>
    private (BRABELIX.Data.Services.AtivoDoCatalogo? Cadastro, string? Classe, string? Nome)
        PeloCatalogo(string ticker)
    {
        var cadastro = _catalogo.Obter(ticker);
        // Catalogue class and name win; the class typed on screen is used only when the catalogue
        // does not know the ticker.
        return (cadastro, cadastro?.Classe ?? Classe, cadastro?.Nome);
    }

    public string? Resultado
    {
        get => _resultado;
        private set => SetProperty(ref _resultado, value);
    }
    private string? _resultado;

    public RelayCommand CriarCommand { get; }
    public RelayCommand UsarSugestaoCommand { get; }

    /// <summary>
    /// Escolher da lista é decidir: o código e a classe vêm do catálogo.
    /// </summary>
    private void UsarSugestao()
    {
        if (SugestaoSelecionada is null) return;
        Classe = SugestaoSelecionada.Classe;
        // The field is written directly instead of through Termo so that the setter does not run a
        // new search or clear the class just taken from the suggestion.
        _termo = SugestaoSelecionada.Ticker;
        _tickerDaSugestao = SugestaoSelecionada.Ticker;
        OnPropertyChanged(nameof(Termo));
        OnPropertyChanged(nameof(ForaDoCatalogo));
    }

    /// <summary>
    /// Cadastra o ativo com o código, a classe e o nome que o catálogo traz
    /// (<see cref="PeloCatalogo"/>). Código duplicado e código fora da forma do código de
    /// ativo são reportados nominalmente.
    /// </summary>
    public Ativo? Criar()
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { Resultado = ex.Message; return null; }
        var ticker = Termo.Trim().ToUpperInvariant();
        if (ticker.Length == 0) { Resultado = "Digite o código do ativo."; return null; }

        if (_ativos.PorTicker(ticker) is not null)
        { Resultado = $"«{ticker}» já está cadastrado."; return null; }

        // Um código de ativo no Brasil é letras e números, sem espaço. Dinheiro, CNPJ,
        // frase ou a sentença completa digitados aqui cadastram lixo.
        if (!Regex.IsMatch(ticker, @"^[A-Z0-9.]{1,15}$"))
        {
            Resultado = $"«{ticker}» não é o código de um ativo. Use letras e números, sem espaço, como ITUB4 ou PETR4.";
            return null;
        }

        var (cadastro, classe, nome) = PeloCatalogo(ticker);
        if (string.IsNullOrWhiteSpace(classe))
        {
            Resultado =
                $"Escolha a classe de «{ticker}» antes de cadastrar. Ela não é rótulo: é ela que decide o imposto — só AÇÃO goza da " +
                $"isenção de R$ 20.000 por mês; FII, ETF e BDR não gozam. O BRABELIX conhece: " +
                $"{string.Join(", ", Classes)}.";
            return null;
        }

        try
        {
            var criado = _ativos.Inserir(Ativo.Novo(ticker, classe, "BRL", nome));
            Resultado = cadastro is null
                ? $"«{ticker}» cadastrado à mão (fora do catálogo), classe «{RotulosDoRobo.Dito(classe)}»."
                : $"«{ticker}» cadastrado do catálogo: {nome} · {cadastro.SetorOuTraco}.";
            // Asked only after a successful insert, for the ticker just registered.
            Perguntar(ticker);
            Termo = "";
            Recarregar();
            return criado;
        }
        catch (SqliteException ex)
        {
            // A CHECK constraint failure is read as an unknown class, since the class is the value
            // checked at insert; other database errors are shown as they come.
            Resultado = ex.Message.Contains("CHECK constraint failed")
                ? $"Classe «{classe}» não existe. O BRABELIX conhece: {string.Join(", ", Classes)}."
                : $"Não foi possível cadastrar: {ex.Message}";
            return null;
        }
    }

    // ------------------------------------------------------------------
    // ATUALIZAÇÃO DO CATÁLOGO que veio de fábrica.
    // ------------------------------------------------------------------

    private bool _atualizando;
    public bool Atualizando
    {
        get => _atualizando;
        private set => SetProperty(ref _atualizando, value);
    }

    public RelayCommand AtualizarCatalogoCommand { get; }

    /// <summary>Se a última atualização recebeu alguma coisa da fonte.</summary>
    public bool UltimaAtualizacaoRespondeu { get; private set; }

    /// <summary>
    /// Traz o que a fonte publicou desde então e diz o que veio — ou que não veio, sem
    /// cerimônia: o catálogo que o cliente já tem continua inteiro. Depois envia as
    /// pendências registradas.
    /// </summary>
    public async Task<BRABELIX.Data.Services.LaudoDaFusao> AtualizarCatalogoAsync()
    {
        UltimaAtualizacaoRespondeu = false;
        if (_atualizador is null)
        {
            Resultado =
                "O endereço do serviço não está configurado no BRABELIX, então não há de onde baixar o catálogo. O que está na base continua valendo.";
            return BRABELIX.Data.Services.LaudoDaFusao.Nada(BRABELIX.Data.Services.FusaoCatalogoAtivosService.Catalogo.Nome, "—");
        }
        var laudo = await _atualizador.AtualizarAtivosAsync(_agoraIso);
        // Zero received items is treated as no answer from the source, and the message says the
        // catalogue stayed whole.
        UltimaAtualizacaoRespondeu = laudo.Recebidos > 0;
        Resultado = laudo.Recebidos == 0
            ? "Não foi possível falar com o robô agora. Nada mudou: o catálogo que você já tinha continua inteiro, e nenhum ativo foi retirado."
            : $"Catálogo atualizado do bloco de {DataDoDominio.ParaTela(laudo.Data)}: {Plural.De(laudo.Novos, "novo", "novos")}, {Plural.De(laudo.Atualizados, "conferido", "conferidos")}, {laudo.Marcados} que a fonte parou de publicar " +
            $"(marcados, não apagados){(laudo.Ressuscitados > 0 ? $", {laudo.Ressuscitados} de volta" : "")}.";

        // Pending items are sent after the merge, on every run that reaches the updater, even when
        // nothing was received.
        await _atualizador.EnviarPendenciasAsync(_agoraIso);

        Recarregar();
        Buscar();
        return laudo;
    }

    // ------------------------------------------------------------------
    // PENDÊNCIA DO CATÁLOGO: pergunta na tela, registra.
    // ------------------------------------------------------------------

    private AvisoDePendencia? _pendencia;
    public AvisoDePendencia? Pendencia
    {
        get => _pendencia;
        private set
        {
            if (!SetProperty(ref _pendencia, value)) return;
            OnPropertyChanged(nameof(TemPendencia));
            OnPropertyChanged(nameof(TextoDaPendencia));
            OnPropertyChanged(nameof(EnvioDaPendencia));
        }
    }

    public bool TemPendencia => Pendencia is not null;
    public string TextoDaPendencia => Pendencia?.Pergunta ?? "";
    public string EnvioDaPendencia => Pendencia?.Envio ?? "";

    public RelayCommand AceitarPendenciaCommand { get; }
    public RelayCommand RecusarPendenciaCommand { get; }

    /// <summary>
    /// Olha a fila local para o ticker recém-cadastrado e acende a pergunta — só para o ticker
    /// que acabou de ser digitado ou escolhido da lista.
    /// </summary>
    private void Perguntar(string ticker)
        => Pendencia = _pendencias.Avaliar(BRABELIX.Data.Services.FusaoCatalogoAtivosService.Catalogo, ticker);

    /// <summary>Registra a resposta à pendência: aceitar põe o código na fila de envio; recusar não envia nada.</summary>
    public void ResponderPendencia(bool sim)
    {
        var pendencia = Pendencia;
        if (pendencia is null) return;
        // The pendency is captured in a local so the answer is recorded for the one shown, then
        // the question is cleared.
        _pendencias.Registrar(pendencia.Catalogo, pendencia.Codigo, sim, _agoraIso);
        Resultado = sim
            ? $"«{pendencia.Codigo}» entrou na fila de pendências — só o código vai, na próxima conversa com o robô."
            : $"«{pendencia.Codigo}» continua cadastrado e nada saiu da sua máquina. A cotação automática não vai funcionar para ele enquanto não estiver no catálogo.";
        Pendencia = null;
    }

    public void Recarregar()
    {
        // The selection is remembered by Id because the rows are rebuilt; if the asset is gone or
        // filtered out, the selection becomes null.
        var selecionadoId = Selecionado?.A.Id;
        Ativos.Clear();
        foreach (var a in _ativos.Listar())
        {
            var cadastro = _catalogo.Obter(a.Ticker);
            // An empty filter shows every asset; otherwise only tickers in the set, compared
            // ordinally, so case must match.
            if (_filtro.Count <= 0 || _filtro.Contains(a.Ticker))
                Ativos.Add(new AtivoLinha(a, cadastro is not null, cadastro?.Setor, cadastro?.Nome, cadastro?.Cnpj));
        }
        if (selecionadoId is { } id)
            Selecionado = Ativos.FirstOrDefault(x => x.A.Id == id);

        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(CarimboCatalogo));
        OnPropertyChanged(nameof(CarimboSincronizacaoCatalogo));
        OnPropertyChanged(nameof(TemFiltro));
        OnPropertyChanged(nameof(FiltroTxt));
    }

    // ------------------------------------------------------------------
    // FILTRO POR ATIVO: a lista filtrada aos tickers de um item do Espelho.
    // ------------------------------------------------------------------

    private HashSet<string> _filtro = new(StringComparer.Ordinal);

    /// <summary>Há filtro agora?</summary>
    public bool TemFiltro => _filtro.Count > 0;

    /// <summary>
    /// Texto do filtro: quais ativos estão à mostra e onde achar o CNPJ.
    /// </summary>
    public string FiltroTxt => _filtro.Count == 0 ? ""
        : $"Mostrando só {(_filtro.Count == 1 ? "o ativo" : "os ativos")} do Espelho sem CNPJ no catálogo: {string.Join(", ", _filtro.OrderBy(x => x, StringComparer.Ordinal))}. " +
          $"O CNPJ está no informe do administrador do fundo.";

    /// <summary>
    /// Abre a tela filtrada pelos tickers de um item do Espelho. Sem tickers, a lista fica inteira.
    /// </summary>
    public AtivosViewModel AbrirSobre(BRABELIX.App.Services.ItemSelecionado sobre)
    {
        var codigos = BRABELIX.App.Services.RotaDeAtivosFiltrados.Tickers(sobre);
        // With no tickers the previous filter is kept and the list is not reloaded.
        if (codigos.Count == 0) return this;
        _filtro = new HashSet<string>(codigos, StringComparer.Ordinal);
        Recarregar();
        return this;
    }

    /// <summary>Volta a lista inteira.</summary>
    public RelayCommand MostrarTodosOsAtivosCommand => _cmdMostrarTodos ?? (_cmdMostrarTodos = new(() =>
    {
        _filtro.Clear();
        Recarregar();
    }));
    private RelayCommand? _cmdMostrarTodos;

    // ------------------------------------------------------------------
    // SELEÇÃO.
    // ------------------------------------------------------------------

    /// <summary>A linha selecionada — editar olha para este ativo.</summary>
    public AtivoLinha? Selecionado
    {
        get => _selecionado;
        set
        {
            if (!SetProperty(ref _selecionado, value)) return;
            OnPropertyChanged(nameof(RotuloInativar));
            OnPropertyChanged(nameof(TemSelecionado));
            OnPropertyChanged(nameof(PodeAgirNoSelecionado));
            OnPropertyChanged(nameof(ConversoesTxt));
            OnPropertyChanged(nameof(TemConversoes));
            // A confirmação anterior valia para o ativo anterior.
            _confirmarMudanca = null;
            DestinoDaMudanca = null;
            OnPropertyChanged(nameof(DestinosDaMudanca));
        }
    }
    private AtivoLinha? _selecionado;

    public bool TemSelecionado => Selecionado is not null;
    /// <summary>Os botões de agir no selecionado: há selecionado e a escrita está liberada.</summary>
    public bool PodeAgirNoSelecionado => TemSelecionado && PodeEscreverAgora;

    /// <summary>
    /// O rótulo do botão de inativar: reativar quando o selecionado já está inativo.
    /// </summary>
    public string RotuloInativar =>
        Selecionado?.A is { Ativo_: false } ? "Reativar o ativo" : "Inativar o ativo";

    public bool EmEdicao
    {
        get => _emEdicao;
        private set
        {
            if (SetProperty(ref _emEdicao, value))
                OnPropertyChanged(nameof(NaoEmEdicao));
        }
    }
    private bool _emEdicao;

    public bool NaoEmEdicao => !EmEdicao;

    // ------------------------------------------------------------------
    // EDIÇÃO: só de ativo sem movimentação.
    // ------------------------------------------------------------------

    private long? _editandoId;

    public string CnpjDoEditado
    {
        get
        {
            if (_editandoId is not { } id) return "";
            var editado = Ativos.FirstOrDefault(x => x.A.Id == id);
            return editado is null ? "" : editado.CnpjFmt;
        }
    }

    /// <summary>A movimentação ligada ao ativo, por extenso («3 operações, 1 provento»).</summary>
    private static string Lista(IReadOnlyList<(string, long)> amarras) =>
        string.Join(", ", amarras.Select(a =>
        {
            var formas = a.Item1.Split('|');
            // A label like "operação|operações" is split into singular and plural; any other label
            // is shown after the count as is.
            if (formas.Length != 2) return $"{a.Item2} {a.Item1}";
            return Plural.De(a.Item2, formas[0], formas[1]);
        }));

    /// <summary>Começa a corrigir o selecionado — devolve o código e a classe aos campos de cima.</summary>
    public RelayCommand EditarCommand => _cmdEditar ??= new(() =>
    {
        if (Selecionado is null) { Resultado = "Escolha um ativo na lista."; return; }
        var a = Selecionado.A;

        var amarras = _ativos.Amarras(a.Id);
        // Code and class are only editable without movement: the class sets the tax on sales and
        // the code links the portfolio quotes.
        if (amarras.Count > 0)
        {
            Resultado =
                $"«{a.Ticker}» não pode ser corrigido aqui: existe movimentação ligada a ele ({Lista(amarras)}). " +
                $"A classe decide o imposto das vendas dele e o código liga as cotações da carteira. Nada foi alterado.";
            return;
        }

        _editandoId = a.Id;
        Classe = a.Classe;
        // Written directly to skip the Termo setter: no search runs and the class just loaded is
        // not cleared.
        _termo = a.Ticker;
        OnPropertyChanged(nameof(Termo));
        EmEdicao = true;
        OnPropertyChanged(nameof(CnpjDoEditado));
        Resultado =
            $"Editando «{a.Ticker}». Corrija o código ou a classe e clique em «Gravar a edição». Ele não tem operação nem provento: nenhuma apuração muda.";
    });
    private RelayCommand? _cmdEditar;

    public RelayCommand CancelarEdicaoCommand => _cmdCancelarEdicao ??= new(() =>
    {
        EncerrarEdicao();
        Resultado = "Edição cancelada — nada foi alterado.";
    });
    private RelayCommand? _cmdCancelarEdicao;

    /// <summary>
    /// Grava a correção do que está em edição. Código de outro ativo e classe vazia são
    /// reportados nominalmente; a classe e o nome vêm do catálogo quando ele conhece o código.
    /// </summary>
    public RelayCommand SalvarEdicaoCommand => _cmdSalvarEdicao ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            if (_editandoId is not { } id)
            {
                Resultado = "Nada em edição.";
                return;
            }

            var ticker = Termo.Trim().ToUpperInvariant();
            if (ticker.Length == 0) { Resultado = "Digite o código do ativo."; return; }
            if (!Regex.IsMatch(ticker, @"^[A-Z0-9.]{1,15}$"))
            {
                Resultado = $"«{ticker}» não é o código de um ativo. Use letras e números, sem espaço, como ITUB4 ou PETR4.";
                return;
            }

            var atual = _ativos.Obter(id);
            if (atual is null)
            {
                EncerrarEdicao();
                Recarregar();
                Resultado = "Este ativo não existe mais — a lista já estava desatualizada.";
                return;
            }

            var outro = _ativos.PorTicker(ticker);
            if (outro is not null && outro.Id != id)
            { Resultado = $"«{ticker}» já está cadastrado — dois ativos não dividem o mesmo código. Nada foi alterado."; return; }

            var (cadastro, catalogoClasse, catalogoNome) = PeloCatalogo(ticker);
            if (string.IsNullOrWhiteSpace(catalogoClasse))
            {
                Resultado =
                    $"Escolha a classe de «{ticker}» antes de salvar. Ela não é rótulo: é ela que decide o imposto — só AÇÃO goza da " +
                    $"isenção de R$ 20.000 por mês; FII, ETF e BDR não gozam. O BRABELIX conhece: " +
                    $"{string.Join(", ", Classes)}.";
                return;
            }
            // The class and name compared here are the ones the catalogue decides, not the ones
            // typed; when the catalogue knows the ticker, a different class chosen on screen does
            // not count as a change.
            if (atual.Ticker == ticker && atual.Classe == catalogoClasse && atual.Nome == catalogoNome)
            { Resultado = $"Nada mudou em «{ticker}»."; return; }

            var alteradas = _ativos.Atualizar(id, ticker, catalogoClasse, catalogoNome);
            // Zero rows changed means the asset either vanished or gained movement after editing
            // began; asking Obter again tells the two apart.
            if (alteradas == 0)
            {
                if (_ativos.Obter(id) is null)
                {
                    EncerrarEdicao();
                    Recarregar();
                    Resultado = "Este ativo não existe mais — a lista já estava desatualizada.";
                    return;
                }
                // The message is built before EncerrarEdicao, because clearing Termo and reloading
                // would otherwise replace what the user needs to read.
                var raciocinio = $"«{atual.Ticker}» ganhou movimentação enquanto a edição estava aberta ({Lista(_ativos.Amarras(id))}). Nada foi alterado.";
                EncerrarEdicao();
                Recarregar();
                Resultado = raciocinio;
                return;
            }

            // Classe is read before EncerrarEdicao clears Termo, which in turn can reset Classe
            // through the Termo setter.
            var classePedida = Classe;
            EncerrarEdicao();
            Resultado = cadastro is null
                ? $"«{atual.Ticker}» corrigido para «{ticker}» (fora do catálogo), classe «{catalogoClasse}». Sem operação nem provento, nenhuma apuração mudou."
                : $"«{atual.Ticker}» corrigido para «{ticker}», do catálogo: {catalogoNome} · {cadastro.SetorOuTraco}. Sem operação nem provento, nenhuma apuração mudou." +
                  (classePedida is not null && classePedida != catalogoClasse ? $" A classe vem do catálogo («{catalogoClasse}»); a escolhida («{classePedida}») não foi usada." : "");
            // Perguntar and Recarregar may overwrite Resultado through other paths, so the success
            // message is saved and written back last.
            string mensagem = Resultado;
            Perguntar(ticker);
            Recarregar();
            Resultado = mensagem;
        }
        catch (SqliteException ex) { Resultado = $"Não foi possível alterar: {ex.Message}"; }
        catch (Exception ex) { Resultado = ex.Message; }
    });
    private RelayCommand? _cmdSalvarEdicao;

    private void EncerrarEdicao()
    {
        _editandoId = null;
        EmEdicao = false;
        Termo = "";
    }

    // ------------------------------------------------------------------
    // CONVERSÃO DE CLASSE: evento que muda a classe do ativo a partir de uma data.
    // ------------------------------------------------------------------

    private bool _mostrarConversao;
    public bool MostrarConversao
    {
        get => _mostrarConversao;
        set => SetProperty(ref _mostrarConversao, value);
    }

    public string? NovaClasseDaConversao
    {
        get => _novaClasseDaConversao;
        set => SetProperty(ref _novaClasseDaConversao, value);
    }
    private string? _novaClasseDaConversao;

    /// <summary>A data do evento, digitada como dd/mm/aaaa.</summary>
    public string DataDaConversao
    {
        get => _dataDaConversao;
        set => SetProperty(ref _dataDaConversao, value);
    }
    private string _dataDaConversao = "";

    /// <summary>
    /// O histórico de classe do selecionado: cada classe anterior até a data da conversão, e a atual desde a última.
    /// </summary>
    public string ConversoesTxt
    {
        get
        {
            if (Selecionado is null) return "";
            var conversoes = _ativos.Conversoes(Selecionado.A.Id);
            if (conversoes.Count == 0) return "";
            // The last conversion's date is when the current class began; conversions are listed
            // in date order.
            return $"Histórico de classe de «{Selecionado.A.Ticker}»: " +
                   $"{string.Join(" · ", conversoes.Select(c => $"«{c.ClasseAnterior}» antes de {DataDoDominio.ParaTela(c.Ate)}"))} · " +
                   $"«{Selecionado.A.Classe}» desde {DataDoDominio.ParaTela(conversoes[^1].Ate)}.";
        }
    }
    public bool TemConversoes => ConversoesTxt.Length > 0;

    /// <summary>Refaz as apurações gravadas a partir do mês da data e diz o que mudou.</summary>
    private string Recalcular(string dataIso)
    {
        // Only year and month are used: stored results are monthly, so a date of "2024-03-18"
        // recalculates from March 2024 onward.
        var m = DateTime.ParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new RecalculoDeApuracaoRv(_conn).AposMudanca(m.Year, m.Month);
    }

    public RelayCommand ConverterClasseCommand => _cmdConverterClasse ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionado is null) { Resultado = "Escolha um ativo na lista."; return; }
            var ativo = Selecionado.A;

            var nova = (NovaClasseDaConversao ?? "").Trim();
            // Only the four known classes are accepted; the text is trimmed but case must match.
            if (!Classes.Contains(nova))
            { Resultado = $"Escolha a classe que «{ativo.Ticker}» passa a ter depois do evento. O BRABELIX conhece: {string.Join(", ", Classes)}."; return; }
            if (nova == ativo.Classe)
            { Resultado = $"«{ativo.Ticker}» já é da classe «{nova}» — não há conversão a registrar. Nada foi alterado."; return; }

            var ate = DataDoDominio.LerParaIso(DataDaConversao);
            if (ate is null || !DateTime.TryParseExact(ate, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            { Resultado = $"Data inválida: «{DataDaConversao}». Use o formato dd/mm/aaaa — é o dia em que o evento passou a valer."; return; }
            // Dates are compared as ISO strings, which order the same as the dates;
            // _agoraIso[..10] takes the "yyyy-MM-dd" part of the round-trip timestamp.
            if (string.CompareOrdinal(ate, _agoraIso[..10]) > 0)
            { Resultado = $"{DataDoDominio.ParaTela(ate)} ainda não chegou: a conversão se registra quando o evento acontece. Nada foi alterado."; return; }

            // Conversions must be strictly increasing in date: a new one on or before the last is
            // refused, because only the last can be undone.
            var ultima = _ativos.Conversoes(ativo.Id).LastOrDefault();
            if (ultima is not null && string.CompareOrdinal(ate, ultima.Ate) <= 0)
            { Resultado = $"«{ativo.Ticker}» já tem uma conversão de classe em {DataDoDominio.ParaTela(ultima.Ate)}: a nova tem de ser posterior a ela " +
                          $"(para corrigir aquela, desfaça-a primeiro). Nada foi alterado."; return; }

            _ativos.ConverterClasse(ativo.Id, nova, ate);
            // The recalculation starts at the month of the conversion date, since sales from that
            // date on change class and therefore tax.
            var recalculo = Recalcular(ate);

            NovaClasseDaConversao = null;
            DataDaConversao = "";
            Recarregar();
            OnPropertyChanged(nameof(ConversoesTxt));
            OnPropertyChanged(nameof(TemConversoes));
            Resultado =
                $"Conversão registrada: «{ativo.Ticker}» passa de «{ativo.Classe}» para «{nova}» a partir de {DataDoDominio.ParaTela(ate)}. " +
                $"As vendas anteriores a essa data continuam apuradas como «{ativo.Classe}»; as dessa data em diante, como «{nova}». " +
                $"A posição e o custo médio não mudam.{(recalculo is null ? " Nenhuma apuração gravada foi alcançada." : " " + recalculo)}";
        }
        catch (SqliteException ex) { Resultado = $"Não foi possível registrar a conversão: {ex.Message}"; }
        catch (Exception ex) { Resultado = ex.Message; }
    });
    private RelayCommand? _cmdConverterClasse;

    public RelayCommand DesfazerConversaoCommand => _cmdDesfazerConversao ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionado is null) { Resultado = "Escolha um ativo na lista."; return; }
            var ativo = Selecionado.A;

            var revertida = _ativos.DesfazerUltimaConversao(ativo.Id);
            if (revertida is null)
            { Resultado = $"«{ativo.Ticker}» não tem conversão de classe registrada. Nada foi alterado."; return; }

            // Undoing recalculates from the month of the reverted conversion, where the class
            // changes back.
            var recalculo = Recalcular(revertida.Ate);

            Recarregar();
            OnPropertyChanged(nameof(ConversoesTxt));
            OnPropertyChanged(nameof(TemConversoes));
            Resultado = $"Conversão desfeita: «{ativo.Ticker}» volta a ser «{revertida.ClasseAnterior}» também de {DataDoDominio.ParaTela(revertida.Ate)} em diante." +
                        (recalculo is null ? " Nenhuma apuração gravada foi alcançada." : " " + recalculo);
        }
        catch (SqliteException ex) { Resultado = $"Não foi possível desfazer a conversão: {ex.Message}"; }
        catch (Exception ex) { Resultado = ex.Message; }
    });
    private RelayCommand? _cmdDesfazerConversao;

    // ------------------------------------------------------------------
    // INATIVAR: tira o ativo das escolhas de operação, não apaga nada. Com posição aberta, não inativa.
    // ------------------------------------------------------------------

    public RelayCommand InativarCommand => _cmdInativar ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionado is null) { Resultado = "Escolha um ativo na lista."; return; }
            var ativo = Selecionado.A;

            // An active asset is deactivated only with zero position on today's date; reactivating
            // has no condition.
            if (ativo.Ativo_)
            {
                // A posição na data de agora — a mesma conta da carteira.
                var posicao = new BRABELIX.Data.Services.PosicaoService(_conn)
                    .Posicao(ativo.Id, _agoraIso[..10]);
                // The quantity is shown in pt-BR with up to eight decimals and no trailing zeros.
                if (posicao.Quantidade != 0)
                { Resultado = $"«{ativo.Ticker}» tem posição aberta ({posicao.Quantidade.ToString("0.########", CultureInfo.GetCultureInfo("pt-BR"))} unid.) e não pode ser inativado — venda ou corrija as operações antes."; return; }
                _ativos.DefinirAtivo(ativo.Id, false);
                Resultado = $"«{ativo.Ticker}» inativado: sai das escolhas de operação e fica cinza na lista; o histórico e a apuração continuam inteiros. Para voltar, selecione-o e use «Reativar o ativo».";
            }
            else
            {
                _ativos.DefinirAtivo(ativo.Id, true);
                Resultado = $"«{ativo.Ticker}» reativado: volta às escolhas de operação.";
            }
            Recarregar();
            OnPropertyChanged(nameof(RotuloInativar));
        }
        catch (Exception ex) { Resultado = ex.Message; }
    });
    private RelayCommand? _cmdInativar;

    // ------------------------------------------------------------------
    // MOVER MOVIMENTAÇÃO: a correção do ativo cadastrado errado — toda a movimentação vai
    // para o ativo certo.
    // ------------------------------------------------------------------

    private bool _mostrarMudanca;
    public bool MostrarMudanca
    {
        get => _mostrarMudanca;
        set => SetProperty(ref _mostrarMudanca, value);
    }

    /// <summary>
    /// Os ativos para onde a movimentação do <see cref="Selecionado"/> pode ir: os da mesma
    /// classe, menos ele próprio.
    /// </summary>
    public IReadOnlyList<AtivoLinha> DestinosDaMudanca =>
        Selecionado is null
            ? Array.Empty<AtivoLinha>()
            : Ativos.Where(x => x.A.Id != Selecionado.A.Id && x.A.Classe == Selecionado.A.Classe).ToList();

    public AtivoLinha? DestinoDaMudanca
    {
        get => _destinoDaMudanca;
        set
        {
            if (SetProperty(ref _destinoDaMudanca, value))
                _confirmarMudanca = null;        // outro destino é outra mudança a confirmar
        }
    }
    private AtivoLinha? _destinoDaMudanca;

    // A mudança pedida e ainda não confirmada: (origem, destino).
    private (long, long)? _confirmarMudanca;

    /// <summary>
    /// Move toda a movimentação do selecionado para o destino. O primeiro clique pergunta; o
    /// segundo, com a mesma origem e o mesmo destino, move. As apurações gravadas a partir do
    /// mês mais antigo alcançado são recalculadas.
    /// </summary>
    public RelayCommand MoverMovimentacaoCommand => _cmdMover ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            var origem = Selecionado;
            if (origem is null) { Resultado = "Escolha na lista o ativo cadastrado errado."; return; }
            var destino = DestinoDaMudanca;
            if (destino is null) { Resultado = "Escolha o ativo certo, que vai receber a movimentação."; return; }

            var amarras = _ativos.Amarras(origem.A.Id);
            if (amarras.Count == 0)
            { Resultado = $"«{origem.Ticker}» não tem movimentação — pode ser excluído direto."; return; }

            // The first click only arms the move and stores the (origin, destination) pair; the
            // move runs on a second click with the same pair. Changing the selection or the
            // destination clears the pair, so a confirmation never carries over to another move.
            if (_confirmarMudanca != (origem.A.Id, destino.A.Id))
            {
                _confirmarMudanca = (origem.A.Id, destino.A.Id);
                // min(data) over ISO dates "yyyy-MM-dd" gives the oldest operation; slicing [5..7]
                // and [..4] turns "2023-04-15" into "04/2023" for the message. Null when the
                // origin has no operation row, even if it has other movement.
                var maisAntiga = _conn.ExecuteScalar<string?>(
                    "SELECT min(data) FROM operacao WHERE ativo_id=@id", new { id = origem.A.Id });
                Resultado = $"Mover para «{destino.Ticker}» {Lista(amarras)} de «{origem.Ticker}»? " +
                    (maisAntiga is null ? "" : $"As apurações de renda variável gravadas a partir de {maisAntiga[5..7]}/{maisAntiga[..4]} serão refeitas, e a tela dirá o que mudou no imposto. ") +
                    "Clique em «Mover a movimentação» de novo para confirmar.";
                return;
            }
            _confirmarMudanca = null;

            var (ops, divs, evs, recalculo) = _ativos.MoverMovimentacao(origem.A.Id, destino.A.Id);

            string? aposMudanca = null;
            // The repository returns the oldest date reached by the move; only a string of at
            // least seven characters is parsed, so "2023-04-15" recalculates from year 2023, month
            // 4. A null or shorter value skips the recalculation and the message says no stored
            // result was reached.
            if (recalculo is { Length: >= 7 } dataMaisAntiga)
                aposMudanca = new RecalculoDeApuracaoRv(_conn).AposMudanca(
                    int.Parse(dataMaisAntiga[..4]), int.Parse(dataMaisAntiga[5..7]));

            var origemTicker = origem.Ticker;
            Recarregar();
            // Recarregar keeps the selection by Id, but the selection is set again by ticker so
            // the origin, now without movement, stays selected and can be deleted next.
            Selecionado = Ativos.FirstOrDefault(x => x.Ticker == origemTicker);

            Resultado = $"Movidas para «{destino.Ticker}»: {Plural.De(ops, "operação", "operações")}" +
                        (divs > 0 ? $", {Plural.De(divs, "provento", "proventos")}" : "") +
                        (evs > 0 ? $", {Plural.De(evs, "evento", "eventos")}" : "") +
                        $". «{origemTicker}» ficou sem movimentação e pode ser excluído. " +
                        (aposMudanca ?? "Nenhuma apuração gravada foi alcançada.");
        }
        catch (InvalidOperationException inv)
        {
            // Any failure disarms the pending confirmation, so the next click asks again instead
            // of moving.
            _confirmarMudanca = null;
            Resultado = inv.Message;
        }
        catch (Exception ex)
        {
            _confirmarMudanca = null;
            Resultado = $"Não foi possível mover: {ex.Message}";
        }
    });
    private RelayCommand? _cmdMover;

    // ------------------------------------------------------------------
    // EXCLUIR: só ativo sem movimentação.
    // ------------------------------------------------------------------

    public RelayCommand ExcluirCommand => _cmdExcluir ??= new(() =>
    {
        try
        {
            ExigirEscrita();
            if (Selecionado is null) { Resultado = "Escolha um ativo na lista."; return; }
            var ativo = Selecionado.A;

            var amarras = _ativos.Amarras(ativo.Id);
            // Deletion needs no movement; the message points to moving or deactivating instead.
            if (amarras.Count > 0)
            {
                Resultado =
                    $"«{ativo.Ticker}» não pode ser excluído: existe movimentação ligada a ele ({Lista(amarras)}). Nada foi apagado. " +
                    "Se o cadastro está errado, use «Mover a movimentação» para o ativo certo e depois exclua; para só tirá-lo das escolhas de operação, use «Inativar o ativo» — o histórico e a apuração ficam.";
                return;
            }

            // Zero rows deleted means the asset was already gone; the list is reloaded to drop it.
            if (_ativos.Excluir(ativo.Id) == 0)
            {
                Recarregar();
                Resultado = "Este ativo não existe mais — a lista já estava desatualizada.";
                return;
            }
            // An edit open on the deleted asset is closed so saving cannot target a missing Id.
            if (_editandoId == ativo.Id) EncerrarEdicao();

            Selecionado = null;
            Recarregar();
            Resultado = $"«{ativo.Ticker}» excluído.";
        }
        catch (FkRestrictException)
        {
            // The foreign key refused deletion because movement was added after the check above.
            Resultado = $"«{Selecionado?.A.Ticker}» ganhou movimentação enquanto a tela estava aberta — não pode ser excluído. Nada foi apagado.";
        }
        catch (SqliteException ex) { Resultado = $"Não foi possível excluir: {ex.Message}"; }
        catch (Exception ex) { Resultado = ex.Message; }
    });
    private RelayCommand? _cmdExcluir;
}
