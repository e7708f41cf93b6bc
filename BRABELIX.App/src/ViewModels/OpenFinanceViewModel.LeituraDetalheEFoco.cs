/*
 * Turns what connected institutions send into app accounts and imports. CriarELigar checks the
 * form of the row in detail, inserts an account and selects it as the import destination.
 * AtualizarTudoAsync runs a pass that loads the items, brings transactions, rereads the panel and
 * then runs the queue. During the pass, LerNaPassadaAsync and LerPainelAsync share the caches
 * _leituraDaPassada and _puladasNaPassada. Keyed preferences decide which rows are paused, whether
 * identity is due and whether a whole read can be skipped, by comparing a stored stamp with
 * CarimboDaLeitura.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>Cria a conta da linha em detalhe com o nome e, no cartão, os dias da fatura,
    /// e a escolhe como destino da importação.</summary>
    public void CriarELigar()
    {
        // A write-permission failure is shown in the form's message and stops the method before
        // any other check.
        try
        {
            ExigirEscrita();
        }
        catch (Exception ex)
        {
            VozDaNovaConta = MensagemDeErroDaBase.Para(ex, "gravação");
            return;
        }
        // Only a row that carries an account gets past this check. An investment row has Conta
        // null and is refused here.
        var linha = LinhaEmDetalhe?.Conta;
        if (linha is null)
        {
            VozDaNovaConta = "Abra a linha da conta da instituição antes de criar a conta.";
            return;
        }
        // The name is trimmed first, so a name made only of spaces counts as empty.
        var nome = NovaContaNome.Trim();
        if (nome.Length == 0)
        {
            VozDaNovaConta = "Dê um nome à conta.";
            return;
        }
        // Sem pessoa e um painel com pessoas: tudo que entra precisa de dono.
        if (PessoaDaConexao(LinhaEmDetalhe!.Conexao) is null && HaPessoas())
        {
            VozDaNovaConta = VozSemPessoa;
            return;
        }
        // Both days stay null for accounts that are not cards, so only cards are saved with
        // billing days.
        int? fechamento = null, vencimento = null;
        if (linha.EhCartao)
        {
            // Both days are parsed with the invariant culture and must fall in 1..31. For example,
            // "5" passes, while "0", "32" or "5a" fail and block the creation.
            var faturaFechaDia = int.TryParse(NovaContaFechamento, NumberStyles.Integer,
                                              CultureInfo.InvariantCulture, out int fech)
                                 && fech is >= 1 and <= 31;
            var vence = int.TryParse(NovaContaVencimento, NumberStyles.Integer, CultureInfo.InvariantCulture, out int venc)
                        && venc is >= 1 and <= 31;
            if (!faturaFechaDia || !vence)
            {
                VozDaNovaConta = "Cartão precisa do dia de fechamento e do dia de vencimento da fatura (1 a 31).";
                return;
            }
            fechamento = fech;
            vencimento = venc;
        }
        try
        {
            // A card becomes "cartao". The subtype is upper-cased before the comparison, so
            // "savings_account" also gives "poupanca". Any other subtype gives "corrente".
            var tipo = linha.EhCartao ? "cartao"
                : linha.Subtipo.ToUpperInvariant() == "SAVINGS_ACCOUNT" ? "poupanca"
                : "corrente";
            var contas = new ContaRepository(_conn);
            // The record from Conta.Nova is copied with overrides. The limit is kept only for
            // cards, and a blank agency or number is stored as null. The owner is the connection's
            // person, which is null when the panel has no people.
            var nova = contas.Inserir(
                Conta.Nova(nome, tipo, linha.Moeda, LinhaEmDetalhe!.Conexao.Conector) with
                {
                    DiaFechamento = fechamento,
                    DiaVencimento = vencimento,
                    Limite = linha.EhCartao ? linha.Limite : null,
                    Agencia = string.IsNullOrWhiteSpace(NovaContaAgencia) ? null : NovaContaAgencia.Trim(),
                    Numero = string.IsNullOrWhiteSpace(NovaContaNumero) ? null : NovaContaNumero.Trim(),
                },
                PessoaDaConexao(LinhaEmDetalhe!.Conexao));
            // A nova conta já entra na escolha da prévia reaberta, pronta para o item.
            Importacao.CarregarContasDoApp();
            // The selection is looked up by id in the freshly reloaded list. If the id is not
            // found there, the selection becomes null.
            Importacao.ContaEscolhida = Importacao.ContasDoApp.FirstOrDefault(
                c => c.Id == nova.Id);
            // A prévia aberta é desse item; ligada à conta nova, nasce pronta para usar.
            if (TemPrevia)
                Importacao.DefinirMapeamento(nova.Id);
            // The form is hidden. The message names the owner only when NovaContaDeQuem is not
            // empty.
            MostrarCriarConta = false;
            VozDaNovaConta = $"Conta «{nome}» criada{(NovaContaDeQuem.Length > 0 ? ", de " + NovaContaDeQuem : "")}"
                             + " e escolhida como destino — clique «Importar para a conta».";
            ReavaliarPainel();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except running out of memory is caught and turned into the form's
            // message. In that case the form stays open.
            VozDaNovaConta = "Não deu para criar a conta: "
                             + MensagemDeErroDaBase.Para(ex, "gravação");
        }
    }

    public Task UltimaCarga { get; private set; }
    public Task UltimaEspera { get; private set; }

    /// <summary>
    /// Changes are raised through SetProperty only when the text actually differs.
    /// </summary>
    public string Resultado
    {
        get => _resultado;
        private set => SetProperty(ref _resultado, value);
    }
    /// <summary>Onde ficou o arquivo gerado em <see cref="InventarioCommand"/>; em branco
    /// até uma rodada terminar.</summary>
    public string? UltimoInventario { get; private set; }
    public void DizerQueConfereAsConexoes() =>
        Resultado = "Conferindo as instituições conectadas…";
    /// <summary>
    /// The command is created on first access and cached in _cmdInventario, so every binding gets
    /// the same instance.
    /// </summary>
    public AsyncRelayCommand InventarioCommand =>
        _cmdInventario ??= new AsyncRelayCommand(async () =>
    {
        // The guards run in order: first the server client, then an empty item list. Each one
        // leaves its own message.
        if (_cliente is null)
        {
            Resultado = "Sem conexão com o servidor do Open Finance.";
            return;
        }
        if (Itens.Count == 0)
        {
            Resultado = "Nenhuma instituição conectada: esta lista mostra o que as conexões enviam.";
            return;
        }
        Resultado = $"Lendo o que {Plural.De(Itens.Count, "instituição enviou", "instituições enviaram")}…";
        try
        {
            // Each item's id and connector go to the report builder. The counts it returns feed
            // the final message.
            var (texto, vistos, lidos, ativas) = await InventarioDoOpenFinance.MontarAsync(
                _cliente, Jwt, InstallId, Itens.Select(i => (i.ItemId, i.Conector)).ToList(), _hojeIso);
            // The folder is created if it is missing, before any path in it is tested.
            Directory.CreateDirectory(PastaDoInventario);
            // The base name carries _hojeIso. If that file exists, the loop tries -2, -3 and so
            // on, so a second run on the same day writes the name ending in -2.
            var caminho = Path.Combine(PastaDoInventario, $"inventario-open-finance-{_hojeIso}.md");
            // Cada rodada ganha um nome próprio: o relatório anterior não é reescrito.
            for (var sufixo = 2; File.Exists(caminho); sufixo++)
                caminho = Path.Combine(PastaDoInventario, $"inventario-open-finance-{_hojeIso}-{sufixo}.md");
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllText(caminho, texto, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            UltimoInventario = caminho;
            // The unread fields are the difference between the two counts. For example, 40 fields
            // seen and 31 read gives 9 not yet read.
            Resultado = $"Inventário salvo em «{caminho}»: "
                + $"{Plural.De(ativas, "conexão lida", "conexões lidas")}, "
                + $"{vistos} campos diferentes, {lidos} lidos pelo BRABELIX e "
                + $"{vistos - lidos} ainda não. Números de documento e de conta saem "
                + "mascarados; o arquivo fica só no seu computador.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure UltimoInventario keeps its previous value, because it is set only after
            // the file is written.
            Resultado = $"O inventário não terminou: {MensagemDeErroDaBase.Para(ex, "gravação")}";
        }
    });
    /// <summary>
    /// The reading indicators are refreshed only when the text really changes.
    /// </summary>
    public string Progresso
    {
        get => _progresso;
        private set
        {
            if (SetProperty(ref _progresso, value))
                NotificarLeitura();
        }
    }
    /// <summary>
    /// When the flag changes, every connection is re-evaluated by walking a copy of Itens, and then
    /// the reading indicators are refreshed.
    /// </summary>
    public bool Importando
    {
        get => _importando;
        private set
        {
            if (!SetProperty(ref _importando, value))
                return;
            foreach (var item in Itens.ToList())
                AvaliarConexao(item);
            NotificarLeitura();
        }
    }

    /// <summary>
    /// Sets the institution and the account position, and resets the month counters to zero. This
    /// keeps the previous account's month count from showing next to the new account.
    /// </summary>
    private void LendoA(string instituicao, string? conta = null,
        int contaDaVez = 0, int contasDaVez = 0)
    {
        _instituicaoEmLeitura = instituicao;
        _contaEmLeitura = conta;
        _contaDaVez = contaDaVez;
        _contasDaVez = contasDaVez;
        _mesDaVez = 0;
        _mesesDaVez = 0;
        OnPropertyChanged(nameof(LeituraEmCurso));
    }

    /// <summary>
    /// Changes only the month position and keeps the account and institution set by LendoA.
    /// </summary>
    private void LendoOMes(int mes, int meses)
    {
        _mesDaVez = mes;
        _mesesDaVez = meses;
        OnPropertyChanged(nameof(LeituraEmCurso));
    }

    /// <summary>
    /// Shows text only while importing, so values left over from a finished import are not
    /// displayed.
    /// </summary>
    public string LeituraEmCurso => Importando
        ? TextoDaLeitura(_instituicaoEmLeitura, _contaEmLeitura, _contaDaVez, _contasDaVez, _mesDaVez, _mesesDaVez)
        : "";

    /// <summary>
    /// Builds the reading text. For example, account "Corrente", institution "Inst", account 2 of 3
    /// and month 1 of 1 give "a conta «Corrente», da instituição Inst (conta 2 de 3)". The month
    /// part is left out because there is only one month.
    /// </summary>
    public static string TextoDaLeitura(string? instituicao, string? conta, int contaDaVez, int contasDaVez,
        int mesDaVez, int mesesDaVez)
    {
        var temInstituicao = !string.IsNullOrWhiteSpace(instituicao);
        var quem = !string.IsNullOrWhiteSpace(conta)
            ? "a conta «" + conta.Trim() + "»" + (temInstituicao ? ", da instituição " + instituicao!.Trim() : "")
            : temInstituicao ? "a instituição " + instituicao!.Trim() : "outra conta";
        var partes = new List<string>(2);
        // A counter appears only when its total is above 1 and its position is at least 1. The
        // position is capped by the total, so 5 of 3 shows "conta 3 de 3".
        if (contasDaVez > 1 && contaDaVez >= 1)
            partes.Add($"conta {Math.Min(contaDaVez, contasDaVez)} de {contasDaVez}");
        if (mesesDaVez > 1 && mesDaVez >= 1)
            partes.Add($"mês {Math.Min(mesDaVez, mesesDaVez)} de {mesesDaVez}");
        return partes.Count != 0 ? quem + " (" + string.Join(", ", partes) + ")" : quem;
    }

    public bool Esperando
    {
        get => _esperando;
        private set => SetProperty(ref _esperando, value);
    }

    /// <summary>
    /// Both values are computed from Importacao.Previa, so NotificarPrevia has to raise them by
    /// hand whenever the preview changes.
    /// </summary>
    public string TituloDaPrevia => Importacao.Previa is not null ? "Prévia — " + Importacao.Previa.ArquivoNome : "";
    public bool TemPrevia => Importacao.Previa is not null;

    private void NotificarPrevia()
    {
        OnPropertyChanged(nameof(TituloDaPrevia));
        OnPropertyChanged(nameof(TemPrevia));
    }

    /// <summary>
    /// Raises every computed property of the header area in one go, then passes on to
    /// NotificarLiberacao.
    /// </summary>
    private void NotificarCabecalho()
    {
        foreach (var p in new[] { nameof(Cabecalho), nameof(Contratadas), nameof(EmUso), nameof(Suspensas), nameof(Fase),
                                  nameof(PrecisaAceitarConsentimento), nameof(PodeConectarOf), nameof(MostrarPorQueNao),
                                  nameof(PorQueNao), nameof(ConsentimentoDesatualizado), nameof(AvisoDoConsentimento),
                                  nameof(MostraQuadroDeCima) })
            OnPropertyChanged(p);
        NotificarLiberacao();
    }

    public bool LendoPainel
    {
        get => _lendoPainel;
        private set
        {
            if (SetProperty(ref _lendoPainel, value))
                NotificarLeitura();
        }
    }

    public string LendoAgora
    {
        get => _lendoAgora;
        private set
        {
            if (SetProperty(ref _lendoAgora, value))
                NotificarLeitura();
        }
    }

    /// <summary>
    /// True while any of the three readings runs. It is refreshed by NotificarLeitura.
    /// </summary>
    public bool EmLeitura => LendoPainel || LendoCarteira || Importando;

    /// <summary>
    /// When readings overlap, the panel read wins, then the import, then the wallet. The panel text
    /// names the item in LendoAgora when there is one.
    /// </summary>
    public string FraseDaLeitura
        => LendoPainel ? (LendoAgora.Length > 0 ? $"Lendo o que cada instituição tem: {LendoAgora}…" : "Lendo o que cada instituição tem…")
         : Importando ? "Trazendo os lançamentos novos das contas ligadas…"
         : LendoCarteira ? "Lendo os investimentos da instituição…"
         : "";
    /// <summary>
    /// Every reading flag routes through here, so that these derived properties and NaoOcupado
    /// change together.
    /// </summary>
    private void NotificarLeitura()
    {
        OnPropertyChanged(nameof(EmLeitura));
        OnPropertyChanged(nameof(FraseDaLeitura));
        OnPropertyChanged(nameof(PodeVerOAndamento));
        OnPropertyChanged(nameof(NaoOcupado));
    }
    public string Atencao
    {
        get => _atencao;
        // TemAtencao is raised only when the text changes, because it depends on the text's
        // length.
        private set { if (SetProperty(ref _atencao, value)) OnPropertyChanged(nameof(TemAtencao)); }
    }
    public bool TemAtencao => Atencao.Length > 0;

    /// <summary>
    /// Switching to a row with a different key, or to or from no row, clears an open preview.
    /// Reselecting the same key keeps the preview. The old row loses its detail flag, and the new
    /// row gets the flag and has its connection expanded.
    /// </summary>
    public LinhaDoPainelVM? LinhaEmDetalhe
    {
        get => _linhaEmDetalhe;
        private set
        {
            var anterior = _linhaEmDetalhe;
            if (!SetProperty(ref _linhaEmDetalhe, value))
                return;
            if (TemPrevia && (value is null || anterior is null || value.Chave != anterior.Chave))
            {
                Importacao.LimparPrevia();
                NotificarPrevia();
            }
            if (anterior is not null)
                anterior.EmDetalhe = false;
            if (value is not null)
            {
                value.EmDetalhe = true;
                value.Conexao.Expandida = true;
            }
            foreach (var p in new[] { nameof(TemDetalhe), nameof(DetalheEhConta), nameof(DetalheEhInvestimento), nameof(TituloDoDetalhe) })
                OnPropertyChanged(p);
        }
    }
    public bool TemDetalhe => LinhaEmDetalhe is not null;
    public bool DetalheEhConta => LinhaEmDetalhe?.Conta is not null;
    public bool DetalheEhInvestimento => LinhaEmDetalhe?.Investimento is not null;
    public string TituloDoDetalhe => LinhaEmDetalhe is { } l ? $"{l.Conexao.Conector} · {l.Item}" : "";
    /// <summary>
    /// A row is paused only when the value under "of.pausada." plus the key is exactly "1". A
    /// database error counts as not paused.
    /// </summary>
    private bool Pausada(string chave)
    {
        try { return new PreferenciaRepository(_conn).Obter("of.pausada." + chave) == "1"; }
        catch (SqliteException) { return false; }
    }
    /// <summary>
    /// ExigirEscrita runs first, so without write permission nothing is stored. Unpausing stores
    /// "0" instead of removing the key.
    /// </summary>
    private void Pausar(string chave, bool pausar)
    {
        ExigirEscrita();
        new PreferenciaRepository(_conn).Definir("of.pausada." + chave, pausar ? "1" : "0");
    }

    public async Task AoAbrirPainelAsync()
    {
        // O pedido é consumido antes do await, para dois cliques rápidos não competirem.
        InstituicaoEmFoco = PedidoDeInstituicao;
        PedidoDeInstituicao = null;
        await AoAbrirAsync();
        // The focus is applied after the load, so the items that arrived are marked too.
        AplicarFoco();
        ConsumirPedido();
        // The panel is not read again when every item already has sections, a reading warning or
        // is suspended, and the last read was within JanelaDoPainelMs. TickCount64 counts
        // milliseconds.
        if (Itens.Count > 0
            && Itens.All(i => i.Secoes.Count > 0 || i.TemAvisoDaLeitura || i.Suspensa)
            && Environment.TickCount64 - _painelLidoEmTicks < JanelaDoPainelMs)
        {
            ReavaliarPainel();
            return;
        }
        try { await LerPainelAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Resultado = $"Não deu para ler o painel: {MensagemDeErroDaBase.Para(ex, "gravação")}"; }
    }
    /// <summary>
    /// The command is cached in a field and starts a full pass that is not limited to this base's
    /// connections.
    /// </summary>
    public AsyncRelayCommand AtualizarTudoCommand =>
        _cmdAtualizarTudoCommand ??= new AsyncRelayCommand(() => AtualizarTudoAsync());

    /// <summary>
    /// The per-pass state is reset before anything runs. The new cache compares keys ordinally, so
    /// keys that differ only in letter case are kept apart.
    /// </summary>
    public async Task AtualizarTudoAsync(bool soConexoesDestaBase = false)
    {
        _novosATratar = 0;
        _pararPedido = false;
        _passadaEmCurso = true;
        _leituraDaPassada = new(StringComparer.Ordinal);
        _puladasNaPassada.Clear();
        try
        {
            await CarregarAsync();
            // A stop requested during loading ends the pass here, and the finally block still
            // clears the pass state.
            if (_pararPedido)
                return;
            // The warnings of the items are joined with spaces, and items without a warning are
            // left out.
            AvisoDaPluggyAntes = string.Join(" ", Itens.Select(
                i => AvisoDaPluggy.AntesDeAtualizar(i.Conector, i.Item.Incidentes)).Where(f => f.Length > 0));
            // The flag is on only while TrazerTudoAsync runs, and the finally block clears it even
            // when that call throws.
            _soConexoesDestaBase = soConexoesDestaBase;
            try { await TrazerTudoAsync(); }
            finally { _soConexoesDestaBase = false; }
            if (_pararPedido)
                return;
            await LerPainelAsync();
            AbrirACaixaSeHouver();
        }
        finally
        {
            _passadaEmCurso = false;
            _pararPedido = false;
            _leituraDaPassada = null;
            _puladasNaPassada.Clear();
        }
        // The queue runs after the pass state is cleared, so reads inside it go to the server. An
        // early return for a stop skips it.
        await RodarAFilaAsync();
    }

    public static (int, int)? UltimaContagem { get; private set; }
    /// <summary>
    /// Static, so the request is shared by all instances. AoAbrirPainelAsync takes it and clears
    /// it.
    /// </summary>
    public static string? PedidoDeInstituicao { get; set; }

    public string? InstituicaoEmFoco
    {
        get => _instituicaoEmFoco;
        set
        {
            // Nothing is recomputed when the same institution is set again.
            if (!SetProperty(ref _instituicaoEmFoco, value)) return;
            AplicarFoco();
            foreach (var p in new[] { nameof(TemFoco), nameof(TituloDaTela), nameof(FocoSemConexao),
                                      nameof(RotuloConectarFoco), nameof(FraseDoFoco), nameof(MostraQuadroDeCima) })
                OnPropertyChanged(p);
        }
    }
    public bool TemFoco => _instituicaoEmFoco is not null;
    public bool MostraQuadroDeCima => !TemFoco || PrecisaAceitarConsentimento || MostrarPorQueNao;

    public string TituloDaTela => _instituicaoEmFoco is { } f ? $"{f} no Open Finance" : "Conectar à instituição (Open Finance)";
    /// <summary>
    /// True when a focus is set and no item's connector belongs to it, according to
    /// ContasViewModel.DaConexao.
    /// </summary>
    public bool FocoSemConexao => _instituicaoEmFoco is { } f && !Itens.Any(i => ContasViewModel.DaConexao(f, i.Conector));
    public string RotuloConectarFoco => _instituicaoEmFoco is { } f ? $"Conectar {f}" : "Conectar instituição";
    public string FraseDoFoco => _instituicaoEmFoco is { } f
        ? FocoSemConexao
            ? $"{f} ainda não está conectada. Escolha desde quando trazer as movimentações e clique em «{RotuloConectarFoco}»: a página da instituição abre no navegador e, autorizada, o que veio de {f} aparece aqui."
            : $"Só o que veio de {f}. As outras instituições ficam nas contas delas, no cadastro."
        : "";

    /// <summary>
    /// With no focus every item is marked as in focus. Otherwise only the items whose connector
    /// belongs to the focused institution are marked. The attention count is recomputed afterwards.
    /// </summary>
    private void AplicarFoco()
    {
        foreach (var item in Itens)
            item.NoFoco = _instituicaoEmFoco is null || ContasViewModel.DaConexao(_instituicaoEmFoco, item.Conector);
        OnPropertyChanged(nameof(FocoSemConexao));
        OnPropertyChanged(nameof(FraseDoFoco));
        ContarAtencao();
    }

    public RelayCommand VoltarAsContasCommand => _cmdVoltarAsContas ??= new RelayCommand(() => IrParaContas?.Invoke());
    /// <summary>
    /// Counts the import mappings whose origin key starts with "of:", the connector and "|". A
    /// database error gives 0.
    /// </summary>
    private int ContasLigadasDa(ConexaoOfVM item)
    {
        try
        {
            const string SEL = "SELECT count(*) FROM mapeamento_import WHERE chave_origem LIKE @p";
            return (int)_conn.ExecuteScalar<long>(SEL, new { p = $"of:{item.Conector}|%" });
        }
        catch (SqliteException) { return 0; }
    }

    public string? AvisoDaPluggyAntes
    {
        get => _avisoDaPluggyAntes;
        private set { if (SetProperty(ref _avisoDaPluggyAntes, value)) OnPropertyChanged(nameof(TemAvisoDaPluggyAntes)); }
    }
    public bool TemAvisoDaPluggyAntes => AvisoDaPluggyAntes.Length > 0;

    /// <summary>Dentro de uma passada, a mesma leitura do mesmo item é feita uma vez só;
    /// fora de passada, sempre vai ao servidor.</summary>
    private async Task<RespostaOf> LerNaPassadaAsync(string tipo, string itemId, Func<Task<RespostaOf>> ler)
    {
        var chave = tipo + "|" + itemId;
        // A cached answer is returned without calling the server. Outside a pass the cache is
        // null, so every call reads.
        if (_leituraDaPassada?.TryGetValue(chave, out var lida) == true)
            return lida;
        var resposta = await ler();
        // Only successful answers are cached, so a failed read can be tried again later in the
        // same pass.
        if (resposta.Ok && _leituraDaPassada is not null)
            _leituraDaPassada[chave] = resposta;
        return resposta;
    }

    public static string ChaveDaIdentidadeLida(string itemId) => "of.identidade_lida." + itemId;

    /// <summary>
    /// The identity is due unless it was last read 0 to 6 days before today. For example, read on
    /// day 10 and today is day 16: the difference is 6, so it is not due. On day 17 the difference
    /// is 7, so it is due. A future date, an unreadable date or a database error also make it due.
    /// </summary>
    private bool IdentidadeDevida(string itemId)
    {
        try
        {
            if (DateOnly.TryParseExact(new PreferenciaRepository(_conn).Obter(ChaveDaIdentidadeLida(itemId)), "yyyy-MM-dd", out var lida)
                && DateOnly.TryParseExact(_hojeIso, "yyyy-MM-dd", out var hoje))
            {
                var dias = hoje.DayNumber - lida.DayNumber;
                return !(dias >= 0 && dias < 7);
            }
            return true;
        }
        catch (SqliteException) { return true; }
    }

    public static string ChaveDaLeituraInteira(string itemId) => "of.leitura_inteira." + itemId;

    /// <summary>
    /// The stamp joins today's date, the item's update and status fields, and counts of mappings,
    /// watermarks, ignored lines and relevant preferences. It also adds a count, the last id and
    /// the sum of the transactions in mapped accounts. A change in any of these gives a different
    /// string, so the stored stamp no longer matches.
    /// </summary>
    private string CarimboDaLeitura(ConexaoOfVM item)
    {
        var prefixo = $"of:{item.Conector}|%";
        var ligadas = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM mapeamento_import WHERE chave_origem LIKE @prefixo", new { prefixo });
        var marcas = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM of_marca_dagua WHERE chave LIKE @prefixo", new { prefixo });
        var ignoradas = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM of_linha_ignorada WHERE chave LIKE @prefixo", new { prefixo });
        var preferencias = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM preferencia WHERE (chave LIKE @pausadas AND valor='1') OR chave LIKE 'of.historico_desde.%'",
            new { pausadas = "of.pausada." + prefixo });
        var lancamentos = _conn.ExecuteScalar<string>(
            "SELECT count(*) || '/' || COALESCE(max(id),0) || '/' || COALESCE(sum(CAST(valor AS REAL)),0) FROM lancamento "
            + "WHERE conta_id IN (SELECT conta_id FROM mapeamento_import WHERE chave_origem LIKE @prefixo)",
            new { prefixo });
        return string.Join("|", _hojeIso, item.Item.AtualizadoEm, item.Item.Status, item.Item.ExecutionStatus,
            item.Item.NovidadeEm, ligadas, marcas, ignoradas, preferencias, lancamentos);
    }

    /// <summary>
    /// A read can be skipped only inside a pass, only when it is not limited to one item or
    /// account, and only when the item has an update date. Any database error forces the read.
    /// </summary>
    private bool PodePularLeitura(ConexaoOfVM item)
    {
        if (_leituraDaPassada is null || _soEsta is not null || _soContaId is not null
            || string.IsNullOrWhiteSpace(item.Item.AtualizadoEm))
            return false;
        try
        {
            return new PreferenciaRepository(_conn).Obter(ChaveDaLeituraInteira(item.ItemId)) == CarimboDaLeitura(item);
        }
        catch (SqliteException) { return false; }
    }

    public async Task LerPainelAsync()
    {
        // Returns at once without a client, or when a panel read is already running, so two reads
        // never overlap.
        if (_cliente is null || LendoPainel)
            return;
        LendoPainel = true;
        try
        {
            var itens = Itens.ToList();
            for (var i = 0; i < itens.Count; i++)
            {
                LendoAgora = $"{itens[i].Conector}, {i + 1} de {itens.Count}";
                // Items skipped in this pass are read again only when they have no sections yet.
                if (!_puladasNaPassada.Contains(itens[i].ItemId) || itens[i].Secoes.Count <= 0)
                    await LerBancoAsync(itens[i]);
            }
        }
        finally
        {
            LendoPainel = false;
            LendoAgora = "";
        }
        // The read time is recorded only after the loop, and it is not recorded when a read
        // throws. AoAbrirPainelAsync compares against this time.
        _painelLidoEmTicks = Environment.TickCount64;
        if (LinhaEmDetalhe is { } linha)
            await DetalharLinhaAsync(linha);
        ReavaliarPainel();
    }

    /// <summary>
    /// Reads only the items that have never produced sections, a warning or a suspension, for
    /// example connections that were just made.
    /// </summary>
    public async Task LerSoAsNovasAsync()
    {
        if (_cliente is null || LendoPainel)
            return;
        LendoPainel = true;
        try
        {
            foreach (var item in Itens.Where(i => i.Secoes.Count == 0 && !i.TemAvisoDaLeitura && !i.Suspensa).ToList())
                await LerBancoAsync(item);
        }
        finally
        {
            LendoPainel = false;
        }
        // The read time is set only while it is still negative, so the time of an earlier full
        // read is kept.
        if (_painelLidoEmTicks < 0)
            _painelLidoEmTicks = Environment.TickCount64;
        if (LinhaEmDetalhe is { } linha)
            await DetalharLinhaAsync(linha);
        ReavaliarPainel();
    }
}
