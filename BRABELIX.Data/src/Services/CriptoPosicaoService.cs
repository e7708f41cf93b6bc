using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Vocabulario;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Services;

/// <summary>
/// Posição de criptoativos, DERIVADA das linhas de cripto_operacao (ledger -> verdade),
/// com base no custo médio, preservado de v0:
///   - compra: soma à posição e à base (preco + custos unitários);
///   - venda: reduz a quantidade, baixando a base pelo preço médio;
///   - transferência: move no mesmo custo, sem recompor valor.
/// Data <= corteIso (default = tudo, como o ano novo-agora v0 inclui). Ordena por data, id.
///
/// TODOS os tipos de cripto (moeda digital, token, staking, NFT) passam por aqui com o mesmo
/// cálculo de custo médio — só a tela que exibe muda. R2 da regra de negócio (v0 só
/// implementava moeda digital). Transferência pelo custo médio puro, sem reconhecer sozinha o
/// que é permuta ou staking (R4): o avaliador classifica; o cálculo aqui é neutro.
/// </summary>
public sealed class CriptoPosicaoService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;
    public CriptoPosicaoService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor();
    }

    /// <summary>
    /// Por custódia: o custo médio é recalculado custódia a custódia, como no
    /// v0 (BurocraciaSaldos percorre POR CUSTÓDIA, com Map próprio por custódia
    /// — meu1.js:701-722). Chave vazia/nula -> "" (uma única posição sem custódia).
    /// Ordenação estável: por data, id (o id do SQLite respeita a ordem de
    /// inserção), espelhando o ordenaPor do v0. Sem float: decimal também aqui.
    ///
    /// <paramref name="antesDaData"/>/<paramref name="antesDoId"/> ancoram o CORTE
    /// na MESMA operação de referência — o mesmo comparador lexicográfico
    /// chrono-aware que a seleção do encadeamento da compra usa: uma operação com
    /// id maior é posterior se a data for maior, OU se a data for a mesma (data só
    /// tem dia, então N vendas no mesmo dia ordenam por id) — nunca pelo id por si
    /// só (id alto com data antiga é operação ANTIGA). Sem âncora: corte pelo
    /// corteIso (posição atual de fato, o comportamento que a tela usa).
    /// <paramref name="pessoaId"/> (SD-004): restringe o ledger daquela pessoa e
    /// replica o custo médio da PRÓPRIA fatia, sem cruzar dinheiro entre pessoas
    /// (regra de ouro). Presença da pessoa na posição; uma cripto de pessoa apagada
    /// limpa sai por consequência.
    /// </summary>
    public IReadOnlyList<PosicaoCripto> Posicoes(long criptoAtivoId, string corteIso = "9999-12-31",
        long? antesDoId = null, string? antesDaData = null, long? pessoaId = null,
        IReadOnlyCollection<long>? excetoPessoas = null)
    {
        return _timing.Run("CriptoPosicoes", () =>
        {
            var ops = _conn.Query<dynamic>(
                "SELECT id AS Id, tipo AS Tipo, quantidade AS Quantidade, preco_unitario AS Preco, custos AS Custos, custodia AS Custodia, custodia_destino AS CustodiaDestino FROM cripto_operacao WHERE cripto_ativo_id=@criptoAtivoId AND data<=@corteIso AND (@antesDoId IS NULL OR data < @antesDaData OR (data = @antesDaData AND id < @antesDoId)) AND (@pessoaId IS NULL OR pessoa_id = @pessoaId) "
                + (excetoPessoas != null && excetoPessoas.Count > 0 ? "AND (pessoa_id IS NULL OR pessoa_id NOT IN @excetoPessoas) " : "")
                + "ORDER BY data, id", new { criptoAtivoId, corteIso, antesDoId, antesDaData, pessoaId, excetoPessoas }).ToList();

            // Custo médio POR CUSTÓDIA, no mesmo modelo do v0 (cálculo puro).
            var porCustodia = new Dictionary<string, (decimal Qtd, decimal Custo)>();
            var ordem = new List<string>(); // espelha a inserção do Map JS
            // custo da corretagem embutido (interno 'c', sem expor)
            var corretagem = ops.Count == 0 ? new Dictionary<long, decimal>() : CorretagemDaCripto.PorOperacao(_conn);
            foreach (var op in ops)
            {
                // Blank or whitespace custody and its trimmed text map to a single key, "" for
                // none, so "X" and " X " share one holding.
                string chave = op.Custodia is string s && s.Trim() is string t && t.Length > 0 ? t : "";
                if (!porCustodia.ContainsKey(chave)) { porCustodia[chave] = (0m, 0m); ordem.Add(chave); }
                decimal quantidade = Dec(op.Quantidade), preco = Dec(op.Preco), custos = Dec(op.Custos);
                // A zero custos value falls back to the brokerage cost recorded for this operation
                // id; if there is none, the cost stays zero.
                decimal c = custos == 0m && corretagem.TryGetValue((long)op.Id, out var _c) ? _c : custos;
                var (qtd, custo) = porCustodia[chave];
                // Any tipo other than "transferencia" or "compra" falls through to the sale
                // branch, so the strings must match exactly.
                if ((string)op.Tipo == "transferencia")
                {
                    // Move no mesmo custo, sem recompor valor: subtrai custo
                    // proporcional ao peso médio da custódia de origem e soma no
                    // destino, que passa a ter a MESMA quantidade+custo (regra v0).
                    // O destino vazio normaliza pra "" como a própria chave.
                    decimal precoMedioOrigem = qtd == 0m ? 0m : custo / qtd;
                    decimal custoMovido = quantidade * precoMedioOrigem;
                    // Nothing stops the origin from going negative. Negative holdings stay as they
                    // are and are found by MenorSaldo.
                    porCustodia[chave] = (qtd - quantidade, custo - custoMovido);
                    string destino = op.CustodiaDestino is string d && d.Trim() is string dt && dt.Length > 0 ? dt : "";
                    if (!porCustodia.ContainsKey(destino)) { porCustodia[destino] = (0m, 0m); ordem.Add(destino); }
                    var (qtdDestino, custoDestino) = porCustodia[destino];
                    porCustodia[destino] = (qtdDestino + quantidade, custoDestino + custoMovido);
                }
                else if ((string)op.Tipo == "compra")
                {
                    qtd += quantidade;
                    // Custos is added once to the total cost, not once per unit.
                    custo += quantidade * preco + c; // base de custo unitária inclui os custos
                    porCustodia[chave] = (qtd, custo);
                }
                else // venda: quantidade variável, custo reduzido pelo preço médio calculado
                {
                    // The average is taken before the quantity is cut, so the remaining units keep
                    // their unit cost. Example: 4 units costing 200 give an average of 50; selling
                    // 1 leaves 3 units costing 150.
                    decimal precoMedio = qtd == 0m ? 0m : custo / qtd;
                    qtd -= quantidade;
                    custo -= quantidade * precoMedio;
                    porCustodia[chave] = (qtd, custo);
                }
            }

            // Named custodies come in ordinal order with the no-custody holding last; its key ""
            // is returned as a null Custodia.
            return ordem
                .OrderBy(k => k == "" ? 1 : 0) // sem custódia por último
                .ThenBy(k => k, StringComparer.Ordinal)
                .Select(k =>
                {
                    var (qtd, custo) = porCustodia[k];
                    return new PosicaoCripto(criptoAtivoId,
                        k == "" ? null : k,
                        qtd,
                        qtd == 0m ? 0m : custo / qtd, // pmp
                        custo)
                    ;
                })
                .ToList();
        });
    }

    /// Posição de UMA custódia (vazio/nulo -> só operações sem custódia).
    public PosicaoCripto Posicao(long criptoAtivoId, string? custodia, string corteIso = "9999-12-31",
        long? antesDoId = null, string? antesDaData = null, long? pessoaId = null)
    {
        // The custody is trimmed the same way as the keys in Posicoes, so a padded name still
        // matches.
        string? alvo = string.IsNullOrWhiteSpace(custodia) ? null : custodia.Trim();
        return Posicoes(criptoAtivoId, corteIso, antesDoId, antesDaData, pessoaId)
            .FirstOrDefault(p => p.Custodia == alvo)
            ?? new PosicaoCripto(criptoAtivoId, alvo, 0m, 0m, 0m);
    }

    /// Compat T1 (redireção para a fatia de App.CriptoPessoa): quantidade total.
    public decimal QuantidadeTotal(long criptoAtivoId, string corteIso = "9999-12-31")
        => Posicoes(criptoAtivoId, corteIso).Sum(p => p.Quantidade);

    /// Compat T2: total disponível numa custódia.
    public decimal QuantidadeDisponivel(long criptoAtivoId, string? custodia, string corteIso = "9999-12-31",
        long? pessoaId = null)
        => Posicoes(criptoAtivoId, corteIso, pessoaId: pessoaId)
            .Where(p => p.Custodia == (string.IsNullOrWhiteSpace(custodia) ? null : custodia.Trim()))
            .Sum(p => p.Quantidade);

    /// Compat T2: o MENOR saldo alcançado pela fatia da pessoa (ou do conjunto), varrendo
    /// a partir de cada data distinta do histórico. Não-positivo => ficou descoberto num
    /// ponto => buraco. Sem pessoa: o saldo do conjunto inteiro.
    public decimal MenorSaldo(long criptoAtivoId, string? custodia, long? pessoaId = null)
    {
        string? alvo = string.IsNullOrWhiteSpace(custodia) ? null : custodia.Trim();
        var datas = _conn.Query<string>(
            "SELECT DISTINCT data FROM cripto_operacao WHERE cripto_ativo_id=@criptoAtivoId AND (@pessoaId IS NULL OR pessoa_id = @pessoaId) ORDER BY data",
            new { criptoAtivoId, pessoaId }).ToList();
        // Starting at zero means the result is never positive: 0 means no checked date ever went
        // below zero.
        decimal minimo = 0m;
        // Each date rebuilds the holding from the whole ledger up to and including that day, so
        // only end-of-day balances are checked; a dip inside one day that recovers by its close is
        // not seen.
        foreach (string data in datas)
            minimo = Math.Min(minimo, Posicoes(criptoAtivoId, data, pessoaId: pessoaId)
                .Where(p => p.Custodia == alvo).Sum(p => p.Quantidade));
        return minimo;
    }

    /// Compat T2: nunca ficou descoberta em ponto algum. Sem filtro de pessoa, a POSIÇÃO
    /// CORRENTE (todas as operações) também não pode ter buraco — ao contrário do Menor
    /// Saldo variável, o valor do cadastro é o de hoje.
    public bool SemBuraco(long criptoAtivoId, string? custodia, long? pessoaId)
        => MenorSaldo(criptoAtivoId, custodia, null) >= 0m
           && (pessoaId == null || MenorSaldo(criptoAtivoId, custodia, pessoaId) >= 0m);

    /// <summary>
    /// No person filter is applied here, so the total covers every person's operations.
    /// </summary>
    public decimal CustoTotal(long criptoAtivoId, string corteIso = "9999-12-31")
        => Posicoes(criptoAtivoId, corteIso).Sum(p => p.CustoTotal);

    /// <summary>
    /// Invariant culture reads "." as the decimal separator whatever the machine's locale.
    /// </summary>
    private static decimal Dec(string v) => string.IsNullOrWhiteSpace(v) ? 0m : decimal.Parse(v, CultureInfo.InvariantCulture);
}
