using System.Data;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Como o lançamento se mostra ao mundo — com os nomes que a tela e a aplicação usam
/// (Data, Descricao e os demais). Lá no banco as colunas têm outros nomes; é aqui, na
/// borda, que se faz a ponte: sem isso o lançamento chega com os campos vazios.
/// </summary>
public sealed class LancamentoRepository : RepositorioBase
{
    /// <summary>
    /// Every alias must match a Lancamento property name, or Dapper leaves that property at its
    /// default. A new column needs an alias here and a parameter in Inserir.
    /// </summary>
    internal const string Cols =
        "id AS Id, conta_id AS ContaId, data AS Data, valor AS Valor, categoria_id AS CategoriaId," +
        " descricao AS Descricao, transferencia_id AS TransferenciaId, origem_id AS OrigemId," +
        " criado_em AS CriadoEm, id_externo AS IdExterno, observacao AS Observacao, conciliado AS Conciliado," +
        " anexo_id AS AnexoId, bem_id AS BemId, parcela_id AS ParcelaId, beneficiario_id AS BeneficiarioId," +
        " compra_parcelada_id AS CompraParceladaId, ir_retido AS IrRetido, inss_retido AS InssRetido," +
        " fonte_pagadora AS FontePagadora, para_quem_id AS ParaQuemId," +
        " data_fatura AS DataFatura";

    public LancamentoRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public Lancamento Inserir(Lancamento l, SqliteTransaction? tx = null) => Timing.Run("Lancamento.Inserir", () =>
    {
        // The timestamp is taken once, so the stored criado_em and the returned CriadoEm are
        // identical.
        var agora = Agora();
        // last_insert_rowid() runs in the same command on the same connection, so it returns this
        // row's id.
        var id = Conn.ExecuteScalar<long>("""
            INSERT INTO lancamento(conta_id,data,valor,categoria_id,descricao,transferencia_id,origem_id,criado_em,id_externo,observacao,conciliado,anexo_id,bem_id,parcela_id,beneficiario_id,compra_parcelada_id,ir_retido,inss_retido,fonte_pagadora,para_quem_id,data_fatura)
            VALUES(@ContaId,@Data,@Valor,@CategoriaId,@Descricao,NULL,@OrigemId,@Agora,@IdExterno,@Observacao,@Conciliado,@AnexoId,@BemId,@ParcelaId,@BeneficiarioId,@CompraParceladaId,@IrRetido,@InssRetido,@FontePagadora,@ParaQuemId,@DataFatura);
            SELECT last_insert_rowid();
            """, new
        {
            l.ContaId, l.Data, l.Valor, l.CategoriaId, l.Descricao, l.OrigemId,
            Agora = agora, l.IdExterno, l.Observacao, l.Conciliado, l.AnexoId, l.BemId, l.ParcelaId,
            l.BeneficiarioId, l.CompraParceladaId, l.IrRetido, l.InssRetido, l.FontePagadora, l.ParaQuemId,
            l.DataFatura
        }, tx);
        // TransferenciaId is returned as null because the INSERT always writes NULL there,
        // whatever the caller set. CriadoEm is the same value that was stored.
        return l with { Id = id, TransferenciaId = null, CriadoEm = agora };
    });

    // Conciliado é um sinal aparte do lançamento: marca que ele bateu com o extrato (ou
    // foi desmarcado, se veio errado). Não mexe em valor, categoria nem no que o eleva.
    // Para todo o resto que é mutável sobra a edição pela janela — aqui só esse interruptor.
    public void DefinirConciliado(long id, bool conciliado) => Timing.Run("Lancamento.DefinirConciliado", () =>
        Conn.Execute("UPDATE lancamento SET conciliado=@c WHERE id=@id", new { c = conciliado ? 1 : 0, id }));

    // Só a observação — nada do lançamento muda (valor, categoria, pagador seguem como estão).
    // O chamador passa o texto já arrumado (ou null).
    public void DefinirObservacao(long id, string? observacao) => Timing.Run("Lancamento.DefinirObservacao", () =>
        Conn.Execute("UPDATE lancamento SET observacao=@observacao WHERE id=@id", new { observacao, id }));

    // Só o campo "para quem foi" — vínculo com uma pessoa ou empresa cadastrada. Aparece na
    // prestação de contas do cartão; nada do lançamento muda (valor, categoria, pagador).
    public void DefinirParaQuem(long id, long? pessoaId) => Timing.Run("Lancamento.DefinirParaQuem", () =>
        Conn.Execute("UPDATE lancamento SET para_quem_id=@pessoaId WHERE id=@id", new { pessoaId, id }));

    // Muda a conta de um lançamento (default "principal" → a conta certa). Só o lançamento simples:
    // não toca transferência, parcela de financiamento nem parcela de compra no cartão.
    public int MoverConta(long id, long contaId) => Timing.Run("Lancamento.MoverConta", () =>
        Conn.Execute("UPDATE lancamento SET conta_id=@contaId WHERE id=@id AND transferencia_id IS NULL AND parcela_id IS NULL AND compra_parcelada_id IS NULL",
            new { id, contaId }));

    // Só o campo "bem" — vincula uma compra a um bem (ex.: "IMPOSTO DE RENDA DO BARCO") ou tira
    // o vínculo (null). Vale para qualquer lançamento, mesmo o já conciliado. Nada do resto muda.
    public void DefinirBem(long id, long? bemId) => Timing.Run("Lancamento.DefinirBem", () =>
        Conn.Execute("UPDATE lancamento SET bem_id=@bemId WHERE id=@id", new { bemId, id }));

    // Os cupons que já entraram — a coluna id_externo e, também, os que se deram por
    // iguais (na tabela lancamento_id_externo_apelido). A importação consulta isto pra
    // não duplicar nem o que repetiu dentro da mesma planilha nem os que o usuário já
    // havia confirmado como seus. Um conjunto só, uma consulta — sem ida até o banco a
    // cada linha.
    public HashSet<string> IdsExternosExistentes() => Timing.Run("Lancamento.IdsExternosExistentes", () =>
        Conn.Query<string>("""
            SELECT id_externo FROM lancamento WHERE id_externo IS NOT NULL
            UNION
            SELECT id_externo FROM lancamento_id_externo_apelido
            """).ToHashSet());

    /// <summary>
    /// Returns null when no entry has this id.
    /// </summary>
    public Lancamento? Obter(long id) => Timing.Run("Lancamento.Obter", () =>
        Conn.QuerySingleOrDefault<Lancamento>($"SELECT {Cols} FROM lancamento WHERE id=@id", new { id }));

    // A menor data real já registrada numa conta — entre as que for. Usada para
    // sugerir o "saldo inicial em": uma data bem antiga (10/10/1949, 01/01/1900
    // etc.) simplesmente não serve e, se vem antes de tudo, empurra o saldo de
    // partida pra antes da própria data de abertura da conta.
    public string? PrimeiraData(long contaId) => Timing.Run("Lancamento.PrimeiraData", () =>
        Conn.Query<string>("SELECT data FROM lancamento WHERE conta_id=@contaId ORDER BY data LIMIT 32", new { contaId })
            .FirstOrDefault(DataCalendario.EhValida));

    /// <summary>
    /// Both ends are inclusive and are compared as text, so `de` and `ate` must be ISO dates.
    /// Ordering by id breaks ties between entries on the same day.
    /// </summary>
    public IReadOnlyList<Lancamento> PorContaEPeriodo(long contaId, string de, string ate) => Timing.Run("Lancamento.PorContaEPeriodo", () =>
        Conn.Query<Lancamento>($"SELECT {Cols} FROM lancamento WHERE conta_id=@contaId AND data>=@de AND data<=@ate ORDER BY data, id", new { contaId, de, ate }).AsList());

    // As parcelas de compra ainda não chegadas (data depois de `depoisDeIso`) — as que
    // ainda vão "descer" na fatura, e que entram na previsão e no fluxo. Globais: uma
    // compra tem UM conjunto de parcelas (parcela_n 1..total), cada uma em UM mês; reparti-las
    // por cartão dava o que cada um pagava do SEU caixa — não da fatura — e quem usava os
    // dois ia ver a casa pagar o MESMO mês (e os dois vencimentos) duas vezes, e a previsão
    // contar dois débitos do mês. Quem pede o de UM cartão passa `contaId` (a sugestão do
    // remanejamento entre casa e cartão, que é por cartão). Vazio até existir compra parcelada.
    public IReadOnlyList<Lancamento> ParcelasFuturas(string depoisDeIso, long? contaId = null) => Timing.Run("Lancamento.ParcelasFuturas", () =>
        Conn.Query<Lancamento>($"SELECT {Cols} FROM lancamento WHERE compra_parcelada_id IS NOT NULL AND data > @depois" +
                (contaId is null ? "" : " AND conta_id=@contaId") +
                " ORDER BY data, id",
            new { depois = depoisDeIso, contaId }).AsList());

    // As parcelas da casa que AINDA não têm boleto: lançamentos da conta com
    // compra_parcelada_id, sem id_externo e sem descer. (Recebimento fica de fora — vem pelos
    // extratos, cai perto do prazo e não é cobrança.) Mostradas na conciliação como "a vencer"
    // com "a lançar" separado "a vencer" — pra pré-conciliação, NÃO contam na previsão de caixa.
    public IReadOnlyList<Lancamento> ParcelasDaCasaSemVinculo(long contaId) => Timing.Run("Lancamento.ParcelasDaCasaSemVinculo", () =>
        Conn.Query<Lancamento>($"""
            SELECT {Cols} FROM lancamento
            WHERE conta_id=@contaId AND compra_parcelada_id IS NOT NULL AND id_externo IS NULL
            ORDER BY data, id
            """, new { contaId }).AsList());

    // Pré-conciliar: amarra uma parcela a um boleto (id_externo) e marca conciliada, sem virar
    // transferência. Só age sobre quem ainda não tem vínculo nem recebeu um.
    public bool VincularAoExtrato(long id, string idExterno) => Timing.Run("Lancamento.VincularAoExtrato", () =>
        Conn.Execute("UPDATE lancamento SET id_externo=@idExterno, conciliado=1 WHERE id=@id AND id_externo IS NULL AND compra_parcelada_id IS NOT NULL",
            new { id, idExterno }) == 1);

    // Agrega por mês as parcelas futuras (mesmo filtro de `ParcelasFuturas`) — quanto e quantas por
    // mês; vira os pontos da linha "Fatura no vencimento"
    // da previsão. Ordenado pelo mês; o mês é a data (a fatura do cartão vence num dia do calendário).
    public IReadOnlyList<(string MesIso, decimal Valor, int Qtd)> ProximasFaturas(string depoisDeIso, long contaId)
    {
        return Timing.Run("Lancamento.ProximasFaturas", () =>
        {
            var lista = new List<(string, decimal, int)>();
            // The first 7 characters of an ISO date give the month key, so "aaaa-mm-dd" becomes
            // "aaaa-mm". Ordinal order of those keys is chronological order. A Data shorter than 7
            // characters throws here.
            var porMes = ParcelasFuturas(depoisDeIso, contaId).GroupBy(l => l.Data[..7]).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var grupo in porMes)
            {
                decimal soma = 0; int qtd = 0;
                // The absolute value makes each month's total positive whatever the sign is.
                // Values of -100 and -50 in one month give (150, 2).
                foreach (var l in grupo) { soma += Math.Abs(l.Valor); qtd++; }
                lista.Add((grupo.Key, soma, qtd));
            }
            return (IReadOnlyList<(string, decimal, int)>)lista;
        });
    }

    // Soma de todas as parcelas de compra ainda não chegadas — o montante do cartão
    // de crédito (fatura futura, provisionada).
    public decimal SomaDasParcelasFuturas(string depoisDeIso) => Timing.Run("Lancamento.SomaParcelasFuturas", () =>
    {
        decimal t = 0;
        // Unlike ProximasFaturas, the sign is kept and every card is included, because no contaId
        // is passed. With no future instalments the result is 0.
        foreach (var l in ParcelasFuturas(depoisDeIso)) t += l.Valor;
        return t;
    });

    // Saldo da CONTA (cartão): soma dos lançamentos já conciliados até `ateIso` — o que
    // foi pago da fatura (negativo). Algarismo × data na mesma passada SQL; ranges guardas
    // de 1900/2100 (igual `Saldo()`) — data arruinada fora da janela de exibição não entra.
    public decimal SaldoConciliado(long contaId, string ateIso) => Timing.Run("Lancamento.SaldoConciliado", () =>
    {
        IEnumerable<(string Data, decimal Valor)> linhas = Conn.Query<(string Data, decimal Valor)>(
            "SELECT data, valor FROM lancamento WHERE conta_id=@contaId AND conciliado=1 AND data <= @ateIso",
            new { contaId, ateIso });
        decimal t = 0;
        foreach (var (data, valor) in linhas)
        {
            // Validity is checked in C#, not in SQL. The `data <= @ateIso` filter is a text
            // comparison, so it only holds for ISO dates.
            if (!DataCalendario.EhValida(data)) continue;
            t += valor;
        }
        return t;
    });

    // Saldo de uma conta — soma dos lançamentos com data ≤ `ate` (ou todos, se `ate` é nulo).
    // O saldo simples (lançamento.valor) é a soma dessa coluna — não importa em que
    // conta grava, cada lançamento de verdade cai na SUA, então a conta principal
    // (sem nada antes vinculado) já devolve o saldo inteiro.
    public decimal Saldo(long contaId, string? ate = null) => Timing.Run("Lancamento.Saldo", () =>
    {
        var linhas = Conn.Query<(string Data, decimal Valor)>(
            "SELECT data, valor FROM lancamento WHERE conta_id=@contaId" + (ate is null ? "" : " AND data <= @ate"),
            new { contaId, ate });
        // Uma data arruinada (10/10/1949, 2958-03-23…) traz centenas de saldo intradiário no
        // rastro, e se somasse inflaria o "hoje" e tudo o que deriva dele.
        decimal t = 0;
        foreach (var (data, valor) in linhas)
        {
            // Same rule as SaldoConciliado: an invalid date is skipped, while a later valid date
            // on the same account still counts.
            if (!DataCalendario.EhValida(data)) continue;
            t += valor;
        }
        return t;
    });

    // O saldo real de hoje de uma conta — inclusive o realizado de antes, que
    // não tem lançamento (vem do campo da instituição). Com instituição vinculada,
    // passa a valer o saldo do extrato salvo (sem rede) — mesmo critério.
    public decimal SaldoDeHoje(long contaId, string hojeIso) =>
        Saldo(contaId, hojeIso) + RealizadoDaInstituicao.SomaDaConta(Conn, contaId, hojeIso);

    public void Atualizar(Lancamento l) => Timing.Run("Lancamento.Atualizar", () =>
    {
        // The date is checked first, so a bad date throws before anything is read or written.
        if (!DataCalendario.EhValida(l.Data))
            throw new ArgumentException(
                $"A data «{l.Data}» não é um dia do calendário (aaaa-mm-dd, entre 1900 e 2100) — o lançamento ficou como estava.", nameof(l));

        // Com partes (lancamento_parte) o valor do lançamento é a SOMA das partes — mudar o
        // total aqui deixaria lançamento ≠ soma das partes e o valor desapareceria dos relatórios.
        var somaPartes = Conn.Query<decimal>("SELECT valor FROM lancamento_parte WHERE lancamento_id=@Id", new { l.Id }).ToList();
        if (somaPartes.Count > 0)
        {
            // Exact decimal equality with no rounding. Parts of 30.00 and 20.50 accept only a
            // value of 50.50, and 50.49 is refused.
            if (somaPartes.Sum() != l.Valor)
                throw new ArgumentException("Este lançamento está dividido em partes, e a soma delas é o valor dele: " +
                    "para mudar o valor, ajuste as partes (ou desfaça a divisão) — o lançamento ficou como estava.", nameof(l));
            // Any non-null withholding, or a payer with visible text, is refused once parts exist.
            // Passing null keeps the entry valid.
            if (l.IrRetido is not null || l.InssRetido is not null || !string.IsNullOrWhiteSpace(l.FontePagadora))
                throw new ArgumentException("Este lançamento está dividido em partes: os dados de contracheque (IR retido, INSS, fonte pagadora) valem para o recebimento inteiro e seriam contados em cada parte. " +
                    "Desfaça a divisão antes de informá-los — o lançamento ficou como estava.", nameof(l));
        }

        // A transfer entry matches no row here, so it stays as it was and no error is raised. When
        // the entry has parts, the stored category is kept and the one passed in is ignored. The
        // check runs in SQL, on the same row being updated.
        Conn.Execute(
            """
            UPDATE lancamento SET data=@Data, valor=@Valor,
                categoria_id = CASE WHEN EXISTS(SELECT 1 FROM lancamento_parte p WHERE p.lancamento_id=@Id) THEN categoria_id ELSE @CategoriaId END,
                descricao=@Descricao, ir_retido=@IrRetido, inss_retido=@InssRetido, fonte_pagadora=@FontePagadora
            WHERE id=@Id AND transferencia_id IS NULL
            """, new { l.Data, l.Valor, l.CategoriaId, l.Descricao, l.IrRetido, l.InssRetido, l.FontePagadora, l.Id });
    });

    public void Excluir(long id)
    {
        Timing.Run("Lancamento.Excluir", () =>
        {
            try
            {
                // The attachment id has to be read before the row is deleted, because afterwards
                // there is no row left to read it from. It uses the same filter as the DELETE, so
                // a transfer or financing-instalment row never loses its attachment.
                var anexo = Conn.ExecuteScalar<long?>("SELECT anexo_id FROM lancamento WHERE id=@id AND transferencia_id IS NULL AND parcela_id IS NULL", new { id });
                // The attachment is removed only if the entry itself was deleted. A foreign-key
                // failure in either statement becomes FkRestrictException.
                if (Conn.Execute("DELETE FROM lancamento WHERE id=@id AND transferencia_id IS NULL AND parcela_id IS NULL", new { id }) > 0 && anexo.HasValue)
                    Conn.Execute("DELETE FROM anexo WHERE id=@a", new { a = anexo.Value });
            }
            catch (SqliteException ex) when (IsFkViolation(ex)) { throw new FkRestrictException("lançamento"); }
        });
    }
}
