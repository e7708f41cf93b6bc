using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O que a interface pergunta de contratos futuros, respondido sobre <see cref="HistoriaDeFuturos"/>.
/// Tudo aqui são consultas, a inserção ou a remoção de uma operação; a apuração não é gravada.
/// </summary>
public sealed class FuturosService
{
    private readonly SqliteConnection _conn;
    private readonly FuturoRepository _repo;

    public FuturosService(SqliteConnection conn)
    {
        _conn = conn;
        _repo = new FuturoRepository(conn);
    }

    // ----------------------------------------------------------
    // O que aconteceu
    // ----------------------------------------------------------

    /// <summary>A história inteira dos contratos já cadastrados. <paramref name="pessoaId"/> nulo é o todo da casa.</summary>
    public HistoriaDeFuturos Historia(long? pessoaId = null, string? hojeIso = null)
    {
        try
        {
            var operacoes = pessoaId is { } p ? _repo.OperacoesDaPessoa(p) : _repo.Operacoes();
            // With no operations the contracts are never read.
            if (operacoes.Count == 0)
                return HistoriaDeFuturos.Vazia;
            return ApuracaoDeFuturos.Refazer(_repo.Contratos(), operacoes, hojeIso);
        }
        catch (SqliteException) { return HistoriaDeFuturos.Vazia; }
    }

    /// <summary>O recorte de um mês, para a página, o relatório e o livro. Nunca se calcula aqui; lê a história.</summary>
    public FuturosDoMes DoMes(int ano, int mes, long? pessoaId = null, string? hojeIso = null) =>
        DoMes(Historia(pessoaId, hojeIso), ano, mes);

    /// <summary>O recorte de um mês a partir de uma história já apurada. Estático, para o relatório e o livro.</summary>
    public static FuturosDoMes DoMes(HistoriaDeFuturos h, int ano, int mes)
    {
        if (h.Resultados.Count == 0 && h.Retencoes.Count == 0)
            return FuturosDoMes.Vazio;

        // Dates are matched by ordinal prefix on the yyyy-MM-dd text. For example, ano 2026 and
        // mes 3 give "2026-03".
        string prefixo = $"{ano:D4}-{mes:D2}";
        bool Dentro(string d) => d.StartsWith(prefixo, StringComparison.Ordinal);

        var linhas = h.Resultados.Where(r => Dentro(r.Data)).ToList();
        var comum = linhas.Where(r => !r.DayTrade).ToList();
        var dt = linhas.Where(r => r.DayTrade).ToList();
        var retidos = h.Retencoes.Where(r => Dentro(r.Data)).ToList();

        // A ordem das linhas do programa da Receita.
        var porLinha = FuturoContrato.Linhas
            .Select(l => new ResultadoPorLinha(l, FuturoContrato.NomeDaLinha(l),
                comum.Where(r => r.Linha == l).Sum(r => r.Resultado),
                dt.Where(r => r.Linha == l).Sum(r => r.Resultado)))
            .Where(x => linhas.Any(r => r.Linha == x.Linha))
            .ToList();

        return new FuturosDoMes(
            ResultadoComum: comum.Sum(r => r.Resultado),
            VolumeComum: comum.Sum(r => r.Volume),
            ResultadoDayTrade: dt.Sum(r => r.Resultado),
            VolumeDayTrade: dt.Sum(r => r.Volume),
            IrrfComum: retidos.Sum(r => r.Comum),
            IrrfDayTrade: retidos.Sum(r => r.DayTrade),
            Linhas: linhas,
            PorLinhaDoPrograma: porLinha,
            Avisos: h.Avisos,
            Frases: linhas.Select(l => l.Frase + ".").ToList());
    }

    /// <summary>
    /// A sugestão que o BRABELIX tira do código digitado, junto com o contrato já cadastrado com
    /// esse código, para o aviso de que o multiplicador já está definido. Nunca grava.
    /// </summary>
    public (SugestaoDeContrato Sugestao, FuturoContrato? Cadastrado) SugestaoPara(string? codigo)
    {
        FuturoContrato? cadastrado = null;
        try
        {
            // A blank code skips the lookup, but the suggestion is still built from the raw input,
            // null included.
            if (!string.IsNullOrWhiteSpace(codigo))
                cadastrado = _repo.ContratoPorCodigo(codigo);
        }
        catch (SqliteException) { }

        return (CodigoDeFuturo.Sugestao(codigo), cadastrado);
    }

    // ----------------------------------------------------------
    // Registrar
    // ----------------------------------------------------------

    /// <summary>
    /// Registra a operação. O vencimento sai do código do contrato no momento do registro.
    /// O multiplicador é obrigatório: o contrato nasce com o que a usuária informou.
    /// </summary>
    public RegistroDeFuturo Registrar(EntradaDeFuturo e)
    {
        // A null code becomes empty, and input is trimmed and upper-cased before parsing. For
        // example, " winj26 " is read as "WINJ26", and that normalized form is what gets stored.
        string codigo = (e.Codigo ?? "").Trim().ToUpperInvariant();

        if (CodigoDeFuturo.Ler(codigo) is not { } lido)
            return new RegistroDeFuturo(false,
                $"«{e.Codigo}» não é um código de contrato futuro. Use a raiz, a letra do mês e o ano, como WINJ26 ou WDOK26.", null);

        if (CodigoDeFuturo.EhJurosOuCupom(lido.Raiz))
            return new RegistroDeFuturo(false,
                $"«{codigo}» é contrato de juros ou de cupom cambial: o ajuste dele é sobre o preço unitário, e a conversão da taxa ainda não entra no BRABELIX. Ele fica para um próximo lote.", null);

        if (e.Multiplicador <= 0)
            return new RegistroDeFuturo(false,
                "Informe o multiplicador do contrato: quantos reais vale cada ponto. Está na especificação do contrato e na nota.", null);

        if (!FuturoContrato.Linhas.Contains(e.Linha))
            return new RegistroDeFuturo(false,
                "Escolha a linha do programa da Receita: dólar dos EUA, índices, juros ou outros.", null);

        if (e.ContaId is null)
            return new RegistroDeFuturo(false,
                "Escolha a conta da corretora: o day trade e a posição são de cada corretora.", null);

        if (e.Tipo != "compra" && e.Tipo != "venda")
            return new RegistroDeFuturo(false, "Escolha se a operação é compra ou venda.", null);

        if (!DataCalendario.EhValida(e.DataIso))
            return new RegistroDeFuturo(false, "A data não vale. Use dd/mm/aaaa.", null);

        // Whole contracts only. For example, 2.5 is rejected because Truncate gives 2.
        if (e.Quantidade <= 0 || e.Quantidade != decimal.Truncate(e.Quantidade))
            return new RegistroDeFuturo(false, "A quantidade é de contratos inteiros, maior que zero.", null);
        if (e.Preco <= 0)
            return new RegistroDeFuturo(false, "O preço precisa ser maior que zero.", null);
        if (e.Custos < 0 || e.Irrf < 0)
            return new RegistroDeFuturo(false, "Os custos e o IRRF não podem ser negativos.", null);

        // The expiry is fixed from the code when the trade is registered, not later.
        string vencimentoIso = CodigoDeFuturo.VencimentoIso(lido);

        // The contract and the operation commit together. If Inserir throws, the transaction is
        // disposed without Commit, so a contract created for this entry does not stay behind on
        // its own.
        using var tx = _conn.BeginTransaction();
        var (contrato, multiplicadorNovo) = _repo.GarantirContrato(
            FuturoContrato.Novo(codigo, e.Multiplicador, e.Linha, vencimentoIso), tx);

        var operacao = _repo.Inserir(FuturoOperacao.Nova(contrato.Id,
            e.Tipo, e.DataIso, e.Quantidade, e.Preco, e.Custos, e.ContaId, e.Irrf, e.NaoDayTrade, null), tx);
        tx.Commit();

        var cult = CultureInfo.GetCultureInfo("pt-BR");
        // The slices turn the stored yyyy-MM-dd layout into dd/mm/yyyy. For example, "2026-04-15"
        // becomes "15/04/2026".
        string msg = $"Operação registrada: {e.Tipo} de {e.Quantidade.ToString("0", cult)} {codigo} a {e.Preco.ToString("#,##0.####", cult)} em {e.DataIso[8..10]}/{e.DataIso[5..7]}/{e.DataIso[0..4]}. O resultado nasce quando a posição se encerra.";
        if (multiplicadorNovo)
            msg += $" O multiplicador do {codigo} passou a {contrato.Multiplicador.ToString("0.####", cult)} e vale para todas as operações dele.";

        // This check runs after the commit and outside the transaction. The per-person history
        // reads operations through the account holder, so an operation on an account with no
        // holder is stored but left out of every per-person result.
        if (_conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM conta WHERE id=@id AND pessoa_id IS NULL",
            new { id = e.ContaId.Value }) > 0)
            msg += " Atenção: esta conta não tem titular, então a apuração por pessoa não vê a operação. Informe o titular em Cadastros, Contas.";

        return new RegistroDeFuturo(true, msg, operacao);
    }

    // ----------------------------------------------------------
    // Apagar e listar
    // ----------------------------------------------------------

    public int Remover(long operacaoId)
    {
        // Returns what the repository reports. A database error also gives 0, so it looks the same
        // as nothing removed.
        try { return _repo.Remover(operacaoId); }
        catch (SqliteException) { return 0; }
    }

    public IReadOnlyList<OperacaoDeFuturoNaLista> Lista(long? contaId = null)
    {
        try
        {
            var contratos = _repo.Contratos().ToDictionary(c => c.Id);
            var contas = new ContaRepository(_conn).Listar().ToDictionary(c => c.Id, c => c.Nome.Trim());

            // Ordem da entrada, que é como a usuária pensa, não a da aritmética FIFO do motor.
            return _repo.Operacoes()
                .Where(o => contaId is null || o.ContaId == contaId)
                .OrderByDescending(o => o.Data, StringComparer.Ordinal)
                .ThenByDescending(o => o.Id)
                .Select(o =>
                {
                    // An operation whose contract isn't found is listed with code "?" and
                    // multiplier 0, so it is not dropped.
                    contratos.TryGetValue(o.ContratoId, out var c);
                    return new OperacaoDeFuturoNaLista(o.Id, o.Data,
                        c?.Codigo       ?? "?",
                        o.ContaId,
                        o.ContaId is { } cid && contas.TryGetValue(cid, out var n) ? n : "sem conta",
                        o.Tipo, o.Quantidade, o.Preco, o.Custos, o.Irrf, o.NaoDayTrade,
                        c?.Multiplicador ?? 0m);
                })
                .ToList();
        }
        catch (SqliteException) { return Array.Empty<OperacaoDeFuturoNaLista>(); }
    }

    /// <summary>
    /// A faixa do topo: quantas operações o histórico tem, quantas posições seguem abertas, o ano
    /// corrente e o resultado desse ano. Nunca se calcula aqui, só se lê dos motores e das tabelas.
    /// </summary>
    public ResumoDeFuturos Resumo(long? contaId, string hojeIso)
    {
        // The history is always the whole household's. Only contaId narrows what is summed and
        // counted.
        var historia = Historia(hojeIso: hojeIso);
        // NumberStyles.None rejects signs and spaces. If the year can't be read it stays 0, the
        // prefix becomes "0000-", and no result matches.
        int ano = hojeIso.Length >= 4 && int.TryParse(hojeIso[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var a) ? a : 0;

        // Os resultados do ano, comum e day trade juntos nesta lista, com a marca ao lado de cada um.
        var resultadosDoAno = historia.Resultados
            .Where(r => (contaId is null || r.ContaId == contaId) && r.Data.StartsWith($"{ano:D4}-", StringComparison.Ordinal))
            .OrderByDescending(r => r.Data, StringComparer.Ordinal)
            .ToList();

        var posicoes = historia.Posicoes
            .Where(p => contaId is null || p.ContaId == contaId)
            .ToList();

        return new ResumoDeFuturos(
            Operacoes:      Lista(contaId).Count,
            PosicoesAbertas: posicoes.Count,
            Ano:            ano,
            ResultadoDoAno: resultadosDoAno.Sum(r => r.Resultado),
            ResultadosDoAno: resultadosDoAno,
            Posicoes:       posicoes,
            Avisos:         historia.Avisos);
    }
}

/// <summary>O que aparece acima da lista de operações da página: os contadores do histórico
/// inteiro mais o resultado do ano.</summary>
public sealed record ResumoDeFuturos(
    int Operacoes,
    int PosicoesAbertas,
    int Ano,
    decimal ResultadoDoAno,
    IReadOnlyList<ResultadoDeFuturo> ResultadosDoAno,
    IReadOnlyList<PosicaoDeFuturo> Posicoes,
    IReadOnlyList<string> Avisos);
