/*
 * Drives an Open Finance screen: it lists the server's connections in Itens, loads the accounts of
 * the selected connection, and ties each account to a BRABELIX account through Importacao, keyed
 * by connector and account id. Selecting an item clears accounts, invoices and the portfolio, then
 * starts an async load kept in UltimaCarga. Selecting an account narrows the import's target
 * accounts, picks the remembered one, refreshes its status and, for cards, loads invoices. Undoing
 * an import also removes the watermark and the start-point preference of the account the batch
 * went into. The "bring everything" pass counts new review items in _novosATratar and may then
 * navigate to the review box.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Open Finance em uma tela só: os itens já conectados no topo; as contas do item que estiver
/// selecionado, cada uma com a situação; debaixo, a importação. Também são criadas contas do BRABELIX
/// e ligadas a uma conexão.
/// </summary>
public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>
    /// Invoked by IrParaContasCommand through a null-conditional call, so it may be left unset.
    /// </summary>
    public System.Action IrParaContas { get; set; }
    /// <summary>
    /// Called with a route to navigate to; its returned string is ignored in this class.
    /// </summary>
    public System.Func<string, string> Navegar { get; set; }
    /// <summary>
    /// Returns the current route, which AbrirACaixaSeHouver checks before opening the review box on
    /// its own.
    /// </summary>
    public System.Func<string> RotaAtivaAgora { get; set; }

    /// <summary>
    /// Groups connections by connector, ignoring case, and builds one message per group with more
    /// than one member. The messages are joined with "; " and end with a period; with no repeats
    /// the result is empty.
    /// </summary>
    public string AvisoDeRepetidas
    {
        get
        {
            var repetidas = Itens
                .GroupBy(i => i.Conector, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).ToList();
            if (repetidas.Count == 0) return "";
            return string.Join("; ", repetidas
                .Select(g =>
                {
                    // For each connection in the group, the set of keys of its lines that carry an
                    // account.
                    var cartoesPorItem = g.Select(i => i.Linhas
                        .Where(l => l.Conta is not null).Select(l => ChaveDaConta(l.Conta))
                        .ToHashSet(StringComparer.Ordinal)).ToList();
                    // If any connection in the group has no account keys, nothing can be compared,
                    // so only the generic warning is given.
                    if (cartoesPorItem.Any(c => c.Count == 0))
                        return $"há {g.Count()} conexões com «{g.Key}»: se uma delas é repetida, "
                            + "use «Desconectar» na linha dela — cada conexão ocupa uma vaga da licença";
                    // Intersects the key sets of every connection in the group. A shared key means
                    // the same account appears twice, and up to two such keys are shown.
                    var comuns = new HashSet<string>(cartoesPorItem[0], StringComparer.Ordinal);
                    foreach (var c in cartoesPorItem.Skip(1)) comuns.IntersectWith(c);
                    if (comuns.Count > 0)
                        return $"há {g.Count()} conexões com «{g.Key}» com a MESMA conta "
                             + $"({string.Join(", ", comuns.Take(2))}): é a mesma conexão duas vezes — "
                             + "use «Desconectar» numa delas; cada conexão ocupa uma vaga da licença";
                    // With no shared key the group is reported as correct, listing up to two keys
                    // per connection.
                    return $"{g.Count()} conexões com «{g.Key}», contas diferentes "
                         + $"({string.Join(" · ", cartoesPorItem.Select(c => string.Join(", ", c.Take(2))))}) "
                         + "— está certo: são pessoas ou empresas diferentes na mesma instituição";
                })) + ".";
        }
    }

    /// <summary>
    /// Uses the transfer identifier if it is non-empty, else "final " plus the last up to four
    /// characters of the number, else the Id. For example, number "98765" gives "final 8765" and
    /// number "12" gives "final 12".
    /// </summary>
    private static string ChaveDaConta(ContaOfVM c) => c.Transferencia is { Length: > 0 } tr ? tr
        : c.Numero is { Length: > 0 } n ? "final " + n[^Math.Min(4, n.Length)..]
        : c.Id;

    /// <summary>
    /// Rebuilds the whole message on each read.
    /// </summary>
    public bool TemAvisoDeRepetidas => AvisoDeRepetidas.Length > 0;

    /// <summary>
    /// Mostra as conexões que vieram da última conversa com o servidor e quando foi essa conversa.
    /// </summary>
    private void MostrarConexoesConhecidas()
    {
        // Returns without touching Itens when the config, its current value or the list is null or
        // empty. Items are appended, not replacing any already present.
        var itens = _cfg?.Atual?.ConexoesConhecidas;
        if (itens is not { Count: > 0 }) return;
        foreach (var it in itens) Itens.Add(new ConexaoOfVM(it));
        var quando = _cfg.Atual.ConexoesConhecidasEm;
        // The stored timestamp is parsed with the invariant culture; if it does not parse, the
        // text "data desconhecida" is shown instead.
        _daUltimaVez = DateTime.TryParse(quando, CultureInfo.InvariantCulture,
                           DateTimeStyles.None, out var dt)
            ? dt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : "data desconhecida";
    }

    public ConexaoOfVM ItemSelecionado
    {
        get => _itemSelecionado;
        set
        {
            // SetProperty returns false for the same value, so reselecting the current item does
            // not reload.
            if (!SetProperty(ref _itemSelecionado, value)) return;
            // Everything tied to the previous item is cleared first, so its accounts and invoices
            // never show under the new one.
            Contas.Clear();
            Faturas.Clear();
            ContaSelecionada = null;
            LimparCarteira();
            if (value is not null)
            {
                _ultimoItemId = value.ItemId; // tela lembra o último item consultado
                // The load task is kept so AoAbrirSemGuardaAsync can await it before restoring the
                // remembered account.
                UltimaCarga = CarregarContasAsync(value);
            }
        }
    }

    /// <summary>Carteira de investimentos e de empréstimos do conector, quando ele as envia.</summary>
    private void LimparCarteira()
    {
        // TemMovimentos is notified by hand at the end, because clearing the collections does not
        // raise it.
        Investimentos.Clear();
        Emprestimos.Clear();
        Movimentos.Clear();
        AvisoDaCarteira = "";
        TituloDosMovimentos = "";
        OnPropertyChanged(nameof(TemMovimentos));
    }

    /// <summary>
    /// Escolher a conta ajusta as contas oferecidas pela importação (cartão ou não, mesma moeda),
    /// escolhe a conta lembrada para ela e atualiza a situação; num cartão, carrega as faturas.
    /// </summary>
    public ContaOfVM ContaSelecionada
    {
        get => _contaSelecionada;
        set
        {
            if (!SetProperty(ref _contaSelecionada, value)) return;
            Faturas.Clear();
            // Clearing the account only refreshes the two dependent properties; the import filters
            // keep their last values.
            if (value is null) { OnPropertyChanged(nameof(PodeDesfazerDaConta)); OnPropertyChanged(nameof(UltimaDaContaTexto)); return; }
            _ultimaContaId = value.Id;
            // The filters must be set before CarregarContasDoApp reloads the list, and the list
            // must be loaded before EscolherLembrada picks from it.
            Importacao.SoCartao = value.EhCartao;
            Importacao.SoMoeda = value.Moeda; // a conta do extrato só entra a da mesma moeda
            Importacao.CarregarContasDoApp();
            // A última importação lembrada, pela mesma chave que a importação usa.
            if (ItemSelecionado is not null) Importacao.EscolherLembrada(ChaveDe(ItemSelecionado, value));
            AtualizarSituacao(value);
            OnPropertyChanged(nameof(PodeDesfazerDaConta));
            OnPropertyChanged(nameof(UltimaDaContaTexto));

            // Only a card account loads invoices, and only while an item is selected.
            if (value.EhCartao && ItemSelecionado is not null)
                UltimaCarga = CarregarFaturasAsync(ItemSelecionado, value);
        }
    }

    /// <summary>A chave da escolha lembrada: conector da conexão + id da conta devolvido pelo
    /// servidor.</summary>
    private static string ChaveDe(ConexaoOfVM item, ContaOfVM conta) => "of:" + item.Conector + "|" + conta.Id;

    /// <summary>Ao abrir a página: carrega as conexões e volta ao último item e à última conta
    /// escolhidos.</summary>
    public async Task AoAbrirAsync()
    {
        // Ao abrir a página nunca sai mensagem de erro: qualquer falha cai em «servidor-mudo» em silêncio.
        try { await AoAbrirSemGuardaAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _razaoDoServidor = "servidor-mudo"; NotificarCabecalho(); }
    }
    /// <summary>
    /// The order matters. App accounts and connections load first, then the previous item (by id)
    /// or the sole item is chosen. With several items and none remembered, nothing is selected.
    /// </summary>
    private async Task AoAbrirSemGuardaAsync()
    {
        Importacao.CarregarContasDoApp();
        await CarregarAsync();
        var anterior = _ultimoItemId is { } aid ? Itens.FirstOrDefault(i => i.ItemId == aid) : null;
        var unico = anterior ?? (Itens.Count == 1 ? Itens[0] : null);
        if (unico is null) return;
        // The remembered account id is read before the item is selected, because selecting the
        // item resets ContaSelecionada.
        var conta = _ultimaContaId;
        ItemSelecionado = unico;
        // Waits for the accounts load so that Contas is filled before the search below.
        if (UltimaCarga is not null) await UltimaCarga;
        // The account is restored only if it is still in the loaded list.
        if (conta is not null && Contas.FirstOrDefault(c => c.Id == conta) is { } c2) ContaSelecionada = c2;
    }

    /// <summary>Entra pelo botão do item do menu: abre e manda TRAZER tudo que esta tela sabe.</summary>
    public async Task AoAbrirETrazerTudoAsync()
    {
        // Each step has its own guard, so a failure to bring new data still lets the panel be
        // read. The per-pass state lives only between these resets.
        _novosATratar = 0;
        await AoAbrirAsync();
        _leituraDaPassada = new();
        _puladasNaPassada.Clear();
        try { await TrazerTudoAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { AvisoDoFim = "Não deu para trazer as novidades: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        try { await LerPainelAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Resultado = "Não deu para ler o painel: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        _leituraDaPassada = null;
        _puladasNaPassada.Clear();
        AbrirACaixaSeHouver();
    }

    /// <summary>
    /// The result ends with a closing guillemet because callers supply the opening one. A conta
    /// named N owned by pessoa P gives "N» de P"; a missing row gives "(conta excluída)»".
    /// </summary>
    private string NomeComDono(long destino)
    {
        var nome = _conn.QuerySingleOrDefault<(string? Nome, string? Pessoa)>(
            "SELECT c.nome AS Nome, p.nome AS Pessoa FROM conta c "
          + "LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id=@destino", new { destino });
        return nome.Nome is null ? "(conta excluída)»" : nome.Nome + "»" + (
            string.IsNullOrWhiteSpace(nome.Pessoa) ? "" : " de " + nome.Pessoa.Trim());
    }

    /// <summary>Situação de uma conta: em que conta do BRABELIX os lançamentos dela entram e a
    /// última importação dessa conta.</summary>
    private void AtualizarSituacao(ContaOfVM conta)
    {
        // Without a selected item there is no key, so the status is left as it was.
        if (ItemSelecionado is null) return;
        var destino = Importacao.ContaLembradaDe(ChaveDe(ItemSelecionado, conta));
        if (destino is null) { conta.Situacao = "ainda não ligada: escolha abaixo em qual conta do BRABELIX os lançamentos entram"; return; }
        var nome = NomeComDono(destino.Value);
        var ultima = Importacao.UltimaImportacaoDe(destino.Value, "open-finance");
        // The last import is looked up by the destination account and the "open-finance" kind, not
        // by the Open Finance account itself.
        conta.Situacao = $"ligada a «{nome}" + (ultima is null ? " · ainda não importada"
            : $" · última importação {Quando(ultima.Value.Quando)} · {Plural.De(ultima.Value.Qtd, "lançamento", "lançamentos")}");
    }

    /// <summary>
    /// A timestamp without an offset is taken as UTC and shown in local time as day/month
    /// hour:minute. Text that does not parse is returned unchanged.
    /// </summary>
    private static string Quando(string iso) => DateTimeOffset.TryParse(iso,
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)
        ? dt.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) : iso;
    public string AvisoDoFim
    {
        get => _avisoDoFim;
        // TemAvisoDoFim is notified only when the message actually changes.
        private set { if (SetProperty(ref _avisoDoFim, value)) OnPropertyChanged(nameof(TemAvisoDoFim)); }
    }
    public bool TemAvisoDoFim => AvisoDoFim.Length > 0;
    /// <summary>
    /// Created once and reused. It does nothing unless a batch origin has been stored in
    /// _origemParaDesfazer.
    /// </summary>
    public RelayCommand DesfazerCommand => _cmdDesfazerCommand ??= new RelayCommand(() =>
    {
        if (_origemParaDesfazer is { } o) DesfazerOrigem(o, _destinoDoDesfazer);
    });

    /// <summary>A última importação da conta do BRABELIX lembrada para a conta selecionada.</summary>
    private (long Origem, string Quando, long Qtd)? UltimaDaConta()
        => ItemSelecionado is { } item && ContaSelecionada is { } conta && Importacao.ContaLembradaDe(ChaveDe(item, conta)) is { } destino
            ? Importacao.UltimaImportacaoDe(destino, "open-finance") : null;

    /// <summary>
    /// Empty when there is no item, no account or no remembered destination, or when that
    /// destination has no import.
    /// </summary>
    public string UltimaDaContaTexto
        => UltimaDaConta() is (_, var quando, var qtd) ? $"Última importação desta conta: {Quando(quando)} · {Plural.De(qtd, "lançamento", "lançamentos")}." : "";

    /// <summary>Desfaz o último lote importado na conta do BRABELIX lembrada para a conta
    /// selecionada.</summary>
    public RelayCommand DesfazerDaContaCommand => _cmdDesfazerDaContaCommand ??= new RelayCommand(() =>
    {
        // Returns when there is no remembered batch for the selected account.
        if (UltimaDaConta() is not (var origem, _, _)) return;
        // The destination name is read only for the result message; UltimaDaConta already required
        // a selected item.
        DesfazerOrigem(origem, ContaSelecionada is { } c && Importacao.ContaLembradaDe(ChaveDe(ItemSelecionado!, c)) is { } destino
            ? _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@destino", new { destino }) : null);
    });

    private void DesfazerOrigem(long origem, string nomeDaConta)
    {
        // The writability check comes first. If it fails, the message is shown and nothing is read
        // or deleted.
        try { ExigirEscrita(); } catch (Exception ex) { AvisoDoFim = MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        // A conta em que o lote entrou, lida antes de ele ser desfeito.
        var contaDoLote = _conn.ExecuteScalar<long?>(
            "SELECT conta_id FROM lancamento WHERE origem_id=@origem LIMIT 1", new { origem });
        // Removidos, Conciliados and ParesDesfeitos from the undo result decide which cleanup runs
        // and which message is shown.
        try
        {
            // The watermark and the start point are deleted only when rows were removed and the
            // batch's account was found. If they stayed, the next read would resume from the
            // undone batch.
            var d = Importacao.Desfazer(origem);
            // A marca d'água da conta sai quando a importação desfeita removeu lançamentos.
            if (d.Removidos > 0 && contaDoLote is { } cl)
                _conn.Execute("DELETE FROM of_marca_dagua WHERE conta_id=@cl", new { cl });
            // O ponto do lote desfeito também sai: sem isto, a próxima leitura nova começava no
            // último ponto.
            if (d.Removidos > 0 && contaDoLote is { } co)
                _conn.Execute("DELETE FROM preferencia WHERE chave=@k", new { k = "of.inicio." + co });
            // Any reconciled row means nothing was undone, and the user is told to undo the
            // reconciliation first.
            AvisoDoFim = d.Conciliados > 0
                ? $"Nada foi desfeito: {Plural.De(d.Conciliados, "lançamento", "lançamentos")} desta importação já foram "
                  + "conferidos com o extrato. Desfaça a conferência antes, se quiser tirar o lote."
                : $"Importação desfeita: {Plural.De(d.Removidos, "lançamento", "lançamentos")} saíram de "
                  + $"«{nomeDaConta ?? "a conta"}»." + (d.ParesDesfeitos > 0
                      ? " " + Plural.De(d.ParesDesfeitos, "transferência desfeita", "transferências desfeitas")
                        + " — a linha que já estava na outra conta ficou." : "")
                  + " Pode importar de novo quando quiser: a próxima leitura começa pela data "
                  + "escolhida em «Trazer as movimentações a partir de».";
            // Desfeito o lote guardado, não há mais o que desfazer por ele.
            if (d.Conciliados == 0 && _origemParaDesfazer == origem) _origemParaDesfazer = null;
        }
        catch (Exception ex) { AvisoDoFim = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        // These refreshes run even after a failed undo, so the buttons, the texts and the panel
        // match the database.
        OnPropertyChanged(nameof(PodeDesfazer));
        OnPropertyChanged(nameof(PodeDesfazerDaConta));
        OnPropertyChanged(nameof(UltimaDaContaTexto));
        if (ContaSelecionada is { } cs) AtualizarSituacao(cs);
        ReavaliarPainel();
    }

    /// <summary>Telas sobre as quais a caixa «A tratar» pode abrir sozinha.</summary>
    private static bool CaixaPodeAbrirSobre(string rota) => rota is null or "" or "tela.cockpit"
        or "tela.open-finance" or "tela.open-finance.trazer" or RotaDaCaixa;

    /// <summary>
    /// Created lazily on the same connection and reused.
    /// </summary>
    private BRABELIX.Data.Repositories.ATratarRepository ATratar
        => _aTratar ??= new BRABELIX.Data.Repositories.ATratarRepository(_conn, null);

    public int NovosATratar => _novosATratar;

    /// <summary>
    /// Skipped while Barrado reports true. The new-items counter grows only when Inserir returns
    /// more than zero. A failure is written to Resultado instead of being thrown.
    /// </summary>
    private void Tratar(string tipo, string chave, string texto, string rota = null, long? transferenciaId = null)
    {
        if (Barrado(out _)) return;
        try
        {
            if (ATratar.Inserir(tipo, chave, texto, rota, transferenciaId) > 0) _novosATratar++;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { Resultado = "A caixa «A tratar» não recebeu um item: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    /// <summary>
    /// Each adopted transfer pair becomes a review item keyed by its transfer id and linked to the
    /// destination account.
    /// </summary>
    private void TratarGravacao(string nomeDaConta, long destino, RelatorioImport rel)
    {
        foreach (var (transferencia, descricao) in Importacao.UltimosParesAdotados)
            Tratar("transferencia-unida", "transf:" + transferencia,
                nomeDaConta + ": " + descricao + " — se não for transferência, desuna",
                "conta:" + destino, transferencia);
        // Uncategorized rows are the rows written minus those categorized and those adopted as
        // pairs, floored at zero. For example, 10 written, 6 categorized and 2 pairs give 2.
        var semCategoria = Math.Max(0, rel.Gravados - rel.Categorizados - rel.ParesAdotados);
        // The key includes the destination, today's date and the batch origin, so each batch files
        // its own item.
        if (semCategoria > 0)
            Tratar("sem-categoria", $"sem-categoria:{destino}:{_hojeIso}:{rel.OrigemId}",
                nomeDaConta + ": " + Plural.De(semCategoria, "lançamento novo sem categoria", "lançamentos novos sem categoria") + " — categorize",
                $"conta:{destino}:sem-categoria");
    }

    /// <summary>
    /// Does nothing when the pass filed no new item. Otherwise it appends the count to AvisoDoFim.
    /// </summary>
    private void AbrirACaixaSeHouver()
    {
        if (_novosATratar <= 0) return;
        AvisoDoFim = (AvisoDoFim.Length > 0 ? AvisoDoFim + " " : "")
            + Plural.De(_novosATratar, "item novo", "itens novos") + " em «Para revisar».";
        // When another screen is in front, the box is not opened and a hint is appended instead.
        if (!CaixaPodeAbrirSobre(RotaAtivaAgora?.Invoke()))
        {
            AvisoDoFim += " Abra em Lançamentos › Para revisar quando quiser.";
            return;
        }
        Navegar?.Invoke(RotaDaCaixa);
    }

    /// <summary>
    /// The fields are refilled from the row in detail before the panel is toggled, including when
    /// it is being closed.
    /// </summary>
    public RelayCommand CriarContaCommand => _cmdCriarContaCommand ??= new RelayCommand(() =>
    { PrepararNovaConta(); MostrarCriarConta = !MostrarCriarConta; });
    public RelayCommand IrParaContasCommand => _cmdIrParaContasCommand ??= new RelayCommand(() => IrParaContas?.Invoke());
    public bool MostrarCriarConta { get => _mostrarCriarConta; set => SetProperty(ref _mostrarCriarConta, value); }
    public string NovaContaNome { get => _novaContaNome; set => SetProperty(ref _novaContaNome, value); }
    public string NovaContaFechamento { get => _novaContaFechamento; set => SetProperty(ref _novaContaFechamento, value); }
    public string NovaContaVencimento { get => _novaContaVencimento; set => SetProperty(ref _novaContaVencimento, value); }
    public string NovaContaAgencia { get => _novaContaAgencia; set => SetProperty(ref _novaContaAgencia, value); }
    public string NovaContaNumero { get => _novaContaNumero; set => SetProperty(ref _novaContaNumero, value); }
    public string VozDaNovaConta { get => _vozDaNovaConta; private set => SetProperty(ref _vozDaNovaConta, value); }
    /// <summary>
    /// Type, owner and person flags are derived from LinhaEmDetalhe and are raised by hand in
    /// PrepararNovaConta.
    /// </summary>
    public bool NovaContaEhCartao => LinhaEmDetalhe?.Conta?.EhCartao ?? false;
    /// <summary>
    /// "SAVINGS_ACCOUNT" (in any case) means a savings account; any other non-card subtype means a
    /// checking account.
    /// </summary>
    public string NovaContaTipoTexto => NovaContaEhCartao ? "cartão de crédito"
        : LinhaEmDetalhe?.Conta?.Subtipo.ToUpperInvariant() == "SAVINGS_ACCOUNT" ? "poupança" : "conta corrente";
    public string NovaContaDeQuem => PessoaDaConexao(LinhaEmDetalhe?.Conexao) is { } id ? NomeDaPessoa(id) : "";
    /// <summary>
    /// Shows the "no owner" state only when the connection has no person and people exist to choose
    /// from.
    /// </summary>
    public bool NovaContaSemPessoa => NovaContaDeQuem.Length == 0 && HaPessoas();
    private string NomeDaPessoa(long id) => _conn.QuerySingleOrDefault<string>(
        "SELECT nome FROM pessoa WHERE id=@id", new { id }) ?? "";

    /// <summary>
    /// Without an account in detail, the fields keep their previous values.
    /// </summary>
    private void PrepararNovaConta()
    {
        var conta = LinhaEmDetalhe?.Conta;
        if (conta is null) return;
        // The transfer identifier is split on '/'. Only exactly three parts fill agency and
        // number; for example, "001/1234/56789" gives agency 1234 and number 56789.
        var partes = (conta.Transferencia ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A card's name gets " final " plus up to the last four characters of its number.
        NovaContaNome = LinhaEmDetalhe!.Conexao.Conector + " · " + conta.Nome
            + (conta.EhCartao && !string.IsNullOrWhiteSpace(conta.Numero) ? " final " + conta.Numero[^Math.Min(4, conta.Numero.Length)..] : "");
        NovaContaAgencia = !conta.EhCartao && partes.Length == 3 ? partes[1] : "";
        NovaContaNumero = !conta.EhCartao && partes.Length == 3 ? partes[2] : "";
        NovaContaFechamento = "";
        NovaContaVencimento = "";
        VozDaNovaConta = "";
        // These properties are computed, so they are raised here for the form to read them again.
        foreach (var p in new[] { nameof(NovaContaEhCartao), nameof(NovaContaTipoTexto), nameof(NovaContaDeQuem), nameof(NovaContaSemPessoa) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// Created once on first access and reused.
    /// </summary>
    public RelayCommand CriarELigarCommand => _cmdCriarELigarCommand ??= new RelayCommand(CriarELigar);
}
