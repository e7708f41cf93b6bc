using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BRABELIX.Data.Repositories;

/// <summary>Uma conversão de classe: <paramref name="Ate"/> foi a LTM de uma fatia ainda em <paramref name="ClasseAnterior"/>.</summary>
public sealed record ConversaoDeClasse(string ClasseAnterior, string Ate);

/// <summary>ATIVO — o instrumento (D4), com visão populada de operações e proventos.</summary>
public sealed class AtivoRepository : RepositorioBase
{
    /// <summary>
    /// The aliases map columns onto Ativo's properties. The flag column maps to Ativo_ because C#
    /// forbids a member named like its enclosing type.
    /// </summary>
    private const string Cols = "id AS Id, ticker AS Ticker, classe AS Classe, moeda AS Moeda, "
        + "nome AS Nome, ativo AS Ativo_, criado_em AS CriadoEm";

    public AtivoRepository(SqliteConnection conn, TimedExecutor timing = null) : base(conn, timing) { }

    public Ativo Inserir(Ativo a, SqliteTransaction tx = null) => Timing.Run("Ativo.Inserir", () =>
    {
        // One timestamp is used for both the stored row and the returned record, so the two always
        // match.
        var agora = Agora();
        // last_insert_rowid() runs in the same command on the same connection, so it yields this
        // insert's rowid.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO ativo(ticker,classe,moeda,nome,ativo,criado_em) VALUES(@Ticker,@Classe,@Moeda,@Nome,@Ativo_,@Agora); SELECT last_insert_rowid();",
            new { a.Ticker, a.Classe, a.Moeda, a.Nome, a.Ativo_, Agora = agora }, tx);
        // Returns a copy carrying the new id and timestamp. The caller's record is not changed.
        return a with { Id = id, CriadoEm = agora };
    });

    /// <summary>
    /// A missing id gives null, and ComClassesAnteriores passes the null through.
    /// </summary>
    public Ativo Obter(long id) => Timing.Run("Ativo.Obter", () => ComClassesAnteriores(
        Conn.QuerySingleOrDefault<Ativo>($"SELECT {Cols} FROM ativo WHERE id=@id", new { id }))); // D36

    /// <summary>
    /// The lookup uses the result of Ativo.TickerDoLotePadrao, not the raw argument. A stored
    /// ticker in any other form will not be found.
    /// </summary>
    public Ativo PorTicker(string ticker) => Timing.Run("Ativo.PorTicker", () => ComClassesAnteriores(
        Conn.QuerySingleOrDefault<Ativo>($"SELECT {Cols} FROM ativo WHERE ticker=@ticker",
            new { ticker = Ativo.TickerDoLotePadrao(ticker) }))); // D34

    public IReadOnlyList<Ativo> Listar() => Timing.Run("Ativo.Listar", () =>
    {
        // All conversions are loaded in one query and joined in memory, instead of one query per
        // asset.
        var anteriores = ClassesAnteriores(Conn);                       // D36 — numa só passada
        return Conn.Query<Ativo>($"SELECT {Cols} FROM ativo ORDER BY ticker")
            .Select(a => anteriores.TryGetValue(a.Id, out var c) ? a with { ClassesAnteriores = c } : a)
            .ToList();
    });

    /// <summary>
    /// Assets without a recorded conversion come back unchanged. A null input returns null.
    /// </summary>
    private Ativo ComClassesAnteriores(Ativo? a) =>
        a is not null && ClassesAnteriores(Conn).TryGetValue(a.Id, out var c) ? a with { ClassesAnteriores = c } : a!;

    /// <summary>Classes anteriores de TODOS os ativos de uma vez: <c>id → "A&lt;AAAA-MM-DD"</c>… trançadas — uma
    /// consulta só para listar centenas de ativos (Apêndice D35/D36). Estática para o resumo da carteira reusar.</summary>
    public static IReadOnlyDictionary<long, string> ClassesAnteriores(SqliteConnection conn) =>
        conn.Query<(long AtivoId, string Classe, string Ate)>(
                "SELECT ativo_id, classe, ate FROM ativo_classe_anterior ORDER BY ate, id")
            .GroupBy(c => c.AtivoId)
            .ToDictionary(g => g.Key, g => string.Join(";", g.Select(c => $"{c.Classe}<{c.Ate}")));

    /// <summary>As conversões registradas de um ativo, da mais antiga para a mais recente (Apêndice D36).</summary>
    public IReadOnlyList<ConversaoDeClasse> Conversoes(long id) => Timing.Run("Ativo.Conversoes", () =>
        Conn.Query<ConversaoDeClasse>(
                "SELECT classe AS ClasseAnterior, ate AS Ate FROM ativo_classe_anterior WHERE ativo_id=@id ORDER BY ate, id",
                new { id })
            .AsList());

    /// <summary>CONVERTE a classe (D36) — a mudança entra em vigor em <paramref name="dataIso"/> e, por construção
    /// (Domínio), atinge só o operacional dali para frente: o registro antigo NUNCA é reinterpretado.
    /// Atomicidade: o fechamento da classe anterior e a troca no cadastro vão na MESMA transação.</summary>
    public void ConverterClasse(long id, string novaClasse, string dataIso) => Timing.Run("Ativo.ConverterClasse", () =>
    {
        var atual = Conn.ExecuteScalar<string>("SELECT classe FROM ativo WHERE id=@id", new { id })
            ?? throw new ArgumentException($"O ativo {id} não existe.", nameof(id));
        if (atual == novaClasse) throw new ArgumentException($"O ativo já é da classe «{novaClasse}» — não há conversão a registrar.", nameof(novaClasse));
        // Requiring exactly 10 characters keeps dates fixed-width. That makes the ordinal
        // comparison below match calendar order.
        if (dataIso.Length != 10 || !DataCalendario.EhValida(dataIso)) throw new ArgumentException($"«{dataIso}» não é uma data do calendário (AAAA-MM-DD).", nameof(dataIso));
        // MAX is a text maximum, so it is only correct because every stored date has this fixed
        // AAAA-MM-DD shape.
        var ultima = Conn.ExecuteScalar<string>("SELECT MAX(ate) FROM ativo_classe_anterior WHERE ativo_id=@id", new { id });
        // Conversions must be strictly later than the last one. A date equal to the last
        // conversion is refused too, so there is never a tie to break.
        if (ultima is not null && string.CompareOrdinal(dataIso, ultima) <= 0)
            throw new ArgumentException($"Já existe uma conversão de classe em {ultima}: a nova tem de ser posterior a ela.", nameof(dataIso));

        // Validation runs before the transaction. Only the history row and the class change must
        // commit together.
        using var tx = Conn.BeginTransaction();
        // Records the class being left, valid up to dataIso.
        Conn.Execute(
            "INSERT INTO ativo_classe_anterior(ativo_id, classe, ate, criado_em) VALUES(@id, @atual, @dataIso, @agora)",
            new { id, atual, dataIso, agora = Agora() }, tx);
        Conn.Execute("UPDATE ativo SET classe=@novaClasse WHERE id=@id", new { novaClasse, id }, tx);
        tx.Commit();
    });

    /// <summary>DESFAZ a última conversão do ativo e devolve o que foi desfeito — <c>null</c> se não havia
    /// nenhuma.</summary>
    public ConversaoDeClasse? DesfazerUltimaConversao(long id) => Timing.Run("Ativo.DesfazerUltimaConversao", () =>
    {
        // Takes the latest by date, with id as the tie-break, matching the order used by
        // ClassesAnteriores and Conversoes.
        var ultima = Conn.Query<(long Linha, string Classe, string Ate)>(
            "SELECT id, classe, ate FROM ativo_classe_anterior WHERE ativo_id=@id ORDER BY ate DESC, id DESC LIMIT 1",
            new { id }).ToList();
        if (ultima.Count == 0) return null;
        var (linha, anterior, ate) = ultima[0];

        using var tx = Conn.BeginTransaction();
        // Restores the class that was closed. It must commit together with the delete, or the
        // class and its history would disagree.
        Conn.Execute("UPDATE ativo SET classe=@classe WHERE id=@id", new { classe = anterior, id }, tx);
        Conn.Execute("DELETE FROM ativo_classe_anterior WHERE id=@linha", new { linha }, tx);
        tx.Commit();
        return new ConversaoDeClasse(anterior, ate);
    });

    /// <summary>ATIVAR/DESATIVAR (rev.17): flag <c>ativo</c>. Desativar OCULTA o ativo das listagens
    /// operacionais e as páginas rejeitam lançamento novo nele; LIGAR é o desfazer — a posição
    /// reaparece com os mesmos dados (nada é apagado). Nomes «Desativar/Ligar» — NUNCA Inativar/Ativar.</summary>
    public int DefinirAtivo(long id, bool ativo) => Timing.Run("Ativo.DefinirAtivo", () =>
        Conn.Execute("UPDATE ativo SET ativo=@a WHERE id=@id", new { id, a = ativo ? 1 : 0 }));

    /// <summary>AMARRAS que impedem EXCLUIR o ativo, por espécie de
    /// registro, em ordem estável: operações (mais forte — carrega a
    /// preservação histórica) e proventos (rev.17).</summary>
    public IReadOnlyList<(string Singular, long N)> Amarras(long id) => Timing.Run("Ativo.Amarras", () =>
    {
        // Labels are "singular|plural". Only kinds with a count above zero are listed, so an empty
        // list means nothing blocks deletion.
        var c = new List<(string, long)>();
        var nOp = Conn.ExecuteScalar<long>("SELECT count(*) FROM operacao WHERE ativo_id=@id", new { id });
        if (nOp > 0) c.Add(("operação|operações", nOp));
        var nPr = Conn.ExecuteScalar<long>("SELECT count(*) FROM provento WHERE ativo_id=@id", new { id });
        if (nPr > 0) c.Add(("provento|proventos", nPr));
        return c;
    });

    /// <summary>EDIÇÃO DE CORREÇÃO (Apêndice D5) — só enquanto o ativo não tem operação nem provento: renomear o ticker
    /// depois de existir movimento reescreveria o histórico. Devolve as linhas alteradas (0 com operação ou provento
    /// registrado, ou se o id não existir).</summary>
    public int Atualizar(long id, string ticker, string classe, string nome) => Timing.Run("Ativo.Atualizar", () =>
        Conn.Execute(@"UPDATE ativo SET ticker=@ticker, classe=@classe, nome=@nome WHERE id=@id
              AND NOT EXISTS (SELECT 1 FROM operacao WHERE ativo_id=@id)
              AND NOT EXISTS (SELECT 1 FROM provento WHERE ativo_id=@id)",
            new { id, ticker, classe, nome }));

    /// <summary>MOVER MOVIMENTAÇÃO (D31 — correção de integração): reatribui operações, proventos e eventos
    /// corporativos do ativo <paramref name="de"/> para <paramref name="para"/> quando foram lançados no
    /// ativo errado (ex.: posição FIIs misturada numa linha «Não Enquadrados»). MESMA classe é obrigatório —
    /// a classe decide o imposto; mover pode ABRIR apuração nova, desde a data mais antiga movida.
    /// <c>ativo_classe_anterior</c> é do ativo, não do movimento: com conversão registrada na origem, recusa.
    /// Transação única: mover tudo ou nada.</summary>
    public (int Operacoes, int Proventos, int Eventos, string DesdeMaisAntiga) MoverMovimentacao(long de, long para)
        => Timing.Run("Ativo.MoverMovimentacao", () =>
        {
            // Equal ids are rejected first. After that, two rows found means both assets exist.
            if (de == para) throw new InvalidOperationException("Escolha OUTRO ativo para receber a movimentação.");
            // Dapper expands the array into the IN list.
            var ativos = Conn.Query<(long Id, string Classe, string Ticker)>(
                "SELECT id, classe, ticker FROM ativo WHERE id IN @ids", new { ids = new[] { de, para } }).ToList();
            if (ativos.Count != 2)
                throw new InvalidOperationException("Um dos ativos não existe mais — a lista estava desatualizada.");
            var (origem, destino) = (ativos.Single(c => c.Id == de), ativos.Single(c => c.Id == para));
            if (origem.Classe != destino.Classe)
                throw new InvalidOperationException(
                    $"«{origem.Ticker}» e «{destino.Ticker}» são de classes diferentes ({origem.Classe} × {destino.Classe}): a classe " +
                    "decide o imposto, e mover mudaria a apuração sem ninguém decidir. Escolha um ativo da mesma classe.");
            if (Conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM ativo_classe_anterior WHERE ativo_id=@de", new { de }) > 0)
                throw new InvalidOperationException(
                    $"«{origem.Ticker}» tem conversão de classe registrada — a conversão é dele; desfaça-a antes de mover.");

            using var tx = Conn.BeginTransaction();
            // Read before the moves, inside the transaction. It is null when the origin has no
            // operations. Proventos and events do not affect this date.
            var desde = Conn.ExecuteScalar<string>("SELECT min(data) FROM operacao WHERE ativo_id=@de", new { de }, tx);
            // If any of the three updates throws, the transaction is disposed uncommitted and
            // rolls back, so nothing moves.
            var ops = Conn.Execute("UPDATE operacao SET ativo_id=@para WHERE ativo_id=@de", new { de, para }, tx);
            var proventos = Conn.Execute("UPDATE provento SET ativo_id=@para WHERE ativo_id=@de", new { de, para }, tx);
            var eventos = Conn.Execute("UPDATE evento_corporativo SET ativo_id=@para WHERE ativo_id=@de", new { de, para }, tx);
            tx.Commit();
            // Any count may be 0. An origin with nothing attached still returns normally.
            return (ops, proventos, eventos, desde);
        });

    /// <summary>Exclui o ativo. <see cref="FkRestrictException"/> se tem linha em <c>operacao</c> ou <c>provento</c>
    /// (Ativo é SCD e operacional; precedente: Ticker sem preço em COTACOES — gate G5).</summary>
    public int Excluir(long id) => Timing.Run("Ativo.Excluir", () =>
    {
        // Returns 0 when the id does not exist. Only a foreign-key failure is translated, and
        // other SQLite errors propagate.
        try { return Conn.Execute("DELETE FROM ativo WHERE id=@id", new { id }); }
        catch (SqliteException ex) when (IsFkViolation(ex)) { throw new FkRestrictException("ativo"); }
    });
}
