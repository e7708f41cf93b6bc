using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Posição calculada na própria hora, por custo médio móvel: cada compra refaz o custo médio
/// considerando as movimentações passadas do ativo; vendas só baixam a quantidade.
/// Eventos corporativos entram na linha do tempo na sua data.
/// </summary>
public sealed class PosicaoService
{
    // Saldos residuais abaixo desta tolerância são tratados como zero.
    public static readonly decimal ToleranciaDeQuantidade = 0.000001m;

    private readonly OperacaoRepository _operacoes;
    private readonly AtivoRepository _ativos;
    private readonly TimedExecutor _timing;
    private readonly EventoCorporativoRepository _eventos;
    private readonly AluguelRepository _aluguel;
    private readonly SqliteConnection _conn;
    private bool? _temAluguel;
    private Dictionary<long, IReadOnlySet<long>>? _tomadorDaCadeia;

    public PosicaoService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        _timing = timing ?? new TimedExecutor();
        _conn = conn;
        _operacoes = new OperacaoRepository(conn, _timing);
        _ativos = new AtivoRepository(conn, _timing);
        _eventos = new EventoCorporativoRepository(conn, _timing);
        _aluguel = new AluguelRepository(conn, _timing);
    }

    /// <summary>
    /// The ticker is looked up only if the walk needs it for the insufficient-position error.
    /// </summary>
    public Posicao Posicao(long ativoId, string corteIso, long? pessoaId = null,
                           (string Data, long Id)? antesDe = null) =>
        _timing.Run("Posicao.Calcular", () => Caminhar(
            ativoId,
            Ops(ativoId, corteIso, pessoaId),
            _eventos.AteCorte(ativoId, corteIso),
            antesDe,
            () => _ativos.Obter(ativoId)?.Ticker ?? $"#{ativoId}"));

    /// <summary>
    /// Posição de um ativo descontando as operações das pessoas listadas.
    /// </summary>
    public Posicao PosicaoExcetoDe(long ativoId, string corteIso, IReadOnlyCollection<long> pessoas) =>
        _timing.Run("Posicao.CalcularExceto", () =>
        {
            // Ids of every operation belonging to the excluded people, matched by id against the
            // consolidated list.
            var fora = pessoas.SelectMany(p =>
                _operacoes.AteCorte(ativoId, corteIso, p).Select(o => o.Id)).ToHashSet();

            // Sem o "Ops", as operações do tomador de um aluguel entrariam em dobro no consolidado.
            var ops = Ops(ativoId, corteIso, null).Where(o => !fora.Contains(o.Id)).ToList();
            var eventos = _eventos.AteCorte(ativoId, corteIso);

            return Caminhar(ativoId, ops, eventos, null, () => _ativos.Obter(ativoId)?.Ticker ?? $"#{ativoId}");
        });

    /// <summary>
    /// Posição do ativo somando a de cada titular: as operações são agrupadas pelo dono da
    /// conta, cada grupo tem o seu próprio PM, e as quantidades e custos são somados.
    /// </summary>
    public Posicao PosicaoDeTodos(long ativoId, string corteIso) =>
        _timing.Run("Posicao.DeTodos", () =>
        {
            var ops = Ops(ativoId, corteIso, null);
            var donos = DonosDasContas();
            // Operations with no account, or whose account has no owner, all share the null group.
            var grupos = ops.GroupBy(o => o.ContaId is long c && donos.TryGetValue(c, out var d)
                ? d : (long?)null).ToList();

            // Um titular só: a posição consolidada comum serve.
            if (grupos.Count <= 1) return Posicao(ativoId, corteIso);

            var eventos = _eventos.AteCorte(ativoId, corteIso);
            decimal qtd = 0m, custo = 0m;
            foreach (var grupo in grupos)
            {
                Posicao p;
                try { p = Caminhar(ativoId, grupo.ToList(), eventos); }
                // O saldo de um titular isolado pode ficar insuficiente enquanto o conjunto
                // inteiro bate; nesse caso vale a posição consolidada.
                catch (PosicaoInsuficienteException) { return Posicao(ativoId, corteIso); }
                qtd += p.Quantidade;
                custo += p.CustoTotal;
            }
            // The combined PM is weighted by quantity: total cost over total quantity.
            return new Posicao(ativoId, qtd, qtd == 0m ? 0m : custo / qtd, custo);
        });

    /// <summary>
    /// Conta → titular, lido uma vez por chamada.
    /// </summary>
    private Dictionary<long, long?> DonosDasContas() =>
        _conn.Query<(long ContaId, long? PessoaId)>(
            "SELECT id, pessoa_id FROM conta").ToDictionary(x => x.ContaId, x => x.PessoaId);

    /// <summary>
    /// Extrato por titular + soma. Cada titular sai com PM próprio. As linhas de evento
    /// corporativo repetidas entre titulares são deduplicadas.
    /// </summary>
    // Devolve null quando não há o que somar (um titular só, ou operação sem conta com dono).
    public IReadOnlyList<LinhaPosicional>? ExtratoPorTitular(long ativoId, string corteIso)
    {
        var donos = DonosDasContas();
        // Se qualquer operação ficou sem dono, o extrato plano mostra todas elas.
        var titulares = new HashSet<long>();
        // The first operation without an owned account ends the statement with null.
        foreach (var o in OpsCruas(ativoId, corteIso, null))
            if (o.ContaId is not { } c || !donos.TryGetValue(c, out var con) || con is not { } p) return null;
            else titulares.Add(p);
        if (titulares.Count <= 1) return null;

        var vistos = new HashSet<long>();
        var linhas = new List<LinhaPosicional>();
        foreach (var pid in titulares.OrderBy(x => x))
            foreach (var l in ExtratoPosicional(ativoId, corteIso, pid))
            {
                // Among holders, only the lowest person id keeps a given event line, since holders
                // are visited in ascending order.
                if (l.Evento is not null && !vistos.Add(l.Evento.Id)) continue;
                linhas.Add(l);
            }
        // Dates compare as ISO strings. On the same date, event lines come before operations, then
        // lines follow by operation Id.
        return linhas.OrderBy(l => l.Evento?.Data ?? l.Operacao.Data, StringComparer.Ordinal)
            .ThenBy(l => l.Evento is null ? 1 : 0).ThenBy(l => l.Operacao.Id).ToList();
    }

    /// <summary>
    /// Caminhada única que opera sobre listas já ordenadas, sem I/O. Fica como `static`
    /// para poder ser reusada por quem já tem as operações em mãos.
    /// </summary>
    public static Posicao Caminhar(long ativoId, IReadOnlyList<Operacao> ops,
                                   IReadOnlyList<EventoCorporativo> eventos,
                                   (string Data, long Id)? antesDe = null,
                                   Func<string>? ticker = null)
    {
        decimal qtd = 0, pm = 0;
        decimal? pmCorte = null;   // posição congelada no momento de `antesDe`
        decimal qtdCorte = 0;
        var i = 0;
        // O casamento de daytrade é por dia inteiro.
        var dt = DayTradeDoDia.NaPosicao(ops);
        foreach (var o in ops)
        {
            // Eventos corporativos mexem em qtd e pm, portanto entram na linha do tempo
            // na sua data — não no fim.
            while (i < eventos.Count && string.CompareOrdinal(eventos[i].Data, o.Data) <= 0)
            {
                // Freezing is checked before each event is applied. An event dated on the cut day
                // itself is applied before the freeze; only later-dated events are excluded.
                if (antesDe is { } cor1 && pmCorte is null
                    && string.CompareOrdinal(eventos[i].Data, cor1.Data) > 0)
                { pmCorte = pm; qtdCorte = qtd; }
                (qtd, pm) = Aplicar(eventos[i++], qtd, pm);
            }
            if (antesDe is { } cor)
            {
                // The position is frozen just before the operation identified by `antesDe`: at the
                // first later date, or on the same date at the first Id greater than or equal to
                // it.
                if (pmCorte is null &&
                    (string.CompareOrdinal(o.Data, cor.Data) > 0 ||
                     (o.Data == cor.Data && o.Id >= cor.Id)))
                { pmCorte = pm; qtdCorte = qtd; }
            }
            var (fechada, veio) = DayTradeDoDia.De(o, dt);
            if (o.Tipo == "compra")
            {
                var novaQtd = qtd + fechada;
                // Buying only the leg left after same-day matching. With 100 held at PM 10, a buy
                // of 50 costing 600 gives (1000 + 600) / 150 = 10.6667.
                pm = novaQtd > 0 ? (qtd * pm + veio) / novaQtd : 0m;   // o custo entra já com as taxas
                qtd = novaQtd;
            }
            else
            {
                // A sale may exceed the balance by up to the tolerance without throwing; the small
                // remainder is then snapped to zero below.
                if (fechada > qtd + ToleranciaDeQuantidade)
                    throw new PosicaoInsuficienteException((ticker?.Invoke()) ?? $"#{ativoId}");
                qtd -= fechada;
                if (Math.Abs(qtd) < ToleranciaDeQuantidade) qtd = 0m;
            }
        }
        while (i < eventos.Count)
        {
            if (antesDe is { } cor1 && pmCorte is null
                && string.CompareOrdinal(eventos[i].Data, cor1.Data) > 0)
            { pmCorte = pm; qtdCorte = qtd; }
            (qtd, pm) = Aplicar(eventos[i++], qtd, pm);
        }

        // Once frozen, the result reports the frozen state and ignores everything applied after
        // it.
        return pmCorte is { } pc
            ? new Posicao(ativoId, qtdCorte, qtdCorte == 0 ? 0 : pc, qtdCorte * pc)
            : new Posicao(ativoId, qtd, qtd == 0 ? 0 : pm, qtd * pm);
    }

    public static (decimal qtd, decimal pm) Aplicar(EventoCorporativo e, decimal qtd, decimal pm)
    {
        // Zero or negative quantity leaves both values unchanged.
        if (qtd <= 0) return (qtd, pm);                // evento sem posição não tem efeito

        var custo = qtd * pm;
        if (e.Tipo == "bonificacao")
        {
            // Fator is the proportion of new shares. With 100 at PM 10, Fator 0.1 and unit cost 5:
            // 10 new shares, cost 1050, quantity 110, PM 9.5455.
            var novas = qtd * e.Fator;
            custo += novas * (e.CustoUnitario ?? 0);   // bonificação entra no custo só se tiver preço
            qtd += novas;
        }
        else qtd *= e.Fator;
        return (qtd, qtd > 0 ? custo / qtd : 0m);
    }

    /// <summary>
    /// Linha por linha do que aconteceu com o ativo e quanto custa a custódia depois
    /// de cada uma. Eventos corporativos entram na sequência na data em que ocorreram, e mudam a
    /// quantidade e o PM que as linhas seguintes carregam.
    /// </summary>
    public IReadOnlyList<LinhaPosicional> ExtratoPosicional(long ativoId, string corteIso,
                                                            long? pessoaId = null)
    {
        return _timing.Run("Posicao.ExtratoPosicional", () =>
        {
            var linhas = new List<LinhaPosicional>();
            decimal qtd = 0, pm = 0;
            var doTomador = IdsDoTomador(ativoId);
            var ops = OpsCruas(ativoId, corteIso, pessoaId);
            // Same-day matching leaves out the borrower's operations, so quantities agree with
            // what Ops feeds to Caminhar.
            var dt = DayTradeDoDia.NaPosicao(doTomador.Count > 0
                ? ops.Where(o => !doTomador.Contains(o.Id)).ToList()
                : ops);
            var eventos = _eventos.AteCorte(ativoId, corteIso);
            var i = 0;

            foreach (var o in ops)
            {
                while (i < eventos.Count && string.CompareOrdinal(eventos[i].Data, o.Data) <= 0)
                {
                    var anterior = qtd;
                    (qtd, pm) = Aplicar(eventos[i], qtd, pm);
                    // The event is shown as an operation with a negative id, so it cannot clash
                    // with real ids. Its quantity is the change the event caused.
                    linhas.Add(new LinhaPosicional(
                        new Operacao(-eventos[i].Id, ativoId, null, "evento", eventos[i].Data,
                            qtd - anterior, 0, 0, null, eventos[i].CriadoEm), qtd, pm, qtd * pm,
                        eventos[i]));
                    i++;
                }
                // Operação do tomador aparece no extrato sem mexer na posição
                // (ver AluguelRepository.IdsDoTomador).
                if (doTomador.Contains(o.Id))
                {
                    linhas.Add(new LinhaPosicional(o, qtd, pm, qtd * pm));
                    continue;
                }
                var (fechada, veio) = DayTradeDoDia.De(o, dt);
                if (o.Tipo == "compra")
                {
                    var novaQtd = qtd + fechada;
                    pm = novaQtd > 0 ? (qtd * pm + veio) / novaQtd : 0m;
                    qtd = novaQtd;
                }
                else
                {
                    // There is no balance check here, unlike Caminhar, so a sale larger than the
                    // holding carries a negative quantity into the next lines.
                    qtd -= fechada;
                    if (Math.Abs(qtd) < ToleranciaDeQuantidade) qtd = 0m;
                }
                // PM vigente é por linha: o mesmo ativo passa por vários preços médios ao longo
                // das operações.
                linhas.Add(new LinhaPosicional(o, qtd, pm, qtd * pm));
            }
            while (i < eventos.Count)
            {
                var anterior = qtd;
                (qtd, pm) = Aplicar(eventos[i], qtd, pm);
                linhas.Add(new LinhaPosicional(
                    new Operacao(-eventos[i].Id, ativoId, null, "evento", eventos[i].Data,
                        qtd - anterior, 0, 0, null, eventos[i].CriadoEm), qtd, pm, qtd * pm,
                    eventos[i]));
                i++;
            }
            return (IReadOnlyList<LinhaPosicional>)linhas;
        });
    }

    /// <summary>As operações como estão no banco no corte, antes de qualquer desconto.</summary>
    private IReadOnlyList<Operacao> OpsCruas(long ativoId, string corteIso, long? pessoaId) =>
        pessoaId is { } p
            ? _operacoes.AteCorte(ativoId, corteIso, p)
            : _operacoes.AteCorte(ativoId, corteIso);

    /// <summary>
    /// Operações que entram no cálculo: todas, menos as do tomador de cada aluguel na cadeia
    /// (ver AluguelRepository.IdsDoTomador).
    /// </summary>
    private IReadOnlyList<Operacao> Ops(long ativoId, string corteIso, long? pessoaId)
    {
        var ops = OpsCruas(ativoId, corteIso, pessoaId);
        var doTomador = IdsDoTomador(ativoId);
        return doTomador.Count == 0 ? ops
             : ops.Where(o => !doTomador.Contains(o.Id)).ToList();
    }

    // Verifica uma vez se existe algum aluguel; sem nenhum, não há o que consultar por ativo.
    private IReadOnlySet<long> IdsDoTomador(long ativoId)
    {
        // Checked once per service instance; rentals recorded after this point are not seen by
        // this instance.
        _temAluguel ??= AluguelRepository.TemAluguel(_conn);
        if (_temAluguel != true)
            return Nenhum;

        // Dentro de uma leitura única (LerUmaVezAte) o resultado por ativo é memoizado.
        if (_tomadorDaCadeia is null)
            return _aluguel.IdsDoTomador(ativoId);
        // Memoized per asset until the enclosing read is disposed.
        if (!_tomadorDaCadeia.TryGetValue(ativoId, out var ids))
            _tomadorDaCadeia[ativoId] = ids = _aluguel.IdsDoTomador(ativoId);
        return ids;
    }

    /// <summary>
    /// Shared empty set returned to every caller; it is never modified.
    /// </summary>
    private static readonly IReadOnlySet<long> Nenhum = new HashSet<long>();

    /// <summary>Ver <see cref="BRABELIX.Data.Repositories.OperacaoRepository.LerUmaVezAte"/>.</summary>
    public IDisposable LerUmaVezAte(string corteMaximo)
    {
        var ops = _operacoes.LerUmaVezAte(corteMaximo);
        var eventos = _eventos.LerUmaVezAte(corteMaximo);
        // A memoização da cadeia do tomador vale só durante esta leitura e é desfeita no fim.
        var tomadorAntes = _tomadorDaCadeia;
        // The previous map is saved first, so a nested read gets its own memo and the outer one
        // comes back when it ends.
        _tomadorDaCadeia = new Dictionary<long, IReadOnlySet<long>>();
        return new FimDaCadeia(() =>
        {
            _tomadorDaCadeia = tomadorAntes;
            // Released in reverse order of creation.
            eventos.Dispose();
            ops.Dispose();
        });
    }
}

/// <summary>
/// Uma linha do extrato do ativo: o que aconteceu numa data e com que quantidade, PM e custo
/// fica a custódia logo depois disso. Linha de evento corporativo vem com
/// <see cref="Evento"/> preenchido (<see cref="Operacao"/> então é uma projeção dele).
/// </summary>
public sealed record LinhaPosicional(
    Operacao Operacao,
    decimal QtdAcumulada,
    decimal PmVigente,
    decimal CustoAcumulado,
    EventoCorporativo? Evento = null);
