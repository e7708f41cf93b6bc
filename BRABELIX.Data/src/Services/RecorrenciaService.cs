using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

/// <summary>
/// O MOTOR que transforma uma REGRA (recorrencia) em PREVISÕES concretas (previsto): cria as
/// ocorrências dos próximos 12 meses de cada regra ativa, com IDEMPOTÊNCIA: rodar de novo não duplica.
/// </summary>
public sealed class RecorrenciaService
{
    /// <summary>Só o bastante para a projeção de caixa enxergar as parcelas futuras.</summary>
    public const int HorizonteMeses = 12;

    private readonly RecorrenciaRepository _regras;
    private readonly PrevistoRepository _prev;
    private readonly SqliteConnection _conn;

    /// <summary>Prefixo da preferência que marca uma ocorrência pulada pelo usuário
    /// (chave = prefixo + grupo da série + ":" + data).</summary>
    private const string PrefixoDaPulada = "agenda.serie.pulada:";

    public RecorrenciaService(SqliteConnection conn)
    {
        _conn = conn;
        _regras = new RecorrenciaRepository(conn);
        _prev = new PrevistoRepository(conn);
    }

    /// <summary>
    /// Cria a REGRA e, já, as ocorrências previstas da série.
    /// </summary>
    /// <param name="repeticao">"mensal" ou "anual".</param>
    /// <param name="inicioIso">A data-base (1ª ocorrência), yyyy-MM-dd.</param>
    /// <param name="totalOcorrencias">Nº total de ocorrências — ou null (sem fim: eterno até desativar).</param>
    /// <param name="valorAssinado">Negativo = débito, positivo = crédito.</param>
    /// <param name="intervaloMeses">O mensal pula meses — de 1 (o de sempre) a 12. Irrelevante no anual (1 ano).</param>
    public string CriarSerie(string repeticao, long contaId, string inicioIso, decimal valorAssinado,
        int? totalOcorrencias, string? descricao, long? categoriaId, string? hojeIso, int intervaloMeses = 1)
        => CriarSerieInterna(repeticao, contaId, inicioIso, valorAssinado, totalOcorrencias, descricao,
            categoriaId, hojeIso, intervaloMeses, baixarAPrimeiraCom: null);

    /// <summary>
    /// Cria uma série mensal a partir de um lançamento: a 1ª ocorrência já nasce baixada por ele.
    /// </summary>
    public string CriarSerieDoLancamento(long lancamentoId, long contaId, string inicioIso, decimal valorAssinado,
        int intervaloMeses, int? totalOcorrencias, string? descricao, long? categoriaId, string hojeIso)
        => CriarSerieInterna("mensal", contaId, inicioIso, valorAssinado, totalOcorrencias, descricao,
            categoriaId, hojeIso, intervaloMeses,
            baixarAPrimeiraCom: lancamentoId);

    /// <summary>
    /// Série mensal num dia típico: se a 1ª ocorrência cai antes do dia típico, ela fica como
    /// ocorrência antecipada, fora da regra, e a série segue a partir do dia típico do mês seguinte,
    /// com uma ocorrência a menos no total.
    /// </summary>
    public string CriarSerieDoDiaTipico(long contaId, string primeiraIso, int diaTipico, decimal valorAssinado,
        int? totalOcorrencias, string? descricao, long? categoriaId, string? hojeIso)
    {
        var p = DateTime.ParseExact(primeiraIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Sem antecipação: a 1ª já está no dia típico (ou depois), a série tem uma ocorrência só
        // ou o dia típico não existe.
        if (p.Day >= diaTipico || totalOcorrencias == 1 || diaTipico > 31)
            return CriarSerie("mensal", contaId, primeiraIso, valorAssinado, totalOcorrencias, descricao, categoriaId, hojeIso);
        var segunda = p.AddMonths(1);
        // The day is clamped to the month's length. First 2025-01-10 with typical day 31 gives
        // 2025-02-28.
        var prox = new DateTime(segunda.Year, segunda.Month, Math.Min(diaTipico, DateTime.DaysInMonth(segunda.Year, segunda.Month)));
        return CriarSerieInterna("mensal", contaId, prox.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), valorAssinado,
            // a ocorrência antecipada sai do total
            totalOcorrencias is int t ? t - 1 : null, descricao, categoriaId, hojeIso,
            intervaloMeses: 1, baixarAPrimeiraCom: null, ocorrenciaAntesIso: primeiraIso);
    }

    /// <summary>Quantas ocorrências de uma série já aconteceram, até a data dada (no máximo 1200).</summary>
    public static int OcorrenciasAte(string inicioIso, int intervaloMeses, string ateIso)
    {
        var inicio = DateTime.ParseExact(inicioIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ate = DateTime.ParseExact(ateIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var k = 0;
        while (k < 1200 && inicio.AddMonths(k * Math.Max(1, intervaloMeses)) <= ate) k++;
        return k;
    }

    /// <summary>A data da k-ésima ocorrência de uma série (k a partir de 0).</summary>
    public static string DataDaOcorrencia(string inicioIso, int intervaloMeses, int k)
    {
        var inicio = DateTime.ParseExact(inicioIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Each date is computed from the start, not from the previous one. A start of 2025-01-31
        // gives 2025-02-28 for k = 1 and 2025-03-31 for k = 2.
        return inicio.AddMonths(k * Math.Max(1, intervaloMeses)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private string CriarSerieInterna(string repeticao, long contaId, string inicioIso, decimal valorAssinado,
        int? totalOcorrencias, string? descricao, long? categoriaId, string? hojeIso, int intervaloMeses,
        long? baixarAPrimeiraCom, string? ocorrenciaAntesIso = null)
    {
        // Checked before any date is computed or any row is written.
        if (intervaloMeses is < 1 or > HorizonteMeses)
            throw new InvalidOperationException($"A série anda de 1 a {HorizonteMeses} meses (veio {intervaloMeses}).");
        var datas = DatasDaSerie(repeticao, inicioIso, totalOcorrencias, hojeIso, intervaloMeses);
        // o valor vai para o grid de centavos
        valorAssinado = PrevisaoService.Centavos(valorAssinado);
        var grupo = Guid.NewGuid().ToString("N")[..8];

        // regra + ocorrências numa transação só
        Atomico.Executar(_conn, "criar_serie", () =>
        {
            _regras.Inserir(Recorrencia.Nova(grupo, repeticao, contaId, inicioIso, valorAssinado,
                totalOcorrencias, descricao, categoriaId, intervaloMeses));
            // The early occurrence shares the group, so the engine finds its date among the
            // group's and never recreates it. It is also before the start, so no series date
            // collides with it.
            if (ocorrenciaAntesIso is not null)
                _prev.Inserir(Previsto.Novo("recorrencia", contaId, ocorrenciaAntesIso, valorAssinado,
                    descricao, categoriaId, grupo), null);   // a ocorrência antecipada, antes do início da série
            var primeira = true;
            foreach (var data in datas)
            {
                var gravada = _prev.Inserir(Previsto.Novo("recorrencia", contaId, data, valorAssinado,
                    descricao, categoriaId, grupo), null);
                // Only the first date of the series is settled. The early occurrence is never
                // settled, because the lancamento path does not create one.
                if (primeira && baixarAPrimeiraCom is { } lancId)   // a 1ª ocorrência fica baixada pelo lançamento
                    _prev.Baixar(gravada.Id, lancId, null);
                primeira = false;
            }
        });
        return grupo;
    }

    /// <summary>
    /// O motor: para cada regra ativa, varre as ocorrências no horizonte e cria uma PREVISÃO por
    /// data que (a) ainda não tem previsto no grupo da série e (b) não foi PULADA pelo usuário.
    /// Idempotente por construção: a 1ª rodada cria o que falta, as seguintes devolvem 0.
    /// Uma regra com dados ruins não derruba a varredura: entra na lista de puladas.
    /// </summary>
    public (int geradas, IReadOnlyList<string> puladas) GarantirOcorrencias(string? hojeIso)
    {
        int geradas = 0;
        var puladas = new List<string>();   // a varredura nunca aborta: a série com erro é listada e segue
        foreach (var r in _regras.Ativas())
        {
            // Only these three exception types skip a series; any other exception ends the whole
            // scan.
            try { geradas += GerarOcorrencias(r, hojeIso); }
            catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException or FormatException)
            { puladas.Add($"«{r.Descricao ?? r.Grupo}» (início {r.Inicio})"); }
        }
        return (geradas, puladas);
    }

    private int GerarOcorrencias(Recorrencia r, string? hojeIso)
    {
        var datas = DatasDaSerie(r.Repeticao, r.Inicio, r.TotalOcorrencias, hojeIso, r.IntervaloMeses);

        // Read once per rule. The series dates are distinct, so no date inserted in this loop can
        // repeat.
        var existentes = _prev.DatasDoGrupo(r.Grupo);
        int criadas = 0;
        foreach (var data in datas)
        {
            if (existentes.Contains(data)) continue;       // já há um previsto prometido nesse dia
            if (OcorrenciaPulada(r.Grupo, data)) continue; // o "pular essa ocorrência" do usuário
            // Uses the rule's current value, so occurrences created after a readjustment carry the
            // new value.
            _prev.Inserir(Previsto.Novo("recorrencia", r.ContaId, data, r.Valor, r.Descricao, r.CategoriaId, r.Grupo), null);
            criadas++;
        }
        return criadas;
    }

    /// <summary>Marca UMA ocorrência (a data) de uma série como pulada: o motor não a regenera mais.</summary>
    public void MarcarPulada(string grupo, string dataIso)
        => new PreferenciaRepository(_conn).Definir(PrefixoDaPulada + grupo + ":" + dataIso, "1");

    private bool OcorrenciaPulada(string grupo, string dataIso)
        => new PreferenciaRepository(_conn).Obter(PrefixoDaPulada + grupo + ":" + dataIso) is not null;

    /// <summary>Muda o valor da série e das ocorrências ainda não baixadas a partir da data dada;
    /// devolve quantas ocorrências mudaram.</summary>
    public int ReajustarDaquiParaFrente(string grupo, string aPartirIso, decimal valorAssinado)
    {
        var conn = _conn;
        return Atomico.Executar(conn, "reajustar_serie", () =>
        {
            // The rule's value changes for every future generation. Existing occurrences change
            // only from the given date onward, and only if not yet settled.
            conn.Execute("UPDATE recorrencia SET valor=@valor WHERE grupo=@grupo", new { valor = valorAssinado, grupo });
            // As ocorrências já baixadas guardam o valor que saiu de fato.
            return conn.Execute(
                "UPDATE previsto SET valor=@valor WHERE grupo=@grupo AND data>=@aPartirIso AND baixado_lancamento_id IS NULL",
                new { valor = valorAssinado, grupo, aPartirIso });
        });
    }

    public (int canceladas, int mantidas) CancelarSerie(string grupo)
    {
        // O grupo fin-{id} é o cronograma de um financiamento ou empréstimo: só se encerra pela
        // operação do financiamento.
        if (grupo.StartsWith("fin-", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "Estas parcelas são o cronograma de um financiamento ou empréstimo e não se cancelam pela Agenda: "
                + "use «Quitar / encerrar» na tela de Financiamento (ou «Quitar antecipado», na tela do bem).");
        // Desativar remove as ocorrências ABERTAS do grupo; as baixadas ficam: o dinheiro delas saiu mesmo.
        // regra + ocorrências numa transação só
        return Atomico.Executar(_conn, "cancelar_serie", () =>
        {
            _regras.Cancelar(grupo);
            var removidas = _prev.ExcluirAbertosDoGrupo(grupo);
            // Counted after the deletion, so this is what survived: the settled occurrences.
            var restantes = _prev.ContarDoGrupo(grupo);
            return (removidas, restantes);
        });
    }

    /// <summary>
    /// As datas das ocorrências da série: com total, todas as do total; sem fim, da 1ª até
    /// HorizonteMeses meses depois de hoje (ou do início, se ele ainda não chegou).
    /// </summary>
    private static IReadOnlyList<string> DatasDaSerie(string repeticao, string inicioIso, int? total, string? hojeIso, int intervaloMeses = 1)
    {
        var inicio = DateTime.ParseExact(inicioIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A year past 2100 is rejected, which keeps the month arithmetic well away from DateTime's
        // upper limit.
        if (inicio.Year > 2100)
            // um ano digitado errado é recusado antes de estourar o calendário
            throw new InvalidOperationException($"Início da série em {inicio.Year} — além de 2100 não há calendário aqui; confira o ano digitado.");
        // Ordinal comparison works on yyyy-MM-dd text. With start 2025-03-10 and today 2025-06-01,
        // the horizon becomes 2026-06-01.
        var hoje = hojeIso is not null && string.CompareOrdinal(hojeIso, inicioIso) > 0
            ? DateTime.ParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : inicio;
        var horizonte = hoje.AddMonths(HorizonteMeses);

        var datas = new List<string>();
        for (int k = 0; ; k++)
        {
            // With a total there is no horizon, so a 60-installment series yields all 60 dates.
            if (total is { } t && k >= t) break;   // o fim pré-decidido (parcelas)
            // o mensal anda de intervaloMeses em intervaloMeses meses
            var data = repeticao == "anual" ? inicio.AddYears(k) : inicio.AddMonths(k * Math.Max(1, intervaloMeses));
            // The horizon is inclusive: a date exactly on it is kept.
            if (total is null && data > horizonte) break;   // sem fim: só até o horizonte
            datas.Add(data.ToString("yyyy-MM-dd"));
        }
        return datas;
    }
}
