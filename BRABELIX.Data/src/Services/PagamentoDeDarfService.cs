using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
namespace BRABELIX.Data.Services;

/// <summary>
///  O pagamento do imposto federal. Acontece dentro de uma transação, porque tem que ser uma coisa só — é tudo ou nada.
///
///  Paga-se um DARF e, no mesmo toque, ele se baixa e fica ligado à saída da sua conta:
///   1. se o DARF já tem uma saída nossa, atualiza os valores dela, ou lança à parte o complemento quando o pagamento é maior que o que já saiu em outra data;
///   2. se a saída ligada não é nossa e não bate com o pagamento, cria uma nova e liga o DARF a ela;
///   3. sem saída ligada, procura na conta a movimentação de mesmo valor perto da data paga;
///   4. senão, cria a movimentação na conta indicada.
///  </summary>
public sealed class PagamentoDeDarfService
{
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Amounts and dates are stored as text, so they are parsed and written with the invariant
    /// culture; a comma-decimal locale would otherwise misread or miswrite them.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Quantos dias podem separar a data de pagamento da data da movimentação que JÁ EXISTE na conta, na procura da que corresponde ao mesmo imposto.
    /// </summary>
    public const int JanelaDeLigacaoDias = 5;

    public PagamentoDeDarfService(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// A descrição da movimentação que o DARF vira; é também a marca pela qual a saída é reconhecida como nossa (ver `EhNossa`).
    /// </summary>
    public static string Descricao(string codigo, string competencia)
        => $"DARF {codigo} · competência {CompetenciaParaTela(competencia)}";

    /// <summary>
    /// Turns a stored competência such as "2022-10" into "10/2022". Anything not in yyyy-MM form is
    /// returned unchanged, and null becomes "".
    /// </summary>
    public static string CompetenciaParaTela(string competencia)
        => System.Text.RegularExpressions.Regex.Match(competencia ?? "", @"^(\d{4})-(\d{2})$") is { Success: true } m
            ? $"{m.Groups[2].Value}/{m.Groups[1].Value}"
            : competencia ?? "";

    /// <summary>
    /// A description counts as ours if it equals the mark, or the mark followed by a space and a
    /// suffix such as " (complemento)". The comparison is ordinal, so case and accents must match
    /// exactly.
    /// </summary>
    private static bool EhNossa(string? descricao, string codigo, string competencia)
    {
        var t = descricao ?? "";
        var marca = Descricao(codigo, competencia);

        // A descrição na grafia antiga, com a competência como está no banco (`2022-10`), também é nossa.
        var antiga = $"DARF {codigo} · competência {competencia}";
        return t == marca || t.StartsWith(marca + " ", System.StringComparison.Ordinal)
            || t == antiga || t.StartsWith(antiga + " ", System.StringComparison.Ordinal);
    }


    /// <summary>
    /// Faz o previsto do DARF espelhar o DARF. Enquanto ele está a recolher, cria ou atualiza o previsto com o devido (valor mais o acumulado), o vencimento e a descrição do DARF; fora disso, apaga o previsto que ainda não foi baixado.
    /// </summary>
    public static void SincronizarPrevisto(SqliteConnection conn, long darfId, SqliteTransaction? tx = null)
    {
        // COALESCE makes the adjusted value, when present, take the place of the original value.
        var d = conn.QuerySingleOrDefault<(string codigo, string competencia, string valor, string vencimento, string status, string? acumulado)?>("SELECT codigo, competencia, COALESCE(valor_ajustado, valor), vencimento, status, acumulado FROM darf WHERE id=@darfId", new { darfId }, tx);
        if (d is not { } darf) return;

        // Only the previsto not yet settled is touched; one already settled on a debit is left
        // alone.
        var existente = conn.QuerySingleOrDefault<long?>("SELECT id FROM previsto WHERE darf_id=@darfId AND baixado_lancamento_id IS NULL", new { darfId }, tx);

        // Any status other than "a_recolher" removes the pending previsto, so a paid or otherwise
        // closed DARF leaves no forecast behind.
        if (darf.status != "a_recolher")
        {
            if (existente is { } idPrevisto)
                conn.Execute("DELETE FROM previsto WHERE id=@id", new { id = idPrevisto }, tx);
            return;
        }

        var principal = decimal.Parse(darf.valor, Inv);
        var acum = decimal.Parse(darf.acumulado ?? "0", Inv);
        // A null acumulado counts as zero. The result is negative because the previsto is an
        // outflow: valor 100.00 and acumulado 5.50 give -105.50.
        var devido = -(principal + acum);
        var desc = Descricao(darf.codigo, darf.competencia);

        if (existente is { } id)
            conn.Execute("UPDATE previsto SET valor=@valor, data=@data, descricao=@descricao WHERE id=@existente",
                         new { valor = devido.ToString(Inv), data = darf.vencimento, descricao = desc, existente = id }, tx);
        else
            conn.Execute("""
                INSERT INTO previsto(tipo, conta_id, categoria_id, data, valor, descricao, darf_id, criado_em)
                VALUES('pagar', NULL, @cat, @data, @valor, @descricao, @darfId, @agora)
                """,
                new { cat = CategoriaDoImposto(conn, tx), data = darf.vencimento, valor = devido.ToString(Inv), descricao = desc, darfId, agora = System.DateTimeOffset.UtcNow.ToString("o", Inv) }, tx);
    }

    /// <summary>
    /// A categoria dos impostos, achada pelo código e não pelo nome. É a que o pagamento usa para criar a movimentação e a que o previsto do DARF leva.
    /// </summary>
    private static long? CategoriaDoImposto(SqliteConnection conn, SqliteTransaction? tx)
        => conn.QuerySingleOrDefault<long?>("SELECT id FROM categoria WHERE codigo='V2-10-01-01'", null, tx);

    /// <summary>
    /// All checks run before the transaction starts, so bad input never opens one.
    /// </summary>
    public PagamentoDeDarf Registrar(long darfId, decimal principal, decimal multa, decimal juros, string dataIso, long contaId, bool complemento = false)
    {
        if (principal <= 0) throw new System.ArgumentException("O principal pago tem de ser maior que zero.", nameof(principal));
        if (multa < 0 || juros < 0) throw new System.ArgumentException("Multa e juros não podem ser negativos — deixe em branco o que não houve.");
        if (!DataCalendario.EhValida(dataIso)) throw new System.ArgumentException($"«{dataIso}» não é um dia do calendário.", nameof(dataIso));

        // The DARF is read before the transaction, and only code, competência and amounts are
        // carried into it.
        var darf = _conn.QuerySingleOrDefault<(string codigo, string competencia, string valor, string? acumulado)?>(
            "SELECT codigo, competencia, COALESCE(valor_ajustado, valor), acumulado FROM darf WHERE id=@darfId", new { darfId });
        if (darf is not { } d) throw new System.InvalidOperationException("Este DARF não existe mais — recarregue a tela.");

        // O devido é o valor do DARF (o ajustado, se houver) mais o acumulado. O principal que ficar abaixo dele deixa o DARF como pago parcial.
        var devido = decimal.Parse(d.valor, System.Globalization.CultureInfo.InvariantCulture)
                   + (d.acumulado is { } acum ? decimal.Parse(acum, System.Globalization.CultureInfo.InvariantCulture) : 0m);

        // The total is what leaves the account: principal 100.00, multa 2.00 and juros 0.33 give
        // 102.33. Only the principal is compared with the amount owed.
        var total = principal + multa + juros;

        // Tudo numa transação só.
        return Atomico.Executar(_conn, "darf_pagamento_servico", () => RegistrarDentro(darfId, principal, multa, juros, dataIso, contaId, d.codigo, d.competencia, devido, total, complemento), null);
    }

    private PagamentoDeDarf RegistrarDentro(long darfId, decimal principal, decimal multa, decimal juros, string dataIso, long contaId, string codigo, string competencia, decimal devido, decimal total, bool complemento)
    {
        SqliteTransaction? tx = null;
        // A tuple, so the body can read d.codigo and d.competencia the same way Registrar does.
        var d = (codigo, competencia);

        // A saída já ligada ao DARF.
        var doDarf = _conn.QuerySingleOrDefault<(long id, string descricao, string valor, long conta_id, string data, string status)?>(
            "SELECT l.id, l.descricao, l.valor, l.conta_id, l.data, d.status FROM darf d JOIN lancamento l ON l.id = d.lancamento_id WHERE d.id=@darfId", new { darfId }, tx);

        if (doDarf is { } l)
        {
            var desc = Descricao(d.codigo, d.competencia);

            // Saída nossa é a que leva a marca do DARF, na grafia nova ou na antiga.
            var nossa = EhNossa(l.descricao, d.codigo, d.competencia);

            // Outflows are stored negative. Negating the stored value lets it be compared with the
            // positive total.
            var valorOfx = -(decimal.Parse(l.valor, System.Globalization.CultureInfo.InvariantCulture)); // o que já saiu, positivo
            var idDaSaida = l.id;

            // This branch adds only the difference, and only when four things hold: the debit is
            // ours, earlier payment was partial or a complement was asked for, the date differs,
            // and the total exceeds what already left. For example, 60.00 already out and a total
            // of 100.00 give a new debit of -40.00. The DARF stays linked to the first debit.
            if (nossa && (l.status == "pago_parcial" || complemento) && l.data != dataIso && total > valorOfx)
            {
                // A saída que já está lá fica como está; a diferença entra à parte, na data em que a pessoa pagou.
                new LancamentoRepository(_conn).Inserir(
                    Lancamento.Novo(contaId, dataIso, -(total - valorOfx), CategoriaDoImposto(_conn, tx), $"{desc} (complemento)"), tx);
            }
            else if (nossa)
            {
                // A saída é nossa: passa a levar o valor, a data e a conta do pagamento.
                _conn.Execute("UPDATE lancamento SET valor=@valor, data=@dataIso, conta_id=@contaId WHERE id=@id",
                    new { valor = (-total).ToString(Inv), dataIso, contaId, id = l.id }, tx);
            }
            else if (valorOfx != total || l.conta_id != contaId)
            {
                // A saída ligada não é nossa e não bate com o pagamento: nasce uma nova, e o DARF passa a ela.
                idDaSaida = new LancamentoRepository(_conn).Inserir(Lancamento.Novo(contaId, dataIso, -total, CategoriaDoImposto(_conn, tx), desc), tx).Id;
                _conn.Execute("UPDATE darf SET lancamento_id=@idDaSaida WHERE id=@darfId", new { idDaSaida, darfId }, tx);
                // The new debit carries the DARF mark, so later payments treat it as ours.
                nossa = true;
            }
            // Partial when the principal alone is below the amount owed, even if multa and juros
            // make up the gap: 100.00 against 105.50 is pago_parcial.
            var statusDoPagamento = principal < devido ? "pago_parcial" : "pago";
            _conn.Execute("UPDATE darf SET valor_pago=@principal, status=@status, data_pagamento=@dataIso, multa_paga=@multa, juros_pagos=@juros WHERE id=@darfId",
                new { principal = principal.ToString(Inv), status = statusDoPagamento, dataIso, multa = multa.ToString(Inv), juros = juros.ToString(Inv), darfId }, tx);
            return new(idDaSaida, !nossa, total);
        }

        // A movimentação que já está na conta: mesmo valor, ainda sem DARF nem previsto, dentro da janela em torno da data paga; a mais próxima da data vence.
        var candidatas = _conn.Query<(long id, string data, string valor)>(
            "SELECT l.id, l.data, l.valor FROM lancamento l WHERE l.conta_id=@contaId "
            + "AND NOT EXISTS (SELECT 1 FROM darf d WHERE d.lancamento_id = l.id) "
            + "AND NOT EXISTS (SELECT 1 FROM previsto p WHERE p.baixado_lancamento_id = l.id)", new { contaId })
            .Where(x => decimal.Parse(x.valor, Inv) == -total && DataCalendario.EhValida(x.data) &&
                        Math.Abs((System.DateTime.ParseExact(x.data, "yyyy-MM-dd", Inv) - System.DateTime.ParseExact(dataIso, "yyyy-MM-dd", Inv)).TotalDays) <= JanelaDeLigacaoDias)
            .OrderBy(x => Math.Abs((System.DateTime.ParseExact(x.data, "yyyy-MM-dd", Inv) - System.DateTime.ParseExact(dataIso, "yyyy-MM-dd", Inv)).TotalDays))
            .ToList();

        var consolidou = candidatas.Count > 0;
        long lancId;
        if (consolidou)
            // O pagamento cobre a movimentação que já estava lá.
            lancId = candidatas[0].id;
        else
            // Nada a cobrir: a saída nasce com a marca do DARF.
            lancId = new LancamentoRepository(_conn).Inserir(Lancamento.Novo(contaId, dataIso, -total, CategoriaDoImposto(_conn, tx), Descricao(d.codigo, d.competencia)), tx).Id;

        var status = principal < devido ? "pago_parcial" : "pago";
        // Besides the payment figures, this also links the DARF to the chosen debit, so a later
        // payment takes the linked-debit path.
        _conn.Execute("UPDATE darf SET valor_pago=@principal, status=@status, data_pagamento=@dataIso, multa_paga=@multa, juros_pagos=@juros, lancamento_id=@lancamentoId WHERE id=@darfId",
            new { principal = principal.ToString(Inv), status, dataIso, multa = multa.ToString(Inv), juros = juros.ToString(Inv), lancamentoId = lancId, darfId }, tx);

        // O previsto passa para a conta paga e já fica baixado na saída.
        _conn.Execute("""
            UPDATE previsto SET conta_id=@contaId, baixado_lancamento_id=@lancamentoId
            WHERE darf_id=@darfId AND baixado_lancamento_id IS NULL
            """, new { contaId, lancamentoId = lancId, darfId }, tx);

        // consolidou is true only when an existing debit was reused instead of created.
        return new(lancId, consolidou, total);
    }
}
