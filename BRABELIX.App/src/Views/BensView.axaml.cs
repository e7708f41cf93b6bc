/*
 * Builds the visual pieces of BensView from a service provider: a row for each item, and a single
 * bound text block. Build_1 lays out a four-column Grid whose text cells read properties of the
 * row's own data context. The attach button takes its enabled state and command from the
 * BensViewModel found on the nearest ItemsControl ancestor, and sends a property of the row item
 * as the command parameter. Both builders share CreateContext, which carries the root BensView
 * when the provider offers one. PopulateXamlClosure chooses between two populate routes for an
 * existing view.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class BensView : UserControl
    {
        /// <summary>
        /// Calls dyi with the view when it is set and returns at once. Otherwise it calls dyk with
        /// a fresh root service provider built from a null parent, so exactly one of the two runs
        /// for each call.
        /// </summary>
        private static void PopulateXamlClosure(BensView obj)
        {
            if (dyi != null)
            {
                dyi(obj);
                return;
            }
            dyk(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), obj);
        }

        private sealed partial class XamlClosure_18
        {
            public static global::System.Object Build_1(global::System.IServiceProvider prov)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::BRABELIX.App.Views.BensView> context = CreateContext(prov);

                // Sets the target property on the shared context only while ProvideValue runs, so
                // the extension knows which property it serves. Clearing it afterwards keeps the
                // next provide from seeing a stale target. The resulting binding is applied with
                // no anchor.
                void BindTo(AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding)
                {
                    context.ProvideTargetProperty = property;
                    var provided = binding.ProvideValue((IServiceProvider)context);
                    context.ProvideTargetProperty = null;
                    AvaloniaObjectExtensions.Bind(target, property, (IBinding)provided, (object)null);
                }

                // One-step path read through property change notification. With no explicit source
                // it resolves against the target element's DataContext, which inside a row is the
                // item itself.
                static CompiledBindingExtension ItemPath(IPropertyInfo property) =>
                    new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());

                // Walks up to the first ItemsControl ancestor (level 0), reads its DataContext,
                // casts it to BensViewModel and then reads the given property. This lets a row
                // reach view-model members even though its own DataContext is the item.
                static CompiledBindingExtension ViewModelPath(IPropertyInfo property) =>
                    new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                        .Ancestor(typeof(ItemsControl), 0)
                        .Property((IPropertyInfo)(StyledProperty<object>)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .TypeCast<BensViewModel>()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());

                var grid = new Grid();
                context.IntermediateRoot = grid;
                grid.BeginInit();
                context.PushParent(grid);
                // Column 0 takes all leftover width, and columns 1 to 3 size to their content. The
                // content has fixed widths, so the columns line up across rows: 120 for the value,
                // 170 for the account, and 230 plus the 16 left margin, 246 in all, for the
                // actions.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(0, GridUnitType.Auto)
                };

                var tipo = new TextBlock();
                // Each element follows the same order: BeginInit, add to parent, push on the
                // context, set properties and bindings, pop, EndInit. Pushes and pops stay
                // balanced so the context's parent stack matches the tree being built.
                tipo.BeginInit();
                grid.Children.Add(tipo);
                context.PushParent(tipo);
                Grid.SetColumn(tipo, 0);
                BindTo(tipo, TextBlock.TextProperty, ItemPath(CompiledAvaloniaXaml.XamlIlHelpers.ajjh()));
                AutomationProperties.SetAutomationId(tipo, "bem-comp-tipo");
                context.PopParent();
                tipo.EndInit();

                var valor = new TextBlock();
                valor.BeginInit();
                grid.Children.Add(valor);
                context.PushParent(valor);
                Grid.SetColumn(valor, 1);
                BindTo(valor, TextBlock.TextProperty, ItemPath(CompiledAvaloniaXaml.XamlIlHelpers.ajjj()));
                AutomationProperties.SetAutomationId(valor, "bem-comp-valor");
                valor.Width = 120;
                valor.TextAlignment = TextAlignment.Right;
                context.PopParent();
                valor.EndInit();

                var conta = new TextBlock();
                conta.BeginInit();
                grid.Children.Add(conta);
                context.PushParent(conta);
                Grid.SetColumn(conta, 2);
                BindTo(conta, TextBlock.TextProperty, ItemPath(CompiledAvaloniaXaml.XamlIlHelpers.ajjl()));
                AutomationProperties.SetAutomationId(conta, "bem-comp-conta");
                conta.Width = 170;
                conta.TextAlignment = TextAlignment.Right;
                context.PopParent();
                conta.EndInit();

                // Right-aligned horizontal strip that holds the receipt text and the attach
                // button, 6 units apart.
                var acoes = new StackPanel();
                acoes.BeginInit();
                grid.Children.Add(acoes);
                context.PushParent(acoes);
                Grid.SetColumn(acoes, 3);
                acoes.Orientation = Orientation.Horizontal;
                acoes.HorizontalAlignment = HorizontalAlignment.Right;
                acoes.Spacing = 6;
                acoes.Width = 230;
                acoes.Margin = new Thickness(16, 0, 0, 0);

                var comprovante = new TextBlock();
                comprovante.BeginInit();
                acoes.Children.Add(comprovante);
                context.PushParent(comprovante);
                BindTo(comprovante, TextBlock.TextProperty, ItemPath(CompiledAvaloniaXaml.XamlIlHelpers.ajjn()));
                comprovante.Classes.Add("muted");
                comprovante.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(comprovante, "bem-comp-comprovante");
                context.PopParent();
                comprovante.EndInit();

                var anexar = new Button();
                anexar.BeginInit();
                acoes.Children.Add(anexar);
                context.PushParent(anexar);
                anexar.Classes.Add("link");
                anexar.Content = "anexar comprovante";
                anexar.Padding = new Thickness(6, 0, 6, 0);
                anexar.MinHeight = 24;
                anexar.VerticalContentAlignment = VerticalAlignment.Center;
                // Visibility comes from the item, but enabled state and command come from the view
                // model. A button can therefore be shown for one row yet disabled for the whole
                // list. The parameter tells the shared command which item it acts on.
                BindTo(anexar, Visual.IsVisibleProperty, ItemPath(CompiledAvaloniaXaml.XamlIlHelpers.ajjp()));
                BindTo(anexar, InputElement.IsEnabledProperty, ViewModelPath(CompiledAvaloniaXaml.XamlIlHelpers.aftz()));
                BindTo(anexar, Button.CommandProperty, ViewModelPath(CompiledAvaloniaXaml.XamlIlHelpers.ajjr()));
                BindTo(anexar, Button.CommandParameterProperty, ItemPath(CompiledAvaloniaXaml.XamlIlHelpers.ajju()));
                AutomationProperties.SetAutomationId(anexar, "bem-comp-anexar");
                // Gives assistive technology a fuller description than the short visible label.
                AutomationProperties.SetName(anexar, "Anexar o comprovante desta parcela (PDF ou imagem)");
                context.PopParent();
                anexar.EndInit();

                context.PopParent();
                acoes.EndInit();

                // Matches the push of the grid made before its columns were set, leaving the
                // parent stack as it was at the start.
                context.PopParent();
                grid.EndInit();
                return grid;
            }

            /// <summary>
            /// Creates the context that both builders use, with the provider, a one-element object
            /// array and the view's resource URI.
            /// </summary>
            public static CompiledAvaloniaXaml.XamlIlContext.Context<global::BRABELIX.App.Views.BensView> CreateContext(global::System.IServiceProvider prov)
            {
                var context = new CompiledAvaloniaXaml.XamlIlContext.Context<global::BRABELIX.App.Views.BensView>(prov, new object[] {(object)CompiledAvaloniaXaml.ccs.cdm.Singleton}, "avares://BRABELIX.App/Views/BensView.axaml");
                if (prov != null)
                {
                    // A root object from the provider is cast to BensView, and a root of another
                    // type makes that cast throw. With no provider, or without that service,
                    // RootObject is left unset.
                    var service = prov.GetService(typeof(Avalonia.Markup.Xaml.IRootObjectProvider));
                    if (service != null)
                    {
                        service = ((Avalonia.Markup.Xaml.IRootObjectProvider)service).RootObject;
                        context.RootObject = (BensView)service;
                    }
                }
                return context;
            }

            public static global::System.Object Build_2(global::System.IServiceProvider prov)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::BRABELIX.App.Views.BensView> context = CreateContext(prov);
                var texto = new TextBlock();
                context.IntermediateRoot = texto;
                texto.BeginInit();
                context.PushParent(texto);
                // A binding built with no path binds to the TextBlock's DataContext as a whole.
                // That value passes through EmMaiusculas.Instancia before it reaches Text.
                var binding = new CompiledBindingExtension();
                binding.Converter = (IValueConverter)EmMaiusculas.Instancia;
                context.ProvideTargetProperty = TextBlock.TextProperty;
                var provided = binding.ProvideValue((IServiceProvider)context);
                context.ProvideTargetProperty = null;
                AvaloniaObjectExtensions.Bind(texto, TextBlock.TextProperty, (IBinding)provided, (object)null);
                context.PopParent();
                texto.EndInit();
                return texto;
            }
        }
    }
}
