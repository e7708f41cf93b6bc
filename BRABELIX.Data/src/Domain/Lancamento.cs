namespace BRABELIX.Data.Domain;

/// <summary>
/// Movimento de uma conta (coluna LANCAMENTO, v33+; v58 radical).
/// <para>Convenção de sinal: <c>valor</c> sempre <b>positivo</b>; o sinal (débito/crédito) vem do
/// <c>TipoLancamento</c> do modo em uso (REFORMA §3.5 — removida <c>tipo</c>/<c>tipo_movimentacao</c>).
/// Nas migrations pré-v57 vivia em <c>MOVIMENTACAO</c> (alias na DAO; ver CamadaDados.md §2.1).</para>
/// <para>v35.17 — <c>MovimentacaoId</c> detalhamento auto-gerado (FK ON DELETE SET NULL).
/// v35.28 — <c>OrigemId</c> aponta sync Pluggy (Open Finance).</para>
/// <para>v35.31 — <c>IdExterno</c> PK legível (<c>"lct-{timestamp_ms}-{n}"</c>);
/// FK <c>TRANSFERENCIA(ID)</c>. <c>CriadoEm</c> ISO 8601 UTC.</para>
/// <para>v57.4 REFORMA §3.5 — removidas colunas geradas <c>data_iso</c>/<c>valor_centavos</c> (v56)
/// + triggers <c>_bi/_bu</c> + 3 índices auxiliares. <c>Data</c> passa a ser PK computed
/// (<c>date(data)</c>), <c>Valor</c> passa a ser REAL nativo (sem round 2; preserva valor original).
/// Aritmética SUM em valor_centavos (preciso) vira SUM(valor) com round 2 dp na saída (Pergunta 5 §4.3).</para>
/// </summary>
public sealed record Lancamento(
    long Id,
    long ContaId,
    string Data,
    decimal Valor,
    long? CategoriaId,
    string? Descricao,
    long? TransferenciaId,
    long? OrigemId,
    string CriadoEm,
    string? IdExterno = null,
    string? Observacao = null,
    bool Conciliado = false,
    ///ANEXO vinculado ao lançamento (nota fiscal, comprovante, foto). ON DELETE SET NULL.
     long? AnexoId = null,
    ///BEM associado (v35.46) — lançamentos relacionados ao patrimônio (compra/venda/valorização/
    ///reavaliação/tarifa de compra de um bem). ON DELETE SET NULL (apagar bem solta os vínculos).
     long? BemId = null,
    ///PARCELA_VENCIMENTO associado (v35.99). Tipicamente paga manualmente pelo user (sem transferencia,
    ///por escolha — não é dívida tracked). ON DELETE SET NULL.
     long? ParcelaId = null,
    ///Beneficiário (FONTE_PAGADORA v59, F-02/F-15b) — pré-preenchido por "Sugerir do título"; sem FK, editável.
     long? BeneficiarioId = null,
    ///COMPRA_PARCELADA associada (v35.99). Popula quando o lançamento é de uma compra parcelada específica.
    ///ON DELETE SET NULL (apagar compra solta os vínculos — mesmo padrão de PARCELA_VENCIMENTO).
     long? CompraParceladaId = null,
    ///Coluna v57.4 REFORMA §3.5 — IR retido na fonte (DECIMAL(15,2)).
     decimal? IrRetido = null,
    ///Coluna v57.4 REFORMA §3.5 — INSS retido na fonte (DECIMAL(15,2)).
     decimal? InssRetido = null,
    ///FONTE_PAGADORA (v59 F-12): CNPJ ou nome da fonte pagadora (agrupa o IRPF por fonte na DMED). TEXT livre editável.
     string? FontePagadora = null,
    ///Coluna v57.8 REFORMA §3.5 — boleto amarrado ao lançamento (PARA_QUEM.ID).
     long? ParaQuemId = null,
    ///Coluna v57.8 REFORMA §3.5 — fatura de cartão id_externo (data de vencimento da fatura, yyyy-MM-dd).
     string? DataFatura = null)
{
    /// <summary>
    /// Creates a new transaction with Id 0, CriadoEm empty, no transfer, no note, not reconciled
    /// and no attachment. The arguments go into the constructor by position, so bemId must stay in
    /// the fourteenth slot. AnexoId, just before it, is also long?, so a column inserted or
    /// reordered in the record would still compile and silently put the asset id in the wrong
    /// field. Valor is passed through unchanged with no sign check, so callers must supply the
    /// positive amount.
    /// </summary>
    public static Lancamento Novo(long contaId, string data, decimal valor,
        long? categoriaId = null, string? descricao = null,
        long? origemId = null, string? idExterno = null,
        long? bemId = null) =>
        new(0, contaId, data, valor, categoriaId, descricao,
            null, origemId, "", idExterno, null, false, null, bemId);
}
