using System.Globalization;
using Dapper;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Opções sobre ação: o resultado da carteira de opções, montado pela apuração do
/// motor a partir do que estiver lançado.
/// </summary>
public sealed class OpcoesDeAcoesService
{
    private readonly SqliteConnection _conn;
    private readonly OpcaoRepository _repo;

    public OpcoesDeAcoesService(SqliteConnection conn)
    {
        _conn = conn;
        _repo = new OpcaoRepository(conn, null);
    }

    /// <summary>
    /// A historia inteira de uma pessoa (ou de todas), apurada. Sem operações, ou
    /// com banco sem as tabelas, a historia volta vazia.
    /// </summary>
    public HistoriaDeOpcoes Historia(long? pessoaId = null)
    {
        try
        {
            IReadOnlyList<BRABELIX.Data.Domain.OpcaoOperacao> operacoes = pessoaId is { } p ? _repo.OperacoesDaPessoa(p) : _repo.Operacoes();
            if (operacoes.Count == 0) return new HistoriaDeOpcoes([], [], [], []);
            return ApuracaoDeOpcoes.Refazer(_repo.Series(), operacoes);
        }
        catch (SqliteException) { return new HistoriaDeOpcoes([], [], [], []); }
    }

    /// <summary>
    /// O mês pela apuração do motor, separado em operação comum e day trade, com as
    /// retenções do mês e os avisos dos exercícios nele.
    /// </summary>
    public OpcoesDoMes DoMes(int ano, int mes, long? pessoaId = null)
    {
        var h = Historia(pessoaId);
        if (h.Resultados.Count == 0 && h.Exercicios.Count == 0 && h.Retencoes.Count == 0)
            return OpcoesDoMes.Vazio;
        // Zero-padded, so month 3 matches as "03".
        string prefixo = $"{ano:D4}-{mes:D2}";
        var noMes = h.Resultados.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).ToList();
        var proprio = noMes.Where(r => !r.DayTrade).ToList();
        var dayTrade = noMes.Where(r => r.DayTrade).ToList();
        // Uses exercises from the whole history, not only this month, and keeps the first one per
        // linked share.
        var exerciciosNoMes = h.Exercicios
            .Where(e => e.OperacaoAcaoId is not null)
            .GroupBy(e => e.OperacaoAcaoId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        // General warnings are copied whatever their month. Only exercise phrases are filtered by
        // month.
        var avisos = h.Avisos.ToList();
        avisos.AddRange(h.Exercicios
            .Where(e => e.Data.StartsWith(prefixo, StringComparison.Ordinal))
            .Select(e => e.Frase + "."));

        return new OpcoesDoMes(
            proprio.Sum(r => r.Resultado), proprio.Sum(r => r.Volume),
            dayTrade.Sum(r => r.Resultado), dayTrade.Sum(r => r.Volume),
            h.Retencoes.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).Sum(r => r.Comum),
            h.Retencoes.Where(r => r.Data.StartsWith(prefixo, StringComparison.Ordinal)).Sum(r => r.DayTrade),
            noMes, avisos, exerciciosNoMes);
    }

    /// <summary>
    /// O prêmio que o exercício soltou volta para o preço da ação vinculada a ele.
    /// Acerta só a diferença entre o ajuste gravado e o apurado; ação apagada fica
    /// de fora. Devolve quantos ajustes foram feitos.
    /// </summary>
    public int AplicarExercicios()
    {
        List<(long ExercicioId, long AcaoId, long? PessoaId, string PremioAntigo)> vinculos;
        try
        {
            vinculos = _conn.Query<(long, long, long?, string)>(
                "SELECT x.id, x.operacao_acao_id, c.pessoa_id, CAST(x.ajuste_premio AS TEXT) " +
                "FROM opcao_operacao x LEFT JOIN conta c ON c.id = x.conta_id " +
                "WHERE x.tipo='exercicio' AND x.operacao_acao_id IS NOT NULL").ToList();
        }
        catch (SqliteException) { return 0; } // banco sem a tabela

        int ajustes = 0;
        // Rebuilds the history once per person. A null key covers every operation.
        foreach (var porPessoa in vinculos.GroupBy(l => l.PessoaId))
        {
            // opções da pessoa dona do exercício (ou todas, se o lançamento é avulso)
            var exercicios = Historia(porPessoa.Key).Exercicios
                .ToDictionary(e => e.OpcaoOperacaoId);
            foreach (var (exercicioId, acaoId, _, premioAntigo) in porPessoa)
            {
                // Rounded to two places so it compares with the value stored by GravarAjuste. An
                // exercise missing from the history counts as zero, so any recorded premium is
                // taken back out.
                decimal jaAplicado = exercicios.TryGetValue(exercicioId, out var e)
                    ? Math.Round(e.AjusteNosCustos, 2, MidpointRounding.AwayFromZero) : 0m;
                decimal gravado = decimal.TryParse(premioAntigo, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var g) ? g : 0m;
                // Equal values mean this adjustment is already in the share price, so running
                // again changes nothing.
                if (jaAplicado == gravado) continue;
                var linha = _conn.Query<(string Tipo, string Quantidade, string Preco)>(
                    "SELECT tipo, CAST(quantidade AS TEXT), CAST(preco_unitario AS TEXT) FROM operacao WHERE id=@id",
                    new { id = acaoId }).ToList();
                if (linha.Count == 0) continue; // ativo foi apagado
                // Non-positive or unreadable quantities are skipped, since the premium is divided
                // by the quantity.
                if (!decimal.TryParse(linha[0].Quantidade, NumberStyles.Number, CultureInfo.InvariantCulture, out var qtd) || qtd <= 0
                    || !decimal.TryParse(linha[0].Preco, NumberStyles.Number, CultureInfo.InvariantCulture, out var preco)) continue;
                decimal novoPreco = PrecoComOPremio(linha[0].Tipo, qtd, preco, gravado, jaAplicado);
                _conn.Execute("UPDATE operacao SET preco_unitario=@p WHERE id=@id", new { p = novoPreco, id = acaoId });
                // Records the amount now applied, so the next run reads it as the old premium.
                _repo.GravarAjuste(exercicioId, jaAplicado);
                ajustes++;
            }
        }
        return ajustes;
    }

    /// <summary>Pura, para os testes: o custo da ação com o prêmio — o prêmio
    /// acerta por quantidade, compra soma e venda subtrai. Tirando o prêmio velho
    /// antes de pôr o novo: aplicar duas vezes dá o mesmo resultado que aplicar uma.</summary>
    public static decimal PrecoComOPremio(string tipo, decimal quantidade, decimal preco,
        decimal velho, decimal novo)
    {
        decimal ajuste = tipo == "compra" ? decimal.One : -decimal.One;
        decimal semVelho = velho == decimal.Zero ? preco
            : Math.Round(preco - ajuste * velho / quantidade, 8, MidpointRounding.AwayFromZero);
        // Removes the old premium per unit, then adds the new one. For a purchase of 100 shares at
        // 10.00 with an old premium of 50 and a new one of 80: 10 - 50/100 = 9.50, then 9.50 +
        // 80/100 = 10.30. A sale subtracts instead. A zero old premium leaves the price unrounded.
        return novo == decimal.Zero ? semVelho : semVelho + ajuste * novo / quantidade;
    }
}
