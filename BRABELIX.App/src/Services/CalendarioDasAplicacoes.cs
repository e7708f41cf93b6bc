using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public static class CalendarioDasAplicacoes
{
    public const string GrupoVencimento = "apl-venc-";
    public const string GrupoCarencia = "apl-car-";
    private static readonly CultureInfo Br = new("pt-BR");
    private static readonly HashSet<string> TiposDaTabelaRegressiva = new(StringComparer.OrdinalIgnoreCase) { "cdb", "rdb", "tesouro" };
    private static string D(string iso) => DataDoDominio.ParaTela(iso);

    /// <summary>
    /// Aplicações ativas com o que é necessário para sincronizar a Agenda: os datados
    /// e o saldo de cada uma. É a mesma leitura que o cálculo da posição usa, para um
    /// mesmo número aparecer igual na tela da Agenda e no guia da linha do tempo.
    /// </summary>
    public static IReadOnlyList<AplicacaoNoTempo> Ativas(SqliteConnection conn, string hojeIso, bool soDaFamilia = false)
    {
        var metas = new MetaService(conn);
        // NULLIF turns an empty text into NULL, so the maturity date falls back to the
        // `vencimento` column and the grace date stays absent.
        return conn.Query<(long, string, string, string, string, string, string, string, long?)>(
                "SELECT id, nome, classe, tipo, data_aplicacao, COALESCE(NULLIF(data_vencimento,''), NULLIF(vencimento,'')), NULLIF(carencia_ate,''), valor_resgatavel, conta_id FROM aplicacao_financeira a WHERE ativa = 1"
                + (soDaFamilia ? " AND NOT EXISTS (SELECT 1 FROM conta c JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id = a.conta_id AND p.natureza = 'juridica')" : ""))
            .ToList()
            .Select(l => new AplicacaoNoTempo(
                Id: l.Item1, Nome: l.Item2, Classe: l.Item3, Tipo: l.Item4,
                DataAplicacao: l.Item5, Vencimento: l.Item6, CarenciaAte: l.Item7,
                Resgatavel: decimal.TryParse(l.Rest.Item1, System.Globalization.NumberStyles.Number,
                                System.Globalization.CultureInfo.InvariantCulture, out var r) ? r : null,
                Saldo: metas.BaseDaAplicacao(l.Item1, hojeIso), // R1: o mesmo M1 que a Tela do dinheiro exibe
                ContaId: l.Rest.Item2))
            .ToList();
    }

    /// <summary>
    /// Mantém na Agenda o que cada aplicação volta e o que começa, cada uma num grupo
    /// fixo por aplicação: a cada abertura o lançamento do dia atualiza o saldo que
    /// rende no caminho, e vencida a aplicação a linha sai sozinha. Vencer é voltar
    /// para a conta liquidando, por isso nasce como contas a receber.
    /// </summary>
    public static (int Inseridos, int Atualizados, int Removidos) Sincronizar(SqliteConnection conn,
        string hojeIso)
    {
        var (novos, trocados, removidos) = (0, 0, 0);
        var prev = new PrevistoRepository(conn);
        var minhas = Ativas(conn, hojeIso).ToDictionary(a => a.Id);
        foreach (var (id, grupo) in conn.Query<(long id, string grupo)>(
                     "SELECT id, grupo FROM previsto WHERE baixado_lancamento_id IS NULL" +
                     " AND (grupo LIKE 'apl-venc-%' OR grupo LIKE 'apl-car-%')").ToList())
        {
            var vencimento = grupo.StartsWith(GrupoVencimento, System.StringComparison.Ordinal);
            // The line is removed if the group suffix is not a number, if the application is no
            // longer active, or if it has lost the date its group depends on. Without this, a
            // warning for something that no longer exists would stay on the Agenda.
            if (!long.TryParse(grupo[(vencimento ? GrupoVencimento : GrupoCarencia).Length..], out var aid)
                || !minhas.TryGetValue(aid, out var a)
                || (vencimento ? string.IsNullOrWhiteSpace(a.Vencimento) : string.IsNullOrWhiteSpace(a.CarenciaAte)))
                removidos += conn.Execute(
                    "DELETE FROM previsto WHERE id=@id AND baixado_lancamento_id IS NULL", new { id });
                // baixado = o cliente já marcou como feito: a partir daí é registro dele, da
                // poupança real, e a migração não apaga nem move.
        }
        foreach (var a in minhas.Values)
        {
            // Only a maturity date that is today or later gets a line. Once it has matured, the
            // earlier loop no longer recreates it, and the open line stays until it is cleared.
            if (a.Vencimento is { Length: >= 10 } v && string.CompareOrdinal(v, hojeIso) >= 0)
            {
                var grupo = GrupoVencimento + a.Id;
                var descricao = "Vencimento de «" + a.Nome + "»: volta para a conta (valor de hoje; no dia, mais o rendimento e menos o imposto)";
                // O valor é o de hoje, não o de aplicação. A «aplicação planejada» (D4)
                // continua destacada na linha da aplicação, mas a Agenda é a posição de caixa:
                // ali o previsto diz quanto vai entrar, e esse número é o que a aplicação vale
                // no dia em que volta — o mesmo M1 da Tela do dinheiro.
                var existente = conn.QueryFirstOrDefault<(long id, string data, decimal valor)?>(
                    "SELECT id, data, valor FROM previsto WHERE grupo=@grupo AND baixado_lancamento_id IS NULL", new { grupo });
                if (existente is { } e)
                {
                    // It only rewrites when the date or the value has changed, so `trocados`
                    // counts real changes and an unchanged opening does not touch the table.
                    if (e.data != v || e.valor != a.Saldo)
                    {
                        conn.Execute(
                            "UPDATE previsto SET data=@venc, valor=@valor, descricao=@desc WHERE id=@id",
                            new { venc = v, valor = a.Saldo, desc = descricao, id = e.id });
                        trocados++;
                    }
                }
                else if (conn.ExecuteScalar<long>("SELECT count(*) FROM previsto WHERE grupo=@grupo", new { grupo }) == 0)
                {
                    prev.Inserir(Previsto.Novo("receber", ContaDoResgate(conn, a), v, a.Saldo, descricao, null, grupo));
                    novos++;
                }
                // baixado+apagado: o cliente já registrou e removeu — respeitar para sempre,
                // tanto para não recriar quanto para não tratar a ausência como migração pendente.
            }
            if (a.CarenciaAte is { Length: >= 10 } c && string.CompareOrdinal(c, hojeIso) >= 0)
            {
                var grupo = GrupoCarencia + a.Id;
                var jaRegistrado = conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM previsto WHERE grupo=@grupo", new { grupo }) > 0;
                if (!jaRegistrado)
                {
                    // A warning with zero value, of type "agenda", in the application's own
                    // account: it is a notice, not money coming in.
                    prev.Inserir(Previsto.Novo("agenda", a.ContaId, c, 0m,
                        "Fim da carência de «" + a.Nome + "»: a partir de hoje dá para resgatar", null, grupo));
                    novos++;
                }
                else
                {
                    // A data pode ter mudado (renovação da aplicação, data lida depois):
                    // o aviso segue o que a aplicação diz hoje.
                    trocados += conn.Execute(
                        "UPDATE previsto SET data=@car WHERE grupo=@grupo AND baixado_lancamento_id IS NULL AND data<>@car",
                        new { car = c, grupo });
                }
            }
        }
        return (novos, trocados, removidos);
    }

    // Onde cai quando o dinheiro volta à família. A conta em que a aplicação está rende,
    // mas é a aplicação: volta para onde o cliente usa — a corrente do mesmo titular e da
    // mesma instituição. Sem uma única corrente que case, fica na conta da aplicação.
    private static long? ContaDoResgate(SqliteConnection conn, AplicacaoNoTempo a)
    {
        if (a.ContaId is not { } cid) return null;
        // O vencimento volta para a conta do titular da aplicação, como sempre: o dinheiro
        // pertence à pessoa e ele administra as duas contas.
        var conta = conn.QueryFirstOrDefault<(long? PessoaId, string? Instituicao, string Nome)?>(
            "SELECT pessoa_id, instituicao, nome FROM conta WHERE id=@cid", new { cid });
        if (conta is not { } c) return cid;
        var inst = c.Instituicao ?? c.Nome;
        // A current account from the same holder, or with no holder on either side, that is not
        // the application's account itself. Institution matching also tries the name, because the
        // institution may be empty.
        var correntes = conn.Query<(long Id, string Nome, string? Instituicao)>(
            "SELECT id, nome, instituicao FROM conta WHERE ativa=1 AND arquivada_em IS NULL" +
            " AND tipo='corrente' AND id<>@cid AND ((pessoa_id IS NULL AND @p IS NULL) OR pessoa_id=@p)",
            new { cid, p = c.PessoaId })
            .Where(cc => OpenFinanceViewModel.DaMesmaInstituicao(cc.Instituicao ?? cc.Nome, inst)
                      || OpenFinanceViewModel.DaMesmaInstituicao(cc.Nome, inst))
            .ToList();
        // Two or more candidates would be ambiguous, so it only picks one when there is exactly
        // one.
        return correntes.Count == 1 ? correntes[0].Id : cid;
    }

    public static DisponibilidadeDasAplicacoes Disponivel(IReadOnlyList<AplicacaoNoTempo> aplicacoes, string hojeIso,
        IReadOnlyDictionary<long, decimal>? pesos = null)
    {
        decimal hoje = 0m, travado = 0m, semInfo = 0m;
        string? proximaData = null, proximoQuem = null;
        string? proxVencData = null, proxVencQuem = null;
        decimal proxVencValor = 0m;
        foreach (var a in aplicacoes)
        {
            // A fatia da bolsa: sem repasse, a aplicação inteira está disponível.
            var fatia = pesos is null ? a.Saldo
                : pesos.TryGetValue(a.Id, out var p) ? Math.Min(p, a.Saldo) : 0m;
            if (fatia <= 0m) continue;
            var t = a.Situacao(hojeIso);
            string? datado = null;
            switch (t.Tipo)
            {
                case Liquidez.Diaria:
                    // Diária de verdade: resgate parcial — a lei permite resgatar o que quiser.
                    // Diária parcial (resíduo considerado desprezível): libera só a parte
                    // resgatável e a diferença com IR vira bucket travado, com prazo explícito.
                    var resd = a.Resgatavel;
                    // This counts as partial only when the withdrawable amount is above zero and
                    // under 98% of the balance. Example: a balance of 1000 and 970 withdrawable is
                    // partial, while 985 is treated as fully daily. With no value, or with 0, the
                    // whole slice is free today.
                    if (resd.HasValue && resd.Value < a.Saldo * 0.98m && resd.Value > 0m)
                    {
                        // Splits the slice in the same proportion as withdrawable/balance.
                        // Example: a slice of 500, with 800 of 1000 withdrawable, gives 400 today
                        // and 100 locked. The balance is non-zero here because `fatia` > 0 and
                        // `fatia` ≤ balance, or the slice equals the balance.
                        var parcial = fatia * (resd.Value / a.Saldo);
                        hoje += parcial; travado += fatia - parcial;
                        datado = a.Vencimento;
                    }
                    else hoje += fatia;
                    break;
                case Liquidez.Carencia: travado += fatia; datado = a.CarenciaAte; break;
                case Liquidez.NoVencimento: travado += fatia; datado = a.Vencimento; break;
                default: semInfo += fatia; break;
            }
            // ISO dates (yyyy-MM-dd) sort correctly with an ordinal comparison. The earliest date
            // of any locked slice becomes the first release.
            if (datado is { Length: >= 10 } && (proximaData is null || string.CompareOrdinal(datado, proximaData) < 0))
            { proximaData = datado; proximoQuem = a.Nome; }
            // O vencimento mais próximo: o aviso de que a reserva volta sozinha para a corrente
            // (a Agenda já leva o lançamento; aqui o cliente vê no começo do dia — R2). O atrás
            // — venceu e ainda não voltou — não avisa, quem cobra é a tela da aplicação.
            if (a.Vencimento is { Length: >= 10 } v && string.CompareOrdinal(v, hojeIso) >= 0
                && (proxVencData is null || string.CompareOrdinal(v, proxVencData) < 0))
            { proxVencData = v; proxVencQuem = a.Nome; proxVencValor = fatia; }
        }
        return new(Math.Round(hoje, 2), Math.Round(travado, 2), proximaData, proximoQuem,
                   Math.Round(semInfo, 2), proxVencData, proxVencQuem, Math.Round(proxVencValor, 2));
    }

    /// <summary>
    /// Frase do começo do dia sobre as aplicações. Quando uma aplicação vence, ela conta
    /// que o dinheiro volta sozinho para a conta — aquela pergunta de onde o valor entrou
    /// é a mais frequente no uso real.
    /// </summary>
    public static string FraseDoInicio(DisponibilidadeDasAplicacoes d, string hojeIso)
    {
        if (d.Vazia) return "";
        var partes = new System.Collections.Generic.List<string> { "Nas aplicações: " + d.Hoje.ToString("C2", Br) + " para resgatar hoje" };
        if (d.Travado > 0m) partes.Add(d.Travado.ToString("C2", Br) + " travados"
            + (d.ProximaLiberacao is { } pl ? " (a primeira parte libera em " + D(pl) + ")" : ""));
        if (d.SemInformacao > 0m) partes.Add(d.SemInformacao.ToString("C2", Br) + " sem a liquidez informada");
        var frase = string.Join(" · ", partes) + ".";
        if (d.ProximoVencimento is { } venc
            && System.DateTime.TryParseExact(venc, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var vdt)
            && System.DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var hdt)
            && (vdt - hdt).Days is var dias and <= 30)
        {
            var quando = dias switch { 0 => "hoje", 1 => "amanhã", _ => "em " + dias + " dias" };
            frase += $" «{d.QuemVence}» vence {quando} ({D(venc)}): {d.ValorQueVence.ToString("C2", Br)} voltam para a conta — está na Agenda.";
        }
        return frase;
    }

    /// <summary>
    /// O peso de cada aplicação na meta: o que foi reservado a ela. Vazio (nada reservado)
    /// segue o caminho direto — a meta vale pela bolsa inteira, como sempre valeu.
    /// </summary>
    public static IReadOnlyDictionary<long, decimal> PesosDaMeta(SqliteConnection conn, long metaId)
        => new MetaService(conn).ValoresPorAplicacao(metaId)
            .Where(kv => kv.Value > 0m)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    public static string FraseDaMeta(DisponibilidadeDasAplicacoes d, bool ehReserva)
    {
        if (d.Vazia) return "";
        // The total combines all three buckets, so the "of" amount matches the whole of the goal.
        var total = d.Hoje + d.Travado + d.SemInformacao;
        var frase = "Disponível hoje: " + d.Hoje.ToString("C2", Br) + " de " + total.ToString("C2", Br);
        if (d.Travado > 0m)
            frase += "; " + d.Travado.ToString("C2", Br) + " travados"
                   + (d.ProximaLiberacao is { } pl ? " até " + D(pl) : "");
        if (d.SemInformacao > 0m)
            frase += "; " + d.SemInformacao.ToString("C2", Br) + " sem a liquidez informada";
        frase += ".";
        if (ehReserva && d.Travado > 0m)
            frase += " Uma reserva de emergência precisa estar disponível: a parte travada não socorre antes da data.";
        return frase;
    }

    // --- D8: a estimativa do imposto no detalhe da aplicação ---
    // A tela diz, dentro do botão de resgatar e à parte, quanto da soma vira IR — o
    // número que ficava escondido na diferença (sobra = valor + IR). Sempre estimativa:
    // o CDB já desconta o IR da instituição; isto é a conta pela tabela, para o cliente
    // conferir. Null quando não há conta feita (fora do regressivo, ou sem rendimento).
    /// <summary>
    /// O IR do resgate pela tabela oficial, quando a aplicação a segue (RF regressivo).
    /// Null fora do caso — a pronta-entrega nunca cai em tabela, ela vem da leitura do
    /// resgatável, mais severa.
    /// </summary>
    public static decimal? IrPelaTabela(string classe, string tipo, string dataAplicacao, string hojeIso, decimal saldo, decimal aplicado)
    {
        // Returns null when there is no gain, because the tax applies only to income above the
        // amount invested.
        if (classe != "rf" || !TiposDaTabelaRegressiva.Contains(tipo) || saldo <= aplicado) return null;
        if (!DateOnly.TryParseExact(dataAplicacao, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var a)) return null;
        if (!DateOnly.TryParseExact(hojeIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var h) || h < a) return null;
        // The rate from the table applies only to the income. Example: a balance of 1100 over 1000
        // invested at 15% gives 15.00.
        return Math.Round((saldo - aplicado) * TabelaRegressivaRf.Aliquota(h.DayNumber - a.DayNumber), 2, MidpointRounding.AwayFromZero);
    }

    public static string ImpostoDoResgate(string classe, string tipo, string dataAplicacao, string hojeIso, string? vencimento = null)
    {
        if (classe != "rf" || !TiposDaTabelaRegressiva.Contains(tipo)) return "";
        // Once it has matured, the income stops at the maturity date. The rate comes from the term
        // up to maturity, not up to today, so it does not keep falling after that. `vd >= ap`
        // rules out a maturity date earlier than the application date.
        if (vencimento is { Length: >= 10 } && string.CompareOrdinal(vencimento, hojeIso) <= 0
            && DateOnly.TryParseExact(dataAplicacao, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var ap)
            && DateOnly.TryParseExact(vencimento[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var vd)
            && vd >= ap)
            return $"Venceu em {vd:dd/MM/yyyy}: IR de {P(TabelaRegressivaRf.Aliquota(vd.DayNumber - ap.DayNumber))} sobre o rendimento até essa data.";
        if (!DateOnly.TryParseExact(dataAplicacao, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var a)) return "";
        if (!DateOnly.TryParseExact(hojeIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var h) || h < a) return "";
        // Day count from the application date to today; `h < a` has already returned, so it is
        // zero or more. The same-day case (0 days) falls in the first bracket.
        var dias = h.DayNumber - a.DayNumber;
        var aliquota = TabelaRegressivaRf.Aliquota(dias);
        static string P(decimal f) => (f * 100).ToString("0.#", Br) + "%";
        int[] marcos = { 180, 360, 720 };
        // First bracket edge not yet passed. With `dias` = 200 the edge is 360, so the next rate
        // applies from `a + 361` days. Past 720, `FirstOrDefault` gives 0, which means the lowest
        // rate is already reached.
        var marco = marcos.FirstOrDefault(m => dias <= m);
        if (marco == 0) return "IR no resgate: " + P(aliquota) + " (a menor alíquota da tabela).";
        // The rate changes the day after the edge. Day `marco` still belongs to the current
        // bracket, so the next one starts at `marco + 1`.
        var daProxima = a.AddDays(marco + 1);
        return $"IR no resgate hoje: {P(aliquota)}; a partir de {daProxima:dd/MM/yyyy}, {P(TabelaRegressivaRf.Aliquota(marco + 1))}.";
    }
}
