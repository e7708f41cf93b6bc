using Microsoft.Data.Sqlite;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// Exclusiva/definitiva na fonte (ficha 10): JCP de ativo da bolsa (pelo que o informe manda), JCP de empresa registrado em IRPF › Dividendo de PJ
    /// (pelo líquido que caiu na conta), aluguel de ações do doador e as aplicações financeiras que ainda pedem o informe de cada instituição.
    /// </summary>
    private FichaEspelho TributacaoExclusiva(int ano, long? declaracaoId)
    {
        var f = DasApuracoes(ano, "exclusiva", "Rendimentos Sujeitos à Tributação Exclusiva", "Ficha 10", declaracaoId);
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // JCP de ativo da bolsa (código 10): uma linha por ativo — o bruto e o IRRF informado vêm do provento, e são eles que o informe de rendimentos manda.
        // A alíquota da lei na data é anotada e a diferença para o IRRF informado vira aviso; o CNPJ da fonte pagadora é do catálogo.
        var proventosJcp = Dapper.SqlMapper.Query<(long AtivoId, string Ticker, string Data, string BrutoTexto, string IrrfTexto)>(
            _conn,
            "SELECT p.ativo_id AS AtivoId, a.ticker AS Ticker, p.data AS Data, p.valor_bruto AS BrutoTexto, p.irrf_informado AS IrrfTexto "
            + "FROM provento p JOIN ativo a ON a.id = p.ativo_id WHERE p.tipo = 'jcp' AND substr(p.data,1,4)=@anoTexto AND " + DataCalendario.SqlLente("p.data"),
            new { anoTexto = ano.ToString("D4") }).ToList();
        // Ownership is tested against the position on the payment date, so a payment is dropped
        // when nobody in scope held the asset that day.
        var posicoes = new PosicaoService(_conn);
        // A fração das ações do declarante na posição do dia é cortada por venda no meio do caminho e por outra pessoa que também tinha a posição (dado de outra pessoa não entra).
        var daPosicao = new FracaoDaPosicao { servico = this, posicoes = posicoes, pt = pt };
        var jcpProventos = proventosJcp
            .Where(x => daPosicao.TemPosicao(x.AtivoId, x.Data))
            .Select(x => (p: x, fracao: daPosicao.Fracao(x.AtivoId, x.Data)))
            .ToList();
        // Payments dropped for lack of an owner in scope; reported at the end of the caveat.
        var descartados0 = proventosJcp.Count - jcpProventos.Count;
        // A fraction below 1 means the holding was cut by a sale or shared with another person, so
        // the amounts are prorated and the caveat says so.
        var jcpSemFracao = jcpProventos.Count(m => m.fracao < 1m);
        var linhas = new List<LinhaFicha>(f.Linhas);
        // Prorated amounts travel as invariant-culture strings and are parsed again by
        // ValorDoTexto, so they must stay in a format that parser reads.
        foreach (var ativo in jcpProventos
            .Select(m => (m.p.AtivoId, m.p.Ticker, m.p.Data,
                          Bruto: (ValorDoTexto(m.p.BrutoTexto) * m.fracao).ToString(CultureInfo.InvariantCulture),
                          Irrf: (ValorDoTexto(m.p.IrrfTexto) * m.fracao).ToString(CultureInfo.InvariantCulture)))
            .GroupBy(x => x.Ticker)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Sums are rounded per asset, not per payment: two payments of 10.005 give 20.01, not
            // 20.02.
            var bruto = Math.Round(ativo.Sum(x => ValorDoTexto(x.Bruto)), 2, MidpointRounding.AwayFromZero);
            var irrf = Math.Round(ativo.Sum(x => ValorDoTexto(x.Irrf)), 2, MidpointRounding.AwayFromZero);
            // Rates are collected per payment date, so a ticker with payments under two different
            // legal rates lists both, joined by "e".
            var aliquotas = ativo.Select(x => AliquotasDaLei.Na(AliquotasDaLei.IrrfJcp, x.Data)?.Aliquota).Where(a => a.HasValue).Distinct().Select(a => a!.Value.ToString(pt)).ToList();
            // Dates with no legal rate count as 0, which lowers the expected value; when every
            // date lacks a rate, the expected value is 0 and no warning is raised.
            var esperado = Math.Round(ativo.Sum(x => ValorDoTexto(x.Bruto) * (AliquotasDaLei.Na(AliquotasDaLei.IrrfJcp, x.Data)?.Aliquota ?? 0m)), 2, MidpointRounding.AwayFromZero);
            // The warning fires only for a difference of at least one cent, so rounding noise
            // under 0.01 stays silent.
            var aviso = esperado > 0 && Math.Abs(esperado - irrf) >= 0.01m
                ? $" · pela alíquota da lei, o IRRF seria {esperado.ToString("N2", pt)}: difere do informado em {Math.Abs(esperado - irrf).ToString("N2", pt)} — confira no informe de rendimentos da fonte pagadora"
                : "";
            // Prefers the catalog entry with no end of validity, then the most recent start; a
            // null or empty CNPJ leads to the text asking the user to copy it.
            var cnpj = Dapper.SqlMapper.ExecuteScalar<string?>(_conn,
                "SELECT cnpj FROM catalogo_ativo WHERE ticker=@t ORDER BY vigencia_fim IS NOT NULL, vigencia_inicio DESC LIMIT 1", new { t = ativo.Key });
            linhas.Add(new LinhaFicha("Juros sobre capital próprio — " + ativo.Key, Math.Round(bruto, 2, MidpointRounding.AwayFromZero),
                $"Código 10 · {ativo.Count()} {(ativo.Count() == 1 ? "pagamento" : "pagamentos")} · bruto {bruto.ToString("N2", pt)} · IRRF informado {irrf.ToString("N2", pt)} · líquido {(bruto - irrf).ToString("N2", pt)}"
                + (cnpj is { Length: > 0 } ? " · CNPJ da fonte pagadora " + cnpj : " · o CNPJ da fonte pagadora não está no catálogo: copie-o do informe de rendimentos da empresa")
                + (aliquotas.Count > 0 ? " · alíquota da lei na data: " + string.Join(" e ", aliquotas) : "")
                + aviso + " · Lei 9.249/1995, art. 9º, § 2º"));
        }
        // JCP de empresa (PJ sem ativo da bolsa) registrado em IRPF › Dividendo de PJ (tipo='jcp'): uma linha por empresa, pelo líquido que caiu na conta.
        // O registro de outra pessoa fora da casa não entra e é contado na ressalva.
        var proventosJcpPj = new List<(string Nome, string Cnpj, decimal Liquido, decimal Irrf, long? Autoria)>();
        // The type column may not exist in older databases; without it the list stays empty and
        // company interest on equity is simply absent from the form and the caveat.
        if (new DistribuicaoPjRepository(_conn).TemTipo())
        {
            proventosJcpPj = Dapper.SqlMapper.Query<(string Nome, string Cnpj, string LiquidoTexto, string IrrfTexto, long? Autoria)>(_conn,
                "SELECT pj.nome, pj.cnpj, d.valor, d.irrf_informado, d.pessoa_id FROM distribuicao_pj d JOIN pessoa_juridica pj ON pj.id = d.pj_id WHERE d.tipo='jcp' AND d.competencia_ano=@ano ORDER BY pj.nome, d.id",
                new { ano })
                .Select(x => (x.Nome, x.Cnpj, Liquido: ValorDoTexto(x.LiquidoTexto), Irrf: ValorDoTexto(x.IrrfTexto), x.Autoria))
                .ToList();
        }
        // Records authored outside the household are counted for the caveat but never summed.
        var jcpPjForaDaCasa = proventosJcpPj.Count(p => !_escopo.Inclui(p.Autoria));
        // Name and CNPJ are trimmed before grouping, so whitespace differences do not split one
        // company; a null CNPJ groups as empty.
        foreach (var empresa in proventosJcpPj.Where(p => _escopo.Inclui(p.Autoria))
            .GroupBy(p => (Nome: p.Nome.Trim(), Cnpj: (p.Cnpj ?? "").Trim()))
            .OrderBy(g => g.Key.Nome, StringComparer.Ordinal))
        {
            // These records store the net amount credited to the account, unlike exchange-listed
            // interest on equity, which is recorded gross.
            var liquido = Math.Round(empresa.Sum(p => p.Liquido), 2, MidpointRounding.AwayFromZero);
            var irrf = Math.Round(empresa.Sum(p => p.Irrf), 2, MidpointRounding.AwayFromZero);
            linhas.Add(new LinhaFicha("Juros sobre capital próprio — " + empresa.Key.Nome, liquido,
                $"Código 10 · {Plural.De(empresa.Count(), "pagamento", "pagamentos")} de empresa (sem ativo da bolsa) · o LÍQUIDO que caiu na conta {liquido.ToString("N2", pt)} · IR retido informado {irrf.ToString("N2", pt)}"
                + (empresa.Key.Cnpj.Length > 0 ? " · CNPJ da fonte pagadora " + empresa.Key.Cnpj : " · o CNPJ da fonte pagadora não está no cadastro da empresa: copie-o do informe de rendimentos")
                + " · o informe de rendimentos da empresa manda: se ele diz outro valor, ajuste em IRPF › Dividendo de PJ · Lei 9.249/1995, art. 9º, § 2º"));
        }
        // Aluguel de ações do doador, código 06: uma linha por ticker, pelo líquido do contrato lançado (o valor do informe da B3).
        var doador = new AluguelService(_conn).DoadorNoAno(ano);
        // Only the lines of accounts owned inside the scope are listed; the other lender contracts stay
        // out of the form.
        var aluguelDoador = doador.Linhas.Where(l => _escopo.Inclui(DonoDaConta(l.ContaId))).ToList();
        foreach (var contrato in aluguelDoador.GroupBy(l => l.Ticker).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var liquido = Math.Round(contrato.Sum(l => l.Liquido), 2, MidpointRounding.AwayFromZero);
            linhas.Add(new LinhaFicha("Aluguel de ações, doador — " + contrato.Key, liquido,
                $"Código 06 · Rendimentos de aplicações financeiras · {Plural.De(contrato.Count(), "contrato", "contratos")} · remuneração bruta {contrato.Sum(l => l.Bruta).ToString("N2", pt)} · IR retido pela B3 {contrato.Sum(l => l.IrFonte).ToString("N2", pt)} · o valor é o líquido do informe da B3 (IN RFB 1.585/2015, art. 73)"));
        }
        // Aplicações financeiras, código 06 — o programa da Receita pede o rendimento LÍQUIDO (rendimento menos imposto), que vive no informe de rendimentos de cada instituição:
        // a ficha aponta onde achar e conta cada uma como sem valor.
        var aplicacoes = AplicacoesComRealizacaoNoAno(ano, isentas: false);
        // Each investment with a realization in the year counts as one line without value, because
        // the net figure has to come from the institution's statement.
        var espelho = f with
        {
            Linhas = linhas,
            SemValor = f.SemValor + aplicacoes.Count,
            Ressalva = "O JCP, código 10, é lido dos proventos registrados (bruto e IRRF informado — o informe de rendimentos manda)"
                + (proventosJcpPj.Count > 0 ? " e do JCP de empresa registrado em IRPF › Dividendo de PJ (pelo líquido que caiu na conta)" : "")
                + ". " + (jcpPjForaDaCasa > 0 ? ForaDoEscopo(jcpPjForaDaCasa, "JCP de empresa", "JCPs de empresa").Trim() + " " : "")
                + (aluguelDoador.Count > 0 ? "O aluguel de ações do doador, código 06, é lido de Investimentos › Aluguel de ações, pelo líquido do informe da B3. " + string.Join(" ", doador.Avisos) + (doador.Avisos.Count > 0 ? " " : "") : "")
                + (aplicacoes.Count > 0 ? "Aplicações financeiras, código 06: " + string.Join("; ", aplicacoes)
                    + " — o programa da Receita pede o rendimento LÍQUIDO (rendimento menos imposto) do informe de rendimentos de cada instituição; transcreva de lá, esta ficha está INCOMPLETA até isso. " : "")
                + "O 13º salário ainda não é lido nesta ficha — vazio nessa linha NÃO significa «sem 13º»."
                + (descartados0 > 0 ? " " + ForaDoEscopo(descartados0, "pagamento de JCP", "pagamentos de JCP").Trim() : "")
                + (jcpSemFracao > 0 ? $" {Plural.De(jcpSemFracao, "pagamento de JCP", "pagamentos de JCP")} de ativo que outra pessoa da casa também tinha entraram pela fração das ações deste declarante na data (o JCP é por ação). Confira com o informe de rendimentos de cada um." : "")
        };
        // Os prêmios de aposta entram por último, na ficha já montada.
        return PremiosDeApostaNaExclusiva(ano, espelho);
    }

    /// <summary>
    /// As apurações do ano para montar o espelho: as calculadas entram se forem deste motor; as de outro motor ou fora do escopo ficam de fora,
    /// e quem tem apuração conferida fica só com ela — as em rascunho ou vigiadas são contadas à parte.
    /// </summary>
    private (List<Apuracao> apuracoes, int outroMotor, int foraDoEscopo, int semValor) EscolherApuracoes(int ano, string motor, long? declaracaoId)
    {
        // Every saved assessment is a calculated one; those of another engine are counted
        // separately, never mixed into the preview.
        var doAno = _apuracoes.DoAno(ano).ToList();
        var outroMotor = doAno.Count(a => a.Motor != motor);
        var doMotor = doAno.Where(a => a.Motor == motor).ToList();
        // The assessment's person must fall inside the preview's scope, or it is counted as out of
        // scope.
        var foraDoEscopo = doMotor.Count(a => !_escopo.Inclui(a.PessoaId));
        doMotor = doMotor.Where(a => _escopo.Inclui(a.PessoaId)).ToList();
        // When the scope is a single person and ownerless data does not join it, the household
        // rows (no person) add to the out-of-scope count, as in DasApuracoes.
        if (!_escopo.EhDaCasa && !_escopo.SemDonoEntra)
        {
            foraDoEscopo += doMotor.Count(a => a.PessoaId == null);
            doMotor = doMotor.Where(a => a.PessoaId != null).ToList();
        }
        // A saved assessment has no draft or watched state: each one counts with its value.
        var semValor = 0;
        var porMembro = doMotor;
        return (porMembro, outroMotor, foraDoEscopo, semValor);
    }
}
