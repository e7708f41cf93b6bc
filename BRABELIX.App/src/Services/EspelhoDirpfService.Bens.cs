using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// Bens e Direitos: o dono de um bem numa data, o custo explicado, e as linhas dos investimentos e
/// das contas (renda variável, criptoativos, aplicações e saldos em conta).
/// </summary>
public sealed partial class EspelhoDirpfService
{
    /// <summary>
    /// O dono do bem em <paramref name="dataIso"/>: o de hoje, voltando pelas trocas feitas depois da
    /// data (cada troca devolve o bem ao doador dela). <paramref name="desde"/> é a data da última troca
    /// até a data, ou nula.
    /// </summary>
    private long? Posse(long bemId, string dataIso, out string? desde)
    {
        var dono = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM bem WHERE id=@bemId", new { bemId });
        desde = null;
        foreach (var troca in new DoacaoRepository(_conn).DoBem(bemId)
                     .Where(d => d.TipoDestino == "troca").OrderByDescending(d => d.Data, StringComparer.Ordinal))
        {
            if (string.CompareOrdinal(troca.Data, dataIso) > 0) dono = troca.DoadorPessoaId;
            else { desde ??= troca.Data; }
        }
        return dono;
    }

    /// <summary>
    /// O bem vendido no ano que voltou à carteira com outro código (o mesmo bem, mesma descrição e
    /// mesmo dono, adquirido no dia da saída): a linha fica só com o novo código.
    /// </summary>
    private bool BemDoCodigoAntesDaVenda(Bem b, int ano)
    {
        if (b.DataSaida is not { Length: >= 10 } saida || saida[..4] != ano.ToString("D4", CultureInfo.InvariantCulture))
            return false;
        return _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM bem WHERE id<>@id AND descricao=@descricao AND COALESCE(pessoa_id,0)=COALESCE(@pessoa,0) "
            + "AND substr(data_aquisicao,1,10)=@saida AND COALESCE(grupo_codigo,'')<>COALESCE((SELECT grupo_codigo FROM bem WHERE id=@id),'')",
            new { id = b.Id, descricao = b.Descricao, pessoa = b.PessoaId, saida = saida[..10] }) > 0;
    }

    /// <summary>
    /// Os pagamentos ligados ao bem até o corte que ainda não são componente de custo (nem parcela de
    /// financiamento): o que saiu da conta, em positivo.
    /// </summary>
    private decimal PagamentosRegistradosNoBem(long bemId, string corteIso) =>
        -_conn.Query<string>(
            "SELECT l.valor FROM lancamento l WHERE l.bem_id=@bemId AND l.data<=@corteIso AND l.parcela_id IS NULL "
            + "AND NOT EXISTS (SELECT 1 FROM bem_componente c WHERE c.lancamento_id = l.id) AND "
            + DataCalendario.SqlLente("l.data"), new { bemId, corteIso })
            .Sum(v => ValorDoTexto(v));

    /// <summary>A composição do custo do bem no corte, por tipo de componente («custo: aquisição 300.000,00 + benfeitoria 20.000,00»).</summary>
    private string? CustoBemExplicado(long bemId, string corteIso)
    {
        var porTipo = _conn.Query<(string Tipo, string Valor)>(
                "SELECT tipo, valor FROM bem_componente c WHERE c.bem_id=@bemId AND c.data<=@corteIso "
                + "AND NOT EXISTS (SELECT 1 FROM bem_componente_substituido s WHERE s.componente_id = c.id)",
                new { bemId, corteIso })
            .Where(x => TiposComponenteCusto.Conta(x.Tipo, PoliticaCusto.TotalPago))
            .GroupBy(x => x.Tipo)
            .Select(g => $"{g.Key.Replace('_', ' ')} {g.Sum(x => ValorDoTexto(x.Valor)).ToString("N2", Br)}")
            .ToList();
        return porTipo.Count == 0 ? null : "custo: " + string.Join(" + ", porTipo);
    }

    /// <summary>
    /// As linhas dos investimentos e das contas em 31/12: renda variável pela fração da posição do
    /// recorte, criptoativos, aplicações financeiras pelo valor aplicado e o saldo de cada conta com
    /// código (a em moeda estrangeira pela PTAX de venda). Devolve quantas ficaram sem valor e a nota.
    /// </summary>
    private (int SemValor, string Nota) BensDeInvestimentoEContas(int ano, List<LinhaFicha> linhas)
    {
        var corte = $"{ano:D4}-12-31";
        var anterior = $"{ano - 1:D4}-12-31";
        int semValor = 0;
        var posicoes = new PosicaoService(_conn);
        var daPosicao = new FracaoDaPosicao { servico = this, posicoes = posicoes, pt = Br };
        var contexto = new bnr { shw = this, ano = ano, corte = corte, opsRv = new OperacaoRepository(_conn) };

        // Renda variável: o custo da posição do recorte, pela fração das quantidades.
        foreach (var ativo in new AtivoRepository(_conn).Listar().OrderBy(a => a.Ticker, StringComparer.Ordinal))
        {
            decimal Custo(string data)
            {
                try { return Math.Round(posicoes.Posicao(ativo.Id, data).CustoTotal * daPosicao.Fracao(ativo.Id, data), 2, MidpointRounding.AwayFromZero); }
                catch (PosicaoInsuficienteException) { return 0m; }
            }
            if (!daPosicao.TemPosicao(ativo.Id, corte) && !daPosicao.TemPosicao(ativo.Id, anterior)) continue;
            var custo = daPosicao.TemPosicao(ativo.Id, corte) ? Custo(corte) : 0m;
            var custoAnterior = daPosicao.TemPosicao(ativo.Id, anterior) ? Custo(anterior) : 0m;
            if (custo == 0m && custoAnterior == 0m) continue;
            var (grupo, codigo, descricao) = CodigoDoAtivo(ativo.Classe);
            decimal quantidade;
            try { quantidade = posicoes.Posicao(ativo.Id, corte).Quantidade * daPosicao.Fracao(ativo.Id, corte); }
            catch (PosicaoInsuficienteException) { quantidade = 0m; }
            linhas.Add(new LinhaFicha(ativo.Ticker, custo,
                $"Grupo {grupo} · Código {codigo} · {descricao} · {quantidade.ToString("0.########", Br)} unid. pelo custo de aquisição (preço médio)",
                custoAnterior));
        }

        // Criptoativos: o custo do que a casa (ou o recorte) tinha no corte.
        foreach (var (id, simbolo) in _conn.Query<(long Id, string Simbolo)>("SELECT id, simbolo FROM cripto_ativo ORDER BY simbolo"))
        {
            var doAtivo = new OperacoesCriptoDoAtivo { idCripto = id, contexto = contexto };
            if (!_escopo.EhDaCasa && !_escopo.Pessoas.Any(doAtivo.TemAteCorte)) continue;
            var cripto = new CriptoPosicaoService(_conn);
            var custo = Math.Round(cripto.CustoTotal(id, corte), 2, MidpointRounding.AwayFromZero);
            var custoAnterior = Math.Round(cripto.CustoTotal(id, anterior), 2, MidpointRounding.AwayFromZero);
            if (custo == 0m && custoAnterior == 0m) continue;
            var (codigo, descricao, obs) = CodigoDoCripto(simbolo);
            linhas.Add(new LinhaFicha(simbolo, custo,
                $"Grupo 08 · Código {codigo} · {descricao} · {cripto.QuantidadeTotal(id, corte).ToString("0.########", Br)} unid. pelo custo de aquisição"
                + (obs is null ? "" : " · " + obs), custoAnterior));
        }

        // Aplicações financeiras de renda fixa e fundos, ativas no corte, pelo valor aplicado.
        foreach (var a in new[] { "rf", "fundo" }.SelectMany(c => new AplicacaoFinanceiraRepository(_conn).PorClasse(c))
                     .Where(a => string.CompareOrdinal(a.DataAplicacao, corte) <= 0)
                     .Where(a => a.Ativa || a.DataVencimento is { Length: >= 10 } v && string.CompareOrdinal(v, corte) > 0)
                     .Where(a => _escopo.Inclui(DonoDaConta(a.ContaId)))
                     .OrderBy(a => a.Nome, StringComparer.Ordinal))
        {
            var (grupo, codigo) = a.Classe == "fundo" ? ("07", "99") : ("04", "02");
            var anteriorValor = string.CompareOrdinal(a.DataAplicacao, anterior) <= 0 ? a.ValorAplicado : 0m;
            linhas.Add(new LinhaFicha(a.Nome, a.ValorAplicado,
                $"Grupo {grupo} · Código {codigo} · {Titularidade(DonoDaConta(a.ContaId))} · pelo valor aplicado; confira com o informe de rendimentos da instituição",
                anteriorValor));
        }

        // Saldos em conta com código; a conta em moeda estrangeira, pela PTAX de venda.
        var saldosAnteriores = new ExtratoService(_conn).SaldosPorConta(anterior).ToDictionary(s => s.Conta.Id, s => s.Saldo);
        foreach (var s in new ExtratoService(_conn).SaldosPorConta(corte).OrderBy(s => s.Conta.Nome, StringComparer.Ordinal))
        {
            var c = s.Conta;
            if (CodigoDaConta(c.Tipo, c.Moeda) is not var (grupo, codigo, descricao)) continue;
            var dono = DonoDaConta(c.Id);
            if (!_escopo.Inclui(dono)) continue;
            saldosAnteriores.TryGetValue(c.Id, out var saldoAnterior);
            if (s.Saldo == 0m && saldoAnterior == 0m) continue;
            var origem = new ContaDoSaldo { conta = c, emMoedaEstrangeira = c.Moeda != "BRL", especie = c.Tipo == "dinheiro" };
            var emReais = contexto.PelaPtax(s.Saldo, corte, ref origem);
            var anteriorEmReais = contexto.PelaPtax(saldoAnterior, anterior, ref origem);
            if (emReais is null) { semValor++; continue; }
            linhas.Add(new LinhaFicha(c.Nome + (string.IsNullOrWhiteSpace(c.Instituicao) ? "" : " — " + c.Instituicao), emReais.Value.Item1,
                $"Grupo {grupo} · Código {codigo} · {descricao} · {Titularidade(dono)}"
                + (emReais.Value.Item2.Length > 0 ? " · " + emReais.Value.Item2 : ""),
                anteriorEmReais?.Item1));
        }

        var nota = semValor == 0 ? ""
            : $" {Plural.De(semValor, "conta em moeda estrangeira ficou", "contas em moeda estrangeira ficaram")} sem valor: falta a cotação PTAX até 31/12 — busque as cotações e abra o espelho de novo.";
        return (semValor, nota);
    }
}
