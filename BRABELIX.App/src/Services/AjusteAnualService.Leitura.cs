/*
 * Builds the year's reading of the annual adjustment for one scope: it loads the year's entries,
 * keeps those whose account owner the scope includes, and sums them by the category's tax
 * treatment or payment sheet. Saved carnê-leão calculations, paid DARFs, PGBL plan contributions
 * and a count of dependents come from their own queries. Each field becomes an item that carries
 * the amount read, its source text and, when there is one, the owner's adjustment keyed by the
 * field. The helper queries turn a SqliteException into an empty list or zero, so a failing read
 * shows up as zero fields.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed partial class AjusteAnualService
{
    /// <summary>
    /// A leitura do ano no recorte pedido (um titular e os seus dependentes, ou a casa): cada campo do
    /// ajuste com o que a base traz, de onde veio e o ajuste do dono por cima.
    /// </summary>
    public LeituraDaa Ler(int ano, long? titularId = null, bool daCasa = false)
    {
        var escopo = new EspelhoDirpfService(_conn).EscopoDoAno(ano, titularId, daCasa);
        // The year as four digits, for matching against substr(data,1,4): 2024 gives "2024" and 5
        // gives "0005".
        var a = ano.ToString("D4", Inv);
        var ressalvas = new List<string>();

        // Os lançamentos do ano por tratamento fiscal da categoria, com o dono da conta.
        var linhas = LancamentosDoAno(a).Where(l => escopo.Inclui(l.Pessoa)).ToList();
        // Sums the chosen value over the scoped entries and rounds the total once, after the sum.
        decimal Soma(Func<LancamentoDoAno, bool> filtro, Func<LancamentoDoAno, decimal> valor) =>
            Round2(linhas.Where(filtro).Sum(valor));
        bool Trib(LancamentoDoAno l) => l.Tratamento == "tributavel_tabela";

        // Only saved calculations of the "carne" motor for people in the scope. The warning below
        // depends on whether this list is empty.
        var carnes = _apuracoes.DoAno(ano).Where(x => x.Motor == "carne" && escopo.Inclui(x.PessoaId)).ToList();
        var pagos = CarnePagoPorDarfComPessoa(a, escopo);
        // An SQL fragment with an open @col parameter, passed to RendaPorCpf to build the
        // per-person income.
        var trib = "FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id WHERE c.tratamento = @col AND substr(l.data,1,4) = @a AND "
                   + Lente("l.data") + " AND " + EntreEmpresaESocioService.ContaNoFiscal("l");
        var porCpf = RendaPorCpf(escopo, trib, a, carnes, pagos);

        // For the household it counts every active natural person who is a fiscal dependent.
        // Otherwise it counts only the scope's people and leaves out the holder, with 0 standing
        // in when there is no holder. @d is 31 December of the year, e.g. "2024-12-31".
        var dependentes = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pessoa WHERE natureza='fisica' AND estado_ciclo='ativa' AND "
            + VinculoDependenciaService.SqlDependenteFiscalEm("pessoa") + (escopo.EhDaCasa ? "" : " AND id IN @ids AND id <> @titular"),
            new { d = $"{a}-12-31", ids = escopo.Pessoas.ToArray(), titular = escopo.TitularId ?? 0 });

        // Values are negated, so an entry of -150.00 adds 150.00 to the expense total.
        var saude = Soma(l => l.Ficha is "saude" or "exames", l => -l.Valor);
        var instrucao = Soma(l => l.Ficha == "instrucao", l => -l.Valor);
        // Two sources are added: entries in previdencia/PGBL categories and contributions recorded
        // on the PGBL plans themselves.
        var pgbl = Soma(l => l.Ficha is "previdencia" or "PGBL", l => -l.Valor) + AportesPgbl(a, escopo);
        var definitivo = DarfsPagosNoAno(a, escopo, "rv_6015", "cripto_4600", "gcap_4600");
        // The warning appears only when carnê-leão income exists but no saved calculation covers
        // the scope.
        if (carnes.Count == 0 && linhas.Any(l => l.Tratamento == "carne_leao"))
            ressalvas.Add("Há recebimentos de carnê-leão no ano sem apuração gravada: apure-os em IRPF › Carnê-leão para entrarem nos tributáveis.");

        // Holder-specific adjustments are used only for a single holder's scope that excludes
        // ownerless entries. Every other scope reads the year's adjustments without a holder.
        var ajustes = escopo is { EhDaCasa: false, SemDonoEntra: false, TitularId: { } tit }
            ? _ajustes.DoAno(ano, tit) : _ajustes.DoAno(ano);
        ItemDaa Item(string campo, string rotulo, decimal lido, string origem, bool contagem = false) =>
            new(campo, rotulo, lido, origem, ajustes.TryGetValue(campo, out var aj) ? aj : null, contagem);

        // Items read as 0m are not looked up in the database; only the owner's adjustment gives
        // them a value. Dividends are picked by the category code.
        var itens = new List<ItemDaa>
        {
            Item(RendTrib, "Rendimentos tributáveis", Round2(porCpf.Sum(p => p.Tributaveis)),
                "salários, pró-labore e aposentadoria pelo bruto (líquido + INSS + IRRF) e o carnê-leão apurado"),
            Item(Inss, "Contribuição previdenciária oficial", Soma(Trib, l => l.Inss), "o INSS informado nos recebimentos tributáveis"),
            Item(Dependentes, "Dependentes", dependentes, "os dependentes fiscais em 31/12", contagem: true),
            Item(Pgbl, "Previdência complementar (PGBL)", pgbl, "os pagamentos de previdência e os aportes nos planos PGBL do ano"),
            Item(Saude, "Despesas médicas", saude, "os pagamentos das categorias de saúde"),
            Item(Instrucao, "Despesas com instrução", instrucao, "os pagamentos das categorias de instrução"),
            Item(Irrf, "Imposto retido na fonte", Soma(Trib, l => l.Ir), "o IRRF informado nos recebimentos tributáveis"),
            Item(CarnePago, "Carnê-leão pago", Round2(pagos.Sum(p => p.Valor)), "os DARFs 0190 pagos do ano"),
            Item(DoacaoEca, "Doações ao ECA e ao idoso", 0m, "não lido da base: informe o valor do recibo"),
            Item(RendaAmpla, "Renda ampla (IRPFM)", 0m, "não lida da base: informe à mão"),
            Item(Excluido, "Rendimentos excluídos da renda ampla", 0m, "não lidos da base: informe à mão"),
            Item(IrExclusivo, "IR na tributação exclusiva", Soma(l => l.Tratamento == "exclusiva_fonte", l => l.Ir), "o IR retido nos rendimentos de tributação exclusiva"),
            Item(IrDefinitivo, "IR de tributação definitiva pago", definitivo, "os DARFs de renda variável, cripto e ganho de capital pagos no ano"),
            Item(Dividendos, "Dividendos", Soma(l => l.Codigo == "V2-15-02-01", l => l.Valor), "os dividendos recebidos nas contas"),
            Item(IrrfDividendos, "IRRF sobre dividendos", Soma(l => l.Codigo == "V2-15-02-01", l => l.Ir), "o IR retido informado nos dividendos"),
        };
        return new LeituraDaa(ano, itens, ressalvas, escopo.TitularId, escopo.Rotulo, null, porCpf);
    }

    /// <summary>Um lançamento do ano com o tratamento fiscal da categoria e o dono da conta.</summary>
    private sealed record LancamentoDoAno(long? Pessoa, string? Tratamento, string? Ficha, string? Codigo,
        decimal Valor, decimal Ir, decimal Inss);

    private List<LancamentoDoAno> LancamentosDoAno(string a)
    {
        try
        {
            // The account owner comes from a subquery and may be null. Only categories with a tax
            // treatment or a payment sheet are read. Amounts come back as text and D converts
            // them.
            return _conn.Query<(long? Pessoa, string? Tratamento, string? Ficha, string? Codigo, string? Valor, string? Ir, string? Inss)>(
                    "SELECT (SELECT cx.pessoa_id FROM conta cx WHERE cx.id = l.conta_id), c.tratamento, c.ficha_pagamento, c.codigo, "
                    + "l.valor, l.ir_retido, l.inss_retido FROM lancamento_por_parte l JOIN categoria c ON c.id = l.categoria_id "
                    + "WHERE substr(l.data,1,4) = @a AND " + Lente("l.data") + " AND " + EntreEmpresaESocioService.ContaNoFiscal("l")
                    + " AND (c.tratamento IS NOT NULL OR c.ficha_pagamento IS NOT NULL)", new { a })
                .Select(x => new LancamentoDoAno(x.Pessoa, x.Tratamento, x.Ficha, x.Codigo, D(x.Valor), D(x.Ir), D(x.Inss)))
                .ToList();
        }
        catch (SqliteException) { return new(); }
    }

    /// <summary>Os aportes do ano nos planos PGBL do recorte (o valor inicial do plano aberto no ano e os eventos de aporte).</summary>
    private decimal AportesPgbl(string a, EscopoDoEspelho escopo)
    {
        try
        {
            // The plan's initial amount counts only if the plan was opened in the year. Example:
            // opened in 2024 with 1000 plus 2024 contributions of 200 and 300 gives 1500, while a
            // plan opened in 2023 gives 500. The scope filter runs in memory after the query.
            return Round2(_conn.Query<(long? Pessoa, string Total)>(
                    "SELECT (SELECT cx.pessoa_id FROM conta cx WHERE cx.id = f.conta_id), CAST("
                    + "(CASE WHEN substr(f.data_aplicacao,1,4)=@a THEN CAST(f.valor_aplicado AS REAL) ELSE 0 END) + "
                    + "COALESCE((SELECT SUM(CAST(e.valor AS REAL)) FROM evento_aplicacao e WHERE e.aplicacao_id=f.id AND e.tipo='aporte' AND substr(e.data,1,4)=@a),0) AS TEXT) "
                    + "FROM aplicacao_financeira f WHERE f.classe='previdencia' AND f.plano='pgbl'", new { a })
                .Where(x => escopo.Inclui(x.Pessoa)).Sum(x => D(x.Total)));
        }
        catch (SqliteException) { return 0m; }
    }

    /// <summary>O que os DARFs dos tributos dados pagaram no ano (pela data do pagamento), no recorte.</summary>
    private decimal DarfsPagosNoAno(string a, EscopoDoEspelho escopo, params string[] tributos)
    {
        try
        {
            // Fully or partly paid DARFs with a paid amount count here. The year comes from the
            // payment date, or from the competence when the payment date is null.
            return Round2(_conn.Query<(long? Pessoa, string? Pago)>(
                    "SELECT pessoa_id, CAST(valor_pago AS TEXT) FROM darf WHERE tributo IN @tributos AND status IN ('pago','pago_parcial') "
                    + "AND valor_pago IS NOT NULL AND substr(COALESCE(data_pagamento, competencia),1,4)=@a", new { a, tributos })
                .Where(x => escopo.Inclui(x.Pessoa)).Sum(x => D(x.Pago)));
        }
        catch (SqliteException) { return 0m; }
    }
}
