/*
 * Loads the annual income-tax adjustment for a chosen year and declarant through an
 * AjusteAnualService over a SQLite connection, and exposes the result as pt-BR formatted text.
 * Carregar is the central path: it either fills one block per declarant, when the service says the
 * choice opens per person, or fills Itens and Ressalvas from a single apuração and stores it in
 * Atual. Notificar then raises change events for every derived property. The _sincronizando flag
 * lets Carregar move the DeQuemEscolhido selection itself without the setter calling Carregar
 * again. AjustarEApurarCommand writes edited item values back through the service and calls
 * Carregar to recompute, and errors from either path become Motivo text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Tela do DAA: apuração anual (parâmetros vigentes escolhidos pelo ano).</summary>
public sealed class DaaViewModel : ViewModelBase
{
    /// <summary>
    /// Fixes decimal comma and thousands dot for every "N2" format regardless of machine culture,
    /// so 3561.50m becomes "3.561,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    /// <summary>
    /// Formatted once here and read only by DeducoesFmt.
    /// </summary>
    private static readonly string TetoDaInstrucao =
        3561.50m.ToString("N2", Br);
    private readonly AjusteAnualService _svc;

    public ObservableCollection<OpcaoDoEspelho> DeQuem { get; } = new();

    public ObservableCollection<ItemDaaVM> Itens { get; } = new();
    public ObservableCollection<string> Ressalvas { get; } = new();
    public string Motivo { get; private set; } = "";

    private OpcaoDoEspelho? _deQuemEscolhido;
    private bool _sincronizando;
    /// <summary>
    /// Holder id reported by the last single apuração, or null after a per-person load. Ajustar
    /// receives it so edits go to the same declaration that was read.
    /// </summary>
    private long? _titularLido;
    private RelayCommand? _cmdAjustarEApurar;

    /// <summary>Declarações de 2 ou mais pessoas: a renda do casal não some numa tabela só.</summary>
    public ObservableCollection<BlocoDaaPorPessoa> PorPessoa { get; } = new();

    /// <summary>Dependentes que não entram na declaração de ninguém.</summary>
    public string ForaDasDeclaracoes { get; private set; } = "";

    /// <summary>
    /// A null or unparseable hojeIso falls back to DateTime.Today. DeQuem gets one option per
    /// declarant and then the consolidated option last, which the LastOrDefault calls in Carregar
    /// depend on. The first Carregar runs with no selection yet.
    /// </summary>
    public DaaViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _svc = new AjusteAnualService(conn);
        var hoje = DateTime.TryParse(hojeIso, out var d) ? d : DateTime.Today;
        AnoTxt = HojeDaTela.AnoDaProximaDeclaracao(hoje).ToString(Br);
        var declarantes = new EspelhoDirpfService(conn).Declarantes();
        foreach (var p in declarantes)
            DeQuem.Add(new OpcaoDoEspelho(p.Id, p.Nome, false));
        DeQuem.Add(new OpcaoDoEspelho(null, "Consolidado (todos os declarantes)", true));
        Carregar();
    }

    /// <summary>Quem a declaração apura: uma pessoa ou o consolidado.</summary>
    public OpcaoDoEspelho? DeQuemEscolhido
    {
        get => _deQuemEscolhido;
        set
        {
            // Reloads only when the value actually changed, is not null, and the change did not
            // come from Carregar itself.
            if (SetProperty(ref _deQuemEscolhido, value) && !_sincronizando && value != null)
                Carregar();
        }
    }

    public string AnoTxt { get; set; }

    /// <summary>Resultado da apuração vigente.</summary>
    public ResultadoDaa? Atual { get; private set; }

    public bool TemMotivo => !string.IsNullOrEmpty(Motivo);

    private int Ano()
    {
        // The ArgumentException is caught by Carregar and by the command and shown as Motivo.
        if (!int.TryParse(AnoTxt.Trim(), out int a) || a < 2020 || a > 2100)
            throw new ArgumentException("Informe o ano com 4 dígitos (2020–2100).");
        return a;
    }

    public void Carregar()
    {
        try
        {
            Motivo = "";
            var escolhido = DeQuemEscolhido;
            // A person option passes its Id. The consolidated option or no selection passes null,
            // and the last argument is true only for the consolidated option.
            if (_svc.AbrePorPessoa(Ano(), escolhido is { DaCasa: false } ? escolhido.Id : null, escolhido?.DaCasa ?? false))
            {
                // Cada pessoa declara em separado: o casal não some numa tabela só.
                _titularLido = null;
                _sincronizando = true;
                // Done under the flag so that showing the consolidated option does not trigger
                // another load.
                try { DeQuemEscolhido = DeQuem.LastOrDefault(x => x.DaCasa); }
                finally { _sincronizando = false; }
                Itens.Clear(); Ressalvas.Clear(); PorPessoa.Clear();
                var idsLidos = new List<long>();
                foreach (var (dec, leiDec, resDec) in _svc.ApurarPorDeclarante(Ano()))
                {
                    PorPessoa.Add(new BlocoDaaPorPessoa(dec.Nome, leiDec, resDec));
                    // Collects the people whose income was read in any declaration. A null PorCpf
                    // counts as empty, and entries without PessoaId are skipped.
                    idsLidos.AddRange((leiDec.PorCpf ?? Array.Empty<RendaDoCpf>()).Where(d => d.PessoaId != null).Select(d => d.PessoaId!.Value));
                }
                var soltos = _svc.DependentesSemDeclarante(Ano(), idsLidos);
                // Grammar follows the count: one name gives "é dependente", two or more joined by
                // ", " give "são dependentes".
                ForaDasDeclaracoes = soltos.Count == 0
                    ? ""
                    : string.Join(", ", soltos) + " " + (soltos.Count == 1 ? "é dependente" : "são dependentes") +
                      " no imposto de renda, mas o cadastro não diz de quem: a renda não entra em nenhum ajuste. " +
                      "Registre na declaração de quem é, em IRPF › Declarações, «Registrar como dependente».";
                // With Atual null every result text shows "—", and the non-empty PorPessoa
                // switches the view to per-person. Returning here skips the Notificar at the end.
                Atual = null;
                Notificar();
                return;
            }

            ForaDasDeclaracoes = "";
            var (lei, res) = _svc.Apurar(Ano(), escolhido is { DaCasa: false } ? escolhido.Id : null, escolhido?.DaCasa ?? false);
            _titularLido = lei.TitularId;
            _sincronizando = true;
            try
            {
                // The selection follows the holder the service actually read. Without a holder it
                // falls to the last option, the consolidated one. An unknown holder yields null,
                // which the setter ignores.
                DeQuemEscolhido = lei.TitularId.HasValue
                    ? DeQuem.FirstOrDefault(x => x.Id == lei.TitularId)
                    : DeQuem.LastOrDefault();
            }
            finally { _sincronizando = false; }
            // Emptying PorPessoa makes EhPorPessoa false, so the single-declaration view is shown.
            PorPessoa.Clear();
            Itens.Clear();
            foreach (var it in lei.Itens) Itens.Add(new ItemDaaVM(it));
            Ressalvas.Clear();
            foreach (var r in lei.Ressalvas) Ressalvas.Add(r);
            Atual = res;
        }
        catch (Exception ex)
        {
            // Itens and Ressalvas keep whatever the previous load left in them.
            Atual = null;
            PorPessoa.Clear();
            Motivo = ex.Message;
        }
        Notificar();
    }

    public bool EhPorPessoa => PorPessoa.Count > 0;
    public bool NaoEhPorPessoa => !EhPorPessoa;
    /// <summary>O consolidado: o casal aparece, mas não soma numa tabela progressiva só.</summary>
    public string AvisoPorPessoa =>
        "Cada pessoa declara em separado: o consolidado não soma a renda do casal numa tabela só. " +
        "Abaixo, o ajuste de cada declarante, com os dependentes dele e o CPF de cada um; " +
        "para ver os itens e ajustar pelo informe, escolha a pessoa no campo Declarante, acima.";

    public bool TemForaDasDeclaracoes => ForaDasDeclaracoes.Length > 0;

    // Grava o ajuste dos itens na base e recalcula na mesma hora.
    public RelayCommand AjustarEApurarCommand => _cmdAjustarEApurar ??= new RelayCommand(() =>
    {
        try
        {
            // Items are processed in order, and the first invalid entry stops the command. Items
            // before it that differed have already been written.
            int ano = Ano();
            foreach (var vm in Itens)
            {
                var txt = vm.AjusteTxt?.Trim() ?? "";
                decimal? novo;
                // An empty field passes null to Ajustar for that field.
                if (txt.Length == 0) novo = null;
                else if (vm.Item.EhContagem)
                {
                    if (!int.TryParse(txt, out int n) || n < 0)
                    { Motivo = $"«{vm.Rotulo}»: informe uma contagem inteira (0, 1, 2…)."; Notificar(); return; }
                    novo = n;
                }
                else
                {
                    var lidoDin = DinheiroDigitado.Ler(txt);
                    if (!lidoDin.EhOk)
                    { Motivo = $"«{vm.Rotulo}»: {lidoDin.Mensagem}"; Notificar(); return; }
                    novo = lidoDin.Valor;
                }
                // Writes only when the typed value differs from the stored Ajuste.
                if (novo != vm.Item.Ajuste) { ExigirEscrita(); _svc.Ajustar(ano, vm.Campo, novo, _titularLido); }
            }
            // Reloads so the totals and the item list reflect what was just saved.
            Carregar();
        }
        catch (Exception ex) { Motivo = ex.Message; Notificar(); }
    });

    /// <summary>
    /// Any Modelo other than "completo" is shown as simplified.
    /// </summary>
    public string ModeloTxt => Atual == null ? "—" : Atual.Modelo == "completo" ? "completo (deduções legais)" : "simplificado (desconto de 20 %)";
    public bool TemResultado => Atual != null;
    public string ModeloCurtoTxt => Atual == null ? "—" : Atual.Modelo == "completo" ? "Completo" : "Simplificado";
    public string ModeloDetalheTxt => Atual == null ? "" : Atual.Modelo == "completo" ? "deduções legais" : "desconto de 20 %";
    /// <summary>
    /// The instruction detail is appended only when part of it exceeded the limit.
    /// </summary>
    public string DeducoesFmt => Atual == null ? "—"
        : $"completa {Atual.DeducaoCompleta.ToString("N2", Br)} · simplificada {Atual.DeducaoSimplificada.ToString("N2", Br)}"
          + (Atual.InstrucaoForaDoLimite > 0
              ? $" · instrução: {Atual.InstrucaoDeduzida.ToString("N2", Br)} deduzida e {Atual.InstrucaoForaDoLimite.ToString("N2", Br)} "
                + $"fora do limite ({TetoDaInstrucao} por beneficiário, Lei 9.250, art. 8º, II, b)"
              : "");
    public string BaseFmt => Atual == null ? "—" : Atual.Base.ToString("N2", Br);
    public string ImpostoFmt => Atual == null ? "—" : Atual.Imposto.ToString("N2", Br)
        + (Atual.Reducao11A > 0 ? $" (já com a redução do art. 11-A de {Atual.Reducao11A.ToString("N2", Br)})" : "");
    public string DevidoFmt => Atual == null ? "—" : Atual.ImpostoDevido.ToString("N2", Br);
    public string RetidoFmt => Atual == null ? "—" : Atual.RetidoEPago.ToString("N2", Br);
    public string SaldoDaaFmt => Atual == null ? "—" : Sinal(Atual.SaldoDaa);
    /// <summary>
    /// The rate is multiplied by 100 with four decimals, so 0.05 shows "5,0000%". By operator
    /// precedence, the antecipação note is appended only in the not-subject branch.
    /// </summary>
    public string MinimoTxt => Atual == null ? "—"
        : Atual.Irpfm.Sujeito
            ? $"base {Atual.Irpfm.Base.ToString("N2", Br)} · alíquota {(Atual.Irpfm.Aliquota * 100).ToString("N4", Br)}% · mínimo devido {Atual.Irpfm.Imposto.ToString("N2", Br)}"
            : "não sujeito (renda ampla até 600 mil)"
              + (Atual.Irpfm.Antecipacao6A > 0
                  ? " · o retido na distribuição de lucros (art. 6º-A), "
                    + $"{Atual.Irpfm.Antecipacao6A.ToString("N2", Br)}, é antecipação e volta no ajuste "
                    + "(art. 16-A, §§ 5º e 6º; art. 13)"
                  : "");
    public string Ajuste16Fmt => Atual == null ? "—" : Sinal(Atual.Irpfm.ResultadoParaAjuste);
    public string SaldoFinalFmt => Atual == null ? "—" : Sinal(Atual.SaldoFinal);
    /// <summary>
    /// -150.5 gives "150,50 a restituir", 150.5 gives "150,50 a pagar", and zero gives "0,00".
    /// </summary>
    private static string Sinal(decimal v) => v < 0 ? (-v).ToString("N2", Br) + " a restituir" : v > 0 ? v.ToString("N2", Br) + " a pagar" : "0,00";

    /// <summary>Abre na declaração do ano do cartão, da pessoa certa.</summary>
    public DaaViewModel AbrirSobre(ItemSelecionado? sobre)
    {
        var pedido = RotaComCompetencia.LerPedido(sobre);
        // With no readable request the screen keeps its current year and person.
        if (pedido is null) return this;
        AnoTxt = pedido.Ano.ToString(Br);
        // Direto no campo: o recálculo vem logo abaixo.
        if (pedido.TemPessoa)
        {
            var mesma = DeQuem.FirstOrDefault(x =>
                !x.DaCasa && x.Id == pedido.PessoaId);
            // If the person is not among the options, the current selection stays.
            if (mesma is not null) _deQuemEscolhido = mesma;
        }
        Carregar();
        return this;
    }

    private void Notificar()
    {
        // Any new property derived from Atual, Motivo or PorPessoa must be added here, or the view
        // will not refresh it. DeQuemEscolhido is raised by SetProperty instead.
        foreach (var p in new[] { nameof(Atual), nameof(Motivo), nameof(TemMotivo), nameof(ModeloTxt), nameof(DeducoesFmt), nameof(BaseFmt),
            nameof(ImpostoFmt), nameof(DevidoFmt), nameof(RetidoFmt), nameof(SaldoDaaFmt), nameof(MinimoTxt), nameof(Ajuste16Fmt),
            nameof(SaldoFinalFmt), nameof(AnoTxt), nameof(TemResultado), nameof(ModeloCurtoTxt), nameof(ModeloDetalheTxt),
            nameof(EhPorPessoa), nameof(NaoEhPorPessoa), nameof(ForaDasDeclaracoes), nameof(TemForaDasDeclaracoes) })
            OnPropertyChanged(p);
    }
}
