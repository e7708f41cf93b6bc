using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Dinheiro emprestado a outra pessoa, e o recebimento de volta.
/// </summary>
public sealed class EmprestimoConcedidoService
{
    public const string CodigoDaDevolucao = "V2-20-02-02";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SqliteConnection _conn;

    public EmprestimoConcedidoService(SqliteConnection conn) { _conn = conn; }

    private sealed class Bruto
    {
        public long Id { get; set; }
        public long? PessoaId { get; set; }
        public string Devedor { get; set; } = "";
        public long? DevedorPessoaId { get; set; }
        public string Descricao { get; set; } = "";
        public string SaldoInicial { get; set; } = "0";
        public string? SaldoAnterior { get; set; }
        public string SaldoEm { get; set; } = "";
        public string? ValorParcela { get; set; }
        public int? ParcelasRestantes { get; set; }
        public string? Inicio { get; set; }
        public long Ativo { get; set; }
    }

    /// <summary>
    /// Text columns are parsed with the invariant culture. Optional amounts stay null when null,
    /// and only ativo=1 counts as active.
    /// </summary>
    private static EmprestimoConcedido De(Bruto b) => new(b.Id, b.PessoaId, b.Devedor, b.DevedorPessoaId, b.Descricao,
        decimal.Parse(b.SaldoInicial, Inv), b.SaldoAnterior is null ? null : decimal.Parse(b.SaldoAnterior, Inv),
        b.SaldoEm, b.ValorParcela is null ? null : decimal.Parse(b.ValorParcela, Inv),
        b.ParcelasRestantes, b.Inicio, b.Ativo == 1);

    public IReadOnlyList<EmprestimoConcedido> Ativos()
    {
        // A database error yields an empty list instead of an exception. Corrigir and Excluir then
        // report the loan as no longer active.
        try
        {
            return _conn.Query<Bruto>("""
                SELECT id AS Id, pessoa_id AS PessoaId, devedor AS Devedor, devedor_pessoa_id AS DevedorPessoaId,
                       descricao AS Descricao, saldo_inicial AS SaldoInicial, saldo_anterior AS SaldoAnterior,
                       saldo_em AS SaldoEm, valor_parcela AS ValorParcela, parcelas_restantes AS ParcelasRestantes,
                       inicio AS Inicio, ativo AS Ativo
                FROM emprestimo_concedido WHERE ativo=1 ORDER BY id
                """).Select(De).ToList();
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <param name="saldoEmIso">O dia em que o valor foi emprestado (ou anotado de volta).</param>
    /// <param name="origemId">O empréstimo a Pessoa de onde saiu, quando saiu de lá.</param>
    /// <param name="contaRecebedoraId">
    /// Em qual conta cairá cada recebimento: gero os previstos da devolução parcela por parcela, para o
    /// saldo da projeção bater com o que o amigo promete.
    /// </param>
    public EmprestimoConcedido Criar(long? pessoaId, string devedor, string? devedorCpf, string descricao,
        decimal saldoInicial, decimal? saldoAnterior, string saldoEmIso, decimal? valorDaParcela,
        int? parcelasRestantes, string? inicioIso, long? contaRecebedoraId, long? origemId,
        long? devedorPessoaId = null, long? saidaLancamentoId = null, string? taxaMensal = null)
    {
        // All checks run before the atomic block, so a refusal writes nothing. The installment
        // amount and count are not validated; installments are scheduled only when both are above
        // zero.
        if (!DataCalendario.EhValida(saldoEmIso))
            throw new ArgumentException($"O dia do saldo «{saldoEmIso}» não é um dia do calendário: nada foi criado.");
        if (inicioIso is not null && !DataCalendario.EhValida(inicioIso))
            throw new ArgumentException(
                $"O início dos recebimentos «{inicioIso}» não é um dia do calendário: nada foi criado.");
        if (saldoInicial <= 0) throw new ArgumentException("O saldo a receber precisa ser maior que zero: nada foi criado.");

        return Atomico.Executar(_conn, "emprestimo_concedido", () =>
        {
            // Cadastro da própria Pessoa: a ligação é pelo id, feita antes de chegar aqui. Só quem foi escrito à
            // mão ainda cai na ligação pelo CPF — sem ela, o devedor fica só no texto.
            var devedorResolvido = devedorPessoaId
                ?? (devedorCpf is { Length: 11 }
                    ? _conn.ExecuteScalar<long?>("SELECT id FROM pessoa WHERE cpf=@devedorCpf", new { devedorCpf })
                    : null);

            // devedorResolvido falls back to a CPF lookup only when no id was given and the CPF
            // has exactly 11 characters. If no person matches, devedor_pessoa_id stays null.
            var id = _conn.ExecuteScalar<long>("""
                INSERT INTO emprestimo_concedido(pessoa_id, devedor, devedor_cpf, devedor_pessoa_id, descricao,
                    saldo_inicial, saldo_anterior, saldo_em, valor_parcela, parcelas_restantes, inicio,
                    origem_id, ativo, criado_em)
                VALUES(@pessoaId, @devedor, @devedorCpf, @devedorPessoa, @descricao, @si, @sa, @saldoEmIso, @vp,
                    @parcelasRestantes, @inicioIso, @origemId, 1, @agora); SELECT last_insert_rowid();
                """, new
            {
                pessoaId,
                devedor,
                devedorCpf,
                devedorPessoa = devedorResolvido,
                descricao,
                si = saldoInicial.ToString(Inv),
                sa = saldoAnterior?.ToString(Inv),
                saldoEmIso,
                vp = valorDaParcela?.ToString(Inv),
                parcelasRestantes,
                inicioIso,
                origemId,
                agora = DateTimeOffset.UtcNow.ToString("O")
            });

            // O que cairá em cada mês: um recebimento previsto por parcela na agenda — assim a projeção já
            // enxerga cada parcela.
            if (valorDaParcela is > 0 && parcelasRestantes is > 0)
            {
                var cat = _conn.ExecuteScalar<long?>(
                    "SELECT id FROM categoria WHERE codigo=@c", new { c = CodigoDaDevolucao });
                var prev = new PrevistoRepository(_conn);
                // Without a start date, the first receipt falls one month after the loan day.
                // Every later date is offset from this first one rather than from the previous
                // date, so month-end clamping does not accumulate: 2024-01-31 gives 2024-02-29,
                // then 2024-03-31.
                var primeiro = inicioIso is not null
                    ? DateTime.ParseExact(inicioIso, "yyyy-MM-dd", Inv)
                    : DateTime.ParseExact(saldoEmIso, "yyyy-MM-dd", Inv).AddMonths(1);
                var restante = saldoInicial;
                for (var i = 0; i < parcelasRestantes.Value && restante > 0; i++)
                {
                    // The last installment takes whatever is left, so the schedule always adds up
                    // to the balance: 1000 at 300 in 3 installments gives 300, 300 and 400. The
                    // loop also stops once the balance is used up, so 1000 at 500 in 4
                    // installments yields only two expected receipts.
                    var valor = i == parcelasRestantes.Value - 1 ? restante : Math.Min(valorDaParcela.Value, restante);
                    restante -= valor;
                    // The group "empc-{id}" is what ties these expected receipts to the loan.
                    // Recebimentos, Corrigir, Excluir and DaLinha all find them through it.
                    prev.Inserir(Previsto.Novo("receber", contaRecebedoraId,
                        primeiro.AddMonths(i).ToString("yyyy-MM-dd", Inv), valor,
                        $"{descricao} — recebimento {i + 1}/{parcelasRestantes.Value}", cat, $"empc-{id}"));
                }
            }

            // A taxa e o lançamento da retirada, quando vieram, ficam anotados no próprio registro.
            if (saidaLancamentoId is not null || taxaMensal is not null)
            {
                // This second statement runs only when either value was supplied; otherwise both
                // columns keep their defaults.
                _conn.Execute("UPDATE emprestimo_concedido SET saida_lancamento_id=@saidaLancamentoId, " +
                              "taxa_mensal=@taxaMensal WHERE id=@id",
                    new { saidaLancamentoId, taxaMensal, id });
            }

            // The row was inserted with ativo=1, so Single finds it, and the returned object is
            // parsed the same way as every other read.
            return Ativos().Single(e => e.Id == id);
        });
    }

    /// <summary>
    /// Corrige o quem/quanto/quando. Refusal: mudar o dia do empréstimo quando já há recebimento registrado.
    /// </summary>
    public void Corrigir(long id, string devedor, decimal valor, string diaIso)
    {
        var antes = Ativos().FirstOrDefault(x => x.Id == id) ??
                    throw new InvalidOperationException("Este empréstimo não está mais entre os ativos. " +
                        "Nada foi gravado.");
        if (string.IsNullOrWhiteSpace(devedor))
            throw new InvalidOperationException("Diga a quem você emprestou. Nada foi gravado.");
        if (valor <= 0) throw new InvalidOperationException("O valor emprestado precisa ser maior que zero. Nada foi gravado.");
        if (!DataCalendario.EhValida(diaIso))
            throw new InvalidOperationException("Informe o dia do empréstimo (dd/mm/aaaa). Nada foi gravado.");
        // Receipts count only after the loan day, so moving that day once receipts exist would
        // change which of them reduce the balance.
        if (diaIso != antes.SaldoEm && Recebimentos(id).Count > 0)
            throw new InvalidOperationException("Este empréstimo já tem recebimento: o dia do empréstimo fica como está. " +
                                                "Nada foi gravado.");

        var nomeVelho = antes.Devedor;
        var nomeNovo = devedor.Trim();
        // A descrição traz o nome do devedor: a troca vale também nela e nos recebimentos ainda previstos na
        // agenda; os já baixados ficam como estão.
        Atomico.Executar(_conn, "emprestimo_concedido_corrigir", () =>
        {
            // REPLACE changes every occurrence of the old name inside the description text, not
            // only a whole word.
            _conn.Execute("""
                UPDATE emprestimo_concedido
                SET devedor=@nomeNovo, descricao=REPLACE(descricao, @nomeVelho, @nomeNovo),
                    saldo_inicial=@v, saldo_em=@diaIso
                WHERE id=@id
                """, new { nomeNovo, nomeVelho, v = valor.ToString(Inv), diaIso, id });
            // Settled expected receipts keep their description; only the open ones are renamed.
            _conn.Execute("UPDATE previsto SET descricao=REPLACE(descricao, @nomeVelho, @nomeNovo) " +
                          "WHERE grupo=@g AND baixado_lancamento_id IS NULL",
                new { nomeVelho, nomeNovo, g = $"empc-{id}" });
        });
    }

    /// <summary>
    /// Excluir remove o registro. Refusal: recebimento ligado — primeiro tira a ligação (ou exclua o
    /// recebimento pela Agenda); ou empréstimo nascido de uma saída no Extrato.
    /// </summary>
    public string Excluir(long id)
    {
        var e = Ativos().FirstOrDefault(x => x.Id == id)
                ?? throw new InvalidOperationException("Este empréstimo não está mais entre os ativos. Nada foi excluído.");
        // Both refusals run before anything is written, in this order: linked receipts first, then
        // origin in an outgoing entry.
        var recebidos = Recebimentos(id).Count;
        if (recebidos > 0)
            throw new InvalidOperationException(
                $"O empréstimo a {e.Devedor} já tem {(recebidos == 1 ? "1 recebimento" : $"{recebidos} recebimentos")}: " +
                "desfaça a ligação (ou a baixa na Agenda) antes de excluir. Nada foi excluído.");

        // Nasceu de um lançamento no Extrato: o registro fica preso à linha dessa saída. Apagar só ele deixaria o
        // Extrato com a saída ligada a nada. A exclusão acontece por lá.
        var nasceuDeUmaSaida = _conn.ExecuteScalar<long?>(
            "SELECT saida_lancamento_id FROM emprestimo_concedido WHERE id=@id", new { id }) is not null;
        if (nasceuDeUmaSaida)
            throw new InvalidOperationException(
                $"O empréstimo a {e.Devedor} nasceu de uma saída no Extrato: exclua ou corrija pela linha dessa " +
                "saída. Nada foi excluído.");

        // By this point no settled receipt of this group can exist, since any would have appeared
        // in Recebimentos and refused the deletion. This delete therefore clears the whole group.
        Atomico.Executar(_conn, "emprestimo_concedido_excluir", () =>
        {
            // Os recebimentos ainda previstos na agenda vão junto.
            _conn.Execute("DELETE FROM previsto WHERE grupo=@g AND baixado_lancamento_id IS NULL",
                new { g = $"empc-{id}" });
            _conn.Execute("DELETE FROM emprestimo_concedido WHERE id=@id", new { id });
        });
        return e.Devedor;
    }

    /// <summary>
    /// Liga um lançamento já existente ao empréstimo. Refusals: o lançamento não existe; é uma saída
    /// (valor zero ou negativo); ou já está ligado a este empréstimo (ou à mão, ou pela baixa da agenda).
    /// </summary>
    public void LigarRecebimento(long emprestimoId, long lancamentoId)
    {
        // Amounts are stored as text and parsed with the invariant culture. A missing row gives a
        // null scalar, which becomes the "no longer exists" error.
        var valor = decimal.Parse(
            _conn.ExecuteScalar<string>(
                "SELECT valor FROM lancamento WHERE id=@lancamentoId", new { lancamentoId })
            ?? throw new InvalidOperationException("O lançamento não existe mais."), Inv);
        if (valor <= 0)
            throw new InvalidOperationException(
                "Só uma entrada de dinheiro é recebimento do empréstimo: este lançamento é uma saída.");
        // The duplicate check covers only this loan.
        if (Recebimentos(emprestimoId).Any(r => r.LancamentoId == lancamentoId))
            throw new InvalidOperationException("Este lançamento já está ligado a este empréstimo.");

        _conn.Execute("""
            INSERT INTO emprestimo_concedido_recebimento(emprestimo_id, lancamento_id, criado_em)
            VALUES(@emprestimoId, @lancamentoId, @agora)
            """, new { emprestimoId, lancamentoId, agora = DateTimeOffset.UtcNow.ToString("O") });
    }

    /// <summary>Os recebimentos do empréstimo, em ordem de dia: a baixa da agenda e os ligados à mão.</summary>
    public IReadOnlyList<(long LancamentoId, string Data, decimal Valor)> Recebimentos(long emprestimoId)
    {
        try
        {
            // UNION drops duplicates, so a line that was both settled from the agenda and linked
            // by hand counts once. Amounts come back unsigned, whatever sign is stored.
            return _conn.Query<(long Id, string Data, string Valor)>("""
                SELECT l.id AS Id, l.data AS Data, l.valor AS Valor
                FROM lancamento l
                WHERE l.id IN (SELECT baixado_lancamento_id FROM previsto
                                WHERE grupo=@g AND baixado_lancamento_id IS NOT NULL
                               UNION
                               SELECT lancamento_id FROM emprestimo_concedido_recebimento
                                WHERE emprestimo_id=@emprestimoId)
                ORDER BY l.data, l.id
                """, new { g = $"empc-{emprestimoId}", emprestimoId })
                .Select(x => (x.Id, x.Data, Math.Abs(decimal.Parse(x.Valor, Inv))))
                .ToList();
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <summary>O recebimento como o Extrato mostra a linha (data, conta e o titular dela, descrição) — para a tela listar o que já foi ligado.</summary>
    public IReadOnlyList<RecebimentoDetalhado> RecebimentosDetalhados(long emprestimoId)
    {
        try
        {
            return _conn.Query<EmprestimoConcedidoService.LinhaBruta>("""
                SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, c.nome AS Conta, p.nome AS Titular,
                       l.descricao AS Descricao,
                       CASE WHEN EXISTS (SELECT 1 FROM previsto pr WHERE pr.grupo=@g
                                          AND pr.baixado_lancamento_id = l.id) THEN 1 ELSE 0 END AS PelaAgenda
                FROM lancamento l
                JOIN conta c ON c.id = l.conta_id
                LEFT JOIN pessoa p ON p.id = c.pessoa_id
                WHERE l.id IN (SELECT baixado_lancamento_id FROM previsto
                                WHERE grupo=@g AND baixado_lancamento_id IS NOT NULL
                               UNION
                               SELECT lancamento_id FROM emprestimo_concedido_recebimento
                                WHERE emprestimo_id=@emprestimoId)
                ORDER BY l.data, l.id
                """, new { g = $"empc-{emprestimoId}", emprestimoId })
                .Select(b => new RecebimentoDetalhado(b.Id, b.Data, Math.Abs(decimal.Parse(b.Valor, Inv)),
                    b.Conta, b.Titular, b.Descricao, b.PelaAgenda == 1))
                .ToList();
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    public sealed record RecebimentoDetalhado(
        long LancamentoId, string Data, decimal Valor, string Conta, string? TitularDaConta,
        string Descricao, bool PelaAgenda);

    private sealed class LinhaBruta
    {
        public long Id { get; set; }
        public string Data { get; set; } = "";
        public string Valor { get; set; } = "0";
        public string Conta { get; set; } = "";
        public string? Titular { get; set; }
        public string Descricao { get; set; } = "";
        public long PelaAgenda { get; set; }
    }

    /// <summary>
    /// Se a linha já é recebimento de um empréstimo, e de qual: pela ligação feita à mão ou pela baixa da agenda do mês.
    /// </summary>
    public (long EmprestimoId, bool PelaAgenda)? DaLinha(long lancamentoId)
    {
        try
        {
            var emprestimoId = _conn.ExecuteScalar<long?>("""
                SELECT emprestimo_id FROM emprestimo_concedido_recebimento WHERE lancamento_id=@lancamentoId
                """, new { lancamentoId });
            // A hand-made link takes precedence over an agenda settlement and is reported with
            // PelaAgenda false.
            if (emprestimoId is not null) return (emprestimoId.Value, false);

            var grupo = _conn.ExecuteScalar<string?>("""
                SELECT grupo FROM previsto WHERE baixado_lancamento_id=@lancamentoId AND grupo LIKE 'empc-%'
                ORDER BY id LIMIT 1
                """, new { lancamentoId });
            // Only a digits-only suffix after "empc-" is accepted, since NumberStyles.None allows
            // no sign or spaces. Any other suffix gives null.
            return grupo is not null && long.TryParse(grupo["empc-".Length..], NumberStyles.None, Inv, out var eid)
                ? (eid, true)
                : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>O registro que a linha originou: foi criado junto com a retirada no caixa (guardada em emprestimo_concedido.saida_lancamento_id).</summary>
    public EmprestimoConcedido? DaSaida(long lancamentoId)
    {
        try
        {
            var empresId = _conn.ExecuteScalar<long?>("""
                SELECT id FROM emprestimo_concedido WHERE saida_lancamento_id=@lancamentoId AND ativo=1
                ORDER BY id LIMIT 1
                """, new { lancamentoId });
            // The lookup already filters on ativo=1; the object is then built through Ativos so it
            // parses like every other read.
            return empresId is { } id ? Ativos().FirstOrDefault(e => e.Id == id) : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>Tira a ligação feita à mão; o registro fica onde está. Devolve quantas ligações saíram.</summary>
    public int Desligar(long lancamentoId)
    {
        try
        {
            // This removes only hand-made links. A line settled through the agenda is still
            // reported by DaLinha afterwards.
            return _conn.Execute("DELETE FROM emprestimo_concedido_recebimento WHERE lancamento_id=@lancamentoId",
                new { lancamentoId });
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>
    /// As linhas de entrada que ainda não têm empréstimo nem recebimento ligado. Sempre posteriores ao que foi
    /// emprestado: devolução antes dessa data não existe. Entrada de outra fonte que não o amigo aparece também
    /// — confirmar é escolher.
    /// </summary>
    public IReadOnlyList<CandidatoARecebimento> CandidatosARecebimento(EmprestimoConcedido e,
        bool soDaCategoria, int limite = 200)
    {
        try
        {
            // Only positive entries that are not transfers qualify. They must be dated strictly
            // after the loan day, the same strict boundary RecebidoAte uses, and not already
            // linked to any loan, by hand or by agenda settlement. With the category filter,
            // uncategorised entries drop out because the LEFT JOIN leaves cat.codigo null. Results
            // are newest first, capped at limite.
            return _conn.Query<EmprestimoConcedidoService.CandidatoBruto>("""
                SELECT l.id AS Id, l.data AS Data, l.valor AS Valor, c.nome AS Conta, p.nome AS Titular,
                       l.descricao AS Descricao, cat.codigo AS Codigo
                FROM lancamento l
                JOIN conta c ON c.id = l.conta_id
                LEFT JOIN pessoa p ON p.id = c.pessoa_id
                LEFT JOIN categoria cat ON cat.id = l.categoria_id
                WHERE CAST(l.valor AS REAL) > 0 AND l.transferencia_id IS NULL
                  AND substr(l.data, 1, 10) > @abertura
                  AND l.id NOT IN (SELECT lancamento_id FROM emprestimo_concedido_recebimento)
                  AND l.id NOT IN (SELECT baixado_lancamento_id FROM previsto
                                    WHERE grupo LIKE 'empc-%' AND baixado_lancamento_id IS NOT NULL)
                """ + (soDaCategoria ? " AND cat.codigo = @cod " : " ") + """
                ORDER BY l.data DESC, l.id DESC LIMIT @limite
                """, new { abertura = e.SaldoEm, cod = EmprestimoConcedidoService.CodigoDaDevolucao, limite })
                .Select(b => new CandidatoARecebimento(b.Id, b.Data, decimal.Parse(b.Valor, Inv), b.Conta,
                    b.Titular, b.Descricao, b.Codigo == EmprestimoConcedidoService.CodigoDaDevolucao))
                .ToList();
        }
        catch (SqliteException)
        {
            return [];
        }
    }

    /// <summary>Uma entrada de dinheiro ainda não confirmada como recebimento de empréstimo, para oferecer a ligação.</summary>
    public sealed record CandidatoARecebimento(
        long LancamentoId, string Data, decimal Valor, string Conta, string? TitularDaConta,
        string Descricao, bool NaCategoriaDaDevolucao);

    private sealed class CandidatoBruto
    {
        public long Id { get; set; }
        public string Data { get; set; } = "";
        public string Valor { get; set; } = "0";
        public string Conta { get; set; } = "";
        public string? Titular { get; set; }
        public string Descricao { get; set; } = "";
        public string? Codigo { get; set; }
    }

    /// <summary>
    /// O que ainda falta deste empréstimo no corte: o anotado na data-base menos o que já entrou a título de
    /// devolução. O saldo da data-base não é baixado por lançamento algum — é uma posição que alguém asseverou
    /// em algum dia, e a partir do dia seguinte vale o valor menos o que cai. Corte antes da data-base: vale o
    /// saldo anterior anotado (`null` quando não há).
    /// </summary>
    public decimal? SaldoEm(EmprestimoConcedido e, string corteIso)
    {
        // Before the base day the only known figure is the earlier noted balance, which may be
        // null. From the base day on, the result is the base balance minus receipts, floored at
        // zero. For example, 1000 with 600 and 500 received gives 0, not -100.
        if (string.CompareOrdinal(corteIso, e.SaldoEm) < 0)
            return e.SaldoAnterior;
        var recebido = RecebidoAte(e, corteIso);
        return Math.Max(0m, e.SaldoInicial - recebido);
    }

    /// <summary>
    /// Os empréstimos com valor a receber em <paramref name="corteIso"/>: o anotado na data-base menos os
    /// recebimentos ligados, do dia seguinte até o corte. Empréstimo sem saldo fica de fora.
    /// </summary>
    public IReadOnlyList<(EmprestimoConcedido Emprestimo, decimal SaldoAReceber, bool ParaPatrimonio)> ComSaldoEm(string corteIso)
    {
        // Os empréstimos que entram no patrimônio como aplicação.
        var naApl = new AplicacaoExteriorRepository(_conn).AtivosDoPatrimonio().Values
            .Where(v => v.AtivoTipo == "emprestimo_concedido").Select(v => v.AtivoId).ToHashSet();
        var linhas = new List<(EmprestimoConcedido, decimal, bool)>();
        foreach (var e in Ativos())
        {
            // Loans with a zero balance are skipped, as are those with no known balance before
            // their base day.
            if (SaldoEm(e, corteIso) is not { } saldo || saldo == 0) continue;
            // ParaPatrimonio is true when the asset list holds an entry in mode
            // "emprestimo_concedido" with this loan's id.
            linhas.Add((e, saldo, naApl.Contains(e.Id)));
        }

        return linhas;
    }

    /// <summary>
    /// Receipts count strictly after the base day and up to the cut-off day inclusive, because the
    /// balance noted on the base day already reflects anything received that day. Dates compare as
    /// ISO text, so ordinal order is calendar order.
    /// </summary>
    public decimal RecebidoAte(EmprestimoConcedido e, string corteIso) => Recebimentos(e.Id)
        .Where(r => string.CompareOrdinal(r.Data, e.SaldoEm) > 0 && string.CompareOrdinal(r.Data, corteIso) <= 0)
        .Sum(r => r.Valor);

    /// <summary>
    /// Empty input gives (0, 0).
    /// </summary>
    public static (decimal Concedido, decimal Ainda) Totais(IEnumerable<(decimal Concedido, decimal Ainda)> linhas)
        => (linhas.Sum(l => l.Concedido), linhas.Sum(l => l.Ainda));
}
