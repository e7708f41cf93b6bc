using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O que resultou de marcar, DEPOIS de ver, que duas linhas já lançadas
/// eram a mesma remessa: as duas viram uma transferência, cada qual na
/// sua conta.
/// </summary>
/// <param name="LancamentoId">
/// A linha a partir da qual se marcou (podia ser a que ficou negativa
/// ou a que ficou positiva).
/// </param>
/// <param name="OutroId">
/// A outra — que pode ter sido a que já existia, como pode ter sido
/// criada agora na outra conta.
/// </param>
/// <param name="OutraContaId">A outra conta.</param>
/// <param name="UniuAExistente">
/// Verdadeiro quando a outra linha já existia na outra conta e foi
/// unida; falso quando foi criada agora.
/// </param>
/// <param name="OutraData">
/// O dia da outra linha como ela ficou (a que foi criada assume o dia
/// da que originou).
/// </param>
/// <param name="OutroValor">O valor da outra com sinal.</param>
public sealed record TransferenciaPelaRevisao(
    long LancamentoId,
    long OutroId,
    long OutraContaId,
    bool UniuAExistente,
    string OutraData,
    decimal OutroValor);

/// <summary>
/// Marca, depois de revista, que duas linhas de contas diferentes eram
/// a mesma remessa: acha a contrapartida na outra conta (ou a cria,
/// quando não há) e une as duas numa transferência.
/// </summary>
public sealed class TransferenciaPelaRevisaoService
{
  /// <summary>
  /// Folga, em dias de calendário para cada lado, para achar a
  /// contrapartida de uma linha.
  /// </summary>
  public const int DiasDaContrapartida = 3;

  private readonly SqliteConnection _conn;
  private readonly LancamentoRepository _lanc;
  private readonly TransferenciaRepository _transf;

  /// <summary>Cria o serviço sobre a base aberta.</summary>
  public TransferenciaPelaRevisaoService(SqliteConnection conn)
  {
    _conn = conn;
    _lanc = new LancamentoRepository(conn);
    _transf = new TransferenciaRepository(conn);
  }

  /// <summary>
  /// Acha a contrapartida dessa linha: a OUTRA linha (da outra conta,
  /// que não está em transferência) de mesmo valor com sinal oposto,
  /// em até três dias de calendário para cima ou para baixo. Se há
  /// mais de uma, prevalece a mais próxima no tempo (e, na dúvida
  /// restante, a de menor id). Se não há nenhuma, null. Linha com data
  /// inválida fica fora.
  /// </summary>
  public Lancamento? Contrapartida(Lancamento linha, long outraContaId)
  {
    // A date that does not parse exactly as yyyy-MM-dd yields null, so Marcar goes on to create a
    // new counterpart instead of failing.
    if (!DateTime.TryParseExact(linha.Data, "yyyy-MM-dd",
        CultureInfo.InvariantCulture,
        DateTimeStyles.None, out var d)) return null;
    // With DiasDaContrapartida = 3, a line dated 2024-03-01 searches 2024-02-27 to 2024-03-04;
    // AddDays handles month and leap-year rollover before the date is turned back into text.
    var de = d.AddDays(-DiasDaContrapartida).ToString(
             "yyyy-MM-dd", CultureInfo.InvariantCulture);
    var ate = d.AddDays(DiasDaContrapartida).ToString(
             "yyyy-MM-dd", CultureInfo.InvariantCulture);
    // The SQL window compares dates as text, which works only because stored dates are yyyy-MM-dd;
    // the C# filter then keeps equal-and-opposite values and drops rows whose date fails
    // DataCalendario.EhValida, so the ParseExact in the ordering gets only rows that passed that
    // check.
    return _conn.Query<Lancamento>(
        "SELECT id AS Id, conta_id AS ContaId, data AS Data, " +
        "valor AS Valor, categoria_id AS CategoriaId, " +
        "descricao AS Descricao, transferencia_id AS TransferenciaId, " +
        "origem_id AS OrigemId, criado_em AS CriadoEm, " +
        "id_externo AS IdExterno, " +
        "observacao AS Observacao, conciliado AS Conciliado, " +
        "anexo_id AS AnexoId, bem_id AS BemId, " +
        "parcela_id AS ParcelaId, beneficiario_id AS BeneficiarioId, " +
        "compra_parcelada_id AS CompraParceladaId, " +
        "ir_retido AS IrRetido, inss_retido AS InssRetido, " +
        "fonte_pagadora AS FontePagadora, " +
        "para_quem_id AS ParaQuemId, " +
        "data_fatura AS DataFatura " +
        "FROM lancamento WHERE conta_id = @outraContaId " +
        "AND transferencia_id IS NULL " +
        "AND data >= @de AND data <= @ate",
        new { outraContaId, de, ate })
      .Where(l => l.Valor == -linha.Valor
               && DataCalendario.EhValida(l.Data))
      .OrderBy(l => Math.Abs((DateTime.ParseExact(l.Data,
                 "yyyy-MM-dd", CultureInfo.InvariantCulture)
               - d).Days))
      .ThenBy(l => l.Id)
      .FirstOrDefault();
  }

  /// <summary>
  /// Marca duas linhas que eram a mesma remessa. Se a outra conta já
  /// tem a contrapartida, as duas são unidas; senão, entra agora na
  /// outra conta uma linha de mesmo dia e valor oposto, dizendo na
  /// descrição de que conta veio ou para qual foi. As duas ficam sem
  /// categoria.
  /// </summary>
  public TransferenciaPelaRevisao Marcar(long lancamentoId, long outraContaId)
  {
    var linha = _lanc.Obter(lancamentoId) ?? throw new ArgumentException(
        "Esta linha não existe mais no extrato. Nada foi gravado.",
        nameof(lancamentoId));
    if (linha.TransferenciaId is not null) throw new InvalidOperationException(
        "Esta linha já é uma transferência. Nada foi gravado.");
    if (linha.ContaId == outraContaId) throw new InvalidOperationException(
        "Escolha a OUTRA conta: a linha já está nesta. Nada foi gravado.");

    // 0 não é entrada nem saída: não há dinheiro trocando de conta.
    if (linha.Valor == 0) throw new InvalidOperationException(
        "A linha tem valor zero: não há dinheiro trocando de conta. " +
        "Nada foi gravado.");

    var contas = new ContaRepository(_conn);
    var minha = contas.Obter(linha.ContaId)
        ?? throw new InvalidOperationException(
           "A conta da linha não existe mais. Nada foi gravado.");
    var delas = contas.Obter(outraContaId)
        ?? throw new ArgumentException(
           "A outra conta não existe mais. Nada foi gravado.",
           nameof(outraContaId));

    // Só se une o que está na mesma moeda.
    if (!string.Equals(minha.Moeda, delas.Moeda,
        StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(
        $"«{delas.Nome.Trim()}» é em {delas.Moeda} e esta linha em " +
        $"{minha.Moeda}: a remessa se une no extrato da conta, com o " +
        "valor de cada lado. Nada foi gravado.");

    var outra = Contrapartida(linha, outraContaId);
    bool criou;
    Lancamento par;
    if (outra is not null)
    {
      par = outra;
      criou = false;
    }
    else
    {
      // A negative line means money left this account, so the new line in the other account says
      // where it came from; a positive one says where it went.
      var ondeEsta = minha.Nome.Trim();
      // The created line takes the same day and the opposite value, so the pair always sums to
      // zero.
      par = _lanc.Inserir(Lancamento.Novo(
          outraContaId, linha.Data, -linha.Valor,
          descricao: (linha.Descricao ?? "Transferência")
              + (linha.Valor < 0
                 ? " (de «" + ondeEsta + "»)"
                 : " (para «" + ondeEsta + "»)")));
      criou = true;
    }
    // AdotarPar gets the original description, not the one built for the new line.
    try { _transf.AdotarPar(linha.Id, par.Id, linha.Descricao); }
    catch
    {
      // A contrapartida recém-criada só existia para dar par: se a
      // união falhar, ela sai.
      if (criou)
        _conn.Execute(
            "DELETE FROM lancamento WHERE id=@id " +
            "AND transferencia_id IS NULL", new { id = par.Id });
      throw;
    }
    // Categories are cleared only after the link succeeds, so a failed link leaves the categories
    // as they were.
    _conn.Execute(
        "UPDATE lancamento SET categoria_id = NULL " +
        "WHERE id IN (@a, @b) " +
        "AND categoria_id IS NOT NULL",
        new { a = linha.Id, b = par.Id });
    // UniuAExistente is the opposite of criou; par.Data and par.Valor are the values read or
    // inserted before the update.
    return new TransferenciaPelaRevisao(linha.Id, par.Id,
        outraContaId, !criou, par.Data, par.Valor);
  }
}
