/*
 * Builds one mirror sheet from the stored computations of one year and one engine for a single
 * declaration. DasApuracoes first narrows the rows by declaration, by scope and by the
 * household-versus-person split, counting whatever it drops. It then turns each remaining row into
 * a line whose amount is the "imposto" key of its computed JSON. For the "rv" engine it also adds
 * withholding fields, per-market results and DARF payments read from the darf table. The drop
 * counts become the sheet's Ressalva, while LerDoJson and LerMercados return nothing for JSON that
 * does not parse.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// Used for every N2 amount in the detail text, so 1234.5 prints as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Returns a sheet with one line per kept computation, in month order and then id order; rows
    /// without a readable "imposto" produce no line.
    /// </summary>
    private FichaEspelho DasApuracoes(int ano, string motor, string nome, string codigo,
        long? declaracaoId)
    {
        var todasDoMotor = _apuracoes.DoAno(ano)
            .Where(a => a.Motor == motor)
            .ToList();

        // O que é de OUTRA declaração, contado antes de o escopo particionar nada: é o que sustenta a
        // ressalva abaixo.
        int deOutraDeclaracao = todasDoMotor.Count(a => a.DeclaracaoId != declaracaoId);
        // The == on nullable ids means a null declaracaoId keeps exactly the rows that are not
        // linked to any declaration.
        var daDeclaracao = todasDoMotor.Where(a => a.DeclaracaoId == declaracaoId).ToList();

        int foraDoEscopo = daDeclaracao.Count(a => !_escopo.Inclui(a.PessoaId));
        daDeclaracao = daDeclaracao.Where(a => _escopo.Inclui(a.PessoaId)).ToList();
        // When the scope is neither the household nor admits ownerless rows, rows with no person
        // are also counted as out of scope and removed.
        if (!_escopo.EhDaCasa && !_escopo.SemDonoEntra)
        {
            foraDoEscopo += daDeclaracao.Count(a => a.PessoaId == null);
            daDeclaracao = daDeclaracao.Where(a => a.PessoaId != null).ToList();
        }

        // As linhas sem pessoa são as da casa: nas competências que têm recorte por pessoa elas não
        // entram, ou o mesmo imposto sairia em dobro.
        int daCasaComRecorte = 0;
        // Rows without a month share key 0, so all yearly rows form a single group.
        var porMesDePessoa = daDeclaracao.GroupBy(a => a.CompetenciaMes ?? 0);
        var escolhidas = new List<Apuracao>();
        foreach (var grupo in porMesDePessoa)
        {
            // Household rows are dropped only in groups that hold both kinds; a month with only
            // household rows keeps them all.
            if (grupo.Any(a => a.PessoaId != null) && grupo.Any(a => a.PessoaId == null))
            {
                daCasaComRecorte += grupo.Count(a => a.PessoaId == null);
                escolhidas.AddRange(grupo.Where(a => a.PessoaId != null));
                continue;
            }
            escolhidas.AddRange(grupo);
        }

        // A person id missing from this map gets no "de" label; the row itself is still listed.
        Dictionary<long, string> nomes = new PessoaRepository(_conn).Listar().ToDictionary(p => p.Id, p => p.Nome);
        var linhas = new List<LinhaFicha>();
        foreach (Apuracao a in escolhidas.OrderBy(x => x.CompetenciaMes ?? 0).ThenBy(x => x.Id))
        {
            decimal? imposto = LerDoJson(a.ComputadoJson, "imposto");
            if (imposto == null)
                continue;

            string? pessoa = a.PessoaId is long pid && nomes.TryGetValue(pid, out string? nm) ? "de " + nm : null;
            // Every kept row has the requested DeclaracaoId, so this label is set on all lines
            // when declaracaoId is null and on none otherwise.
            string? ligacao = a.DeclaracaoId == null ? "não ligada à declaração" : null;
            string? detalhe = pessoa is null ? ligacao
                            : ligacao is null ? pessoa
                            : pessoa + " · " + ligacao;

            Dictionary<string, decimal>? campos = null;
            IReadOnlyList<ResultadoPorMercado> mercados = [];
            if (motor == "rv")
            {
                decimal? irrf = LerDoJson(a.ComputadoJson, "irrf");
                decimal? aPagar = LerDoJson(a.ComputadoJson, "imposto_a_pagar");
                // campos always holds "imposto"; the optional keys below are copied only when
                // present and readable as numbers.
                campos = new Dictionary<string, decimal>(StringComparer.Ordinal) { ["imposto"] = imposto.Value };

                foreach (string chave in new[] { "irrf", "imposto_a_pagar", "prejuizo_final",
                    "prejuizo_dt_final", "prejuizo_fii_final" })
                    if (LerDoJson(a.ComputadoJson, chave) is decimal v) campos[chave] = v;

                var avisos = new List<string>();

                // O DT e o comum vêm separados no ComputadoJson: `irrf_dt_mes` só day trade,
                // `irrf_lei11033_mes` as outras fontes da Lei nº 11.033/2004, e o IRRF sobre fundo
                // imobiliário soma na mesma linha. Apuração antiga não grava as chaves novas e cai no
                // IRRF somado.
                decimal? irrfDt = LerDoJson(a.ComputadoJson, "irrf_dt_mes");
                decimal? irrfLei11033 = LerDoJson(a.ComputadoJson, "irrf_lei11033_mes");
                decimal? irrfFii = LerDoJson(a.ComputadoJson, "irrf_fii_mes");
                // The split layout is used only when both month keys exist. If either is missing,
                // the summed "irrf" is used instead.
                if (irrfDt is decimal dt && irrfLei11033 is decimal lei)
                {
                    campos["irrf_dt_mes"] = dt;
                    // Real-estate fund withholding is folded into the same grid value: lei 12.50
                    // plus fii 3.00 gives 15.50.
                    campos["irrf_lei11033_grade"] = lei + (irrfFii ?? 0m);
                    if (dt != 0m)
                        avisos.Add($"IR fonte de day trade no mês {dt.ToString("N2", Br)}");
                    if (lei + (irrfFii ?? 0m) != 0m)
                        avisos.Add($"IR fonte (Lei nº 11.033/2004) no mês {(lei + (irrfFii ?? 0m)).ToString("N2", Br)}");
                    if (LerDoJson(a.ComputadoJson, "irrf_dt_para_restituicao") is decimal ds && ds > 0m)
                        avisos.Add($"IR fonte de day trade que sobrou no ano {ds.ToString("N2", Br)}: "
                                 + "pedido de restituição (IN RFB 1.300/2012)");
                    if (LerDoJson(a.ComputadoJson, "irrf_lei11033_para_ajuste") is decimal l3 && l3 > 0m)
                        avisos.Add($"IR fonte (Lei nº 11.033/2004) que sobrou no ano {l3.ToString("N2", Br)}: "
                                 + "ficha Imposto Pago/Retido, linha 03");
                }
                else
                {
                    if (irrf is decimal v) campos["irrf_lei11033_grade"] = v;
                    if (irrf is decimal i && i != 0m)
                        avisos.Add("IR fonte (Lei nº 11.033/2004) a compensar " + i.ToString("N2", Br));
                }
                if (aPagar is decimal p)
                    avisos.Add("Imposto a pagar (DARF) " + p.ToString("N2", Br));

                mercados = LerMercados(a.ComputadoJson);
                // A single market whose comum and day_trade cancel out, such as 100 and -100,
                // produces no warning.
                if (mercados.Count > 1 || mercados.Any(r => r.Comum + r.DayTrade != 0m))
                    avisos.Add("Resultado por mercado: " + FichaComoOPrograma.Mercados(mercados));

                if (a.CompetenciaMes is int mesA)
                {
                    // The first column read is valor_pago, which ParsearValorDb turns into the
                    // amount. A null person is matched through COALESCE against 0.
                    var darfs = _conn.Query<(string competencia, string status, long? somado_em)>(
                        "SELECT valor_pago, status, somado_em FROM darf "
                        + "WHERE codigo='6015' AND competencia=@comp AND COALESCE(pessoa_id,0)=@p",
                        new { comp = $"{ano:D4}-{mesA:D2}", p = a.PessoaId ?? 0L }).ToList();
                    // Only DARFs with status "pago" or "retificado" count. With none, "Imposto
                    // pago 0,00" is still added and imposto_pago is set to 0.
                    decimal pago = darfs.Where(d => d.status is "pago" or "retificado")
                        .Sum(d => ParsearValorDb(d.competencia));
                    avisos.Add("Imposto pago " + pago.ToString("N2", Br));
                    campos["imposto_pago"] = pago;

                    // DARF abaixo de R$ 10,00 não se paga sozinho: soma-se ao de uma competência
                    // seguinte, e a ficha diz a qual.
                    if (darfs.FirstOrDefault(d => d.somado_em is not null).somado_em is long para)
                    {
                        string? comp = _conn.QuerySingleOrDefault<string>(
                            "SELECT competencia FROM darf WHERE id=@somado", new { somado = para });
                        // competencia is stored as yyyy-MM, so "2024-03" would print as "03/2024";
                        // the length check guards Substring.
                        if (comp != null && comp.Length >= 7)
                            avisos.Add($"abaixo de R$ 10,00: somado ao DARF de {comp.Substring(5, 2)}/{comp[..4]}");
                    }
                }

                if (avisos.Count > 0)
                    detalhe = detalhe is null ? string.Join(" · ", avisos)
                                              : detalhe + " · " + string.Join(" · ", avisos);
            }

            // Month 3 is labelled "03/" followed by the year; a row with no month is labelled with
            // the year alone.
            linhas.Add(new LinhaFicha(
                a.CompetenciaMes is int m ? $"{m:D2}/{ano}" : $"{ano}",
                imposto.Value, detalhe)
            {
                Campos = campos, PessoaId = a.PessoaId, Mes = a.CompetenciaMes, Mercados = mercados
            });
        }

        var ficha = new FichaEspelho(nome, codigo, linhas);

        var problemas = new List<string>();
        if (deOutraDeclaracao > 0)
            problemas.Add(Plural.De(deOutraDeclaracao, "apuração", "apurações")
                + " de OUTRA declaração ficaram fora desta ficha — cada declaração tem o seu espelho.");
        if (daCasaComRecorte > 0)
            problemas.Add(Plural.De(daCasaComRecorte, "apuração", "apurações")
                + " DA CASA ficaram fora nas competências que têm recorte por pessoa — somar as duas "
                + "seria o mesmo imposto em dobro.");
        if (foraDoEscopo > 0)
            problemas.Add(ForaDoEscopo(foraDoEscopo, "apuração", "apurações").Trim());
        // `with` copies the record with Ressalva set to the space-joined messages, in the order
        // other declaration, household, out of scope.
        if (problemas.Count > 0)
            ficha = ficha with { Ressalva = string.Join(" ", problemas) };

        return ficha;
    }

    /// <summary>
    /// Reads the "mercado" object. Each property whose value is itself an object becomes one result
    /// named after that property, with comum and day_trade values. A missing or non-object
    /// "mercado" yields an empty list, and so does invalid JSON.
    /// </summary>
    private static IReadOnlyList<ResultadoPorMercado> LerMercados(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("mercado", out JsonElement mercado)
                || mercado.ValueKind != JsonValueKind.Object)
                return [];
            return mercado.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.Object)
                .Select(p => new ResultadoPorMercado(p.Name, Numero(p.Value, "comum"), Numero(p.Value, "day_trade")))
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }

        // A missing key or a non-number value counts as 0, so a partial market entry still
        // appears.
        static decimal Numero(JsonElement e, string chave) =>
            e.TryGetProperty(chave, out JsonElement valor) && valor.ValueKind == JsonValueKind.Number
                ? valor.GetDecimal()
                : 0m;
    }

    /// <summary>
    /// Parses the whole JSON again on every call and reads one top-level key. Numbers are read
    /// directly. Strings are parsed with the invariant culture, so "1234.56" reads but a
    /// comma-decimal string does not. Any other kind, a missing key or invalid JSON gives null.
    /// </summary>
    private static decimal? LerDoJson(string json, string chave)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty(chave, out JsonElement valor))
                return null;
            return valor.ValueKind switch
            {
                JsonValueKind.Number => valor.GetDecimal(),
                JsonValueKind.String => decimal.TryParse(valor.GetString(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out decimal lido) ? lido : null,
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static readonly decimal PisoDoEmprestimoConcedido = 5_000m;

    private sealed partial record RecebimentoPj(long CategoriaId, string Categoria, string ValorTexto,
        string IrTexto, string InssTexto, string Fonte, long? ContaId);
}
