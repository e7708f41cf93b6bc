using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// As transferências entre a pessoa jurídica e o sócio: uma ponta lançada em cada conta,
/// ligadas pelo transferencia_id. O serviço oferece e aplica as categorias de cada par
/// (<see cref="Pares"/>) e soma os movimentos de capital, empréstimo e adiantamento.
/// </summary>
public sealed class EntreEmpresaESocioService
{
    /// <summary>
    /// These are the partner-side codes of Pares. Aporte and EmprestimoAEmpresa are money leaving
    /// the partner (negative), while the two devoluções and AdiantamentoRecebido come in
    /// (positive).
    /// </summary>
    public const string Aporte = "V2-20-01-01";
    public const string DevolucaoDeCapital = "V2-20-01-02";
    public const string EmprestimoAEmpresa = "V2-20-02-01";
    public const string DevolucaoDoEmprestimo = "V2-20-02-02";
    public const string AdiantamentoRecebido = "V2-20-02-04";

    /// <summary>
    /// Filtro SQL: o lançamento não é transferência, ou a outra ponta está numa conta de outra
    /// pessoa. Transferências entre contas da mesma pessoa ficam de fora.
    /// </summary>
    public static string ContaNoFiscal(string alias) =>
        $"({alias}.transferencia_id IS NULL OR EXISTS (SELECT 1 FROM lancamento o_ JOIN conta co_ ON co_.id = o_.conta_id " +
        $"JOIN conta cl_ ON cl_.id = {alias}.conta_id WHERE o_.transferencia_id = {alias}.transferencia_id AND o_.id <> {alias}.id " +
        $"AND co_.pessoa_id IS NOT NULL AND cl_.pessoa_id IS NOT NULL AND co_.pessoa_id <> cl_.pessoa_id))";

    private readonly SqliteConnection _conn;
    public EntreEmpresaESocioService(SqliteConnection conn) => _conn = conn;

    /// <summary>As pontas de uma transferência entre a empresa e o sócio (primeiro a deste lançamento), ou null.</summary>
    private (Ponta daEmpresa, Ponta doSocio)? Pontas(long lancamentoId)
    {
        var li = _conn.QueryFirstOrDefault<Ponta>("SELECT l.id AS Id, l.valor AS Valor, l.conta_id AS ContaId, c.nome AS Conta, c.pessoa_id AS PessoaId, p.natureza AS Natureza FROM lancamento l JOIN conta c ON c.id = l.conta_id LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE l.id = @id", new { id = lancamentoId });
        var tid = _conn.ExecuteScalar<long?>("SELECT transferencia_id FROM lancamento WHERE id = @id", new { id = lancamentoId });
        if (li == null || tid == null) return null;
        // A transfer is expected to have exactly two lines. If it has more, ExecuteScalar takes
        // whichever other line the query returns first.
        var outro = _conn.ExecuteScalar<long?>("SELECT id FROM lancamento WHERE transferencia_id = @t AND id <> @id", new { t = tid, id = lancamentoId });
        if (outro == null) return null;
        var lo = _conn.QueryFirst<Ponta>("SELECT l.id AS Id, l.valor AS Valor, l.conta_id AS ContaId, c.nome AS Conta, c.pessoa_id AS PessoaId, p.natureza AS Natureza FROM lancamento l JOIN conta c ON c.id = l.conta_id LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE l.id = @id", new { id = outro });
        if (li.PessoaId == null || lo.PessoaId == null || li.PessoaId == lo.PessoaId) return null;
        var daE = li.Natureza == "juridica";
        // A null Natureza counts as not "juridica", so a person with no natureza is taken as the
        // partner side.
        if (daE == (lo.Natureza == "juridica")) return null;           // PJ com PJ, ou PF com PF
        // The first item is always this line's side, whatever its natureza, despite the tuple
        // names. Callers test its Natureza to learn which side is the company.
        return (li, lo);
    }

    /// <summary>
    /// Os movimentos entre cada sócio e a empresa, até uma data, nas categorias de aporte,
    /// devolução de capital, empréstimo à empresa, devolução do empréstimo e adiantamento
    /// recebido. Vêm das transferências entre contas com pessoa, em qualquer uma das duas pontas.
    /// </summary>
    public IReadOnlyList<MovimentoDoSocio> MovimentosAte(string corteIso) => _conn.Query<MovimentoDoSocio>(
        "SELECT cl.pessoa_id AS Socio, co.pessoa_id AS Empresa, c.codigo AS Codigo, l.data AS Data, l.valor AS Valor " +
        "FROM lancamento l JOIN categoria c ON c.id = l.categoria_id JOIN conta cl ON cl.id = l.conta_id " +
        "JOIN lancamento o ON o.transferencia_id = l.transferencia_id AND o.id <> l.id JOIN conta co ON co.id = o.conta_id " +
        "WHERE c.codigo IN (@a, @b, @c, @d, @e) AND l.data <= @corte " +
        "AND cl.pessoa_id IS NOT NULL AND co.pessoa_id IS NOT NULL AND " + DataCalendario.SqlLente("l.data"),
        new { a = Aporte, b = DevolucaoDeCapital, c = EmprestimoAEmpresa, d = DevolucaoDoEmprestimo, e = AdiantamentoRecebido, corte = corteIso }).AsList();

    /// <summary>Um movimento entre um sócio e a empresa: a categoria, a data e o valor.</summary>
    public sealed class MovimentoDoSocio
    {
        public long Socio { get; set; }
        public long Empresa { get; set; }
        public string Codigo { get; set; } = "";
        public string Data { get; set; } = "";
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// O capital nas quotas: aporte e devolução de capital, com o sinal trocado.
    /// </summary>
    public static decimal NasQuotas(IEnumerable<MovimentoDoSocio> m) => m
        .Where(x => x.Codigo is Aporte or DevolucaoDeCapital).Sum(x => -x.Valor);

    /// <summary>O crédito: empréstimo à empresa e devolução do empréstimo, com o sinal trocado.</summary>
    public static decimal Credito(IEnumerable<MovimentoDoSocio> m) => m
        .Where(x => x.Codigo is EmprestimoAEmpresa or DevolucaoDoEmprestimo).Sum(x => -x.Valor);

    /// <summary>
    /// O crédito positivo de cada sócio (pessoa física) contra cada empresa (pessoa jurídica),
    /// até a data, pelo movimento de caixa. Os pares que já têm empréstimo na ficha ficam de fora.
    /// </summary>
    public IReadOnlyList<CreditoDoSocio> CreditosAte(string corteIso)
    {
        var pjs = _conn.Query<long>("SELECT id FROM pessoa WHERE natureza = 'juridica'").ToHashSet();
        // With no legal entity, no pair could pass the filter below.
        if (pjs.Count == 0) return Array.Empty<CreditoDoSocio>();
        var naFicha = ParesComEmprestimoNaFicha();
        return MovimentosAte(corteIso)
            .Where(x => pjs.Contains(x.Empresa) && !pjs.Contains(x.Socio))
            .GroupBy(x => (x.Socio, x.Empresa))
            .Where(g => !naFicha.Contains(g.Key))
            .Select(g => new CreditoDoSocio(g.Key.Socio, g.Key.Empresa, Credito(g)))
            .Where(c => c.Valor > 0)
            .OrderBy(c => c.Socio).ThenBy(c => c.Empresa)
            .ToList();
    }

    /// <summary>A soma dos adiantamentos recebidos.</summary>
    public static decimal Adiantamentos(IEnumerable<MovimentoDoSocio> m) => m
        .Where(x => x.Codigo == AdiantamentoRecebido).Sum(x => x.Valor);

    /// <summary>
    /// As escolhas para a linha, na ordem de <see cref="Pares"/>, cada uma com a frase do que
    /// fica na empresa e no sócio, e o código atual da linha; null se a linha não é uma
    /// transferência entre a empresa e o sócio.
    /// </summary>
    public (IReadOnlyList<OpcaoDaLinha>, string)? OpcoesDaLinha(long lancamentoId)
    {
        var p = Pontas(lancamentoId); if (p == null) return null;
        var daEmpresa = p.Value.daEmpresa.Natureza == "juridica";
        var (daE, doS) = daEmpresa ? (p.Value.daEmpresa, p.Value.doSocio) : (p.Value.doSocio, p.Value.daEmpresa);
        // Nome gives an empty string for a missing person, while Nom falls back to the code
        // itself.
        string Nome(long? pessoa) => _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@pessoa", new { pessoa })?.Trim() ?? "";
        string Nom(string cod) => _conn.ExecuteScalar<string>("SELECT nome FROM categoria WHERE codigo=@cod", new { cod })?.Trim() ?? cod;
        var nEmpresa = Nome(daE.PessoaId); var nSocio = Nome(doS.PessoaId);
        // Options must fit this line's side and the sign of its value. A zero value counts as
        // incoming, so only pairs with negativa false are offered.
        var l = Pares.Where(r => r.daEmpresa == daEmpresa && r.negativa == p.Value.daEmpresa.Valor < 0).Select(r =>
        {
            // r.codigo always goes on this line and r.empresa on the other, so the company-side
            // code swaps with the side. When this line is the partner's, r.empresa can be null
            // (V2-20-02-03), and the company side stays to be chosen.
            var (naE, noS) = daEmpresa ? (r.codigo, r.empresa) : (r.empresa, r.codigo);
            var aE = naE == null ? "a despesa original (escolha na linha da empresa)" : Nom(naE);
            var aS = noS == null ? "a despesa original" : Nom(noS);
            return new OpcaoDaLinha(r.codigo, $"Para {nEmpresa}, isto é: {aE} · para {nSocio}, isto é: {aS}");
        }).ToList();
        // Null when the line has no category, because of the inner join.
        var codAtual = _conn.ExecuteScalar<string>("SELECT c.codigo FROM lancamento l JOIN categoria c ON c.id = l.categoria_id WHERE l.id = @id", new { id = lancamentoId });
        return (l, codAtual);
    }

    /// <summary>Marca esta ponta com o código e, quando o par o diz, a outra ponta com o código correspondente.</summary>
    public (bool ok, string texto) Classificar(long lancamentoId, string codigo)
    {
        var p = Pontas(lancamentoId);
        if (p == null) return (false, "esta linha não é uma transferência entre a empresa e o sócio");
        // Codes in Pares are unique, so this is the only match. A miss yields the default tuple,
        // whose codigo is null.
        var r = Pares.FirstOrDefault(x => x.codigo == codigo);
        if (r.codigo == null) return (false, "entre a empresa e o sócio, use uma categoria de «PJ — sócios e capital» (na empresa) ou de «Minhas empresas», dividendos, JCP ou pró-labore (na pessoa física)");
        var daEmpresa = p.Value.daEmpresa.Natureza == "juridica";
        if (r.daEmpresa != daEmpresa)
            return (false, daEmpresa
                ? "esta ponta é da empresa: use uma categoria de «PJ — sócios e capital» (ou pró-labore pago)"
                : "esta ponta é da pessoa física: use dividendos, JCP, pró-labore ou uma categoria de «Minhas empresas»");
        // As in OpcoesDaLinha, a zero value counts as incoming.
        if (r.negativa != p.Value.daEmpresa.Valor < 0)
            return (false, r.negativa
                ? "esta categoria é de dinheiro que SAI desta conta, e nesta ponta ele entra"
                : "esta categoria é de dinheiro que ENTRA nesta conta, e nesta ponta ele sai");

        long Id(string cod)
        {
            // Only active categories can be assigned, but Nom reads names of any category.
            var id = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo = @cod AND ativa = 1", new { cod });
            if (id == null) throw new InvalidOperationException("a categoria " + cod + " não está na base (a migração M147 roda ao abrir)");
            return id.Value;
        }
        string Nom(string cod) => _conn.ExecuteScalar<string>("SELECT nome FROM categoria WHERE codigo = @cod", new { cod })?.Trim() ?? cod;

        using var tx = _conn.BeginTransaction();
        // Id throws if a code is missing or inactive. If that happens for r.empresa, the first
        // UPDATE is undone when the uncommitted transaction is disposed.
        _conn.Execute("UPDATE lancamento SET categoria_id = @c WHERE id = @id", new { c = Id(codigo), id = p.Value.daEmpresa.Id }, tx);
        string? outro = null;
        if (r.empresa != null)
        {
            _conn.Execute("UPDATE lancamento SET categoria_id = @c WHERE id = @id", new { c = Id(r.empresa), id = p.Value.doSocio.Id }, tx);
            outro = Nom(r.empresa);
        }
        tx.Commit();
        return (true, $"«{Nom(codigo)}» em «{p.Value.daEmpresa.Conta.Trim()}»" +
                      (outro != null ? $", e a outra ponta, em «{p.Value.doSocio.Conta.Trim()}», ficou «{outro}»" : "; na outra ponta, em «" + p.Value.doSocio.Conta.Trim() + "», escolha a despesa original da empresa"));
    }

    /// <summary>
    /// Os pares aceitos: o código desta ponta, se ela é da empresa, se nela o dinheiro sai,
    /// e o código que a outra ponta recebe (null: a outra ponta fica à escolha).
    /// </summary>
    public static readonly (string codigo, bool daEmpresa, bool negativa, string? empresa)[] Pares =
    {
        ("V2-19-01-01", true,  true,  "V2-15-02-01"),
        ("V2-18-02-02", true,  true,  "V2-13-03-01"),
        ("V2-19-01-02", true,  true,  "V2-15-02-02"),
        ("V2-19-02-02", true,  true,  "V2-20-01-02"),
        ("V2-19-02-04", true,  true,  "V2-20-02-02"),
        ("V2-19-01-03", true,  true,  "V2-20-02-04"),
        ("V2-19-02-01", true,  false, "V2-20-01-01"),
        ("V2-19-02-03", true,  false, "V2-20-02-01"),
        ("V2-15-02-01", false, false, "V2-19-01-01"),
        ("V2-13-03-01", false, false, "V2-18-02-02"),
        ("V2-15-02-02", false, false, "V2-19-01-02"),
        ("V2-20-01-02", false, false, "V2-19-02-02"),  // devolução de capital
        ("V2-20-02-02", false, false, "V2-19-02-04"),  // devolução do empréstimo
        ("V2-20-02-04", false, false, "V2-19-01-03"),  // adiantamento recebido
        ("V2-20-01-01", false, true,  "V2-19-02-01"),  // aporte
        ("V2-20-02-01", false, true,  "V2-19-02-03"),  // empréstimo à empresa
        ("V2-20-02-03", false, false, null),
    };

    /// <summary>Uma ponta de empresa↔sócio: o lançamento, sua conta, a pessoa a quem ela pertence.</summary>
    private sealed class Ponta
    {
        public long Id { get; set; }
        public decimal Valor { get; set; }
        public long ContaId { get; set; }
        public string Conta { get; set; } = "";
        public long? PessoaId { get; set; }
        public string? Natureza { get; set; }
    }

    /// <summary>Uma escolha para a linha: o código, e a frase que a descreve.</summary>
    public sealed record OpcaoDaLinha(string Codigo, string Rotulo)
    {
        /// <summary>
        /// The option shows as its phrase wherever ToString is used.
        /// </summary>
        public override string ToString() => Rotulo;
    }

    /// <summary>Um sócio, a empresa, e o crédito dele contra ela.</summary>
    public sealed record CreditoDoSocio(long Socio, long Empresa, decimal Valor);

    /// <summary>Os pares (sócio, devedor) com empréstimo ativo na ficha; vazio se a tabela não existe.</summary>
    public IReadOnlySet<(long Socio, long Empresa)> ParesComEmprestimoNaFicha()
    {
        try
        {
            // Columns map to the tuple by position. Tuple equality ignores names, so these match
            // the (Socio, Empresa) keys in CreditosAte.
            return _conn.Query<(long pessoa, long empresa)>(
                "SELECT pessoa_id, devedor_pessoa_id FROM emprestimo_concedido WHERE ativo = 1 AND pessoa_id IS NOT NULL AND devedor_pessoa_id IS NOT NULL").ToHashSet();
        }
        catch (SqliteException) { return new HashSet<(long, long)>(); }
    }
}
