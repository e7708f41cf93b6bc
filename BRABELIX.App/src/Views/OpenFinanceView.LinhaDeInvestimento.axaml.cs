/*
 * Builds in code the visual tree for one investment row of the Open Finance table: a section title
 * above a four-column grid holding name and detail, currency, balance, and a destination column
 * with its follow-up fields. Every text, picker and box binds by property path against the
 * DataContext the returned root inherits, so one tree shape serves any row, and visibility
 * bindings decide which follow-up fields appear. NovoTexto, Campo, EscolhaDeConta and
 * CriarItemDeDestino build the repeated pieces. Only the hide button reaches past the row, up to
 * the enclosing UserControl's DataContext. No state is kept between calls; each call returns a
 * fresh tree.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    /// <summary>
    /// Tela do Open Finance: cada investimento encontrado ganha uma linha na
    /// tabela, onde se escolhe o destino, a moeda, o local do ativo, as contas
    /// da compra e da venda, os dados da compra e a caixinha.
    /// </summary>
    public partial class OpenFinanceView : UserControl
    {
        private static Control CriarLinhaDeInvestimento()
        {
            // The title sits above the grid in the same root panel and follows only AbreSecao, so
            // it can still show when the row's Visivel hides the grid below it.
            var tituloDaSecao = NovoTexto("TituloDaSecao");
            tituloDaSecao.Bind(Visual.IsVisibleProperty, new Binding("AbreSecao"));
            tituloDaSecao.Classes.Add("section-title");
            tituloDaSecao.Margin = new Thickness(0, 8, 0, 4);
            AutomationProperties.SetAutomationId(tituloDaSecao, "of-tabela-secao");

            // Column 0 gets whatever width is left after the fixed 170, 150 and 440 pixel columns;
            // in a 1000-pixel row, for example, the name column gets 240.
            var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("*,170,150,440") };
            linha.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));

            // Coluna 0: nome e detalhe do investimento
            var nome = NovoTexto("Nome");
            nome.FontWeight = FontWeight.SemiBold;
            nome.TextWrapping = TextWrapping.Wrap;
            // Automation ids are constant strings, so every row built here carries the same ids,
            // and UI automation has to look them up inside a given row.
            AutomationProperties.SetAutomationId(nome, "of-investimento-nome");

            var detalhe = NovoTexto("Detalhe");
            detalhe.Classes.Add("footnote");
            detalhe.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(detalhe, "of-investimento-detalhe");

            var identificacao = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 8, 0) };
            Grid.SetColumn(identificacao, 0);
            identificacao.Children.Add(nome);
            identificacao.Children.Add(detalhe);
            linha.Children.Add(identificacao);

            // Coluna 1: moeda
            var moeda = NovoTexto("Moeda");
            moeda.FontWeight = FontWeight.SemiBold;
            moeda.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(moeda, "of-investimento-moeda");

            var selo = new Border { VerticalAlignment = VerticalAlignment.Center, Child = moeda };
            selo.Classes.Add("badge");

            var moedaNota = NovoTexto("MoedaNota");
            moedaNota.Classes.Add("footnote");
            moedaNota.VerticalAlignment = VerticalAlignment.Center;
            moedaNota.TextWrapping = TextWrapping.Wrap;
            // With MaxWidth 120 the note wraps beside the badge instead of running past the
            // 170-pixel currency column.
            moedaNota.MaxWidth = 120;

            // The choices come from a static list shared by all rows, while the selection writes
            // per row to MoedaEscolhida.
            var qualMoeda = new ComboBox
            {
                ItemsSource = InvestimentoEncontradoVM.MoedasPossiveis,
                PlaceholderText = "qual moeda?",
                MinWidth = 110,
            };
            qualMoeda.Bind(ComboBox.SelectedItemProperty, new Binding("MoedaEscolhida"));
            qualMoeda.Bind(Visual.IsVisibleProperty, new Binding("PrecisaDaMoeda"));
            AutomationProperties.SetAutomationId(qualMoeda, "of-investimento-qual-moeda");
            AutomationProperties.SetName(qualMoeda, "Em que moeda está esta aplicação");

            var escolhaDaMoeda = new StackPanel { Spacing = 4 };
            escolhaDaMoeda.Children.Add(moedaNota);
            escolhaDaMoeda.Children.Add(qualMoeda);

            var colunaDaMoeda = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0),
            };
            Grid.SetColumn(colunaDaMoeda, 1);
            colunaDaMoeda.Children.Add(selo);
            colunaDaMoeda.Children.Add(escolhaDaMoeda);
            linha.Children.Add(colunaDaMoeda);

            // Coluna 2: saldo
            var saldo = NovoTexto("Saldo");
            saldo.FontWeight = FontWeight.SemiBold;
            // Right alignment lines the balances up on the column's right edge, and the 12-pixel
            // right margin keeps them off the destination column.
            saldo.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetAutomationId(saldo, "of-investimento-saldo");

            var saldoDetalhe = NovoTexto("SaldoDetalhe");
            saldoDetalhe.Classes.Add("footnote");
            saldoDetalhe.HorizontalAlignment = HorizontalAlignment.Right;

            var colunaDoSaldo = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 12, 0) };
            Grid.SetColumn(colunaDoSaldo, 2);
            colunaDoSaldo.Children.Add(saldo);
            colunaDoSaldo.Children.Add(saldoDetalhe);
            linha.Children.Add(colunaDoSaldo);

            // Coluna 3: destino e o que ele pede
            var destino = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Unlike the currency and location lists, the destinations come per row from Destinos.
            destino.Bind(ComboBox.ItemsSourceProperty, new Binding("Destinos"));
            destino.Bind(ComboBox.SelectedItemProperty, new Binding("DestinoEscolhido"));
            AutomationProperties.SetAutomationId(destino, "of-investimento-destino");
            AutomationProperties.SetName(destino, "Para onde vai este investimento no BRABELIX");
            // The style targets the ComboBoxItem containers, whose DataContext is each destination
            // item, so that item's Habilitada decides whether it can be picked; where the binding
            // cannot resolve, the fallback True leaves the entry enabled.
            var itemHabilitado = new Style(x => x.OfType<ComboBoxItem>());
            itemHabilitado.Setters.Add(new Setter(InputElement.IsEnabledProperty, new Binding("Habilitada") { FallbackValue = "True" }));
            destino.Styles.Add(itemHabilitado);
            // The template ignores both of its arguments; the destination item becomes the
            // DataContext of the TextBlock it builds, which is how Rotulo resolves in
            // CriarItemDeDestino.
            destino.ItemTemplate = new FuncDataTemplate<DestinoDoInvestimento>((_, _) => CriarItemDeDestino());

            var nota = NovoTexto("Nota");
            nota.Classes.Add("footnote");
            nota.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(nota, "of-investimento-nota");
            // The polite live setting lets screen readers announce a changed note without cutting
            // off what they are reading.
            AutomationProperties.SetLiveSetting(nota, AutomationLiveSetting.Polite);
            // nota and pergunta show the same Nota text under opposite visibility bindings, so
            // only one is visible: the plain footnote, or the warning-coloured line when
            // NotaEhPergunta is true.
            nota.Bind(Visual.IsVisibleProperty, new Binding("!NotaEhPergunta"));

            var pergunta = NovoTexto("Nota");
            pergunta.TextWrapping = TextWrapping.Wrap;
            // GetResourceObservable looks up WarningDeepBrush through the control's resources and
            // updates the foreground when that resource changes.
            pergunta.Bind(TextBlock.ForegroundProperty, pergunta.GetResourceObservable("WarningDeepBrush"));
            pergunta.Bind(Visual.IsVisibleProperty, new Binding("NotaEhPergunta"));
            AutomationProperties.SetAutomationId(pergunta, "of-investimento-pergunta");
            AutomationProperties.SetLiveSetting(pergunta, AutomationLiveSetting.Polite);

            var aviso = NovoTexto("Aviso");
            aviso.Classes.Add("footnote");
            aviso.TextWrapping = TextWrapping.Wrap;
            // The converter turns the Aviso text into a visibility flag, so a null or empty
            // warning takes no space.
            aviso.Bind(Visual.IsVisibleProperty, new Binding("Aviso") { Converter = StringConverters.IsNotNullOrEmpty });

            var localNota = NovoTexto("LocalNota");
            localNota.Classes.Add("footnote");
            localNota.TextWrapping = TextWrapping.Wrap;
            localNota.Bind(Visual.IsVisibleProperty, new Binding("MostraLocalNota"));
            AutomationProperties.SetAutomationId(localNota, "of-investimento-local-nota");

            var local = new ComboBox
            {
                ItemsSource = InvestimentoEncontradoVM.LocaisPossiveis,
                PlaceholderText = "no Brasil ou no exterior?",
                MinWidth = 200,
            };
            local.Bind(ComboBox.SelectedItemProperty, new Binding("LocalEscolhido"));
            AutomationProperties.SetAutomationId(local, "of-investimento-local");
            AutomationProperties.SetName(local, "Onde o ativo está: no Brasil ou no exterior");
            // Campo puts the label above the picker; visibility is bound on that wrapper so the
            // label hides together with the picker.
            var campoDoLocal = Campo("Onde o ativo está", local);
            campoDoLocal.Bind(Visual.IsVisibleProperty, new Binding("PrecisaDoLocal"));

            // Both account pickers share this one visibility flag and the same Contas list, but
            // each writes its selection to a different property.
            var contas = new StackPanel { Spacing = 4 };
            contas.Bind(Visual.IsVisibleProperty, new Binding("PrecisaDasContas"));
            contas.Children.Add(Campo("O dinheiro da compra saiu de",
                EscolhaDeConta("ContaDaCompra", "of-investimento-dinheiro", "A conta de onde saiu o dinheiro da compra")));
            contas.Children.Add(Campo("O dinheiro da venda foi para",
                EscolhaDeConta("ContaDaVenda", "of-investimento-dinheiro-venda", "A conta para onde foi o dinheiro da venda")));

            // This line has no visibility binding of its own; it shows whenever the purchase panel
            // above it does.
            var semCompras = NovoTexto("SemComprasAviso");
            semCompras.TextWrapping = TextWrapping.Wrap;
            semCompras.Bind(TextBlock.ForegroundProperty, semCompras.GetResourceObservable("WarningDeepBrush"));
            AutomationProperties.SetAutomationId(semCompras, "of-investimento-sem-compras");
            AutomationProperties.SetLiveSetting(semCompras, AutomationLiveSetting.Polite);

            var dataDaCompra = new TextBox { Watermark = "dd/mm/aaaa", Width = 120 };
            dataDaCompra.Bind(TextBox.TextProperty, new Binding("CompraData"));
            MascaraDeData.SetLigada(dataDaCompra, true);
            AutomationProperties.SetAutomationId(dataDaCompra, "of-investimento-compra-data");
            AutomationProperties.SetName(dataDaCompra, "Data da compra deste investimento");

            var valorDaCompra = new TextBox { Width = 140 };
            valorDaCompra.Bind(TextBox.TextProperty, new Binding("CompraValor"));
            AutomationProperties.SetAutomationId(valorDaCompra, "of-investimento-compra-valor");
            AutomationProperties.SetName(valorDaCompra, "Valor aplicado na compra, na moeda da aplicação");

            var unidades = new TextBox { Width = 100 };
            unidades.Bind(TextBox.TextProperty, new Binding("CompraUnidades"));
            AutomationProperties.SetAutomationId(unidades, "of-investimento-compra-unidades");
            AutomationProperties.SetName(unidades, "Unidades compradas");

            // The three boxes add up to 360 pixels, so the WrapPanel moves a field to the next
            // line only when labels and spacing push past the column width.
            var dadosDaCompra = new WrapPanel();
            dadosDaCompra.Classes.Add("linha");
            dadosDaCompra.Children.Add(Campo("Data da compra", dataDaCompra));
            dadosDaCompra.Children.Add(Campo("Valor aplicado (na moeda)", valorDaCompra));
            dadosDaCompra.Children.Add(Campo("Unidades", unidades));

            var compra = new StackPanel { Spacing = 4 };
            compra.Bind(Visual.IsVisibleProperty, new Binding("PrecisaDaCompra"));
            compra.Children.Add(semCompras);
            compra.Children.Add(dadosDaCompra);

            var conta = NovoTexto("ContaDescricao");
            conta.Classes.Add("footnote");
            conta.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(conta, "of-investimento-conta");

            // caixinha and caixinhaNova both bind Caixinha, so a pick in the list shows up in the
            // text box, and a typed name goes to the same property.
            var caixinha = new ComboBox { PlaceholderText = "fora de caixinha", MinWidth = 180 };
            caixinha.Bind(ComboBox.ItemsSourceProperty, new Binding("Caixinhas"));
            // SelectedValue, not SelectedItem: a name typed below that is not in the list leaves
            // the picker empty, where SelectedItem would fall to null and write it back.
            caixinha.Bind(ComboBox.SelectedValueProperty, new Binding("Caixinha"));
            AutomationProperties.SetAutomationId(caixinha, "of-investimento-caixinha");
            AutomationProperties.SetName(caixinha, "Caixinha em que a aplicação nova vai morar");

            var caixinhaNova = new TextBox { MinWidth = 180 };
            caixinhaNova.Bind(TextBox.TextProperty, new Binding("Caixinha"));
            AutomationProperties.SetAutomationId(caixinhaNova, "of-investimento-caixinha-nome");
            AutomationProperties.SetName(caixinhaNova, "Nome da caixinha nova da aplicação");

            var escolhaDaCaixinha = new WrapPanel();
            escolhaDaCaixinha.Classes.Add("linha");
            escolhaDaCaixinha.Children.Add(Campo("Caixinha (opcional)", caixinha));
            escolhaDaCaixinha.Children.Add(Campo("Ou uma caixinha nova", caixinhaNova));

            var aplicacaoNova = new StackPanel { Spacing = 4 };
            // The account description and caixinha fields show under PrecisaDaConta, a different
            // flag from PrecisaDasContas used for the two account pickers.
            aplicacaoNova.Bind(Visual.IsVisibleProperty, new Binding("PrecisaDaConta"));
            aplicacaoNova.Children.Add(conta);
            aplicacaoNova.Children.Add(escolhaDaCaixinha);

            // Row controls see the row as their DataContext, so the hide button climbs to the
            // nearest UserControl ancestor to reach the panel's command and busy flag.
            var doPainel = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) };
            var ocultar = new Button
            {
                Content = "Ocultar por agora",
                Padding = new Thickness(0),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            ocultar.Classes.Add("link");
            // An empty Binding passes the row's whole DataContext as the command parameter, which
            // tells the command which investment to hide.
            ocultar.Bind(Button.CommandParameterProperty, new Binding());
            ocultar.Bind(Button.CommandProperty, new Binding("DataContext.OcultarInvestimentoCommand") { RelativeSource = doPainel });
            // While NaoEstaOcupado is false the button is disabled, whatever the command itself
            // reports.
            ocultar.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.NaoEstaOcupado") { RelativeSource = doPainel });
            ToolTip.SetTip(ocultar, "A linha sai da vista da tabela até você clicar em «Mostrar as ocultas»; nada é apagado e ela continua sem destino");
            AutomationProperties.SetAutomationId(ocultar, "of-investimento-ocultar");
            AutomationProperties.SetName(ocultar, "Ocultar este investimento da tabela por agora");

            // Children stack top to bottom in the order added; hidden ones take no space, so the
            // column's height follows which flags are on.
            var colunaDoDestino = new StackPanel { Spacing = 4 };
            Grid.SetColumn(colunaDoDestino, 3);
            colunaDoDestino.Children.Add(destino);
            colunaDoDestino.Children.Add(nota);
            colunaDoDestino.Children.Add(pergunta);
            colunaDoDestino.Children.Add(aviso);
            colunaDoDestino.Children.Add(localNota);
            colunaDoDestino.Children.Add(campoDoLocal);
            colunaDoDestino.Children.Add(contas);
            colunaDoDestino.Children.Add(compra);
            colunaDoDestino.Children.Add(aplicacaoNova);
            colunaDoDestino.Children.Add(ocultar);
            linha.Children.Add(colunaDoDestino);

            // The root holds both title and grid so one call returns both; the 2-pixel top and
            // bottom margins separate consecutive rows.
            var raiz = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            raiz.Children.Add(tituloDaSecao);
            raiz.Children.Add(linha);
            return raiz;
        }

        /// <summary>
        /// The text binds Text by path against the inherited DataContext; callers add classes,
        /// wrapping and alignment afterwards.
        /// </summary>
        private static TextBlock NovoTexto(string caminho)
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding(caminho));
            return texto;
        }

        /// <summary>
        /// The label is a fixed string, not a binding; the rotulo and campo classes are the only
        /// styling applied here.
        /// </summary>
        private static StackPanel Campo(string rotulo, Control controle)
        {
            var titulo = new TextBlock { Text = rotulo };
            titulo.Classes.Add("rotulo");
            var campo = new StackPanel();
            campo.Classes.Add("campo");
            campo.Children.Add(titulo);
            campo.Children.Add(controle);
            return campo;
        }

        /// <summary>
        /// selecionada is the property path the selection writes back to; every call reads its
        /// items from the same Contas path.
        /// </summary>
        private static ComboBox EscolhaDeConta(string selecionada, string automationId, string nome)
        {
            var escolha = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PlaceholderText = "escolha a conta",
            };
            escolha.Bind(ComboBox.ItemsSourceProperty, new Binding("Contas"));
            escolha.Bind(ComboBox.SelectedItemProperty, new Binding(selecionada));
            AutomationProperties.SetAutomationId(escolha, automationId);
            AutomationProperties.SetName(escolha, nome);
            return escolha;
        }

        /// <summary>A destination in the choice of where the item goes: its label.</summary>
        private static Control CriarItemDeDestino()
        {
            var texto = new TextBlock();
            // Rotulo resolves against the destination item the template receives as its
            // DataContext.
            texto.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            return texto;
        }
    }
}
