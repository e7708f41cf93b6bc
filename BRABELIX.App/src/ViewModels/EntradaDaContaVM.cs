/*
 * Backs one account row of the entry question. It loads the saved form and start date from the
 * database when built, and writes back through Gravar whenever the chosen form changes. It also
 * writes when the start date changes while Open Finance is chosen and the text is ten characters
 * long. Before each write it asks the injected guard. A non-empty answer from the guard, a refused
 * date or a SqliteException becomes the Voz message, and nothing is written.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma conta da pergunta de entrada: o nome, de quem é, e atrás da seleção a troca pelo banco.
/// A escolha é gravada a cada troca, sem botão de guardar. Ao marcar Open Finance, o
/// «trazer desde» aparece preenchido; a mudança grava na hora.
/// </summary>
public sealed class EntradaDaContaVM : ViewModelBase
{
    private readonly SqliteConnection _c;
    private readonly string _hojeIso;
    /// <summary>
    /// Called before each write; any non-empty string it returns blocks the write and is shown as
    /// Voz.
    /// </summary>
    private readonly System.Func<string> _guarda;
    private int _forma;
    private string _desde;
    private string _voz = "";

    public EntradaDaContaVM(SqliteConnection c, long contaId, string nome, string deQuem,
                            string hojeIso, System.Func<string> guarda)
    {
        _c = c;
        _hojeIso = hojeIso;
        _guarda = guarda;
        ContaId = contaId;
        Nome = nome;
        DeQuem = deQuem;
        _forma = EntradaDaConta.IndiceDe(EntradaDaConta.Ler(c, contaId));
        _desde = EntradaDaConta.DesdeParaTela(c, contaId);
        // Quando a conta ainda não guarda nada, a tela parte da data padrão.
        if (_desde.Length == 0)
            _desde = EntradaDaConta.DesdePadrao(c, hojeIso);
    }

    public long ContaId { get; }
    public string Nome { get; }
    public string DeQuem { get; }
    /// <summary>
    /// A null or empty owner shows «sem titular» instead of «de …».
    /// </summary>
    public string DeQuemTxt => DeQuem is { Length: > 0 } d ? $"de {d}" : "sem titular";
    public string NomeAcessivel => $"{Nome}, {DeQuemTxt}";

    public IReadOnlyList<string> RotulosDeForma => EntradaDaConta.Rotulos;

    public int FormaEscolhida
    {
        get => _forma;
        set
        {
            if (SetProperty(ref _forma, value))
            {
                // EhOpenFinance is derived from _forma, so the view must be told it changed as
                // well.
                OnPropertyChanged(nameof(EhOpenFinance));
                Gravar();
            }
        }
    }

    public bool EhOpenFinance => EntradaDaConta.FormaDoIndice(_forma) == "of";

    public string TrazerDesde
    {
        get => _desde;
        set
        {
            // Requiring ten characters keeps partly typed dates from being saved; LerDesde in
            // Gravar still checks the value before anything is written.
            if (SetProperty(ref _desde, (value ?? "").Trim()) && EhOpenFinance && _desde.Length == 10)
                Gravar();
        }
    }

    public string Voz
    {
        get => _voz;
        private set
        {
            if (SetProperty(ref _voz, value))
                OnPropertyChanged(nameof(TemVoz));
        }
    }

    public bool TemVoz => Voz.Length > 0;

    private void Gravar()
    {
        string? forma = EntradaDaConta.FormaDoIndice(_forma);
        // An index that maps to no form writes nothing and leaves Voz unchanged.
        if (forma is null) return;
        string? falta = _guarda();
        if (falta is { Length: > 0 }) { Voz = falta; return; }
        // desde stays null for every form except «of», so only Open Finance stores a start date.
        string? desde = null;
        if (forma == "of")
        {
            var (d, recusa) = EntradaDaConta.LerDesde(_desde, _hojeIso);
            if (recusa is not null) { Voz = recusa; return; }
            desde = d;
        }
        try
        {
            EntradaDaConta.Gravar(_c, ContaId, forma, desde);
            Voz = forma == "of"
                ? $"Guardado: pelo Open Finance, desde {_desde}. No passo 8, ao conectar a instituição, esta conta é ligada sem perguntar de novo."
                : $"Guardado: {EntradaDaConta.RotuloDe(forma).ToLowerInvariant()}.";
        }
        catch (SqliteException e)
        {
            // Database failures become a spoken message instead of escaping from the property
            // setter.
            Voz = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }
}
