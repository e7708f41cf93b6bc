using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

/// <summary>
/// As categorias, e o que elas combinam com a conta.
///
/// A lista mostra só as categorias que combinam com a conta
/// (<see cref="Pertinencia"/>), a menos que o interruptor peça todas.
/// Digitar sobre a caixa busca entre elas; a escolhida fica sempre à
/// vista, e cada categoria que aparece traz junto o caminho até a raiz.
/// </summary>
public class SeletorDeCategoria : ComboBox
{
    public SeletorDeCategoria()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new PainelDeCategorias(this));
        ItemTemplate = new FuncDataTemplate<object?>(
            (item, _) => new OpcaoComIcone(this, item),
            false);

        // Quando a lista muda, o cálculo espera a próxima passagem: várias
        // mudanças seguidas custam um só recálculo.
        Items.CollectionChanged += (_, _) => RecalcularDepois();
    }

    protected override Type StyleKeyOverride => typeof(ComboBox);

    /// <summary>
    /// Coalesces bursts of Items changes into one Recalcular at Background priority; the flag stays
    /// set until the posted callback runs, so any further change in between is dropped rather than
    /// queued twice.
    /// </summary>
    private void RecalcularDepois()
    {
        if (_recalculoPendente)
        {
            return;
        }

        _recalculoPendente = true;
        Dispatcher.UIThread.Post(() =>
        {
            _recalculoPendente = false;
            Recalcular();
        }, DispatcherPriority.Background);
    }

    public PertinenciaDeCategorias? Pertinencia
    {
        get => GetValue(PertinenciaProperty);
        set => SetValue(PertinenciaProperty, value!);
    }

    public static readonly StyledProperty<PertinenciaDeCategorias?> PertinenciaProperty =
        AvaloniaProperty.Register<SeletorDeCategoria, PertinenciaDeCategorias?>(nameof(Pertinencia));

    public string Busca
    {
        get => GetValue(BuscaProperty);
        set => SetValue(BuscaProperty, value ?? "");
    }

    public static readonly StyledProperty<string> BuscaProperty =
        AvaloniaProperty.Register<SeletorDeCategoria, string>(nameof(Busca), defaultValue: "");

    public bool MostrarTodas
    {
        get => GetValue(MostrarTodasProperty);
        set => SetValue(MostrarTodasProperty, value);
    }

    public static readonly StyledProperty<bool> MostrarTodasProperty =
        AvaloniaProperty.Register<SeletorDeCategoria, bool>(nameof(MostrarTodas));

    internal CheckBox? CaixaMostrarTodas => _todas;

    internal TextBlock? TextoDaBusca => _textoDaBusca;

    /// <summary>O que a caixa anuncia sobre a lista: quantas a busca achou, ou por que a lista se restringe.</summary>
    public string Voz { get; private set; } = "";

    private HashSet<object>? _visiveis;      // null = todas
    private bool _recalculando;
    private TextBlock? _textoDaBusca;        // o que se digita, no topo da lista aberta
    private TextBlock? _voz;                 // é isto o que a tela lê na caixa
    private CheckBox? _todas;
    private Border? _rodape;
    private bool _recalculoPendente;
    private bool _confirmando;
    private bool _desistiu;

    /// <summary>
    /// A categoria que a busca ou as setas puseram em foco, na lista aberta.
    ///
    /// Não é a escolhida: achar não é escolher. Confirma-se quando a lista
    /// fecha, a não ser que se tenha desistido com Esc.
    /// </summary>
    public object? Candidata { get; private set; }

    private void EscolherAAchada()
    {
        var termo = (Busca ?? "").Trim();
        if (termo.Length == 0)
        {
            return;
        }

        object? picada = null;
        object? contida = null;
        foreach (var item in ItensAVista())
        {
            if (item is null || !SeEscolhe(item))
            {
                continue;
            }
            // The "no category" option (null id) is considered only when its own text matches the
            // term, so it never wins as a fallback pick.
            if (EhSemCategoria(item) && !BuscaDeCategoria.Acha(TextoDe(item), termo))
            {
                continue;
            }

            var texto = TextoDe(item);
            // O que se escreveu do começo ganha; senão, o primeiro na
            // ordem em que a caixa mostra.
            if (BuscaDeCategoria.Comeca(texto, termo))
            {
                picada = item;
                break;
            }
            if (contida is null && BuscaDeCategoria.Acha(texto, termo))
            {
                contida = item;
            }
        }

        var alvo = picada ?? contida;
        if (alvo is not null)
        {
            // Buscar no que já está escolhida não escolhe nem disputa o foco.
            Candidata = Equals(alvo, SelectedItem) ? null : alvo;
        }

        FocarAEscolhida();
    }

    private void FocarAEscolhida()
    {
        if (!IsDropDownOpen)
        {
            return;
        }

        // Posted at Loaded priority so the containers for the new visible set exist before
        // ScrollIntoView and ContainerFromIndex run; the open state is checked again because the
        // list may have closed in between.
        Dispatcher.UIThread.Post(() =>
        {
            // Indices here are positions in Items, not in ItensAVista, which is why IndiceDe scans
            // Items.
            var indice = Candidata is null ? SelectedIndex : IndiceDe(Candidata);
            if (!IsDropDownOpen || indice < 0)
            {
                return;
            }

            ScrollIntoView(indice);
            // Só recebe o foco o item que de fato está à vista.
            if (ContainerFromIndex(indice) is { IsEffectivelyVisible: true } escolhida)
            {
                escolhida.Focus(NavigationMethod.Directional);
            }
        }, DispatcherPriority.Loaded);
    }

    private int IndiceDe(object item)
    {
        for (var i = 0; i < Items.Count; i++)
        {
            if (Equals(Items[i], item))
            {
                return i;
            }
        }
        return -1;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        if (e.Handled || string.IsNullOrEmpty(e.Text) || !IsEffectivelyEnabled)
        {
            return;
        }

        // Digitar em cima da caixa, aberta ou não, é começar a busca.
        if (!IsDropDownOpen)
        {
            SetCurrentValue(IsDropDownOpenProperty, true);
        }
        Busca += e.Text;

        // Sem a marca, o mesmo texto cai também na busca por letra da
        // própria caixa, que escolheria outro item.
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!e.Handled && e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.Back:
                    // With an empty search, Backspace falls through to the base handler.
                    if (Busca.Length > 0)
                    {
                        Busca = Busca[..^1];
                        e.Handled = true;
                        return;
                    }
                    break;

                case Key.Space:
                    // Com uma busca em curso, o espaço não abre nem fecha a caixa.
                    if (Busca.Length > 0)
                    {
                        e.Handled = true;
                        return;
                    }
                    break;

                case Key.Escape:
                    if (IsDropDownOpen)
                    {
                        _desistiu = true;
                    }
                    break;

                case Key.Up:
                case Key.Down:
                    // As setas percorrem só o que a busca e o quadro deixaram
                    // à vista, e não escolhem o que não aparece.
                    e.Handled = Andar(e.Key == Key.Down ? 1 : -1);
                    if (e.Handled)
                    {
                        return;
                    }
                    break;
            }
        }

        base.OnKeyDown(e);
    }

    private bool Andar(int passo)
    {
        var escolhidas = ItensAVista().Where(SeEscolhe).ToList();
        // With no selectable visible items, false lets the base ComboBox handle the arrow key.
        if (escolhidas.Count == 0)
        {
            return false;
        }

        object? atual = Candidata ?? SelectedItem;
        // When the current item is not in the visible list, the first step starts at an end: Down
        // goes to index 0 and Up goes to the last item.
        var indice = atual is null ? -1 : escolhidas.FindIndex(x => Equals(x, atual));

        var novo = indice < 0
            ? (passo > 0 ? 0 : escolhidas.Count - 1)
            : indice + passo;

        // Nas pontas, a tecla é consumida e a seta para no seu lugar.
        if (novo < 0 || novo >= escolhidas.Count)
        {
            return true;
        }

        if (IsDropDownOpen)
        {
            Candidata = Equals(escolhidas[novo], SelectedItem) ? null : escolhidas[novo];
        }
        else
        {
            // Sem a caixa aberta, escolhe de vez.
            SetCurrentValue(SelectedItemProperty, escolhidas[novo]);
        }

        FocarAEscolhida();
        return true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == BuscaProperty)
        {
            // Buscar filtra o que já está carregado.
            Recalcular();
            // EscolherAAchada reads the visible list built by the first Recalcular, and the second
            // Recalcular is needed so the new Candidata is added to the visible set even if it no
            // longer matches.
            EscolherAAchada();
            // A Candidata nova também precisa ficar à vista.
            Recalcular();
        }
        if (change.Property == PertinenciaProperty
            || change.Property == MostrarTodasProperty
            || change.Property == SelectedItemProperty
            || change.Property == ItemsSourceProperty)
        {
            // Only a selection made from outside clears Candidata; the selection committed on
            // close runs with _confirmando set, so the closing code still controls when Candidata
            // is cleared.
            if (change.Property == SelectedItemProperty && !_confirmando)
            {
                Candidata = null;
            }
            Recalcular();
        }
        else if (change.Property == IsDropDownOpenProperty)
        {
            // Ao fechar a lista, a Candidata vira a escolhida, a não ser
            // que se tenha desistido com Esc; a busca e o interruptor
            // voltam ao começo.
            if (change.NewValue is bool aberta && !aberta)
            {
                // Order matters here: Candidata is committed before Busca and MostrarTodas are
                // reset, because resetting them triggers Recalcular, which would otherwise run
                // with a stale Candidata still forced visible.
                var alvo = Candidata;
                // Esc only sets _desistiu, so closing after Esc discards Candidata without
                // selecting it; the flag is cleared on every close so it cannot leak into the next
                // opening.
                if (alvo is not null && !_desistiu
                    && !Equals(alvo, SelectedItem))
                {
                    _confirmando = true;
                    try
                    {
                        SetCurrentValue(SelectedItemProperty, alvo);
                    }
                    finally
                    {
                        _confirmando = false;
                    }
                }
                Candidata = null;
                _desistiu = false;
                SetCurrentValue(BuscaProperty, "");
                SetCurrentValue(MostrarTodasProperty, false);
            }
        }
    }

    // -- a lista, por dentro --

    internal static string TextoDe(object item)
        => item is IOpcaoDeCategoria o ? o.TextoDaOpcao : (item?.ToString() ?? "").Trim();

    internal static int NivelDe(object item)
        => item is IOpcaoDeCategoria o ? Math.Max(0, o.NivelDaOpcao) : 0;

    internal int BlocoDe(object item)
    {
        if (item is not IOpcaoDeCategoria o)
        {
            return 0;
        }
        if (Pertinencia is not { } p)
        {
            // With no Pertinencia, block -1 puts the "no category" option ahead of every block-0
            // item.
            return o.IdDaCategoria is null ? -1 : 0;
        }
        return p.Bloco(o.IdDaCategoria);
    }

    private static bool SeEscolhe(object item)
        => item is not IOpcaoDeCategoria o || o.Selecionavel;

    private static long? IdDe(object item)
        => item is IOpcaoDeCategoria o ? o.IdDaCategoria : null;

    private static bool EhSemCategoria(object item)
        => item is IOpcaoDeCategoria o && o.IdDaCategoria is null;

    /// <summary>
    /// As opções que a caixa mostra agora, na ordem de mostrar — o que a
    /// busca e o interruptor deixaram, agrupado por bloco.
    ///
    /// Esta lista, e nenhuma outra, é o que <see cref="Andar"/> percorre.
    /// </summary>
    public IReadOnlyList<object> ItensAVista()
        => Items.Cast<object>()
            .Select((it, i) => (it, i))
            .Where(x => EstaAVista(x.it))
            .OrderBy(x => BlocoDe(x.it))
            .ThenBy(x => x.i)
            .Select(x => x.it)
            .ToList();

    /// <summary>
    /// O que a lista deixa ver, do que já está carregado.
    ///
    /// A escolhida aparece sempre, mesmo na conta em que não combina.
    /// </summary>
    private void Recalcular()
    {
        // Recalcular sets Voz and touches CheckBox.IsChecked, and the checkbox handler writes
        // MostrarTodas, whose change calls Recalcular again; the flag turns that nested call into
        // a no-op.
        if (_recalculando)
        {
            // Calcular reescreve propriedades que chamam o cálculo de novo;
            // sem esta trava, a recursão não teria fim.
            return;
        }
        _recalculando = true;
        try
        {
            RecalcularDeFato();
        }
        finally
        {
            _recalculando = false;
        }
    }

    private void RecalcularDeFato()
    {
        var todas = Items.Cast<object>().ToList();
        var termo = (Busca ?? "").Trim();
        var restritor = MostrarTodas ? null : Pertinencia;
        var restringe = restritor is { Restringe: true };
        var escolhida = SelectedItem;

        int achadas = 0, escondidas = 0;

        // A null _visiveis means "show everything", and EstaAVista treats null that way without
        // building a set.
        if (termo.Length == 0 && !restringe)
        {
            // Nada filtra: _visiveis null mostra tudo sem percorrer a lista.
            _visiveis = null;
        }
        else
        {
            var vistas = new HashSet<object>();
            for (var i = 0; i < todas.Count; i++)
            {
                var item = todas[i];
                if (item is null)
                {
                    continue;
                }

                // With MostrarTodas set or no Pertinencia, restritor is null and every item counts
                // as inside.
                var dentro = restritor is null || restritor.Mostra(IdDe(item));

                bool bate;
                if (termo.Length == 0)
                {
                    bate = dentro;
                }
                else
                {
                    // Items that cannot be selected never count as a match; they appear only as
                    // ancestors pulled in by the next pass.
                    var achou = SeEscolhe(item) && BuscaDeCategoria.Acha(TextoDe(item), termo);
                    if (achou && dentro)
                    {
                        achadas++;
                    }
                    else if (achou && Pertinencia is not null)
                    {
                        escondidas++;
                    }
                    bate = achou && dentro;
                }

                // A escolhida não some, mesmo fora do que se pediu.
                if (bate || Equals(item, escolhida) || Equals(item, Candidata))
                {
                    vistas.Add(item);
                }
            }

            // O que entra traz junto as categorias que o levam até a raiz.
            for (var i = 0; i < todas.Count; i++)
            {
                var item = todas[i];
                // Only selectable items pull in parents; an ancestor added here does not extend
                // the chain again, since the inner walk already reaches the root.
                if (item is not null && vistas.Contains(item) && SeEscolhe(item))
                {
                    var nivel = NivelDe(item);
                    for (var j = i - 1; j >= 0 && nivel > 0; j--)
                    {
                        if (todas[j] is { } acima && NivelDe(acima) < nivel)
                        {
                            vistas.Add(acima);
                            nivel = NivelDe(acima);
                        }
                    }
                }
            }
            _visiveis = vistas;
        }

        Voz = MontarVoz(termo, achadas, escondidas, restringe);
        AplicarNosConteineres();
    }

    /// <summary>
    /// O que a caixa diz sobre a lista: o resultado da busca, o motivo da
    /// restrição, ou que todas estão à mostra.
    /// </summary>
    private string MontarVoz(string termo, int achadas, int escondidas, bool restringe)
    {
        if (termo.Length > 0)
        {
            var agora = achadas == 0 ? $"Nenhuma categoria com «{termo}»"
                      : $"{Plural.De(achadas, "categoria", "categorias")} com «{termo}»";
            // The hint is left out when MostrarTodas is already on, because the hidden count is
            // then always zero anyway.
            if (escondidas > 0 && !MostrarTodas)
            {
                agora += $"; mais {escondidas} em «Mostrar todas as categorias»";
            }
            return agora + ".";
        }

        if (restringe)
        {
            return Pertinencia?.Motivo ?? "";
        }

        // This is reached only when the checkbox has lifted a restriction that Pertinencia would
        // otherwise apply.
        if (MostrarTodas && Pertinencia is { Restringe: true })
        {
            return "Mostrando todas as categorias.";
        }

        return "";
    }

    private void AplicarNosConteineres()
    {
        for (var i = 0; i < ItemCount; i++)
        {
            if (ContainerFromIndex(i) is { } conteiner)
            {
                // ItemCount and Items.Count can differ while items are changing, so a missing item
                // is passed as null and EstaAVista hides it unless nothing is filtered.
                Aplicar(conteiner, i < Items.Count ? Items[i] : null);
            }
        }

        // Containers that become hidden keep their old slot until the panel measures and arranges
        // again.
        ItemsPanelRoot?.InvalidateMeasure();
        ItemsPanelRoot?.InvalidateArrange();

        if (_textoDaBusca is not null)
        {
            var vazia = string.IsNullOrEmpty(Busca);
            _textoDaBusca.Text = vazia ? "Digite para buscar" : Busca;
            _textoDaBusca.Classes.Set("secundario", vazia);
        }

        if (_voz is not null)
        {
            _voz.Text = Voz;
            _voz.IsVisible = Voz.Length > 0;
        }

        if (_todas is not null)
        {
            // O interruptor só aparece na conta em que algo se restringe.
            _todas.IsVisible = Pertinencia is { Restringe: true };
            // Setting IsChecked only when it differs avoids a pointless IsCheckedChanged round
            // trip back into MostrarTodas.
            if (_todas.IsChecked != MostrarTodas)
            {
                _todas.IsChecked = MostrarTodas;
            }
        }

        if (_rodape is not null)
        {
            _rodape.IsVisible = _voz?.IsVisible == true || _todas?.IsVisible == true;
        }
    }

    private void Aplicar(Control conteiner, object? item)
    {
        conteiner.IsVisible = EstaAVista(item);

        if (item is IOpcaoDeCategoria como)
        {
            // Não se escolhe, mas fica à vista: mostra para onde a
            // categoria desce.
            conteiner.IsEnabled = como.Selecionavel;
            AutomationProperties.SetName(conteiner, como.TextoDaOpcao);
        }
    }

    /// <summary>
    /// Se o item passa pela busca e pelo interruptor.
    /// </summary>
    public bool EstaAVista(object? item)
    {
        return _visiveis is null || item is not null && _visiveis.Contains(item);
    }

    protected override void PrepareContainerForItemOverride(Control container, object? item, int index)
    {
        base.PrepareContainerForItemOverride(container, item, index);
        // Recycled or newly made containers would otherwise keep the visibility and enabled state
        // of their previous item until the next Recalcular.
        Aplicar(container, item);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Without the expected popup Border and child, the box keeps the stock popup and the
        // search and footer fields stay null; every use of them checks for null.
        if (e.NameScope.Find<Popup>("PART_Popup")?.Child is not Border popupBorder
            || popupBorder.Child is not { } lista)
        {
            return;
        }

        // Os campos da lista aberta levam o id da caixa com um sufixo, quando
        // a caixa tem um.
        var id = AutomationProperties.GetAutomationId(this);
        // With no AutomationId on the box, the inner fields get none either, which avoids ids
        // starting with "-".
        string? Campo(string sufixo) => string.IsNullOrEmpty(id) ? null : id + "-" + sufixo;

        _textoDaBusca = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (Campo("busca") is { } idBusca)
        {
            AutomationProperties.SetAutomationId(_textoDaBusca, idBusca);
        }
        AutomationProperties.SetName(_textoDaBusca, "O que foi digitado para buscar na lista de categorias");

        var lupa = new PathIcon
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M9.5 3a6.5 6.5 0 0 1 5.17 10.44l5.45 5.45-1.06 1.06-5.45-5.45A6.5 6.5 0 1 1 9.5 3zm0 1.5a5 5 0 1 0 0 10 5 5 0 0 0 0-10z"),
        };
        var topo = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel { Children = { lupa, _textoDaBusca } },
        };
        topo.Bind(Border.BorderBrushProperty, topo.GetResourceObservable("FioBrush"));
        DockPanel.SetDock(lupa, Dock.Left);

        _voz = new TextBlock { Classes = { "secundario" }, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        if (Campo("voz") is { } idVoz)
        {
            AutomationProperties.SetAutomationId(_voz, idVoz);
        }
        // O que a caixa conta é anunciado sem interromper a leitura.
        AutomationProperties.SetLiveSetting(_voz, AutomationLiveSetting.Polite);

        _todas = new CheckBox
        {
            Content = "Mostrar todas as categorias",
            Margin = new Thickness(0, 2, 0, 0),
        };
        if (Campo("todas") is { } idTodas)
        {
            AutomationProperties.SetAutomationId(_todas, idTodas);
        }
        AutomationProperties.SetName(_todas, "Mostrar todas as categorias, também as que não combinam com esta conta");
        ToolTip.SetTip(_todas, "A lista mostra só as categorias que combinam com esta conta. Marque para ver todas.");
        _todas.IsCheckedChanged += (_, _) =>
        {
            if (MostrarTodas != (_todas.IsChecked == true))
            {
                MostrarTodas = _todas.IsChecked == true;
            }
        };

        _rodape = new Border
        {
            Padding = new Thickness(10, 6),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new StackPanel { Spacing = 2, Children = { _voz, _todas } },
        };
        // O traço do rodapé é o mesmo do topo.
        if (topo.BorderBrush is { } fio)
        {
            _rodape.BorderBrush = fio;
        }
        // The list is detached first because a control can have only one parent, so it must leave
        // popupBorder before joining the DockPanel.
        popupBorder.Child = null;

        // DockPanel gives the last child the remaining space, so the list must be added after the
        // top and footer to fill between them.
        var pilha = new DockPanel { Children = { topo, _rodape, lista } };
        DockPanel.SetDock(topo, Dock.Top);
        DockPanel.SetDock(_rodape, Dock.Bottom);
        popupBorder.Child = pilha;

        // Recalcular no fim: o topo e o rodapé recém-montados precisam
        // refletir o estado atual.
        Recalcular();
    }

    /// <summary>
    /// A opção por dentro: o ícone da categoria e o texto.
    ///
    /// O ícone vem do que a própria opção entrega, e não do molde da caixa.
    /// </summary>
    internal sealed class OpcaoComIcone : DockPanel
    {
        private readonly Avalonia.Controls.Shapes.Path? _icone;
        private readonly object _item;

        public OpcaoComIcone(SeletorDeCategoria dono, object item)
        {
            _item = item;

            if (item is IOpcaoDeCategoria o && o.IconeDaOpcao is { Length: > 0 } ic)
            {
                _icone = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse(ic),
                    Stretch = Stretch.Uniform,
                    Width = 14,
                    Height = 14,
                    StrokeThickness = 1.6,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsVisible = false,
                };
                _icone.Bind(
                    Shape.StrokeProperty,
                    _icone.GetResourceObservable("Navy700Brush"));
                AutomationProperties.SetAutomationId(_icone, "seletor-categoria-icone");
                DockPanel.SetDock(_icone, Dock.Left);
                Children.Add(_icone);
            }

            Children.Add(new TextoDaOpcao(dono, item));
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Na lista aberta, o ícone só acompanha as categorias de
            // primeiro nível; na caixa fechada ele aparece sempre.
            if (_icone is not null)
            {
                var naLista = this.FindAncestorOfType<ComboBoxItem>() is not null;
                // The same OpcaoComIcone renders both in the closed box and in the popup; the
                // level check applies only inside a ComboBoxItem.
                _icone.IsVisible = !naLista || SeletorDeCategoria.NivelDe(_item) == 0;
            }
        }
    }

    /// <summary>
    /// O texto de uma opção, com o trecho que a busca achou em negrito.
    ///
    /// Só se marca o que se pode escolher: marcar uma opção que não se
    /// escolhe seria prometer uma escolha que não há.
    /// </summary>
    private sealed class TextoDaOpcao : TextBlock
    {
        private readonly SeletorDeCategoria _dono;
        private readonly object _item;

        public TextoDaOpcao(SeletorDeCategoria dono, object item)
        {
            _dono = dono; _item = item;
            TextTrimming = TextTrimming.CharacterEllipsis;
            Desenhar();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Subscribing on attach and unsubscribing on detach keeps the owner from holding
            // recycled option texts alive.
            _dono.PropertyChanged += AoMudarODono;

            // Na lista aberta, o recuo mostra o nível da categoria; na
            // caixa fechada, o texto fica sem recuo.
            var naLista = this.FindAncestorOfType<ComboBoxItem>() is not null;
            // Each level indents 14 pixels, so a level-2 category starts 28 pixels in.
            Margin = new Thickness(naLista ? SeletorDeCategoria.NivelDe(_item) * 14 : 0, 0, 0, 0);

            // A opção que não se escolhe se desenha como título.
            if (_item is IOpcaoDeCategoria como && !como.Selecionavel)
            {
                FontWeight = FontWeight.SemiBold;
            }

            Desenhar();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _dono.PropertyChanged -= AoMudarODono;
        }

        private void AoMudarODono(object? s, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == SeletorDeCategoria.BuscaProperty)
            {
                Desenhar();
            }
        }

        private void Desenhar()
        {
            var texto = SeletorDeCategoria.TextoDe(_item);
            // Old runs must be cleared on every redraw, since Text and Inlines would otherwise mix
            // the previous highlight with the new one.
            Inlines?.Clear();

            var termo = BuscaDeCategoria.Trecho(texto, _dono.Busca);
            if (termo is null || !SeletorDeCategoria.SeEscolhe(_item))
            {
                Text = texto;
                return;
            }

            Text = null;
            Inlines ??= new InlineCollection();
            if (termo.Value.Inicio > 0)
            {
                Inlines.Add(new Run(texto[..termo.Value.Inicio]));
            }
            // This assumes Trecho returns a range inside texto; the optional runs before and after
            // are skipped when the match touches the start or the end.
            Inlines.Add(new Run(texto.Substring(termo.Value.Inicio, termo.Value.Comprimento))
            {
                FontWeight = FontWeight.Bold,
            });
            if (termo.Value.Inicio + termo.Value.Comprimento < texto.Length)
            {
                Inlines.Add(new Run(texto[(termo.Value.Inicio + termo.Value.Comprimento)..]));
            }
        }
    }
}
