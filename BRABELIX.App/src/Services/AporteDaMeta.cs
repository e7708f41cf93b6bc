using System.Globalization;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O aporte mensal combinado numa meta vira um compromisso da Agenda — o mesmo caminho
/// de toda saída que acontece todo mês —, e cada aporte baixado entra no investimento e
/// na meta, sozinho.
///
/// <para>O aporte da meta sai como transferência para o investimento, numa categoria fora
/// do consumo: não vira consumo, reserva nem orçamento.</para>
///
/// <para>Lançado só de meta aberta, com prazo e sem o alvo alcançado; meta encerrada,
/// apagada ou que chegou ao alvo tira da Agenda os aportes em aberto. O valor é o que o
/// progresso pede HOJE, e <see cref="Recalcular"/> o reajusta quando o progresso muda.</para>
///
/// <para>O DESTINO do aporte é uma aplicação (renda fixa, fundo, o resto de uma caixinha)
/// ou um ativo da posição da meta (B3, exterior).</para></summary>
public sealed class AporteDaMeta(SqliteConnection conn, string hojeIso)
{
    /// <summary>O tipo do destino quando ele é uma aplicação financeira.</summary>
    public const string TipoAplicacao = "aplicacao";

    /// <summary>O prefixo da preferência que casa a série da Agenda com a meta do aporte:
    /// <c>meta.aporte.&lt;id-da-série&gt;</c> → <c>meta-id|tipo-do-destino|destino-id</c>.</summary>
    public const string Prefixo = "meta.aporte.";

    /// <summary>O prefixo da preferência que marca que o aporte de UMA baixa já entrou na
    /// aplicação e na meta: <c>meta.aportebaixado.&lt;previsto-id&gt;</c>.</summary>
    public const string PrefixoDaBaixa = "meta.aportebaixado.";

    /// <summary>A categoria da transferência para um investimento: o dinheiro que
    /// vira aplicação não é consumo, e o grupo dela fica fora do consumo, do orçamento e
    /// da reserva.</summary>
    public const string CodigoDaCategoria = "V2-11-05-03";

    private static readonly CultureInfo Br = new("pt-BR");

    private readonly SqliteConnection _conn = conn;
    private readonly string _hoje = hojeIso;
    private readonly MetaService _svc = new(conn) { HojeIso = hojeIso };
    private readonly MetaRepository _metas = new(conn);
    private readonly CorrecaoDoAlvoService _correcao = new(conn);
    private readonly PreferenciaRepository _prefs = new(conn);

    /// <summary>A descrição do compromisso do aporte na Agenda:
    /// "Aporte em &lt;investimento&gt; · meta &lt;meta&gt;".</summary>
    public static string Descricao(string investimento, string meta) =>
        "Aporte em " + investimento.Trim() + " · meta " + meta.Trim();

    /// <summary>O mesmo dia, no mês seguinte ao dia informado: o aporte começa no mês que
    /// vem, porque o mês em curso o progresso já conta pelo extrato.</summary>
    public static string ProximoMes(string hojeIso) =>
        DateOnly.ParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(1)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>As contas de onde um aporte sai: as correntes e poupanças em reais e de
    /// pessoa natural. Os bancos do dia a dia; o resto do patrimônio
    /// (empresa, saldo em dólar) fica de fora do aporte.</summary>
    public IReadOnlyList<ContaDoAporte> ContasDeOrigem()
    {
        try
        {
            var linhas = _conn.Query<(long Id, string Nome, string Tipo, string? Pessoa, string PessoaNatureza)>(
                """
                SELECT c.id AS Id, c.nome AS Nome, c.tipo AS Tipo, p.nome AS Pessoa,
                       p.natureza AS Natureza
                FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id
                WHERE c.ativa = 1 AND c.tipo IN ('corrente','poupanca')
                  AND COALESCE(c.moeda,'BRL') = 'BRL'
                ORDER BY c.nome COLLATE NOCASE
                """);
            // The legal-person filter runs in memory after the query; accounts with no person get
            // a null nature and stay in the list.
            return linhas.Where(c => c.PessoaNatureza != "juridica")
                .Select(c => new ContaDoAporte(c.Id, c.Nome.Trim() +
                    (c.Tipo == "poupanca" ? " (poupança)" : "")
                    + (c.Pessoa is { Length: > 0 } p ? " · " + p.Trim() : "")))
                .ToList();
        }
        catch (SqliteException)
        {
            return [];                                  // instalação antiga sem essas tabelas
        }
    }

    /// <summary>Para onde o aporte da meta pode ir: primeiro o que já está na posição
    /// da meta (os ativos, o resto de uma caixinha, as aplicações); depois as aplicações
    /// de renda fixa e fundos que não são da empresa, por nome. Cada destino aparece
    /// uma vez só.</summary>
    public IReadOnlyList<DestinoDoAporte> Destinos(long metaId)
    {
        var lista = new List<DestinoDoAporte>();
        var vistos = new HashSet<string>();
        void Incluir(DestinoDoAporte d)
        {
            // HashSet.Add returns false for a key already seen, so the first occurrence wins and
            // the goal's own positions keep the "in position" flag over the general list.
            if (vistos.Add(d.Chave)) lista.Add(d);
        }

        var alocacao = _svc.AlocadoPorAplicacao(metaId, null);

        // (1) O que já está na posição da meta.
        foreach (var l in alocacao.Aplicacoes)
        {
            if (l.EhAtivo && l.AtivoId is { } ativoId)      // b3/etf/fii · br_direto · exterior
                Incluir(new DestinoDoAporte(l.TipoDoAtivo, ativoId, l.Nome, true));
            else if (l.GrupoId is { } caixinha && RestoDaCaixinha(caixinha) is { } resto)
                Incluir(new DestinoDoAporte(TipoAplicacao, resto,
                    "Caixinha " + l.Nome, true));           // a aplicação do resto da caixinha
            else if (l.AplicacaoId > 0)                     // o CDB/tesouro da posição
                Incluir(new DestinoDoAporte(TipoAplicacao, l.AplicacaoId, l.Nome, true));
        }

        // (2) O resto das aplicações de renda fixa e fundos, fora as da empresa.
        var aplic = new AplicacaoFinanceiraRepository(_conn);
        // Only active fixed-income and fund applications are listed here; duplicates of the
        // positions above are dropped by Incluir.
        foreach (var a in aplic.PorClasse("rf", true).Concat(aplic.PorClasse("fundo", true))
                     .Where(x => !_svc.EhDaEmpresa(x.Id))
                     .OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase))
            Incluir(new DestinoDoAporte(TipoAplicacao, a.Id, a.Nome, false));

        return lista;
    }

    /// <summary>A aplicação que guarda o resto da caixinha (<c>resto_id</c>). Sem a
    /// tabela ou a linha da caixinha, <c>null</c>.</summary>
    private long? RestoDaCaixinha(long grupoId)
    {
        try
        {
            return _conn.ExecuteScalar<long?>(
                "SELECT resto_id FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId });
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    // ================= a série na Agenda, e o compromisso de cada aporte =================

    /// <summary>Cada série da Agenda que é o aporte de uma meta, com o par meta/destino
    /// gravado nas preferências.</summary>
    public IReadOnlyList<AporteNaAgenda> Vinculos()
    {
        try
        {
            return _conn.Query<(string Chave, string Valor)>(
                    "SELECT chave AS Chave, valor AS Valor FROM preferencia "
                        + "WHERE chave LIKE 'meta.aporte.%'")
                .Select(x => Ler(x.Chave[Prefixo.Length..], x.Valor))
                .Where(v => v is not null)
                .Select(v => v!)
                .ToList();
        }
        catch (SqliteException)
        {
            return [];                                  // instalação antiga sem a tabela
        }
    }

    private static AporteNaAgenda? Ler(string grupo, string? valor)
    {
        var p = (valor ?? "").Split('|');
        // Anything other than exactly three parts, unsigned integer ids and a non-empty type
        // yields null, so malformed preferences are skipped rather than failing.
        return p.Length == 3
            && long.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out var meta)
            && p[1].Length > 0
            && long.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                ? new AporteNaAgenda(grupo, meta, p[1], id)
                : null;
    }

    /// <summary>O vínculo da série de um grupo (<c>null</c> se não é uma série de aporte).</summary>
    public AporteNaAgenda? Vinculo(string grupo)
    {
        var gid = grupo ?? "";
        return gid.Length == 0 ? null : Ler(gid, _prefs.Obter(Prefixo + gid));
    }

    /// <summary>Se a série do grupo ainda existe e está ativa na Agenda.</summary>
    private bool Ativa(string grupo) =>
        new RecorrenciaRepository(_conn).PorGrupo(grupo) is { Ativa: true };

    /// <summary>O aporte DESTA meta: o vínculo cuja série ainda está ativa na Agenda.
    /// Um vínculo de série cancelada fora daqui não conta.</summary>
    public AporteNaAgenda? DaMeta(long metaId) =>
        Vinculos().FirstOrDefault(v => v.MetaId == metaId && Ativa(v.Grupo));

    /// <summary>O nome do destino como está no cadastro:
    /// "o investimento", quando ele sumiu.</summary>
    public string NomeDoDestino(string tipo, long alvoId)
    {
        try
        {
            // Every type other than "aplicacao" and "b3" is looked up as a foreign investment.
            var nome = tipo switch
            {
                TipoAplicacao => _conn.ExecuteScalar<string?>(
                    "SELECT nome FROM aplicacao_financeira WHERE id=@alvoId", new { alvoId }),
                "b3" => _conn.ExecuteScalar<string?>(
                    "SELECT ticker FROM ativo WHERE id=@alvoId", new { alvoId }) is { } t
                    ? t + " (B3)" : null,
                _ => _conn.ExecuteScalar<string?>(
                    "SELECT COALESCE(ticker, nome) FROM aplicacao_exterior WHERE id=@alvoId",
                    new { alvoId }) is { } e
                    ? e + " (exterior)" : null,
            };
            // A missing row in either table gives the same generic name as a database error.
            return nome?.Trim() ?? "o investimento";
        }
        catch (SqliteException)
        {
            return "o investimento";
        }
    }

    private PlanoDaMeta Plano(Meta meta) =>
        _svc.Plano(meta, _correcao.Alvo(meta, _hoje), _hoje);

    /// <summary>Lança na Agenda a série mensal de saída que leva à <paramref name="metaId"/>
    /// o aporte que o plano pede por mês, da conta de origem para o destino escolhido,
    /// a partir do mês que vem e pelos meses que faltam até o prazo.
    ///
    /// <para>Recusa a meta que acompanha o patrimônio inteiro, a encerrada, a que já tem
    /// o aporte na Agenda, a sem prazo, a que já alcançou o alvo e a de prazo vencido ou
    /// que não cabe mais um mês à frente. A conta de origem precisa ser uma corrente ou
    /// poupança em reais de pessoa natural, e o destino, um da lista da meta.</para></summary>
    public string Lancar(long metaId, long contaId, DestinoDoAporte destino)
    {
        var meta = _metas.Obter(metaId) ?? throw new InvalidOperationException(
            "A meta não existe mais. Nada foi lançado.");

        if (meta.Tipo == "medida")
            throw new InvalidOperationException(
                $"«{meta.Nome}» acompanha o patrimônio inteiro: o ritmo dela é o da "
                + "Projeção, e o aporte não vai para um investimento só. Nada foi lançado.");
        if (meta.EncerradaEm is not null)
            throw new InvalidOperationException(
                $"«{meta.Nome}» está encerrada. Nada foi lançado.");

        // Only a link whose series is still active blocks a new launch, so a series cancelled
        // elsewhere in the schedule allows launching again.
        if (DaMeta(metaId) is { } existente)
            throw new InvalidOperationException(
                $"«{meta.Nome}» já tem o aporte na Agenda, em {NomeDoDestino(existente.Tipo, existente.AlvoId)}. "
                + "Para trocar a conta ou o investimento, "
                + "tire o aporte da Agenda e lance de novo. Nada foi lançado.");

        var plano = Plano(meta);
        if (plano.PrazoIso is null)
            throw new InvalidOperationException(
                $"«{meta.Nome}» não tem prazo: sem data, o BRABELIX não sabe quanto pôr por mês. "
                + "Nada foi lançado.");
        if (plano.Situacao == SituacaoDaMeta.AlvoAlcancado)
            throw new InvalidOperationException(
                $"«{meta.Nome}» já alcançou o alvo: não falta aporte. Nada foi lançado.");
        // This branch and the next both reject a plan with no month left; this one only picks the
        // clearer message when the deadline has not passed but falls before the first instalment
        // next month.
        if (!plano.PrazoVencido
            && plano.MesesRestantes is { } restantes && restantes <= 0
            && plano.AporteMensalNecessario is { } necessario && necessario > 0
            && plano.PrazoIso is { } prazo)
            throw new InvalidOperationException(
                $"O prazo de «{meta.Nome}» é {DataDoDominio.ParaTela(prazo)}, antes da primeira "
                + $"parcela, em {DataDoDominio.ParaTela(ProximoMes(_hoje))}: "
                + "o aporte mensal não cabe mais. Nada foi lançado.");
        // Together these conditions leave a positive monthly amount and a positive month count for
        // the series, which is created with the amount negated as an outflow.
        if (plano.PrazoVencido || plano.MesesRestantes is not { } meses || meses <= 0
                               || plano.AporteMensalNecessario is not { } valor || valor <= 0)
            throw new InvalidOperationException(
                $"O prazo de «{meta.Nome}» já passou: não há mês à frente para o aporte. "
                + "Nada foi lançado.");

        // The origin account must come from ContasDeOrigem, so the same currency, type and
        // legal-person filters apply here as in the picker.
        var contaOrigem = ContasDeOrigem().FirstOrDefault(c => c.Id == contaId)
            ?? throw new InvalidOperationException(
                "Escolha a conta de onde o dinheiro sai: uma conta corrente ou poupança, em reais. "
                + "Nada foi lançado.");
        // Destinations are compared by Chave, so a destination built by the caller is accepted
        // only when it matches one from this goal's list.
        if (!Destinos(metaId).Any(d => d.Chave == destino.Chave))
            throw new InvalidOperationException(
                "Escolha o investimento para onde o dinheiro vai, na lista desta meta. "
                + "Nada foi lançado.");

        var inicio = ProximoMes(_hoje); // o 1º aporte é no mês QUE VEM: o mês em
                                        // curso vem do extrato (o progresso já o conta todo)
        var categoria = _conn.ExecuteScalar<long?>(
            "SELECT id FROM categoria WHERE codigo=@CodigoDaCategoria", new { CodigoDaCategoria });
        var descricao = Descricao(destino.Nome, meta.Nome);

        // The series and its preference link are written in one atomic step; a series without its
        // link would never be recognised as a goal contribution.
        Atomico.Executar(_conn, "aporte_da_meta", () =>
        {
            var grupo = new RecorrenciaService(_conn).CriarSerie(
                "mensal", contaOrigem.Id, inicio, -valor, meses,
                descricao, categoria, hojeIso: _hoje);
            // The stored value is "metaId|tipo|alvoId" with invariant digits, the exact format Ler
            // parses back.
            _prefs.Definir(Prefixo + grupo,
                string.Join('|', meta.Id.ToString(CultureInfo.InvariantCulture),
                    destino.Tipo, destino.AlvoId.ToString(CultureInfo.InvariantCulture)));
        });

        return $"Aporte lançado na Agenda: «{descricao}», {valor.ToString("C2", Br)} por mês "
            + $"saindo de «{contaOrigem.Rotulo}», {Plural.De(meses, "vez", "vezes")} a partir "
            + $"de {DataDoDominio.ParaTela(inicio)}. "
            + "É transferência para o investimento, não despesa: fica fora do consumo, da "
            + "reserva e do orçamento. O valor se ajusta sozinho quando o progresso da meta "
            + "muda; na baixa, o aporte entra no investimento e na meta.";
    }

    /// <summary>Tira o aporte da Agenda: cancela a série inteira. Os compromissos em
    /// aberto saem; os aportes já baixados ficam.</summary>
    public string Tirar(long metaId)
    {
        var meta = _metas.Obter(metaId);
        if (DaMeta(metaId) is not { } vinculo)
            return $"«{meta?.Nome ?? "A meta"}» não tem aporte na Agenda.";

        // Cancelling the series removes the open instalments and reports how many were already
        // settled; those settled ones stay.
        var (futuros, baixados) = new RecorrenciaService(_conn).CancelarSerie(vinculo.Grupo);
        // When the goal no longer exists the name is left blank in this message.
        return $"O aporte de «{meta?.Nome}» saiu da Agenda: "
            + Plural.De(futuros, "compromisso em aberto saiu", "compromissos em aberto saíram")
            + (baixados > 0 ? $", e {(baixados == 1 ? "o já baixado fica" : $"os {baixados} já baixados ficam")}." : ".");
    }

    /// <summary>A linha de estado do aporte na coluna da meta: o valor, o destino com o
    /// nome de hoje e a conta; e a PRÓXIMA chamada, quando a série ainda abre alguma.</summary>
    public string Descrever(long metaId)
    {
        if (DaMeta(metaId) is not { } vinculo) return "";
        var rec = new RecorrenciaRepository(_conn).PorGrupo(vinculo.Grupo);
        // Only open instalments dated today or later count as the next one; a past-due open one is
        // not shown.
        var proxima = _conn.QueryFirstOrDefault<string?>(
            "SELECT data FROM previsto WHERE grupo=@g AND baixado_lancamento_id IS NULL AND data >= @hoje ORDER BY data",
            new { g = vinculo.Grupo, hoje = _hoje });
        var conta = rec is null ? null : _conn.ExecuteScalar<string?>(
            "SELECT nome FROM conta WHERE id=@id", new { id = rec.ContaId });
        // A missing series prints as zero; the stored negative outflow is shown as a positive
        // amount.
        return "Esta meta já tem o aporte na Agenda: " + Math.Abs(rec?.Valor ?? 0m).ToString("C2", Br)
            + " por mês para "
            + NomeDoDestino(vinculo.Tipo, vinculo.AlvoId)
            + (conta is { Length: > 0 } c ? ", saindo de «" + c.Trim() + "»" : "")
            + (proxima is { Length: 10 } p ? "; o próximo é em " + DataDoDominio.ParaTela(p) + "." : ".");
    }

    // ========================= o ajuste do valor, a cada lançamento =========================

    /// <summary>Reajusta, daqui para frente, o valor dos aportes de cada série ativa para o
    /// que o plano da meta pede hoje por mês.
    ///
    /// <para>A meta encerrada ou apagada, ou que chegou ao alvo, tem os aportes em aberto
    /// tirados da Agenda. Com <paramref name="soDaMeta"/>, só a série daquela meta.
    /// Devolve os avisos do que mudou, ou vazio.</para></summary>
    public string Recalcular(long? soDaMeta = null)
    {
        // Without a valid today the plan cannot be dated, so nothing is adjusted and no warning is
        // returned.
        if (!DataCalendario.EhValida(_hoje)) return "";
        var mudou = new List<string>();
        var rec = new RecorrenciaService(_conn);
        var recs = new RecorrenciaRepository(_conn);
        foreach (var vinculo in Vinculos())
        {
            if (soDaMeta is { } alvo && vinculo.MetaId != alvo) continue;
            // A series that is missing or no longer active is left alone, and its goal is not
            // examined at all.
            if (recs.PorGrupo(vinculo.Grupo) is not { Ativa: true } serie) continue; // encerrada
            var meta = _metas.Obter(vinculo.MetaId);
            // A null goal, meaning deleted, also matches this pattern, which is why the message
            // falls back to "apagada".
            if (meta is not { EncerradaEm: null }) // encerrada ou apagada: sai de vez
            {
                rec.CancelarSerie(vinculo.Grupo);
                mudou.Add($"A meta «{meta?.Nome ?? "apagada"}» não está mais aberta: "
                    + "os aportes dela em aberto saíram da Agenda.");
                continue;
            }
            var plano = Plano(meta);
            if (plano.Situacao == SituacaoDaMeta.AlvoAlcancado)
            {
                rec.CancelarSerie(vinculo.Grupo);           // o pendente sai de vez
                mudou.Add($"«{meta.Nome}» chegou ao alvo: os aportes que faltavam saíram da Agenda.");
                continue;
            }
            // A plan that asks for nothing, or has no month left, leaves the series unchanged
            // instead of cancelling it.
            if (plano.AporteMensalNecessario is not { } valor || valor <= 0) continue;
            if (plano.MesesRestantes is not ( > 0 )) continue;
            // The series stores the outflow as a negative amount, so it is compared against
            // -valor; with a stored -500 and a plan of 450, only the instalments from today on are
            // changed, to -450.
            if (serie.Valor != -valor)
            {
                rec.ReajustarDaquiParaFrente(vinculo.Grupo, _hoje, -valor);
                mudou.Add($"O aporte de «{meta.Nome}» na Agenda passou a "
                    + $"{valor.ToString("C2", Br)} por mês: o progresso da meta mudou.");
            }
        }
        return string.Join(" ", mudou);
    }

    // ============================ o aporte, de verdade, na baixa ============================

    /// <summary>Depois da baixa de um compromisso da Agenda: se ele é o aporte de uma
    /// meta, entrega o aporte de verdade — o valor da BAIXA (o extrato é a verdade do
    /// que saiu) entra no investimento e na meta — e devolve o aviso, com um espaço à
    /// frente; vazio, se não era aporte. Cada baixa aporta uma vez: a marca
    /// <c>meta.aportebaixado.&lt;id&gt;</c> evita o aporte em dobro. Uma falha vira aviso,
    /// não exceção.</summary>
    public static string AposABaixa(SqliteConnection conn, long previstoId, string hojeIso)
    {
        try
        {
            // Sem data válida, vale a data do lançamento que baixou o compromisso.
            var aporteAte = DataCalendario.EhValida(hojeIso) && string.CompareOrdinal(hojeIso, "1900-01-01") > 0
                ? hojeIso
                : conn.ExecuteScalar<string>(
                    "SELECT l.data FROM previsto p JOIN lancamento l ON l.id = p.baixado_lancamento_id WHERE p.id=@previstoId",
                    new { previstoId }) ?? hojeIso;
            var aviso = new AporteDaMeta(conn, aporteAte).DepoisDaBaixa(previstoId);
            return aviso.Length == 0 ? "" : " " + aviso;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException
                                        or ArgumentException or FormatException)
        {
            return " O aporte da meta não foi registrado no investimento: " + ex.Message
                + " Abra Metas para tentar de novo.";
        }
    }

    public string DepoisDaBaixa(long previstoId)
    {
        var previsto = new PrevistoRepository(_conn).Obter(previstoId);
        if (previsto is not { Baixado: true, Grupo: { } grupo }
            || Vinculo(grupo) is not { } vinculo)
            return "";
        var marca = PrefixoDaBaixa + previstoId.ToString(CultureInfo.InvariantCulture);
        // Any stored value counts as already delivered, whatever its content; the value written is
        // only the entry date.
        if (_prefs.Obter(marca) is not null)
            return "";                                  // já entregue
        // BaixadoLancamentoId is only dereferenced after the pattern above has confirmed Baixado
        // is true; a settled item is expected to carry the id of the entry that settled it.
        var lanc = new LancamentoRepository(_conn).Obter(previsto.BaixadoLancamentoId!.Value);
        if (lanc is null) return "";                    // a baixa foi desfeita
        // The amount delivered is the absolute value of the settling entry, not the scheduled
        // amount, so a settlement paid for a different value puts exactly that value into the
        // investment and the goal.
        var valor = Math.Abs(lanc.Valor);
        var meta = _metas.Obter(vinculo.MetaId);

        // The idempotence mark is written inside the same atomic step as the allocation, so a
        // failure in the allocation leaves no mark and a later RegistrarBaixasPendentes retries
        // the whole delivery.
        var aportou = Atomico.Executar(_conn, "baixa_do_aporte", () =>
        {
            var msg = meta is null
                ? "A meta deste aporte não existe mais: o dinheiro saiu da conta e nada foi alocado."
                : vinculo.Tipo == TipoAplicacao
                    ? NaAplicacao(meta, vinculo.AlvoId, lanc, valor)
                    : NoAtivo(meta, vinculo.Tipo, vinculo.AlvoId);
            _prefs.Definir(marca, lanc.Data);
            return msg;
        });

        // Recalculating only this goal's series after delivery lets the remaining instalments
        // follow the new progress; it can also cancel the series when this payment reached the
        // target.
        string plano = meta is null ? "" : Recalcular(soDaMeta: meta.Id);
        return plano.Length == 0 ? aportou : aportou + " " + plano;
    }

    /// <summary>A parte do aporte quando o destino é uma aplicação: o valor da baixa entra
    /// na aplicação como evento de aporte ligado ao lançamento (uma vez só) e, com o
    /// percentual combinado da aplicação na meta, a meta cresce por esse percentual;
    /// sem percentual, o aporte é alocado à meta pelo valor total.</summary>
    private string NaAplicacao(Meta meta, long aplicacaoId, Lancamento lanc, decimal valor)
    {
        var produto = _conn.ExecuteScalar<string?>(
            "SELECT nome FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
        if (produto is null)
            return "A aplicação deste aporte não existe mais: registre o aporte à mão em "
                   + "Investimentos › Aplicações (renda fixa e fundos).";

        // Um lançamento já ligado a um evento de aplicação não ganha outro: o aporte não
        // entra em dobro.
        var jaEnviado = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM evento_aplicacao WHERE lancamento_id=@id", new { id = lanc.Id }) > 0;
        if (!jaEnviado)
        {
            var evento = new EventoAplicacaoRepository(_conn).Inserir(EventoAplicacao.Novo(
                aplicacaoId, "aporte", lanc.Data, valor), null);
            _conn.Execute("UPDATE evento_aplicacao SET lancamento_id=@l WHERE id=@id",
                new { l = lanc.Id, id = evento.Id });
            // The category is filled in only when the entry has none, and the UPDATE repeats that
            // condition, so a category the user chose is never overwritten.
            if (lanc.CategoriaId is null &&
                _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@CodigoDaCategoria",
                    new { CodigoDaCategoria }) is { } categoria)
                _conn.Execute(
                    "UPDATE lancamento SET categoria_id=@cat WHERE id=@id AND categoria_id IS NULL",
                    new { cat = categoria, id = lanc.Id });
        }

        var entrega = jaEnviado
            ? "O lançamento do extrato já estava ligado a uma aplicação como aporte "
              + "(nada foi gravado em dobro)."
            : $"O aporte de {valor.ToString("C2", Br)} entrou em «{produto.Trim()}» (aparece em "
              + "Investimentos › Aplicações (renda fixa e fundos)).";

        // Com o percentual combinado da aplicação em que o dinheiro caiu, a meta entra
        // por ele; sem esse percentual, o aporte inteiro é alocado à meta.
        if (PercentualDaMetaNaAplicacao(meta.Id, aplicacaoId) is { } percentual)
            return entrega + $" «{produto.Trim()}» está em «{meta.Nome}» com "
                           + $"{percentual.ToString("0.##", Br)}%: o aporte entra na meta "
                           + "por essa porcentagem.";

        try
        {
            _svc.Alocar(meta.Id, aplicacaoId, valor, lanc.Data);
            return entrega + $" Os {valor.ToString("C2", Br)} foram alocados a «{meta.Nome}».";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return entrega + " O aporte não foi alocado à meta: " + ex.Message;
        }
    }

    /// <summary>O percentual combinado de <paramref name="aplicacaoId"/> em
    /// <paramref name="metaId"/> — a aplicação do cadastro, ou qualquer uma da caixinha
    /// quando a linha da meta é uma caixinha.</summary>
    private decimal? PercentualDaMetaNaAplicacao(long metaId, long aplicacaoId) =>
        _svc.AlocadoPorAplicacao(metaId).Aplicacoes is var linhas
        && linhas.FirstOrDefault(l => !l.EhAtivo
            && l.Percentual is { } p
            && (l.GrupoId is { } g
                ? _svc.AplicacoesDaCaixinha(g).Contains(aplicacaoId)
                : l.AplicacaoId == aplicacaoId)) is { Percentual: { } ok }
            ? ok
            : null;

    /// <summary>A parte do aporte quando o destino é um ativo (ação/FII/ETF na B3,
    /// investimento no exterior): a compra é registrada pelo usuário; a quantidade e o
    /// preço são dele, e o BRABELIX não os inventa.</summary>
    private string NoAtivo(Meta meta, string tipo, long alvoId)
    {
        var nome = NomeDoDestino(tipo, alvoId);
        var caminho = tipo == "b3"
            ? "Investimentos › Operações (compra/venda)"
            : "IRPF › Bens e renda no exterior";
        // The percentage is read only for the warning text: an asset purchase is never recorded or
        // allocated automatically.
        var ja = _svc.AlocadoPorAplicacao(meta.Id).Aplicacoes
            .FirstOrDefault(l => l.TipoDoAtivo == tipo && l.AtivoId == alvoId)?.Percentual;
        return $"O dinheiro saiu da conta para comprar {nome}. Registre a compra em {caminho}: "
            + "a quantidade e o preço são seus, e o BRABELIX não os inventa. "
            + (ja is { } p
                ? $"O ativo já está em «{meta.Nome}» com {p.ToString("0.##", Br)}% da posição: "
                  + "com a compra registrada, a meta conta pelo valor de mercado."
                : $"O ativo não está mais em «{meta.Nome}»: depois da compra, aloque-o em "
                  + "Planejamento › Metas, em «Alocar dinheiro».");
    }

    /// <summary>Entrega os aportes de meta já baixados que ainda não entraram no
    /// investimento, pelo mesmo caminho de <see cref="DepoisDaBaixa"/>; a marca de cada
    /// baixa impede o aporte em dobro.</summary>
    public string RegistrarBaixasPendentes()
    {
        // Each settled instalment goes through DepoisDaBaixa, whose mark makes calling this
        // repeatedly harmless.
        var avisos = new List<string>();
        foreach (var vinculo in Vinculos())
            foreach (var previstoId in _conn.Query<long>(
                         "SELECT id FROM previsto WHERE grupo=@g AND baixado_lancamento_id IS NOT NULL ORDER BY data, id",
                         new { g = vinculo.Grupo }))
            {
                var aviso = DepoisDaBaixa(previstoId);
                if (aviso is { Length: > 0 }) avisos.Add(aviso);
            }
        return string.Join(" ", avisos);
    }
}
