using System;
using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma linha do passo «Repetidos»: o repetido achado no histórico (um
/// <see cref="RecorrenteAchado"/>) mais o que o usuário mudou nele antes de gravar.
/// Nasce marcada: o padrão é gravar, e o usuário escolhe desmarcar.
/// O término — «por N meses», «até dezembro» ou «sem fim» — é estado desta linha: cada
/// repetido pode ter o seu.
/// </summary>
public sealed class RecorrenteAchadoVM : ViewModelBase
{
    private static readonly CultureInfo Br = new("pt-BR");

    private bool _marcado;
    private string _termino;
    private string _mesesTxt = "12";

    public RecorrenteAchadoVM(RecorrenteAchado a)
    {
        A = a;
        // Every row starts accepted; the user opts out.
        _marcado = true;
        // Conta de escola ou faculdade termina em dezembro por padrão.
        _termino = RecorrentesDoHistorico.EhEscolaOuFaculdade(null, a.Categoria)
            ? "dezembro"
            : "meses";
    }

    public RecorrenteAchado A { get; }

    // Aceitar o repetido achado: ele vai ganhar uma regra.
    public bool Marcado
    {
        get => _marcado;
        set => SetProperty(ref _marcado, value);
    }

    public string Descricao => A.Descricao;
    public string Detalhe => $"{A.Conta} · todo dia {A.Dia} · visto em {A.Meses} meses"
                             + (A.Categoria is not null ? $" · {A.Categoria}" : " · sem categoria");
    public string ValorFmt => Math.Abs(A.ValorTipico).ToString("C2", Br);

    private void Escolher(string termino)
    {
        // Only a real change raises the three flags, so radio buttons resetting each other do not
        // loop.
        if (_termino == termino) return;
        _termino = termino;
        OnPropertyChanged(nameof(PorMeses));
        OnPropertyChanged(nameof(AteDezembro));
        OnPropertyChanged(nameof(SemFim));
    }

    public bool PorMeses
    {
        get => _termino == "meses";
        // A radio button sends false when another is picked; ignoring false keeps the choice made
        // by the true one.
        set { if (value) Escolher("meses"); }
    }
    public bool AteDezembro
    {
        get => _termino == "dezembro";
        set { if (value) Escolher("dezembro"); }
    }
    public bool SemFim
    {
        get => _termino == "sem-fim";
        set { if (value) Escolher("sem-fim"); }
    }

    // Digitar o número troca para «por N meses», sem obrigar o usuário a caçar o botão.
    public string MesesTxt
    {
        get => _mesesTxt;
        set
        {
            // Any edit, even one that leaves the text invalid, moves the row to «por N meses».
            if (SetProperty(ref _mesesTxt, value ?? "")) Escolher("meses");
        }
    }

    /// <summary>
    /// O total de meses da regra que esta linha vai gravar. <c>null</c> em «sem fim».
    /// Em «até dezembro», os meses do próximo vencimento até dezembro, inclusive.
    /// Em «por N meses» o N é conferido: fora de 1 a 120, <paramref name="recusa"/> traz o
    /// aviso e o resultado é 0.
    /// </summary>
    public int? TotalEscolhido(out string? recusa)
    {
        recusa = null;
        if (_termino == "sem-fim") return null;
        // «Até dezembro»: do mês do próximo vencimento até dezembro, inclusive.
        if (_termino == "dezembro")
        {
            // Counts months through December inclusive: a next due date in 2025-09-10 gives 12 - 9
            // + 1 = 4; an unparsable date falls back to 12.
            return DateTime.TryParseExact(A.Proxima, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out var primeiro)
                ? 12 - primeiro.Month + 1
                : 12;
        }
        // Só dígitos: sem sinal, sem expoente.
        if (!int.TryParse((_mesesTxt ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > 120)
        {
            recusa = $"«{A.Descricao}»: repetir por quantos meses? Digite de 1 a {120} (ou escolha «até dezembro» ou «sem fim»). Nada foi gravado.";
            // Callers must tell 0 (refused, with recusa set) apart from null (no end).
            return 0;   // 0 = recusado de propósito (null é o «sem fim»)
        }
        return n;
    }
}
