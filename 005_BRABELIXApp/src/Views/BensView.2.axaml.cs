using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class BensView : UserControl
{
    /// <summary>O arrastar do contrato e os diálogos do VM (chamado pelo construtor).</summary>
    private void LigarContratoEDialogos()
    {
        // Arrastar e soltar o contrato de financiamento (PDF): abre a leitura
        // assistida, como "Financiamento de um bem" (consentimento do operador
        // no passo 9 antes de o motor rodar).
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnContratoArrastado);
        AddHandler(DragDrop.DropEvent, OnContratoSoltado);

        // Callbacks are wired on each DataContext change, so a new view model gets its own
        // dialogs; they assume the control sits inside a Window when invoked.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is BensViewModel vm)
            {
                // The Window cast is forced, so this must only run while the view is attached to a
                // window.
                vm.Confirmar = async texto =>
                    await Dialogs.ConfirmarAsync(
                        (this.VisualRoot as Window)!, "Confirmar", texto);

                // Corrigir o valor financiado do financiamento na análise
                // assistida: mesma janelinha de valor das demais telas.
                vm.PedirValorCorrigido = async (credor, atual) =>
                    await Dialogs.MoedaAsync((this.VisualRoot as Window)!,
                        "Qual o valor financiado?",
                        "O valor todo que está sendo parcelado (sem os juros). "
                        + (credor is not null ? $"Ao confirmar, BK Amortizador é ligado a '{credor}'." : ""),
                        "Valor financiado",
                        Formatacao.Moeda(atual));

                // O alerta editorial (a verdade que o contrato omite) ganha
                // voz e cor de alerta na leitura do contrato.
                vm.PropertyChanged += (_, ev) =>
                {
                    // Only changes to FinMensagem restyle and rebuild the message; other property
                    // changes are ignored.
                    if (ev.PropertyName == nameof(BensViewModel.FinMensagem))
                    {
                        // Alert messages get the darker colour and an assertive live setting so
                        // screen readers interrupt; ordinary messages stay polite.
                        var cor = vm.MensagemEhAlerta ? "#B7400F" : "#C8531A";
                        AutomationProperties.SetLiveSetting(FinMensagem,
                            vm.MensagemEhAlerta ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
                        FinMensagem.Classes.Set("alerta-serio", vm.MensagemEhAlerta);
                        // inline do compilador friendly (espelhos clicáveis):
                        // "confirma a base" abre Confirmar; "Configurações →
                        // Limites de memória" abre Configurações no limite.
                        BensView.Runs(FinMensagem, vm.FinMensagem, cor,
                            new System.Collections.Generic.Dictionary<string, Action>
                            {
                                ["confirma a base"] = () =>
                                    ((MainWindow)TopLevel.GetTopLevel(this)!)
                                        .Navegar((Control)FindResource("BensFinanciamento"), "Confirmar base"),
                                ["Configurações → Limites de memória"] = () =>
                                    ((MainWindow)TopLevel.GetTopLevel(this)!)
                                        .Navegar((Control)FindResource("Configuracoes"), "Configurações"),
                            });
                    }
                };

                vm.AbrirContratoFinanciamento = async () =>
                {
                    // With no top-level the picker is skipped and an empty list stands in, so the
                    // method returns null just as if the user had cancelled.
                    var arquivos = await (TopLevel.GetTopLevel(this)?.StorageProvider
                        .OpenFilePickerAsync(new FilePickerOpenOptions
                        {
                            Title = "Abrir o contrato de financiamento (PDF)",
                            AllowMultiple = false,
                            FileTypeFilter = [new FilePickerFileType("Contrato de financiamento (PDF)")
                                { Patterns = ["*.pdf"], MimeTypes = ["application/pdf"] }],
                        }) ?? Task.FromResult<IReadOnlyList<IStorageFile>>(new List<IStorageFile>()));
                    if (arquivos.Count == 0) return null;
                    var caminho = arquivos[0].Path.LocalPath;
                    var w = this.VisualRoot as Window;
                    // Conta impressa "pré-calculada pelo banco" (Apêndice B da
                    // Invariante): confirma antes; alimenta a "verificação" da
                    // análise assistida. Não há nova origem automática.
                    var importarTabela = await Dialogs.ConfirmarAsync(w!, "Tabela de amortização", "O contrato traz uma tabela de amortização (as contas restantes impressas)?\r\n\r\nSim: a tela confere o seu PDF calculado pelo BRABELIX contra a tabela do banco (INFORMADA PELO BANCO, base auxiliar de verificação). Não: segue com a geração pela taxa efetiva restante, sem comparar contas.", "Sim", "Não");
                    // The question above is always asked before the import, and its answer decides
                    // whether the bank's printed table is compared or generation goes by the
                    // remaining effective rate.
                    return await vm.PlanilhaImportarAsync(caminho, w, importarTabela, ConsentirImportacao: true);
                };

                vm.AbrirPdfImportado = async caminho =>
                {
                    // Any failure opening the file is reported in the status line instead of
                    // escaping the async lambda.
                    try { TryOpenPath(caminho); } catch { vm.Status = "Não foi possível abrir o arquivo."; }
                };
            }
        };
    }

    // Arrastar e soltar o CONTRATO de financiamento (PDF): mesmo aceite de um
    // PDF bancário do mês, mas a leitura é assistida e demora — pergunta e diz.
    private void OnContratoArrastado(object? sender, DragEventArgs e)
    {
        // Drag-over only offers Copy when the screen is free and at least one PDF is in the
        // payload; otherwise None, so the cursor shows the drop will be refused before the user
        // lets go.
        e.DragEffects = EstaLiberado(this) && ArquivosPdf(e).Count > 0
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnContratoSoltado(object? sender, DragEventArgs e)
    {
        var w = TopLevel.GetTopLevel(this) as Window;
        // When the screen is busy the list stays empty, so a drop during another operation falls
        // through to the early return without any dialog.
        var pdfs = EstaLiberado(this) ? ArquivosPdf(e) : [];
        if (DataContext is not BensViewModel vm || pdfs.Count == 0 || w is null) return;
        // Only the first PDF is read; extra files in the same drop are ignored.
        var caminho = pdfs[0].Path.LocalPath;
        // Arrasto engana: PDF que não é contrato (fatura, extrato…) é recusado
        // logo, sem abrir o fluxo de financiamento por engano.
        if (!FluxoFatura.ParecePdf(caminho))
        { await Dialogs.AvaliarAsync(w, "Isto não é um contrato", "A leitura de financiamento serve para o CONTRATO do bem. Arraste o contrato (PDF).", ["Entendi"]); return; }
        // The flow runs only after this explicit consent; cancelling returns before the view model
        // is touched.
        var ok = await Dialogs.ConfirmarAsync(w, "Ler como contrato de financiamento",
            $"Ler e carregar o contrato \"{System.IO.Path.GetFileName(caminho)}\" na leitura assistida?\r\n\r\nA leitura roda em segundo plano (pode demorar), à vista de você. Nada é gravado: você confirma cada passo até criar o financiamento; o original fica intacto.",
            "Ler como contrato", "Cancelar");
        if (!ok) return;
        await vm.FinanciamentoArrastadoAsync(caminho);
    }

    // Linha de uma parcela do bem: número, vencimento, valor e situação,
    // as ações (remover a extra aberta, baixar, pago com outro valor,
    // anexar comprovante) e, embaixo, o editor do valor pago.
    private static Control CriarLinhaParcela()
    {
        // As ações e o "livre para editar" vêm da tela (o ItemsControl).
        static Binding DaTela(string caminho) => new("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };

        static TextBlock Texto(int coluna, string caminho, string id)
        {
            var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texto, coluna);
            texto.Bind(TextBlock.TextProperty, new Binding(caminho));
            AutomationProperties.SetAutomationId(texto, id);
            return texto;
        }

        static Button Link(string conteudo, string visivel, string comando, string id, string nome)
        {
            var botao = new Button
            {
                Content = conteudo,
                Padding = new Thickness(6, 0, 6, 0),
                MinHeight = 24,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            botao.Classes.Add("link");
            // Every action is disabled while the screen reports it is busy, so two operations
            // cannot overlap.
            botao.Bind(InputElement.IsEnabledProperty, DaTela("NaoOcupado"));
            botao.Bind(Visual.IsVisibleProperty, new Binding(visivel));
            // Commands come from the screen's view model found through the ItemsControl ancestor;
            // the parameter is the row's Id, so one command serves every installment.
            botao.Bind(Button.CommandProperty, DaTela(comando));
            botao.Bind(Button.CommandParameterProperty, new Binding("Id"));
            AutomationProperties.SetAutomationId(botao, id);
            AutomationProperties.SetName(botao, nome);
            return botao;
        }

        // Eight columns: the four fixed widths hold number, due date, value and status; the four
        // Auto columns hold the actions and the receipt. The second row is for the amount editor.
        var linha = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("50,110,110,90,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            MinHeight = 24,
        };

        linha.Children.Add(Texto(0, "Numero", "bem-parc-num"));
        linha.Children.Add(Texto(1, "Vencimento", "bem-parc-venc"));

        var valor = Texto(2, "Valor", "bem-parc-valor");
        valor.TextAlignment = TextAlignment.Right;
        linha.Children.Add(valor);

        var situacao = Texto(3, "Situacao", "bem-parc-paga");
        situacao.Classes.Add("muted");
        situacao.TextAlignment = TextAlignment.Center;
        linha.Children.Add(situacao);

        var remover = Link("remover", "PodeRemover", "RemoverParcelaCommand",
            "bem-parc-remover", "Remover esta parcela extra aberta");
        // Remove goes in column 5 although it is created before baixar, which takes column 4; the
        // column, not the order of creation, sets the position.
        Grid.SetColumn(remover, 5);
        ToolTip.SetTip(remover, "Remover esta parcela extra aberta (o compromisso dela sai da agenda; nada foi pago)");
        linha.Children.Add(remover);

        // Visible only while the installment is unpaid, via the negated Paga binding.
        var baixar = Link("baixar", "!Paga", "BaixarParcelaCommand",
            "bem-parc-baixar", "Baixar esta parcela");
        Grid.SetColumn(baixar, 4);
        ToolTip.SetTip(baixar, "Baixar esta parcela: decompõe amortização e juros pelo cálculo do BRABELIX e entra no custo do bem, datado de hoje");
        linha.Children.Add(baixar);

        var outroValor = Link("pago com outro valor", "PodePagarOutroValor", "PagoComOutroValorCommand",
            "bem-parc-outro-valor", "Baixar esta parcela com o valor que foi pago");
        Grid.SetColumn(outroValor, 6);
        ToolTip.SetTip(outroValor, "A parcela foi paga com outro valor: a mais, em atraso, a diferença é encargo (juros e multa); adiantada, a menos, é desconto nos juros");
        linha.Children.Add(outroValor);

        var comprovante = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(comprovante, 7);
        var anexado = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        anexado.Classes.Add("muted");
        anexado.Bind(TextBlock.TextProperty, new Binding("Comprovante"));
        AutomationProperties.SetAutomationId(anexado, "bem-parc-comprovante");
        comprovante.Children.Add(anexado);
        comprovante.Children.Add(Link("anexar comprovante", "PodeAnexarComprovante", "AnexarComprovanteCommand",
            "bem-parc-anexar", "Anexar o comprovante desta parcela (PDF ou imagem)"));
        linha.Children.Add(comprovante);

        // The editor gets the screen (Tela) as content, so the template builds the shared amount
        // editor against BensViewModel; it shows only while this row is being edited.
        var editor = new ContentControl
        {
            Margin = new Thickness(0, 4, 0, 8),
            ContentTemplate = new FuncDataTemplate<BensViewModel>((_, _) => CriarEditorOutroValor()),
        };
        Grid.SetRow(editor, 1);
        // Spans all eight columns so the editor sits under the whole row.
        Grid.SetColumnSpan(editor, 8);
        editor.Bind(ContentControl.ContentProperty, new Binding("Tela"));
        editor.Bind(Visual.IsVisibleProperty, new Binding("EditandoOutroValor"));
        AutomationProperties.SetAutomationId(editor, "bem-parc-outro-valor-editor");
        linha.Children.Add(editor);

        return linha;
    }
}
