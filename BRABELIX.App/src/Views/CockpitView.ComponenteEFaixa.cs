/*
 * Builds two row templates for CockpitView as Avalonia control trees. Build_7 returns a
 * "linha-tabela" Border holding a two-column Grid: the left column has a BolinhaDaCor dot with
 * wrapped text beside it and a "footnote" line under them, shown only when its binding is true,
 * and the right column has right-aligned text. Build_8 returns a three-column Grid of "footnote"
 * texts. Both methods get a context from CreateContext and use it as a parent stack: each control
 * is pushed before its bindings are created and popped after, so each ProvideValue sees the
 * current element and the target property set just before it. The bindings name no explicit source
 * and read properties through INotifyPropertyChanged accessors, so the texts, dot and visibility
 * follow the data object the returned root is given.
 */
using System.ComponentModel;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
namespace BRABELIX.App.Views{
    public partial class CockpitView : UserControl
    {
        private partial class XamlClosure_25
        {
            /// <summary>
            /// Takes the service provider passed to the template and returns the root Border; a new
            /// Border and all its children are created on every call, so each call yields a
            /// separate tree.
            /// </summary>
            public static global::System.Object Build_7(global::System.IServiceProvider param__)
            {
                // The context carries the parent stack and target property that the bindings below
                // depend on, so it must exist before any control is pushed.
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> xamlIlContext = CreateContext(param__);
                // Setting IntermediateRoot first makes this Border the context's root for the rest
                // of the build.
                xamlIlContext.IntermediateRoot = new Avalonia.Controls.Border();
                global::Avalonia.Controls.Border obj195 = (Avalonia.Controls.Border)xamlIlContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(obj195)).BeginInit();
                // obj195, obj196, debugRoot and obj197 all refer to this one Border, so a change
                // made through any of them lands on the returned control.
                global::Avalonia.Controls.Border obj196 = (Avalonia.Controls.Border)obj195;
                // Pushed first and popped as the last step, the Border stays at the bottom of the
                // parent stack while every descendant is built.
                xamlIlContext.PushParent(obj196);
                // Keeps the Border typed as object for the closing EndInit, which must pair with
                // the BeginInit called just above.
                object obj1951 = obj195;
                global::Avalonia.Controls.Border debugRoot = (Avalonia.Controls.Border)obj196;
                // The "linha-tabela" class lets styles defined elsewhere select this row Border.
                debugRoot.Classes.Add("linha-tabela");
                global::Avalonia.Controls.Border obj197 = (Avalonia.Controls.Border)debugRoot;
                // The Grid becomes the Border's single Child and splits the row between a
                // descriptive stack on the left and a value text on the right.
                global::Avalonia.Controls.Grid xamlIlConstructor13 = new Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid obj198 = (Avalonia.Controls.Grid)xamlIlConstructor13;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor13)).BeginInit();
                obj197.Child = (Avalonia.Controls.Control)obj198;
                global::Avalonia.Controls.Grid obj199 = (Avalonia.Controls.Grid)obj198;
                global::Avalonia.Controls.Grid obj200 = (Avalonia.Controls.Grid)obj199;
                xamlIlContext.PushParent(obj200);
                // Column 0 is Star with MinWidth 140, and column 1 uses the parameterless
                // GridLength, which sizes as Auto. Column 1 therefore takes the value text's width
                // plus its 12 left margin, and column 0 takes the rest. For example, in a Grid 400
                // wide with an 80-wide value, column 1 gets 92 and column 0 gets 400 - 92 = 308.
                // Column 0 is still held at 140 or more when the row is narrower.
                global::Avalonia.Controls.Grid xamlIlConstructor0 = (Avalonia.Controls.Grid)obj200;
                global::Avalonia.Controls.Grid obj201 = (Avalonia.Controls.Grid)xamlIlConstructor0;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)(xamlIlConstructor0.ColumnDefinitions)).Add(new Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star),
                        MinWidth = 140
                    });
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)((Avalonia.Controls.Grid)obj201).ColumnDefinitions).Add(new Avalonia.Controls.ColumnDefinition()
                    {
                        Width = new global::Avalonia.Controls.GridLength()
                    });
                // The StackPanel in column 0 stacks the dot-and-text line above the footnote line.
                global::Avalonia.Controls.StackPanel xamlIlConstructor1 = new Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel obj202 = (Avalonia.Controls.StackPanel)xamlIlConstructor1;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor1)).BeginInit();
                global::Avalonia.Controls.StackPanel obj203 = (Avalonia.Controls.StackPanel)obj202;
                ((global::Avalonia.Controls.Panel)((Avalonia.Controls.Grid)obj199)).Children.Add((Avalonia.Controls.Control)obj203);
                global::Avalonia.Controls.StackPanel obj204 = (Avalonia.Controls.StackPanel)obj203;
                xamlIlContext.PushParent(obj204);
                // Column 0 is set explicitly, and Spacing 0 leaves no gap between the two stacked
                // lines.
                obj204.SetValue(Avalonia.Controls.Grid.ColumnProperty, 0);
                obj204.Spacing = 0;
                global::Avalonia.Controls.StackPanel obj205 = (Avalonia.Controls.StackPanel)obj204;
                global::Avalonia.Controls.StackPanel obj206 = (Avalonia.Controls.StackPanel)obj205;
                // The DockPanel puts the dot on the left, and the text, as its last child, fills
                // the remaining width because LastChildFill is true; that width is what the text
                // wraps against.
                global::Avalonia.Controls.DockPanel xamlIlConstructor2 = new Avalonia.Controls.DockPanel();
                global::Avalonia.Controls.DockPanel obj207 = (Avalonia.Controls.DockPanel)xamlIlConstructor2;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor2)).BeginInit();
                ((global::Avalonia.Controls.Panel)obj206).Children.Add((Avalonia.Controls.Control)obj207);
                global::Avalonia.Controls.DockPanel obj208 = (Avalonia.Controls.DockPanel)obj207;
                global::Avalonia.Controls.DockPanel obj209 = (Avalonia.Controls.DockPanel)obj208;
                xamlIlContext.PushParent(obj209);
                obj209.LastChildFill = true;
                global::Avalonia.Controls.DockPanel obj210 = (Avalonia.Controls.DockPanel)obj209;
                global::Avalonia.Controls.DockPanel obj211 = (Avalonia.Controls.DockPanel)obj210;
                // The dot is a BolinhaDaCor sized 10 by 10, and its CorProperty is bound below.
                BolinhaDaCor xamlIlConstructor3 = new BolinhaDaCor();
                BolinhaDaCor obj212 = (BolinhaDaCor)xamlIlConstructor3;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor3)).BeginInit();
                ((global::Avalonia.Controls.Panel)obj211).Children.Add((Avalonia.Controls.Control)obj212);
                BolinhaDaCor obj213 = (BolinhaDaCor)obj212;
                BolinhaDaCor obj214 = (BolinhaDaCor)obj213;
                xamlIlContext.PushParent(obj214);
                obj214.Width = 10;
                obj214.Height = 10;
                BolinhaDaCor obj215 = (BolinhaDaCor)obj214;
                BolinhaDaCor obj216 = (BolinhaDaCor)obj215;
                // The path reads the property supplied by XamlIlHelpers.allk() through an
                // INotifyPropertyChanged accessor, so the dot follows the source whenever it
                // raises PropertyChanged for that property.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor4 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.allk(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext68 = xamlIlContext;
                // ProvideTargetProperty is set only around ProvideValue so the extension knows it
                // is targeting CorProperty; clearing it afterwards keeps the next extension from
                // seeing a stale target.
                xamlIlContext.ProvideTargetProperty = BolinhaDaCor.CorProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj217 = xamlIlConstructor4.ProvideValue(outerContext68);
                xamlIlContext.ProvideTargetProperty = null;
                // Bind attaches the resolved binding to the dot's CorProperty; because the binding
                // names no source, it resolves against the data context the dot inherits.
                obj216.Bind(BolinhaDaCor.CorProperty, (Avalonia.Data.IBinding)obj217);
                // Dock.Left puts the dot at the start of the line. Its 8 right margin plus its 10
                // width add up to 18, which is the footnote's left margin below, so the footnote
                // lines up under the text rather than under the dot.
                Avalonia.Controls.DockPanel.SetDock(obj215, Avalonia.Controls.Dock.Left);
                obj215.Margin = new Avalonia.Thickness(0, 0, 8, 0);
                // Vertical centering keeps the dot beside the middle of the text when the text
                // wraps onto several lines.
                obj215.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                // AutomationIds such as this one let UI automation find each part of a row by a
                // fixed name.
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj214, "cockpit-parcela-cor");
                // Each PopParent must follow its PushParent in reverse order; a control left
                // pushed would become the parent seen by every later binding.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor3)).EndInit();
                // The second DockPanel child is the main text; since it wraps, long text makes the
                // row taller instead of wider.
                global::Avalonia.Controls.TextBlock xamlIlConstructor5 = new Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj218 = (Avalonia.Controls.TextBlock)xamlIlConstructor5;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor5)).BeginInit();
                ((global::Avalonia.Controls.Panel)obj211).Children.Add((Avalonia.Controls.Control)obj218);
                global::Avalonia.Controls.TextBlock obj219 = (Avalonia.Controls.TextBlock)obj218;
                global::Avalonia.Controls.TextBlock obj220 = (Avalonia.Controls.TextBlock)obj219;
                xamlIlContext.PushParent(obj220);
                global::Avalonia.Controls.TextBlock obj221 = (Avalonia.Controls.TextBlock)obj220;
                global::Avalonia.Controls.TextBlock obj222 = (Avalonia.Controls.TextBlock)obj221;
                // Same binding pattern as the dot, with the path from alln() and TextProperty as
                // the target.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor6 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.alln(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext69 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj223 = xamlIlConstructor6.ProvideValue(outerContext69);
                xamlIlContext.ProvideTargetProperty = null;
                obj222.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)obj223);
                obj221.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj220, "cockpit-parcela-natureza");
                // The text is popped and ended before its DockPanel, keeping the
                // inner-before-outer order.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor5)).EndInit();
                // Pops the DockPanel now that both of its children are finished; its EndInit
                // follows.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor2)).EndInit();
                // The second item of the StackPanel is the footnote line under the dot and text.
                global::Avalonia.Controls.TextBlock xamlIlConstructor7 = new Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj224 = (Avalonia.Controls.TextBlock)xamlIlConstructor7;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor7)).BeginInit();
                ((global::Avalonia.Controls.Panel)obj206).Children.Add((Avalonia.Controls.Control)obj224);
                global::Avalonia.Controls.TextBlock obj225 = (Avalonia.Controls.TextBlock)obj224;
                global::Avalonia.Controls.TextBlock obj226 = (Avalonia.Controls.TextBlock)obj225;
                xamlIlContext.PushParent(obj226);
                global::Avalonia.Controls.TextBlock obj227 = (Avalonia.Controls.TextBlock)obj226;
                global::Avalonia.Controls.TextBlock obj228 = (Avalonia.Controls.TextBlock)obj227;
                // The footnote's text comes from the property that allp() supplies.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor8 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.allp(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext70 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj229 = xamlIlConstructor8.ProvideValue(outerContext70);
                xamlIlContext.ProvideTargetProperty = null;
                obj228.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)obj229);
                ((global::Avalonia.Controls.StyledElement)((Avalonia.Controls.TextBlock)obj227)).Classes.Add("footnote");
                // A left margin of 18 equals the dot's 10 width plus its 8 right margin, so this
                // line starts exactly where the text above it starts.
                obj227.Margin = new Avalonia.Thickness(18, 0, 0, 0);
                obj227.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                // IsVisible is bound to the property from allr(); when that value is false the
                // footnote is not shown and takes no space in the StackPanel, so the row shrinks
                // to the single line above.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor9 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.allr(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext71 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj230 = xamlIlConstructor9.ProvideValue(outerContext71);
                xamlIlContext.ProvideTargetProperty = null;
                obj228.Bind(Avalonia.Visual.IsVisibleProperty, (Avalonia.Data.IBinding)obj230);
                // obj227 is another alias of the footnote TextBlock, so the AutomationId lands on
                // the same control.
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj227, "cockpit-parcela-semvalor");
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor7)).EndInit();
                // Pops the StackPanel only after both of its lines are complete.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor1)).EndInit();
                // The value text is added directly to the Grid, after the StackPanel.
                global::Avalonia.Controls.TextBlock xamlIlConstructor10 = new Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj231 = (Avalonia.Controls.TextBlock)xamlIlConstructor10;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor10)).BeginInit();
                ((global::Avalonia.Controls.Panel)((Avalonia.Controls.Grid)obj199)).Children.Add((Avalonia.Controls.Control)obj231);
                global::Avalonia.Controls.TextBlock obj232 = (Avalonia.Controls.TextBlock)obj231;
                global::Avalonia.Controls.TextBlock obj233 = (Avalonia.Controls.TextBlock)obj232;
                xamlIlContext.PushParent(obj233);
                // This is the Auto column, so this text's desired width plus margin decides how
                // wide column 1 is and how much is left for column 0.
                obj233.SetValue(Avalonia.Controls.Grid.ColumnProperty, 1);
                global::Avalonia.Controls.TextBlock obj234 = (Avalonia.Controls.TextBlock)obj233;
                global::Avalonia.Controls.TextBlock obj235 = (Avalonia.Controls.TextBlock)obj234;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor11 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.allu(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext72 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj236 = xamlIlConstructor11.ProvideValue(outerContext72);
                xamlIlContext.ProvideTargetProperty = null;
                // The value text is bound to the property that allu() supplies.
                obj235.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)obj236);
                // Right alignment and a 12 left margin keep the value against the right edge with
                // a gap from column 0. Top alignment keeps it level with the first line when the
                // left side wraps or shows the footnote.
                obj233.TextAlignment = Avalonia.Media.TextAlignment.Right;
                obj233.Margin = new Avalonia.Thickness(12, 0, 0, 0);
                obj233.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj232, "cockpit-parcela-valor");
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor10)).EndInit();
                // Pops the Grid and ends it; the Border is popped and ended after it, which
                // reverses the order in which they were pushed.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor0)).EndInit();
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(obj1951)).EndInit();
                // Returns the Border, whose data context is supplied by whoever hosts it.
                return obj195;
            }
            /// <summary>
            /// Returns a Grid with three footnote texts on one line; like Build_7, it builds a new
            /// tree on every call.
            /// </summary>
            public static object Build_8(global::System.IServiceProvider param__)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> xamlIlContext = CreateContext(param__);
                // Here the Grid itself is the root, with no wrapping Border.
                xamlIlContext.IntermediateRoot = new Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid obj237 = (Avalonia.Controls.Grid)xamlIlContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(obj237)).BeginInit();
                global::Avalonia.Controls.Grid obj238 = (Avalonia.Controls.Grid)obj237;
                xamlIlContext.PushParent(obj238);
                object obj2371 = obj237;
                global::Avalonia.Controls.Grid xamlIlConstructor14 = (Avalonia.Controls.Grid)obj238;
                // A new ColumnDefinitions list is filled and then assigned whole; its Capacity of
                // 3 matches the three columns added.
                global::Avalonia.Controls.ColumnDefinitions obj239 = new Avalonia.Controls.ColumnDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(obj239)).Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(obj239)).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(obj239)).Add(new Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength()));
                ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)(obj239)).Add(new Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength()));
                // Column 0 is Star, and columns 1 and 2 use the parameterless GridLength (Auto),
                // so the two right columns take their texts' widths and column 0 gets the rest.
                // For example, in a Grid 300 wide with a 40-wide text in column 1 (56 with its 8
                // and 8 margins) and a 60-wide text in column 2, column 0 gets 300 - 56 - 60 =
                // 184.
                xamlIlConstructor14.ColumnDefinitions = obj239;
                // Adds 1 above and 1 below the Grid and nothing at the sides.
                obj238.Margin = new Avalonia.Thickness(0, 1, 0, 1);
                // The column 0 text is added straight to the Grid's Children.
                global::Avalonia.Controls.TextBlock xamlIlConstructor15 = new Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj240 = (Avalonia.Controls.TextBlock)xamlIlConstructor15;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor15)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)(xamlIlConstructor14.Children)).Add((Avalonia.Controls.Control)obj240);
                global::Avalonia.Controls.TextBlock obj241 = (Avalonia.Controls.TextBlock)obj240;
                global::Avalonia.Controls.TextBlock obj242 = (Avalonia.Controls.TextBlock)obj241;
                xamlIlContext.PushParent(obj242);
                obj242.SetValue(Avalonia.Controls.Grid.ColumnProperty, 0);
                global::Avalonia.Controls.TextBlock obj243 = (Avalonia.Controls.TextBlock)obj242;
                global::Avalonia.Controls.TextBlock obj244 = (Avalonia.Controls.TextBlock)obj243;
                // The column 0 text is bound to the property that almb() supplies.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor16 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.almb(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext73 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj245 = xamlIlConstructor16.ProvideValue(outerContext73);
                xamlIlContext.ProvideTargetProperty = null;
                obj244.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)obj245);
                ((global::Avalonia.Controls.StyledElement)((Avalonia.Controls.TextBlock)obj243)).Classes.Add("footnote");
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj242, "graf-fronteira-rotulo");
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor15)).EndInit();
                // The column 1 text has margins of 8 on both sides, which separate it from both
                // neighbours because no column spacing is set here.
                global::Avalonia.Controls.TextBlock xamlIlConstructor17 = new Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj246 = (Avalonia.Controls.TextBlock)xamlIlConstructor17;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor17)).BeginInit();
                ((global::Avalonia.Controls.Panel)((Avalonia.Controls.Grid)obj238)).Children.Add((Avalonia.Controls.Control)obj246);
                global::Avalonia.Controls.TextBlock obj247 = (Avalonia.Controls.TextBlock)obj246;
                global::Avalonia.Controls.TextBlock obj248 = (Avalonia.Controls.TextBlock)obj247;
                xamlIlContext.PushParent(obj248);
                obj248.SetValue(Avalonia.Controls.Grid.ColumnProperty, 1);
                global::Avalonia.Controls.TextBlock obj249 = (Avalonia.Controls.TextBlock)obj248;
                global::Avalonia.Controls.TextBlock obj250 = (Avalonia.Controls.TextBlock)obj249;
                // The column 1 text is bound to the property that alme() supplies.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor18 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.alme(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext74 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj251 = xamlIlConstructor18.ProvideValue(outerContext74);
                xamlIlContext.ProvideTargetProperty = null;
                obj250.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)obj251);
                ((global::Avalonia.Controls.StyledElement)((Avalonia.Controls.TextBlock)obj249)).Classes.Add("footnote");
                obj249.Margin = new Avalonia.Thickness(8, 0, 8, 0);
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj248, "graf-fronteira-fatia");
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor17)).EndInit();
                // The column 2 text has no margin, so it sits against the Grid's right edge.
                global::Avalonia.Controls.TextBlock xamlIlConstructor19 = new Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock obj252 = (Avalonia.Controls.TextBlock)xamlIlConstructor19;
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor19)).BeginInit();
                ((global::Avalonia.Controls.Panel)((Avalonia.Controls.Grid)obj238)).Children.Add((Avalonia.Controls.Control)obj252);
                global::Avalonia.Controls.TextBlock obj253 = (Avalonia.Controls.TextBlock)obj252;
                global::Avalonia.Controls.TextBlock obj254 = (Avalonia.Controls.TextBlock)obj253;
                xamlIlContext.PushParent(obj254);
                obj254.SetValue(Avalonia.Controls.Grid.ColumnProperty, 2);
                global::Avalonia.Controls.TextBlock obj255 = (Avalonia.Controls.TextBlock)obj254;
                global::Avalonia.Controls.TextBlock obj256 = (Avalonia.Controls.TextBlock)obj255;
                // The column 2 text is bound to the property that almh() supplies.
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension xamlIlConstructor20 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.almh(), Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<CockpitView> outerContext75 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension obj257 = xamlIlConstructor20.ProvideValue(outerContext75);
                xamlIlContext.ProvideTargetProperty = null;
                obj256.Bind(Avalonia.Controls.TextBlock.TextProperty, (Avalonia.Data.IBinding)obj257);
                ((global::Avalonia.Controls.StyledElement)((Avalonia.Controls.TextBlock)obj255)).Classes.Add("footnote");
                global::Avalonia.Automation.AutomationProperties.SetAutomationId(obj254, "graf-fronteira-valor");
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(xamlIlConstructor19)).EndInit();
                // Pops the Grid and ends its initialization last, after all three children have
                // ended theirs.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(obj2371)).EndInit();
                // Returns the Grid; its bindings resolve once it receives a data context.
                return obj237;
            }
        }
    }
}
