using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O empréstimo tomado que nasce de uma entrada do extrato: o crédito recebido vira contrato (PRICE,
/// parcelas mensais a partir do primeiro vencimento), e a entrada fica ligada a ele. Quando a
/// instituição depois manda o contrato pelo Open Finance, ele casa com este pelo valor e pela data.
/// </summary>
public sealed class EmprestimoPeloExtratoService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>A preferência que liga a entrada ao contrato: a chave leva o Id do lançamento, o valor o do contrato.</summary>
    public const string PrefixoDoCredito = "emprestimo.credito.";

    private readonly SqliteConnection _conn;

    public EmprestimoPeloExtratoService(SqliteConnection conn) => _conn = conn;

    private IEnumerable<(long Lancamento, long Contrato)> Ligacoes() =>
        _conn.Query<(string Chave, string Valor)>(
                "SELECT chave, valor FROM preferencia WHERE chave LIKE @p", new { p = PrefixoDoCredito + "%" })
            .Select(x => (long.TryParse(x.Chave[PrefixoDoCredito.Length..], NumberStyles.None, Inv, out var l) ? l : 0L,
                          long.TryParse(x.Valor, NumberStyles.None, Inv, out var c) ? c : 0L))
            .Where(x => x.Item1 > 0 && x.Item2 > 0);

    /// <summary>O contrato que nasceu da entrada, ou nulo.</summary>
    public long? ContratoDoCredito(long lancamentoId) =>
        new PreferenciaRepository(_conn).Obter(PrefixoDoCredito + lancamentoId.ToString(Inv)) is { } v
        && long.TryParse(v, NumberStyles.None, Inv, out var id)
        && new ContratoFinanciamentoRepository(_conn).Obter(id) is not null ? id : null;

    /// <summary>As entradas que já têm empréstimo cadastrado.</summary>
    public IReadOnlySet<long> CreditosComEmprestimo()
    {
        var existentes = new ContratoFinanciamentoRepository(_conn).Todos().Select(c => c.Id).ToHashSet();
        return Ligacoes().Where(x => existentes.Contains(x.Contrato)).Select(x => x.Lancamento).ToHashSet();
    }

    /// <summary>
    /// Cadastra o contrato do crédito: PRICE, <paramref name="parcelas"/> mensais pela taxa ao mês,
    /// começando um mês antes do primeiro vencimento, pago pela conta que recebeu o crédito e do dono
    /// dela. Um crédito que já tem contrato é recusado.
    /// </summary>
    /// <exception cref="InvalidOperationException">A entrada não existe ou já tem contrato.</exception>
    public ContratoFinanciamento Cadastrar(long lancamentoId, decimal valor, int parcelas, string taxaTexto,
        string primeiroVencimentoIso, string? credor = null, string? tipoCredor = null)
    {
        if (ContratoDoCredito(lancamentoId) is { } ja)
            throw new InvalidOperationException(
                $"Esta entrada já tem o empréstimo «{new ContratoFinanciamentoRepository(_conn).Obter(ja)?.Descricao}» cadastrado — nada foi criado de novo.");
        var linha = _conn.QuerySingleOrDefault<(long ContaId, string? Descricao, string Data, long? PessoaId)?>(
            "SELECT l.conta_id, l.descricao, l.data, c.pessoa_id FROM lancamento l JOIN conta c ON c.id = l.conta_id WHERE l.id=@lancamentoId",
            new { lancamentoId })
            ?? throw new InvalidOperationException("A entrada do crédito não existe mais — nada foi criado.");
        var inicio = DateTime.ParseExact(primeiroVencimentoIso, "yyyy-MM-dd", Inv).AddMonths(-1).ToString("yyyy-MM-dd", Inv);
        var descricao = "Empréstimo — " + (credor ?? linha.Descricao ?? "crédito recebido em " + linha.Data);
        var contrato = new FinanciamentoService(_conn).CriarComCronograma(descricao, "price", valor, parcelas,
            taxaTexto, inicio, linha.ContaId, pessoaId: linha.PessoaId, tipoCredor: tipoCredor);
        new PreferenciaRepository(_conn).Definir(PrefixoDoCredito + lancamentoId.ToString(Inv), contrato.Id.ToString(Inv));
        return contrato;
    }

    /// <summary>
    /// O contrato cadastrado pelo extrato que casa com o da instituição: o mesmo valor contratado e um
    /// início a até 45 dias de uma das datas dadas (contratação ou liberações), ainda sem ligação ao
    /// Open Finance. Nulo quando nenhum ou mais de um casa.
    /// </summary>
    public long? CadastradoQueCasa(decimal contratado, IReadOnlyList<string> inicios)
    {
        var datas = inicios.Select(d => DateTime.TryParseExact(d, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var x) ? x : (DateTime?)null)
            .Where(d => d is not null).Select(d => d!.Value).ToList();
        var doExtrato = Ligacoes().Select(x => x.Contrato).ToHashSet();
        var candidatos = new ContratoFinanciamentoRepository(_conn).Todos()
            .Where(c => c.Ativa && doExtrato.Contains(c.Id) && Math.Abs(c.ValorFinanciado - contratado) <= 0.01m)
            .Where(c => _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM of_vinculo WHERE tipo='contrato' AND alvo_id=@id AND id_externo LIKE 'of-loan:%'", new { id = c.Id }) == 0)
            .Where(c => DateTime.TryParseExact(c.DataInicio, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var i)
                        && datas.Any(d => Math.Abs((d - i).TotalDays) <= 45))
            .ToList();
        return candidatos.Count == 1 ? candidatos[0].Id : null;
    }
}
