/*
 * Builds two sheets of the DIRPF mirror for one base year from the SQLite connection: the payments
 * sheet and the dependents sheet. For payments, candidate outflows are read, filtered by the
 * account owner against the representation scope, and grouped into one line per beneficiary. PGBL
 * contributions are then added, and the note text explains everything left out. Static switch
 * helpers turn group keys, professional specialities and obligation origins into sheet codes and
 * labels. The dependents sheet picks people either from the scope or from fiscal links valid on 31
 * December. Both sheets fall back to an empty result when their queries throw.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// Espelho DIRPF: um retrato dos números da declaração, lidos da base, para conferir à
/// mão no programa da Receita. Cada ficha filtra pelo ano-base.
/// </summary>
public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// Ficha «Pagamentos Efetuados»: agrega por grupo da ficha, beneficiário e dependente,
    /// com o código da ficha — saúde por especialidade (09 fonoaudiólogo · 10 médico ·
    /// 11 dentista · 12 psicólogo · 13 fisioterapeuta · 14 terapeuta ocupacional ·
    /// 21 hospital/clínica/laboratório · 26 plano de saúde), 01 instrução,
    /// 36 previdência complementar, 30/33 pensão alimentícia e 70 aluguel pago.
    /// </summary>
    private FichaEspelho PagamentosEfetuados(int ano)
    {
        // Any SqliteException below, except inside the pension block, ends the whole sheet with
        // the old-database note, so a missing column in one query blanks every line.
        try
        {
            // Candidates are entries in a category with a ficha_pagamento group, dated in the year
            // by the first four characters of the date, not part of a transfer, and negative. The
            // year is padded with D4 so the text prefix compares correctly, e.g. 2025 gives
            // "2025".
            var rows = _conn.Query<(string? Grupo, long? BeneficiarioId, string? Nome, string? Doc, string? CatFicha, string? Origem, string ValorTexto, long? ContaId, long? ParaQuem, long Id, string Data, string? Descricao)>(@"
                SELECT c.ficha_pagamento AS Grupo, l.beneficiario_id AS BeneficiarioId,
                       b.nome AS Nome, b.documento AS Doc, b.categoria_ficha AS CatFicha,
                       b.origem_obrigacao AS Origem, l.valor AS ValorTexto, l.conta_id AS ContaId,
                       l.para_quem_id AS ParaQuem, l.id AS Id, l.data AS Data, l.descricao AS Descricao
                  FROM lancamento_por_parte l
                  JOIN categoria c ON c.id = l.categoria_id
                  LEFT JOIN beneficiario b ON b.id = l.beneficiario_id
                 WHERE c.ficha_pagamento IS NOT NULL
                   AND substr(l.data,1,4)=@anoTexto AND l.transferencia_id IS NULL
                   AND CAST(l.valor AS REAL) < 0
                   AND " + DataCalendario.SqlLente("l.data") + PagamentoDaEmpresaNoIr.SqlForaDaEmpresa(_conn, "l"), new { anoTexto = ano.ToString("D4") }).ToList();
            // Counts the same candidates under the opposite company clause; the number is only
            // reported in the note, never turned into lines.
            long forasDaEmpresa = _conn.ExecuteScalar<long>(@"
                SELECT count(*) FROM lancamento_por_parte l
                  JOIN categoria c ON c.id = l.categoria_id
                 WHERE c.ficha_pagamento IS NOT NULL
                   AND substr(l.data,1,4)=@anoTexto AND l.transferencia_id IS NULL
                   AND CAST(l.valor AS REAL) < 0
                   AND " + DataCalendario.SqlLente("l.data") + PagamentoDaEmpresaNoIr.SqlDaEmpresaSemOSim(_conn, "l"),
                new { anoTexto = ano.ToString("D4") });
            // Counted before rows is replaced on the next line; counting afterwards would always
            // give zero.
            int forasDoEscopo = rows.Count(r => !_escopo.Inclui(DonoDaConta(r.ContaId)));
            rows = rows.Where(r => _escopo.Inclui(DonoDaConta(r.ContaId))).ToList();
            var it = new List<LinhaFicha>();
            int semBeneficiario = 0;
            // The key includes the dependent, so one clinic paid for two dependents gives two
            // lines. The same beneficiary in health and in education also gives two lines.
            foreach (var g in rows.Where(r => r.BeneficiarioId is not null)
                                  .GroupBy(r => (r.BeneficiarioId, r.Grupo, r.ParaQuem)))
            {
                // Name, document, speciality and origin come from the beneficiary join, and the
                // beneficiary is part of the key, so the first row speaks for the group.
                var head = g.First();
                // Values are stored as text with a dot and are negative outflows. A group of
                // -150.00 and -50.00 therefore totals -200.00.
                decimal total = g.Sum(x => decimal.Parse(x.ValorTexto, CultureInfo.InvariantCulture));
                it.Add(new LinhaFicha(head.Nome ?? "(beneficiário)", total,
                    "cód. " + CodigoDoPagamento(head.Grupo, head.CatFicha, head.Origem) + " · "
                    + RotuloDoGrupoFicha(head.Grupo)
                    + (head.Doc is null ? " · sem CPF/CNPJ (a ficha real pede)" : " · " + head.Doc)
                    + (g.Key.ParaQuem is { } para ? " · despesa do dependente " + NomeDa(para) : "")));
            }
            // Counted after the scope filter, so out-of-scope entries without a beneficiary appear
            // only in the out-of-scope count.
            semBeneficiario = rows.Count(r => r.BeneficiarioId is null);
            // Ordinal group order, then id, keeps the listed examples stable from run to run.
            var semBen = rows.Where(r => r.BeneficiarioId is null)
                             .OrderBy(r => r.Grupo, StringComparer.Ordinal).ThenBy(r => r.Id).ToList();
            // Lists at most five examples. An empty or null description falls back to the group
            // key, and values use Brazilian formatting, e.g. -1234.5 becomes "-1.234,50".
            string candidatos = string.Join("; ", semBen.Take(5).Select(r =>
                r.Data + " · " + (r.Descricao is null || r.Descricao == "" ? r.Grupo : r.Descricao) + " · "
                + decimal.Parse(r.ValorTexto, CultureInfo.InvariantCulture).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
                + " · lanç. #" + r.Id));
            // With eight candidates lacking a beneficiary, five are listed and the suffix reads ";
            // e mais 3".
            string mais = semBen.Count > 5 ? "; e mais " + (semBen.Count - 5) : "";

            // Previdência complementar (PGBL): aportes do ano na aplicação. O teto de 12% não é
            // conferido aqui.
            try
            {
                // Per PGBL application, the total is the initial amount if it was applied in the
                // year, plus the year's 'aporte' events, each with extra clauses from
                // AporteDaEmpresa. The sum is cast to TEXT so it parses as decimal. A
                // SqliteException here only drops these lines; the payment lines already built are
                // kept.
                var prev = _conn.Query<(long Id, string Nome, string? Cnpj, long? ContaId, string Total)>(@"
                    SELECT f.id AS Id, f.nome AS Nome, f.cnpj AS Cnpj, f.conta_id AS ContaId,
                           CAST(
                             (CASE WHEN substr(f.data_aplicacao,1,4)=@anoTexto" + AporteDaEmpresa.ValorAplicadoEhAporte(_conn, "f") + @"
                                   THEN CAST(f.valor_aplicado AS REAL) ELSE 0 END) +
                             COALESCE((SELECT SUM(CAST(e.valor AS REAL)) FROM evento_aplicacao e
                                        WHERE e.aplicacao_id=f.id AND e.tipo='aporte'
                                          AND substr(e.data,1,4)=@anoTexto" + AporteDaEmpresa.ForaDoEvento("e") + @"),0
                           ) AS TEXT) AS Total
                      FROM aplicacao_financeira f
                     WHERE f.classe='previdencia' AND f.plano='pgbl'",
                     new { anoTexto = ano.ToString("D4") }).ToList();
                // Out-of-scope applications join the same counter, so the note's number mixes
                // entries and applications.
                int forasPrev = prev.Count(p => !_escopo.Inclui(DonoDaConta(p.ContaId)));
                forasDoEscopo += forasPrev;
                foreach (var p in prev.Where(p => _escopo.Inclui(DonoDaConta(p.ContaId))))
                {
                    // Rounded to cents. Unlike the grouped payments, this amount is positive, and
                    // plans with nothing contributed in the year are skipped.
                    decimal aplicado = Math.Round(decimal.Parse(p.Total, CultureInfo.InvariantCulture), 2);
                    if (aplicado <= 0) continue;
                    // Fixed group "previdencia" always yields code "36".
                    it.Add(new LinhaFicha(p.Nome, aplicado,
                        "cód. " + CodigoDoPagamento("previdencia", null) + " · " + RotuloDoGrupoFicha("previdencia")
                        + (string.IsNullOrWhiteSpace(p.Cnpj) ? " · sem CNPJ da entidade (a ficha real pede — informe na aplicação)"
                                                             : " · " + p.Cnpj)
                        + " · aportes da aplicação de previdência no ano"));
                }
            }
            catch (SqliteException) { }

            // The scope text is adjusted with a replaced separator and a leading semicolon so it
            // chains after the beneficiary sentence. The company count is cast to int only for
            // pluralising.
            return new("Pagamentos Efetuados", "Ficha Pagamentos", it, semBeneficiario,
                "códigos do exercício af. 2026 — confira no PGD do ano; "
                + (semBeneficiario <= 0
                    ? "todos os candidatos têm beneficiário"
                    : $"{Plural.De(semBeneficiario, "pagamento candidato", "pagamentos candidatos")} SEM beneficiário informado " +
                      $"{(semBeneficiario == 1 ? "fica" : "ficam")} fora das linhas " +
                      $"(sem CPF/CNPJ, a dedução fica exposta à glosa: informe quem recebeu em «editar», na linha de cada um): {candidatos}{mais}")
                + ForaDoEscopo(forasDoEscopo, "pagamento", "pagamentos").Replace(" ficaram fora", "; ficaram fora").Insert(0, forasDoEscopo > 0 ? ";" : "")
                + (forasDaEmpresa > 0
                    ? "; " + Plural.De((int)forasDaEmpresa, "pagamento feito pela conta de uma empresa ficou fora: é da empresa",
                        "pagamentos feitos pela conta de uma empresa ficaram fora: são da empresa") + " (para um deles entrar no IR de uma pessoa, escolha «Para quem foi a despesa» no lançamento e responda «sim» à pergunta do IR)"
                    : ""));
        }
        catch (SqliteException)
        {
            // Empty lines and a zero count, so the sheet still renders with only the explanatory
            // note.
            return new("Pagamentos Efetuados", "Ficha Pagamentos", [], 0,
                "esta base é de uma versão anterior e ainda não tem os dados desta ficha");
        }
    }

    // Códigos da ficha Pagamentos Efetuados.
    private static string CodigoDoPagamento(string? grupo, string? catFicha, string? origemObrigacao = null) => grupo switch
    {
        "saude" => catFicha switch
        {
            // Código por especialidade do profissional informada no beneficiário.
            "medico" => "10", "dentista" => "11", "psicologo" => "12",
            "fisioterapeuta" => "13", "terapeuta_ocupacional" => "14",
            "fonoaudiologo" => "09", "hospital_clinica_lab" => "21", "plano_saude" => "26",
            _ => "(depende do profissional — informe no beneficiário)"
        },
        "instrucao" => "01",
        "previdencia" => "36",
        "pensao" => origemObrigacao switch
            {
                "judicial" or "acordo_homologado" => "30",
                "escritura_publica" => "33",
                _ => "30/33 (informe a ORIGEM no beneficiário: judicial × escritura)"
            },
        "aluguel" => "70",
        _ => "(?)"
    };

    /// <summary>
    /// Plain group names without the limit remarks. An unknown key is returned unchanged, and a
    /// null key comes back as null.
    /// </summary>
    public static string NomeDoGrupoFicha(string? grupo) => grupo switch
    {
        "saude" => "saúde",
        "instrucao" => "instrução",
        "previdencia" => "previdência complementar",
        "pensao" => "pensão alimentícia",
        "aluguel" => "aluguel pago",
        _ => grupo!
    };

    /// <summary>
    /// Same keys as the name helper, but with the deduction limits appended for the sheet lines.
    /// Unknown keys pass through unchanged.
    /// </summary>
    private static string RotuloDoGrupoFicha(string? grupo) => grupo switch
    {
        "saude" => "saúde",
        "instrucao" => "instrução (teto anual — a lei data o valor)",
        "previdencia" => "previdência complementar (limite 12% da renda tributável)",
        "pensao" => "pensão alimentícia",
        "aluguel" => "aluguel pago (informativo — não deduz; quem tributa é o locador)",
        _ => grupo!
    };

    /// <summary>
    /// Lists who is a dependent of the declaration; no amounts are computed here.
    /// </summary>
    private FichaEspelho Dependentes(int ano)
    {
        // Year 2025 gives "2025-12-31". This is compared as text against the link dates, which
        // works only because those dates are stored as ISO strings.
        string ultimoDia = $"{ano}-12-31";
        try
        {
            // A FICHA: quem é dependente DA DECLARAÇÃO — pelos vínculos vigentes no ano-base,
            // no recorte de quem se representa.
            List<(string Nome, string Papel, string? Nasc)> rows;
            // Outside the household view, everyone in the scope except the titular is listed,
            // without checking links. The household view takes fiscal links in force on 31
            // December instead.
            if (!_escopo.EhDaCasa)
                rows = _conn.Query<(string Nome, string Papel, string? Nasc)>(
                    "SELECT nome, papel, data_nascimento FROM pessoa WHERE id IN @ids AND id <> @t ORDER BY nome",
                    new { ids = _escopo.Pessoas.ToArray(), t = _escopo.TitularId }).ToList();
            else
                rows = _conn.Query<(string Nome, string Papel, string? Nasc)>(@"
SELECT p.nome, p.papel, p.data_nascimento
  FROM pessoa p
  JOIN vinculo_dependencia v ON v.dependente_id = p.id
 WHERE v.fiscal = 1   -- 🔴 C-581.1 (M104): a marca DO ANO, ⛔ a de hoje
   AND v.vigente_de <= @d
   AND (v.vigente_ate IS NULL OR v.vigente_ate >= @d)
 ORDER BY p.nome", new { d = ultimoDia }).ToList();
            // Names for which the legal age check returns a warning at the year's end. They only
            // go into the note, and the rows stay as they are.
            var acima = rows.Where(x => BRABELIX.Data.Domain.DependenciaLegal.Alerta(x.Nasc, ultimoDia, x.Papel) is not null)
                            .Select(x => x.Nome).ToList();
            // The amount is zero on every line because the fixed deduction comes from the
            // parameter catalogue, not from this sheet.
            var linhas = rows.Select(x => new LinhaFicha(x.Nome, 0m, RotuloDoPapel(x.Papel)))
                             .ToList();
            // With no dependents the note is null, so no deduction text is shown.
            return new("Dependentes", "Dependentes", linhas, 0,
                linhas.Count == 0
                    ? null
                    : "A dedução por dependente é ANUAL e FIXA por pessoa (Lei 9.250/1995, art. 8º, II, «c»); o valor vigente "
                      + "vem do catálogo de parâmetros. Quem declarar sozinho NÃO pode constar aqui — a Receita recusa a "
                      + "mesma pessoa nos dois lados."
                      + (acima.Count == 0
                          ? ""
                          : $" IDADE em 31/12/{ano}: {string.Join(", ", acima)} passou(aram) "
                            + "do limite do art. 35 (21 anos, ou 24 cursando ensino superior; sem "
                            + "limite se incapacitado) — confira antes de transcrever; o BRABELIX não remove ninguém."),
                false);
        }
        catch
        {
            // Any exception, not only SQLite ones, yields an empty sheet with no note.
            return new("Dependentes", "Dependentes", [], 0);
        }
    }

    /// <summary>
    /// Unknown roles are shown as their raw key.
    /// </summary>
    private static string RotuloDoPapel(string papel) => papel switch
    {
        "conjuge" => "Cônjuge",
        "dependente_filho" => "Filho(a)",
        "dependente_enteado" => "Enteado(a)",
        "dependente_pais_avos" => "Pais/avós",
        "dependente_irmao" => "Irmão(ã)",
        "dependente_menor_tutela" => "Menor sob tutela",
        "dependente_incapaz" => "Incapaz",
        "dependente_outro" => "Outro",
        _ => papel
    };
}
