using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

public sealed record ItemATratar(
    long Id, string Tipo, string Chave, string Texto, string? Rota, long? TransferenciaId,
    string CriadoEm, string? VistoEm);

public sealed class ATratarRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
    TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    public const string SemCategoria = "sem-categoria";
    public const string TransferenciaUnida = "transferencia-unida";
    public const string PendenteCartao = "pendente-cartao";
    public const string SemVinculo = "sem-vinculo";
    public const string MesNaoLido = "mes-nao-lido";
    public const string PendenteCancelada = "pendente-cancelada";
    public const string MudouNaInstituicao = "mudou-na-instituicao";
    public const string RegraRefeita = "regra-refeita";

    /// <summary>
    /// The aliases match the ItemATratar property names so Dapper can map each column.
    /// </summary>
    private const string Cols =
        "id AS Id, tipo AS Tipo, chave AS Chave, texto AS Texto, rota AS Rota, " +
        "transferencia_id AS TransferenciaId, criado_em AS CriadoEm, visto_em AS VistoEm";

    // Aberto: ainda não visto. Um aviso de pendente de cartão só conta enquanto a conta da chave
    // ainda tem pendente em of_pendente, e só o mais novo (maior id) de cada cartão; o cartão é o
    // prefixo da chave até o primeiro ':' depois da posição 10.
    private const string SqlAberto =
        @"visto_em IS NULL
          AND NOT (tipo = '" + PendenteCartao + @"' AND NOT EXISTS (
               SELECT 1 FROM of_pendente p
               WHERE substr(of_a_tratar.chave, 1, length('pendentes:' || p.conta_id || ':')) = 'pendentes:' || p.conta_id || ':'))
          AND NOT (tipo = '" + PendenteCartao + @"' AND EXISTS (
               SELECT 1 FROM of_a_tratar n
               WHERE n.tipo = '" + PendenteCartao + @"' AND n.visto_em IS NULL AND n.id > of_a_tratar.id
                 AND substr(n.chave, 1, 10 + instr(substr(n.chave, 11), ':'))
                     = substr(of_a_tratar.chave, 1, 10 + instr(substr(of_a_tratar.chave, 11), ':'))))";

    // No texto do aviso sem categoria, o número é trocado pelo que ainda falta categorizar.
    private static readonly Regex RxQuantosSemCategoria = new(@"\d+ lançamentos? novos? sem categoria",
        RegexOptions.Compiled);

    public int Inserir(string tipo, string chave, string texto, string? rota = null, long? transferenciaId = null)
        => Timing.Run("ATratar.Inserir", () =>
        {
            var agora = Agora();
            var inserido = Conn.Execute(
                @"INSERT OR IGNORE INTO of_a_tratar(tipo, chave, texto, rota, transferencia_id, criado_em)
                  VALUES(@tipo, @chave, @texto, @rota, @transferenciaId, @agora)",
                new { tipo, chave, texto, rota, transferenciaId, agora });
            // This is skipped when the insert was ignored, so a repeated notice leaves the earlier
            // ones open. chave <> @chave spares the new row itself.
            if (inserido > 0 && tipo == PendenteCartao)
                // Um aviso novo de pendente de cartão dá como vistos os anteriores do mesmo cartão.
                Conn.Execute(
                    $@"UPDATE of_a_tratar SET visto_em=@agora WHERE visto_em IS NULL
                       AND tipo='{PendenteCartao}' AND chave <> @chave AND {SqlCartaoDaChave("chave")} = {SqlCartaoDaChave("@chave")}",
                    new { agora, chave });
            return inserido;
        });

    /// <summary>
    /// The card is the key prefix up to and including the first ':' after position 10, so
    /// 'pendentes:42:abc' gives 'pendentes:42:'. With no ':' after position 10, instr returns 0 and
    /// the prefix is only the first 10 characters.
    /// </summary>
    private static string SqlCartaoDaChave(string chave) => $"substr({chave}, 1, 10 + instr(substr({chave}, 11), ':'))";

    public IReadOnlyList<ItemATratar> Abertos()
        => Timing.Run("ATratar.Abertos", () =>
        {
            var lista = new List<ItemATratar>();
            foreach (var item in Conn.Query<ItemATratar>(
                $@"SELECT {Cols} FROM of_a_tratar WHERE {SqlAberto} ORDER BY id DESC"))
            {
                // Only no-category notices are recounted. Null (an unreadable key) keeps the
                // stored text, zero hides the notice, and any other number replaces only the first
                // count found in the text.
                if (item.Tipo != SemCategoria) { lista.Add(item); continue; }
                var ainda = AindaSemCategoria(item);
                if (ainda is null) { lista.Add(item); continue; }
                if (ainda == 0) continue;
                lista.Add(item with
                {
                    Texto = RxQuantosSemCategoria.Replace(item.Texto,
                        ainda == 1 ? "1 lançamento novo sem categoria" : $"{ainda} lançamentos novos sem categoria", 1)
                });
            }
            return lista;
        });

    /// <summary>
    /// The count goes through Abertos so it matches the list, hidden zero-count notices included.
    /// Each no-category notice costs extra queries.
    /// </summary>
    public int Contar() => Timing.Run("ATratar.Contar", () => Abertos().Count);

    // Quantos lançamentos da conta do aviso continuam sem categoria e sem transferência dentro da
    // lente de datas. A conta vem da segunda parte da chave; se a quarta parte é uma origem que já
    // tem lançamentos na conta, conta só os dela, senão os criados até o aviso.
    private int? AindaSemCategoria(ItemATratar aviso)
    {
        // For key 'x:42:y:7' the account is 42 and the origin is 7. NumberStyles.None rejects
        // signs and spaces, so '-42' or ' 42' give null.
        var partes = aviso.Chave.Split(':');
        if (partes.Length < 2 || !long.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out var conta))
            return null;
        long? origem = partes.Length >= 4 && long.TryParse(partes[3], NumberStyles.None, CultureInfo.InvariantCulture, out var raw)
            ? raw : null;
        if (origem.HasValue)
        {
            var apos = origem.Value;
            if (Conn.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@conta AND origem_id=@og",
                    new { conta, og = apos }) > 0)
                return Conn.ExecuteScalar<int>(
                    "SELECT count(*) FROM lancamento WHERE conta_id=@conta AND origem_id=@og AND categoria_id IS NULL AND transferencia_id IS NULL AND "
                    + DataCalendario.SqlLente("data"),
                    new { conta, og = apos });
        }
        // This runs when there is no origin or the origin has no entries in the account. criado_em
        // is compared as text, so both values must use the same timestamp format.
        return Conn.ExecuteScalar<int>(
            "SELECT count(*) FROM lancamento WHERE conta_id=@conta AND categoria_id IS NULL AND transferencia_id IS NULL AND criado_em <= @criado AND "
            + DataCalendario.SqlLente("data"),
            new { conta, criado = aviso.CriadoEm });
    }

    public int MarcarVisto(IEnumerable<long> ids)
        => Timing.Run("ATratar.MarcarVisto", () =>
        {
            // An empty list returns 0 without a query. Ids go as one JSON array through json_each.
            // Rows already seen keep their visto_em and are not counted.
            var lista = ids.ToList();
            if (lista.Count == 0) return 0;
            return Conn.Execute(
                @"UPDATE of_a_tratar SET visto_em=@agora WHERE visto_em IS NULL AND id IN (SELECT value FROM json_each(@ids))",
                new { agora = Agora(), ids = JsonSerializer.Serialize(lista) });
        });

    // Um comando só para todos os abertos.
    public int MarcarTodosVistos()
        => Timing.Run("ATratar.MarcarTodosVistos", () =>
            Conn.Execute(
                @"UPDATE of_a_tratar SET visto_em=@agora WHERE visto_em IS NULL",
                new { agora = Agora() }));
}
