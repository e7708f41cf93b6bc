using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.Data.Services;
using BRABELIX.Import.Informe;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Uma linha da conferência: o total do informe, o que está no BRABELIX (e onde conferir) e a diferença.</summary>
public sealed record LinhaDaConferencia(string Item, decimal? NoInforme, decimal? NoBrabelix, string Onde)
{
    /// <summary>
    /// Null when either side is missing, so an unmatched item never shows a difference of zero.
    /// </summary>
    public decimal? Diferenca => NoInforme is { } a && NoBrabelix is { } b ? a - b : null;

    /// <summary>
    /// A difference under one centavo, either sign, counts as matching; a missing side never
    /// matches.
    /// </summary>
    public bool Bate => Diferenca is { } d && System.Math.Abs(d) < 0.01m;

    public bool SemComparacao => NoBrabelix is null || NoInforme is null;
}

/// <summary>
/// A conferência do informe de rendimentos contra o que está no BRABELIX: os recebimentos
/// tributáveis do ano, casados com a fonte pagadora pelo documento ou pelo nome.
/// </summary>
public static class ConferenciaDoInforme
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Keeps only digits, so formatted CPF or CNPJ values compare equal to bare ones; null gives an
    /// empty string.
    /// </summary>
    private static string Digitos(string s) => new(System.Linq.Enumerable.ToArray((s ?? "").Where(char.IsDigit)));
    /// <summary>
    /// Unparsable or null text counts as zero, so a bad row adds nothing to the totals instead of
    /// failing.
    /// </summary>
    internal static decimal Reg(string t) => decimal.TryParse(t, System.Globalization.NumberStyles.Number, Inv, out var d) ? d : 0m;

    /// <summary>PelaFonte: os recebimentos casaram com a fonte pelo documento ou pelo nome (true), ou caíram em todos os do ano (false).</summary>
    public sealed record Resultado(int Ano, string Fonte, int Recebimentos, System.Collections.Generic.IReadOnlyList<LinhaDaConferencia> Linhas, bool PelaFonte = true);

    public static Resultado Conferir(SqliteConnection c, ComprovanteDeRendimentos inf, int anoPadrao)
    {
        // The statement's own year wins; the default year is used only when the statement has
        // none.
        var ano = inf.AnoCalendario ?? anoPadrao;
        var doc = Digitos(inf.DocumentoFonte);
        var nome = (inf.NomeFonte ?? "").Trim();
        // O CPF do beneficiário na ficha de pessoa.
        var cpf = Digitos(inf.CpfBeneficiario);
        long pessoaDoCpf = 0;
        // Only an eleven-digit CPF is looked up; otherwise the owner filter is dropped and every
        // account counts.
        if (cpf.Length == 11)
            pessoaDoCpf = c.Query<(long Id, string Cpf)>("SELECT id, cpf FROM pessoa WHERE cpf IS NOT NULL")
                .FirstOrDefault(p => Digitos(p.Cpf) == cpf).Id;
        // Contas da própria pessoa ou de nenhuma.
        var dono = pessoaDoCpf != 0
            ? " AND l.conta_id IN (SELECT id FROM conta WHERE pessoa_id IS NULL OR pessoa_id = @pessoaDoInforme)"
            : "";
        // Rows whose value is not a positive number are dropped after the query, since the amounts
        // are stored as text.
        var entrada = c.Query<(string Valor, string Ir, string Inss, string Fonte)>(
            $"SELECT l.valor AS Valor, l.ir_retido AS Ir, l.inss_retido AS Inss, l.fonte_pagadora AS Fonte " +
            $"FROM lancamento_por_parte l JOIN categoria k ON k.id = l.categoria_id " +
            $"WHERE k.tratamento = 'tributavel_tabela' AND substr(l.data,1,4) = @a AND {BRABELIX.Data.Services.EntreEmpresaESocioService.ContaNoFiscal("l")} AND {BRABELIX.Data.Domain.DataCalendario.SqlLente("l.data")} AND l.conta_id NOT IN (SELECT co.id FROM conta co JOIN pessoa pj ON pj.id = co.pessoa_id WHERE pj.natureza = 'juridica')" + dono,
            new { a = ano.ToString("D4", Inv), pessoaDoInforme = pessoaDoCpf })
            .Where(x => decimal.TryParse(x.Valor, System.Globalization.NumberStyles.Number, Inv, out var v) && v > 0)
            .ToList();

        // A fonte do lançamento casa pela raiz do documento ou pelo nome; sem nenhuma, ficam todos os do ano.
        var noGfp = entrada.Where(x =>
            doc.Length >= 8 && Digitos(x.Fonte).Contains(doc[..8], System.StringComparison.Ordinal) ||
            nome.Length >= 3 && (x.Fonte ?? "").Contains(nome, System.StringComparison.OrdinalIgnoreCase)).ToList();
        // False means no receipt matched the payer, and the whole year's receipts are compared
        // instead.
        var bateu = noGfp.Count > 0;
        if (!bateu) noGfp = entrada;

        // Os totais saem dos mesmos lançamentos que viram as linhas. Sem DISTINCT: dois lançamentos
        // iguais são dois rendimentos legítimos.
        var gfpRecebiveis = noGfp.Sum(x => Reg(x.Valor));
        var gfpINSS = noGfp.Sum(x => Reg(x.Inss));
        var gfpIR = noGfp.Sum(x => Reg(x.Ir));
        // Withheld INSS and IR are added back to the recorded amount to rebuild the gross figure:
        // 8,000 recorded, 880 INSS and 1,120 IR compare against 10,000.
        var gfpLiquido = gfpRecebiveis + gfpINSS + gfpIR;
        // With no receipts at all the three main lines carry null and show as having no
        // comparison.
        var temGfp = noGfp.Count > 0;

        var linhas = new List<LinhaDaConferencia>
        {
            new("Rendimentos tributáveis (quadro 3, linha 01)", inf.TotalTributavel,
                temGfp ? gfpLiquido : (decimal?)null, "Lançamentos › Extrato e lançamentos: os recebimentos com esta fonte pagadora (o INSS e o IR retidos ficam na linha)"),
            new("Contribuição previdenciária oficial (quadro 3, linha 02)", inf.PrevidenciaOficial,
                temGfp ? gfpINSS : (decimal?)null, "Lançamentos › Extrato e lançamentos: os recebimentos com esta fonte pagadora (o INSS e o IR retidos ficam na linha)"),
            new("Imposto retido na fonte (quadro 3, linha 05)", inf.ImpostoRetido,
                temGfp ? gfpIR : (decimal?)null, "Lançamentos › Extrato e lançamentos: os recebimentos com esta fonte pagadora (o INSS e o IR retidos ficam na linha)"),
        };
        // Itens que a fonte pagadora informa e o BRABELIX não separa — visíveis, sem
        // diferença a bater: ficam para conferir no ajuste anual e no programa da Receita.
        foreach (var it in inf.Itens.Where(i => !(i.Quadro == 3 && i.Codigo is "01" or "02" or "05")).Where(i => i.Valor != 0m))
            linhas.Add(new LinhaDaConferencia($"{it.Descricao} (quadro {it.Quadro}, linha {it.Codigo})", it.Valor, null, "o BRABELIX não separa este item: confira no ajuste anual (IRPF › Ajuste anual (DAA)) e no programa da Receita"));
        // Falls back to the payer's document, then to a generic label, when the name is blank.
        var nomeFonte = nome.Length > 0 ? nome : inf.DocumentoFonte ?? "a fonte pagadora";
        return new Resultado(ano, nomeFonte, noGfp.Count, linhas, bateu);
    }
}
