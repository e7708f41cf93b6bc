using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Repositories;

public sealed class ContaRepository : RepositorioBase
{
    // Os intervalos de vidas anteriores (IntervalosArquivada) não vêm do
    // SELECT: Listar e Obter os juntam em C# a partir de VidasAnteriores.
    private const string Cols =
        "id AS Id, nome AS Nome, tipo AS Tipo, moeda AS Moeda, " +
        "instituicao AS Instituicao, ativa AS Ativa, criado_em AS CriadoEm, " +
        // Limite e datas do cartão, consumidos pelo cálculo da fatura.
        "moeda_id AS MoedaId, dia_fechamento AS DiaFechamento, " +
        "dia_vencimento AS DiaVencimento, limite AS Limite, " +
        "arquivada_em AS ArquivadaEm, encerrada_em AS EncerradaEm, " +
        "oculta AS Oculta, " +
        "agencia AS Agencia, numero AS Numero, " +
        // FK crua ao catálogo; o texto `instituicao` permanece.
        "instituicao_id AS InstituicaoId";

    public ContaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    // Cartão sem dia de fechamento/vencimento não tem fatura calculável.
    // A guarda fica na fronteira do repositório (Inserir+Atualizar).
    private static void ExigirDiasDoCartao(Conta c)
    {
        // Only accounts of type "cartao" are checked; any other type may keep both days null.
        if (c.Tipo != "cartao") return;

        // A null day fails the pattern match, so a missing day and an out-of-range day are both
        // rejected. The range 1 to 31 is inclusive: 0 or 32 throws, but 31 is accepted for every
        // month.
        if (c.DiaFechamento is not { } fechamento ||
            c.DiaVencimento  is not { } vencimento ||
            fechamento < 1 || fechamento > 31 ||
            vencimento  < 1 || vencimento  > 31)
        {
            throw new ArgumentException(
                "Cartão precisa do DIA DE FECHAMENTO e do DIA DE VENCIMENTO " +
                "(1 a 31) — sem eles a fatura não é calculável (fatura é " +
                "fatia POR DATA), e um dia inventado calcularia a fatura " +
                "errada com o cálculo parecendo perfeito.",
                nameof(c));
        }
    }

    // Toda conta carrega a moeda canônica `conta.moeda_id`; o texto
    // `moeda` continua gravado, mas o identificador é resolvido aqui.
    private long ResolverMoeda(string moeda) =>
        MoedaCanonica.Resolver(Conn, moeda);

    public Conta Inserir(Conta c, long? pessoaId = null) => Timing.Run("Conta.Inserir", () =>
    {
        var agora = Agora();
        // The check runs before the currency lookup and the INSERT, so an invalid card writes
        // nothing.
        ExigirDiasDoCartao(c);
        var moedaId = ResolverMoeda(c.Moeda);
        // The trailing SELECT last_insert_rowid() runs on the same connection right after the
        // INSERT, so it yields the new row's id. Limite is written as an invariant-culture string,
        // so 1500.5 is stored as "1500.5" under any current culture, never "1500,5".
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO conta(nome,tipo,moeda,instituicao,ativa,criado_em,pessoa_id,moeda_id,dia_fechamento,dia_vencimento,limite,agencia,numero,instituicao_id) " +
            "VALUES(@Nome,@Tipo,@Moeda,@Instituicao,@Ativa,@Agora,@PessoaId,@MoedaId,@DiaFechamento,@DiaVencimento,@Limite,@Agencia,@Numero,@InstituicaoId); " +
            "SELECT last_insert_rowid();",
            new { c.Nome, c.Tipo, c.Moeda, c.Instituicao, c.Ativa, Agora = agora, PessoaId = pessoaId, MoedaId = moedaId, c.DiaFechamento, c.DiaVencimento, Limite = c.Limite?.ToString(CultureInfo.InvariantCulture), c.Agencia, c.Numero, c.InstituicaoId });
        // The creation time comes from Agora(); any CriadoEm on the input is ignored.
        return c with { Id = id, CriadoEm = agora, MoedaId = moedaId };
    });

    // Escrita do dono da conta (`conta.pessoa_id`).
    public void DefinirDono(long id, long? pessoaId) => Timing.Run("Conta.DefinirDono", () =>
        Conn.Execute("UPDATE conta SET pessoa_id=@pessoaId WHERE id=@id", new { pessoaId, id }));

    /// <summary>
    /// Returns null both when the account does not exist and when it has no owner.
    /// </summary>
    public long? Dono(long id) => Timing.Run("Conta.Dono", () =>
        Conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@id", new { id }));

    public void DefinirPais(long id, string pais) => Timing.Run("Conta.DefinirPais", () =>
        Conn.Execute("UPDATE conta SET pais=@pais WHERE id=@id", new { pais, id }));

    public string? Pais(long id) => Timing.Run("Conta.Pais", () =>
        Conn.QuerySingleOrDefault<string>("SELECT pais FROM conta WHERE id=@id", new { id }));

    public Conta? Obter(long id) => Timing.Run("Conta.Obter", () =>
    {
        var conta = Conn.QuerySingleOrDefault<Conta>(
            $"SELECT {Cols} FROM conta WHERE id=@id", new { id });
        // An account with no closed cycle is returned without IntervalosArquivada set here.
        if (conta is null || !VidasAnteriores(Conn).TryGetValue(id, out var iso)) return conta;
        return conta with { IntervalosArquivada = iso };
    });

    // Read shape derivado da tabela `conta_vida(conta_id, arquivada_em,
    // reativada_em)`, que guarda cada ciclo de arquivo. Enquanto a conta
    // está arquivada, o ciclo fica aberto (reativada_em nulo); reativar
    // fecha esse ciclo gravando reativada_em. A junção é feita em C#.
    public IReadOnlyList<Conta> Listar() => Timing.Run("Conta.Listar", () =>
    {
        // Loading every account's cycles once costs one extra query per list, not one per account.
        var vidas = VidasAnteriores(Conn);
        return Conn.Query<Conta>(
            $"SELECT {Cols} FROM conta ORDER BY nome", buffered: true)
            .Select(c => vidas.TryGetValue(c.Id, out var iso) ? c with { IntervalosArquivada = iso } : c)
            .ToList();
    });

    // conta_id → "arquivada>reativada;arquivada>reativada…"; o parse fica em Domain/Intervalos.cs.
    public static IReadOnlyDictionary<long, string> VidasAnteriores(SqliteConnection conn)
    {
        // Só linhas JÁ reativadas são vida passada. Uma linha aberta
        // (conta ainda arquivada) é o contador corrente em arquivada_em.
        var linhas = conn.Query<(long Id, string Arq, string Reativ)>(
            "SELECT conta_id, arquivada_em, reativada_em FROM conta_vida " +
            "WHERE reativada_em IS NOT NULL ORDER BY arquivada_em, id", buffered: true);
        // GroupBy keeps the SQL order, so each account's pairs follow arquivada_em, then id. For
        // example, two closed cycles become "A1>R1;A2>R2".
        return linhas.GroupBy(v => v.Id).ToDictionary(
            g => g.Key,
            g => string.Join(";", g.Select(v => $"{v.Arq}>{v.Reativ}")));
    }

    public Conta Atualizar(Conta c) => Timing.Run("Conta.Atualizar", () =>
    {
        ExigirDiasDoCartao(c);
        // A troca da moeda principal reescreve o id canônico.
        var moedaId = ResolverMoeda(c.Moeda);
        // Ativa, owner, country, oculta and arquivada_em are left untouched here; each has its own
        // setter. An unknown id updates no row and still returns the record.
        Conn.Execute(
            "UPDATE conta SET nome=@Nome, tipo=@Tipo, moeda=@Moeda, instituicao=@Instituicao, moeda_id=@MoedaId, " +
            "dia_fechamento=@DiaFechamento, dia_vencimento=@DiaVencimento, limite=@Limite, agencia=@Agencia, numero=@Numero, " +
            "instituicao_id=@InstituicaoId WHERE id=@Id",
            new { c.Nome, c.Tipo, c.Moeda, c.Instituicao, MoedaId = moedaId, c.DiaFechamento, c.DiaVencimento, Limite = c.Limite?.ToString(CultureInfo.InvariantCulture), c.Agencia, c.Numero, c.InstituicaoId, c.Id });
        return c with { MoedaId = moedaId };
    });

    // Arquivar/reativar com a DATA. `ativa` continua como flag
    // desnormalizada; `quandoIso` é opcional e o padrão é hoje.
    public void DefinirAtiva(long id, bool ativa, string? quandoIso = null) => Timing.Run("Conta.DefinirAtiva", () =>
    {
        var quando = quandoIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // conta_vida gets only the first 10 characters, so a full timestamp becomes a date there.
        // conta.arquivada_em keeps the whole string. A value shorter than 10 characters is stored
        // as given.
        var dia = quando.Length >= 10 ? quando[..10] : quando;

        // The flag and the cycle table change together. If anything throws before Commit,
        // disposing the transaction rolls both back.
        using var tx = Conn.BeginTransaction();
        // Reactivating clears arquivada_em, so a non-null value means the account is archived now.
        Conn.Execute(
            "UPDATE conta SET ativa=@ativa, arquivada_em=@quando WHERE id=@id",
            new { ativa, id, quando = ativa ? null : quando }, transaction: tx);

        if (ativa)
        {
            // This closes the open cycle. If none is open, no row changes and no cycle is created.
            Conn.Execute(
                "UPDATE conta_vida SET reativada_em=@dia WHERE conta_id=@id AND reativada_em IS NULL",
                new { dia, id }, transaction: tx);
        }
        else
        {
            // Archiving an account that is already archived moves the open cycle's date. A second
            // open cycle is never opened, so this code keeps at most one per account.
            var abertas = Conn.Execute(
                "UPDATE conta_vida SET arquivada_em=@dia WHERE conta_id=@id AND reativada_em IS NULL",
                new { dia, id }, transaction: tx);
            if (abertas == 0)
            {
                Conn.Execute(
                    "INSERT INTO conta_vida(conta_id, arquivada_em, reativada_em, criado_em) VALUES(@id, @dia, NULL, @agora)",
                    new { id, dia, agora = Agora() }, transaction: tx);
            }
        }

        tx.Commit();
    });

    // Extrato dos ciclos de arquivo da conta.
    public IReadOnlyList<VidaDaConta> Vidas(long id) => Timing.Run(
        "Conta.Vidas", () => Conn.Query<VidaDaConta>(
            "SELECT arquivada_em AS ArquivadaEm, reativada_em AS ReativadaEm " +
            "FROM conta_vida WHERE conta_id=@id ORDER BY arquivada_em, id",
            new { id }, buffered: true).AsList());

    // Escrita da flag `oculta`; o campo é lido por nome em `Listar`/`Obter`.
    public void DefinirOculta(long id, bool oculta) => Timing.Run("Conta.DefinirOculta",
        () => Conn.Execute("UPDATE conta SET oculta=@oculta WHERE id=@id",
            new { oculta, id }));

    /// <summary>
    /// Excluir uma conta com vínculos faz o SQLite bater na FK; a violação
    /// é traduzida em <c>FkRestrictException</c> com o nome da entidade.
    /// </summary>
    public void Excluir(long id) => Timing.Run("Conta.Excluir", () =>
    {
        try
        {
            Conn.Execute("DELETE FROM conta WHERE id=@id", new { id });
        }
        catch (SqliteException ex) when (RepositorioBase.IsFkViolation(ex))
        {
            // Only FK violations are translated; any other SqliteException propagates unchanged.
            throw new FkRestrictException("conta");
        }
    });

    // Além de lançamentos, previstos e recorrências também prendem a conta
    // por FK; a verificação de vínculo precisa olhar para eles.
    public bool TemPrevistos(long id) => Timing.Run("Conta.TemPrevistos",
        () => Conn.ExecuteScalar<long>(
            "SELECT EXISTS(SELECT 1 FROM previsto WHERE conta_id=@id) " +
            "OR EXISTS(SELECT 1 FROM recorrencia WHERE conta_id=@id)",
            new { id }) == 1);

    /// <summary>
    /// EXISTS yields 0 or 1, so comparing with 1 gives the boolean.
    /// </summary>
    public bool TemLancamentos(long id) => Timing.Run("Conta.TemLancamentos", () =>
        Conn.ExecuteScalar<long>(
            "SELECT EXISTS(SELECT 1 FROM lancamento WHERE conta_id=@id)",
            new { id }) == 1);
}
