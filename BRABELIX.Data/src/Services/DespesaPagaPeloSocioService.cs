using Dapper;

namespace BRABELIX.Data.Services;

/// <summary>
/// O resultado de marcar despesa paga pelo sócio: a linha do sócio, a entrada na empresa, a
/// despesa lançada na empresa e a conta da empresa onde ela ficou.
/// </summary>
public sealed record DespesaPagaPeloSocio(
    long LinhaDoSocio,
    long EntradaNaEmpresa,
    long DespesaNaEmpresa,
    long ContaDaEmpresa,
    bool CriouAConta);

/// <summary>
/// 'Despesa da empresa paga pelo sócio': quando o titular paga do caixa dele uma despesa da
/// empresa, esta ação lança a despesa numa conta da empresa e marca a saída do sócio como
/// transferência para essa conta. A linha do sócio recebe a categoria de ajuste; a entrada na
/// empresa, a categoria de empréstimo do titular; a despesa na empresa, a categoria escolhida.
/// </summary>
public sealed class DespesaDaEmpresaPagaPeloSocioService
{
    /// <summary>
    /// Nome da conta da empresa que recebe as despesas pagas pelos sócios. Se a empresa já tem uma
    /// conta com este nome na mesma moeda, ela é reaproveitada; senão, é criada.
    /// </summary>
    public const string NomeDaConta = "Pago pelos sócios";

    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;

    public DespesaDaEmpresaPagaPeloSocioService(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        _conn = conn;
    }

    /// <summary>Empresas (Pessoas jurídicas), em ordem alfabética.</summary>
    public IReadOnlyList<(long Id, string Nome)> Empresas()
        => _conn.Query<(long Id, string Nome)>(
            "SELECT id, nome FROM pessoa WHERE natureza = 'juridica' ORDER BY nome").ToList();

    /// <summary>Categorias ativas de despesa da empresa (grupo PJ — despesas), em ordem de código.</summary>
    public IReadOnlyList<(long Id, string Nome)> CategoriasDaEmpresa()
        => _conn.Query<(long Id, string Nome)>(
            "SELECT id, nome FROM categoria WHERE ativa = 1 AND natureza = 'despesa' " +
            "AND grupo = 'PJ — despesas' AND codigo IS NOT NULL AND length(codigo) > 8 ORDER BY codigo").ToList();

    /// <summary>O lançamento existe, é uma saída (Valor &lt; 0) que ainda não é transferência, está
    /// numa conta que não é de empresa, e há empresas cadastradas.</summary>
    public bool PodeMarcar(long lancamentoId)
        => _conn.ExecuteScalar<long>(
               "SELECT COUNT(*) FROM lancamento l JOIN conta c ON c.id = l.conta_id LEFT JOIN pessoa p ON p.id = c.pessoa_id " +
               "WHERE l.id = @id AND l.transferencia_id IS NULL AND CAST(l.valor AS REAL) < 0 AND COALESCE(p.natureza,'fisica') <> 'juridica'",
               new { id = lancamentoId }) > 0
        && Empresas().Count > 0;

    /// <summary>
    /// Marca a saída como despesa da empresa: lança a despesa na conta da empresa e marca a saída
    /// como transferência para essa conta (via <see cref="TransferenciaPelaRevisaoService"/>).
    /// </summary>
    /// <param name="empresaId">A empresa (pessoa jurídica): a despesa passa a ser dela.</param>
    /// <param name="categoriaDaEmpresaId">A categoria da despesa (folha PJ — despesas).</param>
    /// <returns>O que ficou: a linha do sócio, a entrada e a despesa na empresa, a conta da empresa e se
    /// ela foi criada agora (false, se já havia uma conta da empresa chamada «Pago pelos sócios»).</returns>
    /// <exception cref="InvalidOperationException">A linha não é saída simples, já é transferência,
    /// a data ou a conta não valem, ou a empresa ou a categoria escolhidas não cabem.</exception>
    public DespesaPagaPeloSocio Marcar(long lancamentoId, long empresaId, long categoriaDaEmpresaId)
    {
        // Uma categoria semente que falte na base é recusada com a mensagem.
        long Cod(string cod)
        {
            // Inactive categories count as missing, even if the code is present.
            var achada = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo = @cod AND ativa = 1", new { cod });
            if (achada is null)
                throw new InvalidOperationException(
                    $"A categoria {cod} não está na base (a migração M147 roda ao abrir). Nada foi gravado.");
            return achada.Value;
        }
        var repoLanc = new Repositories.LancamentoRepository(_conn);
        var atual = repoLanc.Obter(lancamentoId)
                    ?? throw new ArgumentException("Esta linha não existe mais no extrato. Nada foi gravado.", nameof(lancamentoId));
        if (atual.TransferenciaId is not null)
            throw new InvalidOperationException("Esta linha já é uma transferência. Nada foi gravado.");
        // Zero is rejected as well as inflows. Only a strictly negative value can become the
        // company expense.
        if (atual.Valor >= 0m)
            throw new InvalidOperationException("Só a saída (a compra ou o pagamento) vira despesa da empresa. Nada foi gravado.");
        if (!BRABELIX.Data.Domain.DataCalendario.EhValida(atual.Data))
            throw new InvalidOperationException("A data desta linha não é válida: corrija a data antes. Nada foi gravado.");
        var repoConta = new Repositories.ContaRepository(_conn);
        var contaDoSocio = repoConta.Obter(atual.ContaId)
                           ?? throw new InvalidOperationException("A conta da linha não existe mais. Nada foi gravado.");
        var donoDaContaDoSocio = repoConta.Dono(contaDoSocio.Id);
        // An account with no owner counts as personal, the same rule PodeMarcar applies with
        // COALESCE(p.natureza,'fisica').
        if (donoDaContaDoSocio is not null
            && _conn.ExecuteScalar<string>("SELECT natureza FROM pessoa WHERE id=@d", new { d = donoDaContaDoSocio.Value }) == "juridica")
            throw new InvalidOperationException(
                "Esta conta já é de uma empresa: a despesa se registra nela mesma, com a categoria da empresa. Nada foi gravado.");
        var emp = _conn.QuerySingleOrDefault<(string? Nome, string? Natureza)>(
            "SELECT nome, natureza FROM pessoa WHERE id=@empresaId", new { empresaId });
        // With no matching row the tuple comes back as default, so a null Nome means the company
        // id does not exist.
        if (emp.Nome is null || emp.Natureza != "juridica")
            throw new InvalidOperationException("Escolha uma empresa (uma pessoa jurídica cadastrada em Pessoas). Nada foi gravado.");
        var cat = _conn.QuerySingleOrDefault<(string? Nome, string? Natureza)>(
            "SELECT nome, natureza FROM categoria WHERE id=@categoriaDaEmpresaId AND ativa = 1", new { categoriaDaEmpresaId });
        // Only active expense categories pass, but the PJ group and code filters used by
        // CategoriasDaEmpresa are not checked here.
        if (cat.Nome is null || cat.Natureza != "despesa")
            throw new InvalidOperationException("Escolha uma categoria de despesa da empresa. Nada foi gravado.");
        // A linha do sócio recebe a categoria de ajuste; a entrada na empresa, a de empréstimo.
        long codigoDoAjuste = Cod("V2-20-02-01");
        // Both seed categories are resolved before anything is written, so a missing one aborts
        // with nothing saved.
        long emprestimo = Cod("V2-19-02-03");
        // An account is reused only when it belongs to this company, has this exact name and has
        // the same currency as the partner's account. If several match, the lowest id wins, so
        // repeated calls keep hitting the same account.
        var contaNaEmpresa = _conn.ExecuteScalar<long?>(
            "SELECT id FROM conta WHERE pessoa_id = @empresaId AND nome = @nome AND moeda = @moeda ORDER BY id LIMIT 1",
            new { empresaId, nome = NomeDaConta, moeda = contaDoSocio.Moeda });
        // This is captured before the insert below, because afterwards contaNaEmpresa is filled
        // either way.
        bool criouAConta = contaNaEmpresa is null;
        long contaDaEmpresaId = contaNaEmpresa ?? repoConta
            .Inserir(BRABELIX.Data.Domain.Conta.Nova(NomeDaConta, "outra", contaDoSocio.Moeda!), empresaId).Id;
        if (contaNaEmpresa is null) contaNaEmpresa = contaDaEmpresaId;
        // If the partner's account has no owner, the description falls back to "um sócio".
        string? nomeDoSocio = donoDaContaDoSocio is long d
            ? _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@s", new { s = d })?.Trim()
            : null;
        // A null description becomes "Despesa". For example, " Almoço " in an account named
        // "Cartão" owned by Ana becomes "Almoço (paga por Ana em «Cartão»)".
        string? descricao = (atual.Descricao ?? "Despesa").Trim();
        // A despesa na conta da empresa, com o valor da saída e a categoria escolhida.
        var entradaNaEmpresa = repoLanc.Inserir(BRABELIX.Data.Domain.Lancamento.Novo(
            contaNaEmpresa!.Value,
            atual.Data,
            atual.Valor,
            categoriaDaEmpresaId,
            $"{descricao} (paga por {nomeDoSocio ?? "um sócio"} em «{contaDoSocio.Nome.Trim()}»)",
            null));
        TransferenciaPelaRevisao feito;
        try
        {
            // The transfer service turns the partner's outflow into a transfer to the company
            // account; OutroId is the matching inflow it creates on the company side, which later
            // gets the loan category.
            feito = new TransferenciaPelaRevisaoService(_conn).Marcar(atual.Id, contaNaEmpresa!.Value);
        }
        catch
        {
            // A transferência não foi feita: a despesa lançada é apagada.
            _conn.Execute("DELETE FROM lancamento WHERE id=@id", new { id = entradaNaEmpresa.Id });
            throw;
        }
        // Both category changes run only after the transfer exists, because it supplies OutroId.
        // They are committed together so neither side ends up recategorised alone.
        using (var tx = _conn.BeginTransaction())
        {
            _conn.Execute("UPDATE lancamento SET categoria_id = @c WHERE id = @id",
                new { c = codigoDoAjuste, id = atual.Id }, tx);
            _conn.Execute("UPDATE lancamento SET categoria_id = @c WHERE id = @id",
                new { c = emprestimo, id = feito.OutroId }, tx);
            tx.Commit();
        }
        // The returned ids are, in order: the partner's original line, the transfer's inflow on
        // the company account, and the separate expense line.
        return new DespesaPagaPeloSocio(atual.Id, feito.OutroId, entradaNaEmpresa.Id, contaNaEmpresa!.Value, criouAConta);
    }
}
