using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// A atualização das cotações ao abrir o arquivo.
///
/// Com a atualização geral disponível, a passada inteira (moedas e ativos) roda de uma vez; sem ela,
/// as cotações são sincronizadas pela carteira e os ativos (aplicações no exterior e criptoativos)
/// vão ao pedido de cotação.
/// <list type="bullet">
///   <item>Só roda ligada nas Preferências, com base aberta e com a escrita liberada.</item>
///   <item>Um erro não derruba nada: o que está na base continua valendo e o resultado diz que não terminou.</item>
/// </list>
/// </summary>
public sealed class AtualizacaoAoAbrir
{
    private readonly SessaoBanco _sessao;
    private readonly PreferenciasService _prefs;
    private readonly GuardaDeEscrita _guarda;
    private readonly Func<ISnapshotFonte> _fonte;
    private readonly Func<IPedidoDeCotacao> _pedido;
    private readonly Func<string> _hojeIso;
    private readonly RenovadorDeLicenca? _renovador;

    // A atualização geral: criada só no primeiro uso; um teste injeta a própria.
    private readonly Func<AtualizacaoGeral?>? _fabricaDaGeral;
    private AtualizacaoGeral? _geral;
    private bool _geralPedida;
    private readonly Func<DateTimeOffset> _agora;

    // Diz se o perfil do processo está gravando neste momento.
    public Func<bool> EmGravacao { get; set; } = static () => PerfilDoProcesso.EmGravacao;

    // O último disparo, o texto do seu resultado e quantos disparos houve.
    public Task? Ultima { get; private set; }
    public string? Resultado { get; private set; }
    public int Disparos { get; private set; }

    // Avisa o fim de cada passada.
    public event Action? Terminou;

    public AtualizacaoAoAbrir(SessaoBanco sessao, PreferenciasService prefs, GuardaDeEscrita guarda,
        Func<ISnapshotFonte> fonte, Func<IPedidoDeCotacao> pedido, Func<string>? hojeIso = null,
        RenovadorDeLicenca? renovador = null, Func<AtualizacaoGeral?>? geral = null,
        Func<DateTimeOffset>? agora = null)
    {
        _sessao = sessao;
        _prefs = prefs;
        _guarda = guarda;
        _fonte = fonte;
        _pedido = pedido;
        _renovador = renovador;
        _fabricaDaGeral = geral;
        _agora = agora ?? (() => DateTimeOffset.Now);
        // A data de referência sai do relógio; um teste injeta um dia fixo.
        _hojeIso = hojeIso ?? (() => DateTime.Today.ToString("yyyy-MM-dd"));
        _sessao.Mudou += AoMudarABase;
    }

    /// <summary>A atualização geral desta abertura — criada no primeiro uso, quando assina o aviso de
    /// fim uma única vez.</summary>
    public AtualizacaoGeral? Geral
    {
        get
        {
            // The flag, not a null check, guards creation: when the factory yields null the
            // factory is never asked again and the wallet path is used for this instance.
            if (!_geralPedida)
            {
                _geralPedida = true;
                _geral = _fabricaDaGeral?.Invoke();
                // Subscribed once, here, so the stamp and the end notice fire once per pass rather
                // than once per access.
                if (_geral is not null) _geral.Terminou += AoTerminarAPassada;
            }
            return _geral;
        }
    }

    /// <summary>A passada terminou com etapas feitas e sem interrupção: o instante e o resumo ficam
    /// carimbados no arquivo. Depois, sempre, o aviso de fim.</summary>
    private void AoTerminarAPassada()
    {
        try
        {
            // Only a pass that did at least one step and was not interrupted is stamped; otherwise
            // the file keeps its previous stamp.
            var geral = _geral; if (geral is null || geral.Feitas <= 0 || geral.UltimaInterrompida) return;
            var conn = _sessao.Conexao; if (conn is null) return;
            new CarimboDaAtualizacaoService(conn).Carimbar(
                _agora().ToString("O", System.Globalization.CultureInfo.InvariantCulture), geral.Resumo);
        }
        catch { /* o carimbo nao detem a passada */ }
        // Runs even when stamping failed or was skipped; a listener's exception is swallowed so it
        // cannot break the pass.
        try { Terminou?.Invoke(); } catch { }
    }

    private void AoMudarABase()
    {
        if (!_sessao.Aberto || _sessao.CaminhoAtual is null)
        {
            // Base fechada: a passada em curso é cancelada.
            var g = _geral;
            if (g is not null && g.EmCurso) g.Cancelar();
            return;
        }
        // Chaveado pelo CAMINHO, não pela referência da conexão: o recarregar da MESMA base não refaz
        // a passada ainda em curso.
        if (string.Equals(_ultimaBase, _sessao.CaminhoAtual, StringComparison.OrdinalIgnoreCase)
            && Ultima is { IsCompleted: false }) return;
        _ultimaBase = _sessao.CaminhoAtual;
        // A passada viva da base anterior é cancelada; a nova começa quando ela parar.
        var viva = _geral;
        // A live pass from the previous base is cancelled and the new one waits for it, so two
        // passes never run over the same AtualizacaoGeral.
        if (viva is not null && viva.EmCurso)
        {
            viva.Cancelar();
            Ultima = RecomecarQuandoParar(Ultima, _sessao.CaminhoAtual);
            return;
        }
        Ultima = ExecutarAsync();
    }

    private string? _ultimaBase;

    /// <summary>Recomeço numa base nova com a passada anterior ainda parando: espera a tarefa anterior,
    /// depois a passada sair de curso (no máximo 3000 esperas de 100 ms), e então roda a da base
    /// corrente, se ela ainda for a mesma.</summary>
    private async Task RecomecarQuandoParar(Task? anterior, string caminho)
    {
        try { if (anterior is not null) await anterior; } catch { }
        // At most 3000 waits of 100 ms, about 5 minutes; after that the new pass starts even if
        // the old one still reports running.
        for (var tentativas = 0; tentativas < 3000; tentativas++)
        {
            var atual = _geral;
            if (atual is null || !atual.EmCurso) break;
            await Task.Delay(100);
        }
        // Runs only if the session still points to the same path; a further change meanwhile has
        // already scheduled its own pass.
        if (_sessao.Aberto && string.Equals(_sessao.CaminhoAtual, caminho, StringComparison.OrdinalIgnoreCase))
            await ExecutarAsync();
    }

    // Base nova: falta a tabela de contas ou a de lançamentos, ou as duas estão vazias. Um erro na
    // consulta não é base nova.
    public static bool BaseNova(System.Data.IDbConnection conn)
    {
        try
        {
            // Fewer than 2 means one of the two tables is missing.
            if (conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('conta','lancamento')") < 2L)
                return true;
            return conn.ExecuteScalar<long>(
                "SELECT (SELECT COUNT(*) FROM conta) + (SELECT COUNT(*) FROM lancamento)") == 0L;
        }
        catch { return false; }
    }

    public async Task ExecutarAsync()
    {
        // Counted before any check, so skipped runs (preference off, no base, writing blocked)
        // still count as triggers.
        Disparos++;
        // The pass starts after the code that opened the base has finished: a base just created
        // is migrated right after SessaoBanco.Criar raises Mudou, and the steps read its tables.
        await Task.Yield();
        try
        {
            if (!_prefs.Atual.AtualizarCotacoesAoAbrir) { Resultado = "Atualização ao abrir desligada em Preferências."; return; }
            var conn = _sessao.Conexao;
            if (conn is null) { Resultado = "Sem base aberta."; return; }
            if (!_guarda.PodeEscrever) { Resultado = "As cotações não foram atualizadas ao abrir: " + _guarda.Motivo; return; }
            // Com a atualização geral, a passada inteira de uma vez — moedas e ativos.
            var geral = Geral;
            if (geral is not null)
            {
                // Calculada ANTES da passada: vale o que a base era, não o que a passada vai gravar.
                geral.SemJanelaNaProxima = BaseNova(conn);
                // The argument is true only when the process profile is not recording.
                await geral.ExecutarAsync(!EmGravacao());
                Resultado = geral.Resumo;
                return;
            }
            var hoje = _hojeIso();
            var vm = new CarteiraViewModel(conn, _fonte(), hoje, hoje) { Renovador = _renovador, Guarda = _guarda };
            // ConfigureAwait(false): what follows, including the end notice, may run off the UI
            // thread.
            int n = await vm.AtualizarCotacoesAsync(hoje).ConfigureAwait(false);
            var voz = vm.ErroSync ?? Plural.De(n, "cotação sincronizada", "cotações sincronizadas") + " ao abrir.";
            // Ativos em cotação: ticker das aplicações no exterior e símbolo dos criptoativos ativos.
            var ativos = new List<(string Ticker, string Classe)>();
            // Each source is read in its own try so a missing table for one asset class does not
            // drop the other.
            try { foreach (var t in conn.Query<string>("SELECT DISTINCT ticker FROM aplicacao_exterior WHERE ticker IS NOT NULL AND trim(ticker) <> ''")) ativos.Add((t.Trim().ToUpperInvariant(), "eua")); }
            catch { }
            try { foreach (var a in new BRABELIX.Data.Repositories.CriptoAtivoRepository(conn).Listar().Where(a => a.Ativa)) ativos.Add((a.Simbolo.Trim().ToUpperInvariant(), "cripto")); }
            catch { }
            // The quote request is made only when there is at least one ticker or symbol.
            if (ativos.Count > 0)
            {
                var r = await _pedido().PedirAsync(ativos).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(r)) voz += " " + r;
            }
            Resultado = voz;
        }
        catch (Exception ex) { Resultado = "A atualização ao abrir não terminou (" + ex.GetType().Name + "); o que está na base continua valendo."; }
        finally
        {
            // O aviso de fim SEMPRE.
            try { Terminou?.Invoke(); } catch { }
        }
    }
}
