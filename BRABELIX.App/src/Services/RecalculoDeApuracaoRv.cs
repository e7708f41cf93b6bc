using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A apuração gravada (motor=rv, competencia_mes preenchida) é um retrato do mês feito na hora:
/// ela não se acompanha sozinha.
///
/// <para>Então: a cada mudança que mexe no cálculo, as apurações gravadas a partir da que
/// mudou são recalculadas em cascata, por contribuinte, e o DARF do mês acompanha o novo
/// valor. Um DARF já pago fica como está; a diferença é apenas informada.</para>
/// </summary>
public sealed class RecalculoDeApuracaoRv
{
    private readonly SqliteConnection _conn;
    private readonly ApuracaoRvService _svc;
    private readonly ApuracaoRepository _apuracoes;
    private readonly DarfRepository _darf;
    private readonly GeradorDeDarf _gerador;

    public RecalculoDeApuracaoRv(SqliteConnection conn)
    {
        _conn = conn;
        _svc = new ApuracaoRvService(conn);
        _apuracoes = new ApuracaoRepository(conn);
        _darf = new DarfRepository(conn);
        _gerador = new GeradorDeDarf(_darf);
    }

    /// <summary>
    /// Até este número de competências o aviso as enumera; acima dele, resume em uma frase.
    /// </summary>
    internal const int TetoEnumerado = 8;

    /// <param name="anoAfetado">Ano da competência mais antiga afetada.</param>
    /// <param name="mesAfetado">Mês da competência mais antiga afetada.</param>
    /// <returns>O aviso, ou null quando não há nada o que recalcular.</returns>
    public string? AposMudanca(int anoAfetado, int mesAfetado)
        => Recalcular(anoAfetado, mesAfetado, false, null, false);

    /// <summary>
    /// Na hora de gravar a apuração do mês: as apurações gravadas dos meses seguintes, do
    /// contribuinte que grava, são refeitas, e o aviso cita só as que mudaram de valor.
    /// </summary>
    public string? AposGravar(int ano, int mes, long? pessoaId)
    {
        // December rolls over to January of the next year, so 12/2024 starts the recalculation at
        // 01/2025.
        var (a, m) = mes == 12 ? (ano + 1, 1) : (ano, mes + 1);
        return Recalcular(a, m, true, pessoaId, true);
    }

    /// <summary>
    /// soDoRecorte limits the run to the saver's group (recorteDoGravar, null meaning the group
    /// with no person). soOQueMudou keeps only months whose saved values changed.
    /// </summary>
    private string? Recalcular(int anoAfetado, int mesAfetado, bool soDoRecorte, long? recorteDoGravar, bool soOQueMudou)
    {
        var gravadas = _conn.Query<(long Id, long Ano, long? Mes, long? Pessoa)>(
            "SELECT id, competencia_ano, competencia_mes, pessoa_id FROM apuracao " +
            "WHERE motor='rv' AND competencia_mes IS NOT NULL ORDER BY competencia_ano, competencia_mes").ToList();
        if (gravadas.Count == 0) return null;
        var partes = new List<string>();
        var daDosGravados = false;
        // Um grupo por contribuinte (sem pessoa = 0); no gravar, só o grupo de quem grava.
        foreach (var grupo in gravadas.GroupBy(g => g.Pessoa ?? 0))
        {
        // Recorte: só entra o grupo com apuração gravada da competência afetada em diante.
        if (!grupo.Any(g => g.Ano > anoAfetado || (g.Ano == anoAfetado && g.Mes >= mesAfetado))) continue;
            if (soDoRecorte && grupo.Key != (recorteDoGravar ?? 0)) continue;
            long? pessoaId = grupo.Key == 0 ? null : grupo.Key;
            var comps = grupo
                .Select(g => (Ano: (int)g.Ano, Mes: (int)g.Mes!.Value)).Distinct().ToList();
            var recorte = comps
                .Where(c => c.Ano > anoAfetado || (c.Ano == anoAfetado && c.Mes >= mesAfetado)).ToList();
            // The chain gets only the months from the affected one on. Months it returns from
            // before that are skipped below.
            var lote = _svc.ApurarGravadasPelaCadeia(recorte, pessoaId);
            var recalculadas = new List<string>();
            foreach (var m in lote)
            {
                if (m.Ano < anoAfetado || (m.Ano == anoAfetado && m.Mes < mesAfetado)) continue;
                var computado = _svc.ComputadoJson(m, RotinaDaAppVersao);
                var antes = _conn.ExecuteScalar<string>(
                    "SELECT computado_json FROM apuracao WHERE id=@id", new { id = grupo.First(g => g.Ano == m.Ano && g.Mes == m.Mes).Id }) ?? "{}";
                var antigoDevido = LerDoRetrato(antes, "imposto_a_pagar");
                // No gravar, só entra o mês cujo retrato mudou de valor.
                if (soOQueMudou && !MudouDeValor(antes, m)) continue;
                foreach (var g in grupo.Where(g => g.Ano == m.Ano && g.Mes == m.Mes))
                    _apuracoes.Recompute(g.Id, computado);
                var codDarfRecalc = SincronizarDarf(m.Ano, m.Mes, pessoaId, m.DarfDevido, antigoDevido);
                // When the DARF sync says nothing, the change in tax due is still reported if the
                // old snapshot had a different value.
                if (codDarfRecalc.Length == 0 && antigoDevido is decimal antigoV && antigoV != m.DarfDevido)
                    codDarfRecalc = $" (imposto a pagar de {antigoV.ToString("N2", Br)} para {m.DarfDevido.ToString("N2", Br)})";
                // Prejuízo compensado que diminuiu sem saldo informado: avisa, para o caso de
                // ele ter sido digitado à mão.
                if (m.SaldoInformado is null && LerDoRetrato(antes, "prejuizo_compensado") is decimal antigoCompensado
                    && antigoCompensado > decimal.Round(m.PrejuizoCompensado, 2, MidpointRounding.AwayFromZero))
                    codDarfRecalc += $" (o prejuízo compensado foi de {antigoCompensado.ToString("N2", Br)} para {m.PrejuizoCompensado.ToString("N2", Br)}: se ele foi digitado à mão, digite-o de novo na apuração do mês e use «Recomputar gravada»)";
                // Any text about DARF or compensated loss makes the closing message say something
                // was adjusted.
                daDosGravados |= codDarfRecalc.Length > 0;
                var zerada = m.SemOperacoes ? (TemOperacaoNoMes(m.Ano, m.Mes, pessoaId)
                    ? " (apuração zerada: operações do mês ficaram FORA da apuração, veja o aviso)"
                    : " (mês ficou sem operações: apuração zerada)") : "";
                recalculadas.Add($"{m.Mes:D2}/{m.Ano}{codDarfRecalc}{zerada}" + (m.Avisos.Count > 0 ? " " + m.Avisos[0] : ""));
            }
            if (recalculadas.Count == 0) continue;
            // Meses com venda e sem apuração gravada, até a última competência gravada.
            var buracos = soOQueMudou ? (IReadOnlyList<string>)[] : BuracosDaSerie(comps, pessoaId);
            var nota = soOQueMudou || buracos.Count == 0 ? "" :
                (buracos.Count == 1 ? " " + buracos[0] + " tem venda e não está gravado: o prejuízo e o IRRF dele entraram pelo cálculo das operações; grave-o em "
                : " " + EmDose(buracos) + " têm venda e não estão gravados: o prejuízo e o IRRF deles entraram pelo cálculo das operações; grave-os em ") + GeradorDeDarf.PortaDoTributo(M13Codigo.rv_6015) + ", «Gravar apuração», para a apuração ficar guardada.";
            daDosGravados |= nota.Length > 0;
            var quem = pessoaId is { } pid
                ? _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@id", new { id = pid }) ?? $"pessoa #{pid}"
                : "de todos os contribuintes";
            partes.Add($"{EmDose(recalculadas)} ({quem}){nota}");
        }
        // Returns null when no group had a month from the cut onward or, when saving, nothing
        // changed value.
        if (partes.Count == 0) return null;
        if (soOQueMudou)
            return $" Com isso, a apuração gravada seguinte foi recalculada: {string.Join(" · ", partes)}.";
        return $"Apuração RECALCULADA: {string.Join(" · ", partes)}" +
               (daDosGravados ? ": a apuração gravada acompanhou a mudança." : ": a apuração gravada acompanhou a mudança, nada ficou defasado.");
    }

    /// <summary>
    /// A versão da rotina de cálculo gravada no retrato recalculado.
    /// </summary>
    private const string RotinaDaAppVersao = "2025.1-builtin";

    /// <summary>
    /// O valor numérico de uma chave do retrato gravado, em centavos — null quando o retrato
    /// não tem a chave ou não é JSON válido.
    /// </summary>
    private static decimal? LerDoRetrato(string json, string chave)
    {
        // A snapshot that is not valid JSON counts as a missing key: null is returned, not an
        // exception.
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(chave, out var el) && el.ValueKind == JsonValueKind.Number
                ? decimal.Round(el.GetDecimal(), 2, MidpointRounding.AwayFromZero)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// True quando o imposto, algum prejuízo final ou algum IRRF a compensar do retrato gravado
    /// difere do cálculo de agora. Compara em centavos; chave ausente no retrato não conta.
    /// </summary>
    private static bool MudouDeValor(string antes, ApuracaoMes m)
    {
        // Both sides are rounded to cents half away from zero, so 10.005 and 10.01 compare as
        // equal.
        decimal C(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
        bool Difere(string chave, decimal agora)
        {
            var antigo = LerDoRetrato(antes, chave);
            return antigo is decimal a && a != C(agora);
        }
        return Difere("imposto_a_pagar", m.DarfDevido)
            || Difere("prejuizo_final", m.PrejuizoAcumuladoFinal)
            || Difere("prejuizo_fii_final", m.PrejuizoFiiFinal)
            || Difere("prejuizo_dt_final", m.PrejuizoDayTradeFinal)
            || Difere("irrf_a_compensar_swing", m.IrrfACompensarSwing)
            || Difere("irrf_a_compensar_fii", m.IrrfACompensarFii)
            || Difere("irrf_a_compensar_dt", m.IrrfACompensarDayTrade);
    }

    /// <summary>
    /// O rótulo de um conjunto de competências recalculadas: a lista inteira para poucas, o
    /// intervalo com contagem de avisos para muitas.</summary>
    internal static string EmDose(IReadOnlyList<string> recalculadas)
    {
        if (recalculadas.Count <= TetoEnumerado) return string.Join(", ", recalculadas);
        // Each label starts with "MM/AAAA", which is 7 characters; the range is taken from the
        // first and last label.
        var inicio = recalculadas[0][..7];
        var fim = recalculadas[^1][..7];
        var comAviso = recalculadas.Where(r => r.Contains('⚠')).ToList();
        var resumo = $"{recalculadas.Count} competências de {inicio} a {fim} recalculadas";
        if (comAviso.Count > 0) resumo += $" — {comAviso.Count} com aviso (ex.: {comAviso[0]})";
        return resumo;
    }

    /// <summary>
    /// Meses com venda gravada e sem apuração gravada, até a última competência gravada
    /// (formato MM/AAAA).</summary>
    private IReadOnlyList<string> BuracosDaSerie(IReadOnlyList<(int Ano, int Mes)> comps, long? pessoaId)
    {
        if (comps.Count == 0) return [];
        // Months are keyed as year*100+month, so 03/2024 is 202403 and keys sort by date.
        var maxChave = comps.Max(c => c.Ano * 100 + c.Mes);
        var temApuracao = comps.Select(c => c.Ano * 100 + c.Mes).ToHashSet();
        var temVenda = _conn.Query<string>(pessoaId is null
            ? "SELECT DISTINCT substr(data,1,7) FROM operacao WHERE tipo='venda' ORDER BY 1"
            : "SELECT DISTINCT substr(o.data,1,7) FROM operacao o JOIN conta c ON c.id=o.conta_id WHERE c.pessoa_id=@pessoaId AND o.tipo='venda' ORDER BY 1", new { pessoaId });
        var buracos = new List<string>();
        foreach (var comp in temVenda)
        {
            // Dates are expected as "AAAA-MM…". Shorter or non-numeric prefixes are skipped.
            if (comp.Length < 7 || !int.TryParse(comp[..4], out var a) || !int.TryParse(comp[5..7], out var m)) continue;
            var chave = a * 100 + m;
            // Only sale months up to the last saved month count as gaps; later months are ignored.
            if (chave <= maxChave && !temApuracao.Contains(chave)) buracos.Add($"{m:D2}/{a}");
        }
        return buracos;
    }

    /// <summary>True quando há alguma operação gravada no mês (do contribuinte, se dado): uma
    /// apuração zerada com operações no mês é erro de escopo, não de mês sem operações.</summary>
    private bool TemOperacaoNoMes(int ano, int mes, long? pessoaId = null)
    {
        var ini = $"{ano:D4}-{mes:D2}-01";
        // Day "99" is an upper bound for a text comparison, so every "AAAA-MM-dd…" date of the
        // month is included.
        var fim = $"{ano:D4}-{mes:D2}-99";
        return _conn.ExecuteScalar<long>(pessoaId is null
            ? "SELECT COUNT(*) FROM operacao WHERE data BETWEEN @ini AND @fim"
            : "SELECT COUNT(*) FROM operacao o JOIN conta c ON c.id=o.conta_id WHERE o.data BETWEEN @ini AND @fim AND c.pessoa_id=@pessoaId",
            new { ini, fim, pessoaId }) > 0;
    }

    /// <summary>
    /// Sincroniza o DARF 6015 da competência com o devido recalculado: sem DARF, o gerador diz
    /// o que fazer; valor igual, nada muda; DARF pago fica como está e a diferença é dita;
    /// senão o valor e o status são atualizados.
    /// </summary>
    private string SincronizarDarf(int ano, int mes, long? pessoaId, decimal devidoNovo, decimal? devidoAnterior)
    {
        var comp = $"{ano:D4}-{mes:D2}";
        // The DARF is matched on code, month and person together; null pessoaId matches only DARFs
        // with no person.
        var darf = _darf.Listar().FirstOrDefault(d => d.Codigo == "6015" && d.Competencia == comp && d.PessoaId == pessoaId);
        if (darf is null)
            return _gerador.VozSemDarf(M13Codigo.rv_6015, ano, mes, devidoNovo, pessoaId, devidoAnterior);
        // The comparison is exact, with no rounding; an equal value leaves the DARF untouched and
        // says nothing.
        if (darf.Valor == devidoNovo) return "";
        // Paid or partly paid DARFs are never changed; only the difference is reported.
        if (darf.Status is "pago" or "pago_parcial")
            return $" (DARF pago fica como está: ele tem {darf.Valor.ToString("N2", Br)} e o cálculo agora dá {devidoNovo.ToString("N2", Br)}; a coluna «Calculado e pago» diz a diferença)";
        var antigoDarf = darf.Valor;
        _darf.AtualizarValor(darf.Id, devidoNovo, DarfRepository.StatusPara(devidoNovo));
        // When the new amount is zero or negative, the generator gives the message after the value
        // and status have been updated.
        if (devidoNovo <= 0) return GeradorDeDarf.VozCaiuAZero(darf, comp);
        return $" (DARF de {antigoDarf.ToString("N2", Br)} para {devidoNovo.ToString("N2", Br)})";
    }

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
}
