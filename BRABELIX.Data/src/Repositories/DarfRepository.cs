#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BRABELIX.Data.Services;

namespace BRABELIX.Data.Repositories;

/// <summary>O que se recolher do código/pessoa: o <b>calculado</b> desta DARF + o <b>acumulado</b> do que não chegou ao piso e foi <i>adiante</i> (serviço).</summary>
public sealed record Darf(long Id, string Codigo, string Competencia, decimal Valor, string Vencimento,
    string Status, string CriadoEm, decimal? ValorPago = null, long? PessoaId = null,
    string? Tributo = null, long? BemId = null,
    string? DataPagamento = null, decimal? MultaPaga = null, decimal? JurosPagos = null,
    long? LancamentoId = null,
    // RN03/RN04: para onde foi carregado o que não chegou ao piso de recolhimento.
    decimal? Acumulado = null, long? SomadoEm = null,
    // Ajuste de lançamento: o valor que realmente vai pagar, e quando foi ajustado.
    decimal? ValorAjustado = null, string? AjustadoEm = null)
{
    /// <summary>O valor desta DARF: o ajustado, se houver; senão, o calculado.</summary>
    public decimal ValorEfetivo => ValorAjustado ?? Valor;

    /// <summary>O recolhimento <b>previsto</b> (RN03): o valor efetivo desta DARF <b>mais o acumulado que veio somar aqui</b>.</summary>
    public decimal TotalARecolher => ValorEfetivo + Acumulado.GetValueOrDefault();

    /// <summary>Total pago (RN09): princ. + multa + juros da quitação registrada.</summary>
    public decimal? TotalPago => ValorPago is { } v ? v + MultaPaga.GetValueOrDefault() + JurosPagos.GetValueOrDefault() : null;
}

/// <summary>DAR/DARF de recolhimento, gerado pelo motor de IR (carnê-leão, ganho de capital, IOF, responsável, Regime de Caixa).</summary>
public sealed class DarfRepository : RepositorioBase
{
    /// <summary>
    /// The aliases must match Darf's member names so that Dapper can map each column into the
    /// record.
    /// </summary>
    const string Cols = "id AS Id, codigo AS Codigo, competencia AS Competencia, valor AS Valor, vencimento AS Vencimento, status AS Status, criado_em AS CriadoEm, valor_pago AS ValorPago, pessoa_id AS PessoaId, tributo AS Tributo, bem_id AS BemId, data_pagamento AS DataPagamento, multa_paga AS MultaPaga, juros_pagos AS JurosPagos, lancamento_id AS LancamentoId, acumulado AS Acumulado, somado_em AS SomadoEm, valor_ajustado AS ValorAjustado, ajustado_em AS AjustadoEm";

    public DarfRepository(Microsoft.Data.Sqlite.SqliteConnection conn, Infra.TimedExecutor? timing = null)
        : base(conn, timing) { }

    /// <summary>
    /// Grava o DARF e já soma no acumulado de quem tem o mesmo código — num só passo, para o «a recolher, somado» da
    /// tela pagar já mostrar o que se deve de uma vez.
    /// </summary>
    public Darf Inserir(Darf d) => Timing.Run("Darf.Inserir", () => { return Infra.Atomico.Executar(Conn, "darf_inserir", () =>
    {
        var agora = Agora();
        // The status inserted here is the caller's. The recalculation below may overwrite it for
        // this guia, as it does for every open guia of the same code and person.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO darf(codigo,competencia,valor,vencimento,status,criado_em,pessoa_id,tributo,bem_id) VALUES(@Codigo,@Competencia,@Valor,@Vencimento,@Status,@Agora,@PessoaId,@Tributo,@BemId); SELECT last_insert_rowid();",
            new { d.Codigo, d.Competencia, d.Valor, d.Vencimento, d.Status, Agora = agora, d.PessoaId, d.Tributo, d.BemId });
        Reacumular(d.Codigo, d.PessoaId);
        // The read-back returns the status and acumulado set by the recalculation. The fallback
        // copy has neither.
        return Obter(id) ?? d with { Id = id, CriadoEm = agora };
    }); });

    /// <summary>
    /// Ajuste de lançamento: <b>o que realmente vai pagar</b>, com a data do ajuste; <c>null</c> volta ao calculado.
    /// O acumulado recalcula-se, não se ajusta à mão. Nunca um DARF já pago
    /// (pago é fato — o motor depende do valor do que foi recolhido).
    /// </summary>
    public void AjustarValor(long id, decimal? valorAjustado) => Timing.Run("Darf.AtualizarAjuste", () =>
    {
        Infra.Atomico.Executar(Conn, "darf_ajustar", () =>
        {
            // This matches only a value of zero or less. Null passes through and clears the
            // adjustment.
            if (valorAjustado is <= 0)
                throw new ArgumentException("O valor ajustado tem de ser maior que zero — para voltar ao calculado, use «Voltar ao calculado».");
            // Storing the amount as an invariant-culture string keeps the dot separator whatever
            // the locale, so 12,50 under pt-BR is written as "12.50". Clearing the adjustment also
            // clears ajustado_em.
            var linhas = Conn.Execute(
                "UPDATE darf SET valor_ajustado=@v, ajustado_em=@agora WHERE id=@id AND status NOT IN ('pago','pago_parcial')",
                new { v = valorAjustado?.ToString(System.Globalization.CultureInfo.InvariantCulture), agora = valorAjustado is null ? null : Agora(), id });
            // Zero rows means either the guia is paid or the id does not exist. The two cases are
            // not told apart.
            if (linhas == 0)
                throw new InvalidOperationException("Este DARF já foi pago (ou não existe mais) — pago é fato, o valor dele ⛔ se ajusta.");
            // The effective value changed, so what this guia carries forward has to be recomputed.
            if (Obter(id) is { } d) Reacumular(d.Codigo, d.PessoaId);
        });
    });

    public Darf? Obter(long id) => Timing.Run("Darf.Obter", () =>
        Conn.QuerySingleOrDefault<Darf?>($"SELECT {Cols} FROM darf WHERE id=@id", new { id }));

    /// <summary>
    /// Recalcula o acumulado de um código/pessoa: o que cada DARF aberto carrega, o que ele manda <i>adiante</i> a cada um —
    /// pela mesma regra da sandbox (<see cref="AcumuloDoPisoDoDarf"/>). Roda a cada gravação de DARF do mesmo código/pessoa.
    /// </summary>
    public void Reacumular(string codigo, long? pessoaId) => Timing.Run("Darf.Reacumular", () =>
    {
        Infra.Atomico.Executar(Conn, "darf_reacumular", () =>
        {
            // COALESCE puts guias with no person together with each other, since NULL = NULL never
            // matches in SQL. A person id of 0 falls into that same group.
            var darfs = Conn.Query<Darf>($"SELECT {Cols} FROM darf WHERE codigo=@codigo AND COALESCE(pessoa_id,0)=COALESCE(@pessoaId,0)",
                new { codigo, pessoaId }).AsList();
            // The effective value is passed, so a manual adjustment changes what is carried
            // forward. Paid guias go in flagged as paid rather than being left out.
            foreach (var s in AcumuloDoPisoDoDarf.Calcular(darfs.Select(d => new AcumuloDoPisoDoDarf.Linha(
                d.Id, d.Codigo, d.PessoaId, d.Competencia, d.ValorEfetivo,
                d.Status is "pago" or "pago_parcial", d.SomadoEm)))) // o a recolher de verdade (RN04)
            {
                // The status guard discards whatever was computed for paid guias, so their status,
                // acumulado and somado_em stay as they were.
                Conn.Execute("UPDATE darf SET status=@Status, acumulado=@acumulado, somado_em=@SomadoEm WHERE id=@Id AND status NOT IN ('pago','pago_parcial')",
                    new { s.Status, acumulado = s.Acumulado?.ToString(System.Globalization.CultureInfo.InvariantCulture), s.SomadoEm, s.Id });
                // ... e os <b>pedaços</b> do DARF que estão lá para ser quitados avulsos batem com ele (F2):
                // a data da emissão e o status o calendário, o recalculado — quem manda é sempre o DARF.
                PagamentoDeDarfService.SincronizarPrevisto(Conn, s.Id);
            }
        });
    });

    public IReadOnlyList<Darf> Listar() => Timing.Run("Darf.Listar", () =>
        Conn.Query<Darf>($"SELECT {Cols} FROM darf ORDER BY competencia, id").AsList());

    /// <summary>Piso de recolhimento por DARF, <b>1ª lei, de cima a baixo</b> (RN02 — o valor do §126): só «gera recolhimento
    /// se igual ou superior a R$ 10,00». Abaixo disso o DARF <b>não é obrigatório</b> — o valor <i>é</i> imposto (não se zera
    /// portaria nenhuma) e <b>é acumulado com o do DARF do mesmo código do mês subsequente</b> (§126 § 1º/§ 2º).
    /// Fica num ponto só: nada mais calcula o piso por fora.</summary>
    public const decimal PisoRecolhimento = 10m;

    /// <summary>
    /// The floor itself counts as enough: 9.99 gives abaixo_minimo and 10.00 gives a_recolher.
    /// </summary>
    public static string StatusPara(decimal valor) => valor < PisoRecolhimento ? "abaixo_minimo" : "a_recolher";

    /// <summary>
    /// Corrige o valor (e o status, que depende dele — RN02) de uma DARF ainda em aberto. Nunca mexe numa já
    /// <c>pago</c>/<c>pago_parcial</c>: pago é fato, e o motor depende do valor do que foi recolhido.
    /// </summary>
    public void AtualizarValor(long id, decimal valor, string status) => Timing.Run("Darf.AtualizarValor", () =>
    {
        Infra.Atomico.Executar(Conn, "darf_atualizar_valor", () =>
        {
            Conn.Execute(
                "UPDATE darf SET valor=@valor, status=@status WHERE id=@id AND status NOT IN ('pago','pago_parcial')",
                new { id, valor, status });
            // This also runs when the UPDATE was refused for a paid guia; the recalculation then
            // leaves paid rows untouched.
            if (Obter(id) is { } d) Reacumular(d.Codigo, d.PessoaId); // o acumulado que ela manda adiante muda com o valor
        });
    });

    /// <summary>
    /// Atribui a DARF a uma pessoa (ex.: <c>codigo-barras.csv</c> é do CONTRIBUINTE do carnê/CPF, não do
    /// informante — R-011 do <c>MAPEAMENTO_CODIGO-BARRAS.md</c>). Distinto do FK <c>bem_id</c> (RD56), que é o BEM.
    /// </summary>
    public int DefinirPessoa(long id, long? pessoaId) => Timing.Run("Darf.DefinirPessoa", () =>
        Conn.Execute("UPDATE darf SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));

    /// <summary>
    /// Exclui a DARF — mas <b>nunca uma já paga</b>: pago é fato do ledger (o motor confere o recolhido e o dedutível
    /// disso), e o vínculo dela ao <c>lancamento</c> criado ao aferir é <a href="RN08">RN08 — guarda no service, não só na UI</a>.
    /// <b>Nunca o que já tem pagamento registrado</b>, ainda que o status seja do calendário, o que é <i>RN21</i>: quem pagou
    /// de verdade é dado manual (o calendário cobre as linhas sem status algum), e o «abrir» do calendário, ao receber as
    /// <i>que têm</i> status, apaga o <b>resto</b> da competência — qualquer pagamento atrelado a um <c>previsto</c> do mês
    /// é apagado em <c>CASCADE</c> (RN44). O que pôde ter sido digitado <b>para o DARF dessa data</b>, brotado do
    /// previsto apagado, virava <i>órfão por um dia</i>: apagava-se o DARF e, com o calendário ainda aberto por uma
    /// exclusão anterior, o brotamento do <i>próprio delete</i> reapagava as linhas recém-nascidas — o dinheiro que o
    /// usuário não digitou desaparecia sobre o caderno. Por isso o que tem pagamento registrado — só ele, não o status do
    /// calendário, que se regenera sozinho — some pela mesma guarda da RN08.
    /// A competência do código/pessoa é recalculada na mesma transação atômica
    /// (RD24/RD53/RD124 — o acumulado volta a crescer com o que chega depois).
    /// </summary>
    public int Excluir(long id) => Timing.Run("Darf.Excluir", () => Infra.Atomico.Executar(Conn, "darf_excluir", () =>
    {
        // Os pedaços do DARF (RN43) vão primeiro, e o update que os desfaz leva a guarda do delete do DARF junto
        // (RN44): o «baixar» sem âncora voltaria das âncoras a registros à deriva — ressuscitaria o pedaço que o
        // DARF paga, justo após o DETALHE DO CÁLCULO ele mandar apagar (RN52) — «bateu com o DARF» (F2) é invariante,
        // não dica. O delete em CASCADE, a seguir, leva o que sobra.
        // Primeiro os pedaços a apagar (os sem âncora de lançamento — RN44); depois, o «somado em» (RN03) das
        // «emissões sem Status algum» (RN21) — o calendário é a árvore <b>única</b> do período: a serie só mexe no que o
        // calendário alterou, e o desfazer (RN08/RN17) das que têm Status fica como está.
        Conn.Execute("DELETE FROM previsto WHERE darf_id=@id AND baixado_lancamento_id IS NULL AND EXISTS (SELECT 1 FROM darf WHERE id=@id AND status NOT IN ('pago','pago_parcial'))", new { id });
        // The row is read before it is deleted so that its code and person are still known for the
        // recalculation afterwards.
        var somado = Obter(id);
        // Other guias that sent their amount into this one lose that link here, before the delete.
        // The guard is the same one the delete uses, so a paid guia keeps its links.
        Conn.Execute("UPDATE darf SET somado_em=NULL WHERE somado_em=@id AND EXISTS (SELECT 1 FROM darf WHERE id=@id AND status NOT IN ('pago','pago_parcial'))", new { id });
        // Paid or partly paid guias survive. n is 0 both for those and for an unknown id.
        var n = Conn.Execute("DELETE FROM darf WHERE id=@id AND status NOT IN ('pago','pago_parcial')", new { id });
        // The recalculation runs only when a row was actually removed, so the remaining guias of
        // the same code and person take over what it carried.
        if (n > 0 && somado is { } d) Reacumular(d.Codigo, d.PessoaId); // tirou o DARF da fila da competência
        return n;
    }));

    /// <summary>
    /// Registra a recolhida. Marca <c>pago_parcial</c> se o valor pago ficar abaixo do total a recolher
    /// (principal efetivo + acumulado); senão, <c>pago</c>.
    /// </summary>
    public void RegistrarPagamento(long id, decimal valorPago) => Timing.Run("Darf.RegistrarPagamento", () =>
    {
        Infra.Atomico.Executar(Conn, "darf_pagamento", () =>
        {
            var r = Obter(id);
            // Comparado ao que ia recolher, <b>acumulo incluso</b> — o principal cheio de um DARF que levava
            // acumulo era «pago_parcial» até com o acumulado quitado junto.
            var atendido = r?.TotalARecolher ?? 0m;
            // Example: a Valor of 50 with an Acumulado of 8 gives 58 to collect. Paying 50 gives
            // pago_parcial, and paying 58 or more gives pago. For an unknown id the total is 0 and
            // the UPDATE changes no row.
            var status = valorPago < atendido ? "pago_parcial" : "pago";
            Conn.Execute("UPDATE darf SET valor_pago=@valorPago, status=@status WHERE id=@id",
                new { id, valorPago, status });
            // This keeps the pieces linked to the guia in step with its new status.
            PagamentoDeDarfService.SincronizarPrevisto(Conn, id);
        });
    });
}
