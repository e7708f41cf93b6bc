using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O Espelho da DIRPF. A ficha "Rendimentos Tributáveis Recebidos de Pessoa Jurídica": para
/// quem é CLT, o que entra na declaração é o bruto do informe de rendimentos: o líquido que
/// entrou na conta + o INSS que a empresa recolheu + o IRRF retido na fonte. O outro
/// desconto que vem lançado junto (plano de saúde, vale…) NÃO entra na base da DIRPF e não
/// é somado ali.
/// </summary>
public sealed partial class EspelhoDirpfService
{
    private FichaEspelho RendimentosTributaveisPj(int ano)
    {
        try
        {
            // A mesma consulta serve a todos: o que cada um recebeu, o que cada um teve
            // retido. O escopo escolhe. Vai pela janela do ANO-CALENDÁRIO (1º de janeiro a
            // 31 de dezembro), como toda a ficha.
            var rows = _conn.Query<(long CategoriaId, string Categoria, string ValorTexto,
                    string? IrTexto, string? InssTexto, string? Fonte, long? ContaId)>(
                "SELECT c.id AS CategoriaId, c.nome AS Categoria, l.valor AS ValorTexto, " +
                "       l.ir_retido AS IrTexto, l.inss_retido AS InssTexto, " +
                "       l.fonte_pagadora AS Fonte, l.conta_id AS ContaId " +
                "FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id " +
                "WHERE c.tratamento = 'tributavel_tabela' AND " + EntreEmpresaESocioService.ContaNoFiscal("l") + " AND " +
                "substr(l.data,1,4)=@anoTexto AND " + DataCalendario.SqlLente("l.data"),
                new { anoTexto = ano.ToString("D4") }).ToList();

            var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // Only rows that EhPj accepts from the value text are kept. Every count below,
            // including the out-of-scope one, covers PJ receipts only.
            var soPj = rows.Select(x => new RecebimentoPj(x.CategoriaId, x.Categoria, x.ValorTexto,
                    x.IrTexto, x.InssTexto, x.Fonte, x.ContaId))
                .Where(x => EhPj(x.ValorTexto)).ToList();
            // Receipts whose account owner falls outside the scope are only counted here, so the
            // notice can report them; they go into neither sheet.
            var foraDoEscopo = soPj.Count(x => !_escopo.Inclui(DonoDaConta(x.ContaId)));
            // Holders in scope who are not dependents go to this sheet. Dependents are taken out
            // so that no receipt appears on both sheets.
            var recebimentos = soPj.Where(x => _escopo.Inclui(DonoDaConta(x.ContaId))
                    && !_escopo.EhDependente(DonoDaConta(x.ContaId))).ToList();
            var dosDependentes = soPj.Where(x => _escopo.EhDependente(DonoDaConta(x.ContaId))).ToList();

            // This sheet is only created when there are dependents' receipts, so an empty year
            // leaves it null rather than an empty sheet. Rows are grouped by dependent and trimmed
            // source, then ordered by the dependent's name.
            RendimentosPjDosDependentes = dosDependentes.Count == 0 ? null : new FichaEspelho(
                "Rendimentos Tributáveis Recebidos de PJ pelos Dependentes",
                "Ficha Rend. PJ Dependentes",
                dosDependentes
                    .GroupBy(x => (DonoDaConta(x.ContaId), (x.Fonte ?? "").Trim()))
                    .OrderBy(g => NomeDa(g.Key.Item1)).ThenBy(g => g.Key.Item2)
                    .Select(g => LinhaDaFonte(g.ToList(), prefixo: "", br))
                    .ToList(),
                dosDependentes.Count(x => x.IrTexto is null),
                "valor = o BRUTO por fonte pagadora, como a ficha pede; uma linha por " +
                    "dependente e fonte.");

            // Agrupado pela FONTE PAGADORA. Recebimento sem fonte informada fica numa linha da
            // categoria, com um aviso.
            var linhas = new List<LinhaFicha>();
            // Receipts with no source are grouped per category under a "cat:" key, and sources
            // under a "fonte:" key. The prefixes stop a source name from merging with a category
            // id. Ordering by key lists every category group before the source groups.
            foreach (var g in recebimentos
                         .GroupBy(x => string.IsNullOrWhiteSpace(x.Fonte)
                             ? "cat:" + x.CategoriaId
                             : "fonte:" + x.Fonte.Trim())
                         .OrderBy(g => g.Key))
            {
                linhas.Add(LinhaDaFonte(g.ToList(), prefixo: "", br));
            }
            // Missing IRRF and missing source are counted over the main-sheet receipts only.
            // Dependents carry their own IRRF count on their sheet.
            var semIrrf = recebimentos.Count(x => x.IrTexto is null);
            var semFonte = recebimentos.Count(x => string.IsNullOrWhiteSpace(x.Fonte));
            return new FichaEspelho(
                "Rendimentos Tributáveis Recebidos de Pessoa Jurídica",
                "Ficha Rend. PJ",
                linhas,
                semIrrf,
                "valor = o BRUTO por fonte pagadora, como a ficha pede: o líquido lançado na " +
                "categoria tributável pela tabela mais o INSS e o IRRF informados, Lei 7.713, " +
                "art. 7º; Lei 9.250, art. 8º, II, d e art. 12, V — outros descontos não entram. " +
                "Ajustes para bater com o informe de rendimentos: na tela do ajuste anual" +
                (semFonte > 0 ? $"; {semFonte} recebimento{(semFonte == 1 ? "" : "s")} sem a fonte pagadora informada" : "") +
                (semIrrf > 0 ? $"; {semIrrf} recebimento{(semIrrf == 1 ? "" : "s")} sem o IRRF informado — o retido está INCOMPLETO" : "") +
                (foraDoEscopo > 0 ? ";" + ForaDoEscopo(foraDoEscopo, "recebimento", "recebimentos").TrimEnd('.') : ""));
        }
        catch (SqliteException)
        {
            // Base de uma versão anterior, sem as colunas desta consulta: a ficha sai vazia,
            // com o aviso no lugar do dado.
            RendimentosPjDosDependentes = null;
            // The dependents' sheet was cleared just before this, so no result from an earlier run
            // is left beside an empty main sheet.
            return new FichaEspelho(
                "Rendimentos Tributáveis Recebidos de Pessoa Jurídica", "Ficha Rend. PJ",
                Array.Empty<LinhaFicha>(), 0,
                "esta base é de uma versão anterior e ainda não tem os dados do contracheque — " +
                "a ficha aparece depois que a base for atualizada");
        }
    }

    /// <summary>A ficha dos RENDIMENTOS PJ DOS DEPENDENTES: uma ficha só, uma linha por
    /// dependente e fonte.</summary>
    private FichaEspelho? RendimentosPjDosDependentes { get; set; }

    /// <summary>Uma linha da ficha, por fonte pagadora. O rendimento bruto de cada recebimento é o
    /// líquido que entrou + o INSS + o IRRF, e cada parcela é SOMADA de verdade: a soma de um IRRF
    /// de 722,40 com um de 0 dá 722,40, e a de dois de 722,40 dá 1444,80 — nunca o primeiro dos
    /// dois.</summary>
    private static LinhaFicha LinhaDaFonte(IReadOnlyList<RecebimentoPj> g, string prefixo,
        System.Globalization.CultureInfo br)
    {
        // The label comes from the first receipt of the group. A group keyed by a source only
        // holds receipts with a source, so ehFonte is the same for every member.
        var primeiro = g[0];
        var ehFonte = !string.IsNullOrWhiteSpace(primeiro.Fonte);
        var liquido = g.Sum(x => ValorRecebimentoPj(x.ValorTexto));
        // A receipt without IRRF adds nothing to the withheld tax, but it is counted in semIrrf so
        // that the row and the sheet can warn that the total is incomplete.
        var irrf = g.Where(x => x.IrTexto is not null).Sum(x => ValorRecebimentoPj(x.IrTexto));
        var inss = g.Where(x => x.InssTexto is not null).Sum(x => ValorRecebimentoPj(x.InssTexto));
        var semIrrf = g.Count(x => x.IrTexto is null);
        // Example: net 5.000,00 + INSS 600,00 + IRRF 722,40 gives a gross of 6.322,40. Other
        // deductions are never added.
        var bruto = liquido + inss + irrf;
        return new LinhaFicha(
            prefixo + (ehFonte ? primeiro.Fonte!.Trim()
                               : primeiro.Categoria.Trim() + " — fonte pagadora não informada"),
            // É a coluna "valor" da ficha.
            bruto,
            $"rendimento bruto = líquido recebido {liquido.ToString("N2", br)} + INSS " +
            $"{inss.ToString("N2", br)} + IRRF retido {irrf.ToString("N2", br)} · outros " +
            $"descontos não entram · {g.Count} recebimento" + (g.Count == 1 ? "" : "s") +
            (semIrrf > 0 ? $" · {semIrrf} sem o IRRF informado" : ""),
            null,
            true);
    }
}
