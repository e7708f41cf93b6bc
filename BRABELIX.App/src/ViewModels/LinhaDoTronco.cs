/*
 * An immutable record describing one row of a dated list, carrying preformatted text such as the
 * date, amounts and balance, plus flags. Its computed properties derive from those fields what a
 * view shows: whether a reconciliation mark appears and where, whether the row can be marked, the
 * spoken accessible name, observation text, forecast state and category icon. Instances are built
 * with init values and never change afterwards.
 */
using BRABELIX.Contracts;

namespace BRABELIX.App.ViewModels;

public sealed partial record LinhaDoTronco(
    long Id, string DataFmt, string Situacao, string Operacao, string Descricao,
    string Observacao, string Categoria, string Tags, bool TemAnexo,
    string Saidas, bool Conciliado, string Entrada, string Saldo,
    bool PodeConciliar = true, bool PodeAnexar = true, bool PodeExcluir = true,
    bool PodeEditar = false,
    string OrdemIso = "", bool EhAbertura = false, bool Zebra = false,
    bool EmEdicao = false, string Conta = "", bool SemCategoria = false,
    bool Marcada = false,
    IReadOnlyList<string>? Celulas = null,
    bool EhTransferencia = false, bool DoBanco = false,
    bool Categorizando = false)
{
    public bool CategoriaNaCelula { get; init; }

    /// <summary>
    /// An opening row or a row with Celulas set never shows the reconciliation mark.
    /// </summary>
    public bool PodeMostrarConciliado => !EhAbertura && Celulas == null;

    /// <summary>
    /// Marking needs LoteLigado, a positive Id and a non-opening row. Situacao must be empty or
    /// "realizado", and Operacao must not be "Transferência" or "Pagamento".
    /// </summary>
    public bool PodeMarcar =>
        LoteLigado && Id > 0 && !EhAbertura
        && (Situacao is "" or "realizado")
        && !(Operacao is "Transferência" or "Pagamento");

    public bool LoteLigado { get; init; }

    public bool TemConta => Conta.Length > 0;

    public string CategoriaOuAviso => SemCategoria ? "sem categoria" : Categoria;

    /// <summary>
    /// A non-empty Entrada selects "entrada"; otherwise "saída" plus Saidas is used, even when
    /// Saidas is empty.
    /// </summary>
    public string NomeAcessivel => EhAbertura
        ? "Abertura · saldo " + Saldo
        : $"{DataFmt} · {Descricao} · {(Entrada.Length > 0 ? "entrada " + Entrada : "saída " + Saidas)} · saldo {Saldo}"
          + (TemConta ? " · conta " + Conta : "");

    public string AnexoFmt => TemAnexo ? "anexo" : "+";

    public bool TemSaida => Saidas.Length > 0;

    public bool TemMarcaDeOperacao => Operacao.Length > 0 && Operacao != "Lançamento";

    public bool TemObservacao => Observacao.Length > 0;

    public string ObservacaoDita => TemObservacao ? "Observação: " + Observacao : "Sem observação";

    public bool ConciliadoNaFrente { get; init; }

    /// <summary>
    /// Because this and the next property split on ConciliadoNaFrente, at most one of them is true.
    /// </summary>
    public bool MostraConciliadoNaFrente => PodeMostrarConciliado && ConciliadoNaFrente;

    public bool MostraConciliadoNaColuna => PodeMostrarConciliado && !ConciliadoNaFrente;

    public bool MostraAnexo => TemAnexo || PodeAnexar;

    /// <summary>
    /// Unlike PodeMarcar, negative ids also qualify here.
    /// </summary>
    public bool PodeEtiquetar => Id != 0;

    public bool Vencido => Situacao == "vencido";

    public bool EhPrevisao => Situacao is "a vencer" or "vencido";

    public long PrevistoId { get; init; }

    public bool PodeBaixarCompromisso => PrevistoId > 0;

    public bool EmBaixaDoCompromisso { get; init; }

    /// <summary>
    /// Yields the row itself or null, depending on the flag.
    /// </summary>
    public LinhaDoTronco? SeEmBaixaDoCompromisso => EmBaixaDoCompromisso ? this : null;

    public LinhaDoTronco? SeEmEdicao => EmEdicao ? this : null;

    public bool PedeLigarAoEmprestimo { get; init; }

    public IReadOnlyList<ParDeCelulas> ParesDeCelulas => ParDeCelulas.De(Celulas);

    public string CabecalhoDoDia { get; init; } = "";

    public string SaldoDoDiaFmt { get; init; } = "";

    public bool TemCabecalhoDoDia => CabecalhoDoDia.Length > 0;

    public bool TemSaldoDoDia => SaldoDoDiaFmt.Length > 0;

    public string? IconeDaCategoria { get; init; }

    /// <summary>
    /// SemCategoria hides the icon even when one is set.
    /// </summary>
    public bool TemIconeDaCategoria => !string.IsNullOrEmpty(IconeDaCategoria) && !SemCategoria;
}
