using System.Globalization;
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

/// <summary>O que <b>vai acontecer</b> se encerrar agora — antes de encerrar, nada para junto do que já acabou.</summary>
public sealed record PrevisaoDaMigracao(
  long ContaId, string ContaNome, string Data, string DonoAntigo, string DonoNovo,
  decimal SaldoQuePassa, int LancamentosQueFicam, string? Impedimento,
  int AplicacoesQueFicam = 0, int OperacoesQueFicam = 0)
{
  /// <summary>
  /// The move is allowed only when Impedimento is null; any text there blocks it, and Resumo then
  /// shows that text alone instead of the plan. The line about linked investments and trades
  /// appears only when their combined count is above zero.
  /// </summary>
  public bool Pode => Impedimento == null;

  /// <summary>O resumo em português do que acontece — o mesmo que a tela mostra antes de confirmar.</summary>
  public string Resumo => Impedimento != null ? Impedimento : string.Join("\n", new[]
  {
    $"A conta «{ContaNome}» vai ENCERRAR em {Data}.",
    $"  · o que já está lançado até {Data} FICA com {DonoAntigo} — {LancamentosQueFicam} "
      + "lançamentos, e nenhum deles é tocado.",
    $"  · uma conta NOVA nasce para {DonoNovo}, com saldo inicial de {SaldoQuePassa.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}.",
    $"  · depois de {Data}, lançar na conta antiga passa a ser RECUSADO — o lugar é a nova.",
    "⚠\uFE0F Isto não se desfaz sozinho. O extrato do ano já declarado continua igual, e é assim que tem de ser.",
  }.Concat(AplicacoesQueFicam + OperacoesQueFicam > 0
    ? new[]
      {
        $"  · {Plural.De(AplicacoesQueFicam, "aplicação ligada", "aplicações ligadas")} a esta conta e {Plural.De(OperacoesQueFicam, "operação de bolsa", "operações de bolsa")} com ela como corretora continuam ligadas à "
          + $"conta antiga; se forem de {DonoNovo}, mova-as na tela de cada uma.",
      }
    : Enumerable.Empty<string>()));
}
