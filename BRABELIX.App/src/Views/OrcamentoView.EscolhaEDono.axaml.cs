namespace BRABELIX.App.Views;using Avalonia.Markup.Xaml;using Avalonia.Controls;using Avalonia;using Avalonia.Automation;using Avalonia.Controls.Templates;using Avalonia.Data;using Avalonia.Layout;using Avalonia.Media;public partial class OrcamentoView:UserControl{private static void Initialize(OrcamentoView c)=>AvaloniaXamlLoader.Load(c);
/// <summary>
/// Builds one CheckBox per item. Bindings are by property name, so the item needs Nome, Marcada
/// and NomeDaMarca; a missing one fails silently and leaves that value unset.
/// </summary>
private static IDataTemplate CriarTemplateEscolhaPessoa()=>new FuncDataTemplate<object>((_,_)=>{
var escolha=new CheckBox();
escolha.Bind(ContentControl.ContentProperty,new Binding("Nome"));
// Default binding mode for IsChecked is two-way, so ticking writes Marcada back to the item.
escolha.Bind(CheckBox.IsCheckedProperty,new Binding("Marcada"));
AutomationProperties.SetAutomationId(escolha,"orc-escolher-pessoa");
escolha.Bind(AutomationProperties.NameProperty,new Binding("NomeDaMarca"));
return escolha;});
/// <summary>
/// The AutomationId is the same on every row, so a row is told apart only by its bound
/// NomeAcessivel.
/// </summary>
private static IDataTemplate CriarTemplateDonoItem()=>new FuncDataTemplate<object>((_,_)=>{
var item=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8d,Margin=new Thickness(0d,2d,0d,2d)};
AutomationProperties.SetAutomationId(item,"orc-dono-item");
item.Bind(AutomationProperties.NameProperty,new Binding("NomeAcessivel"));
var marca=new CheckBox{VerticalAlignment=VerticalAlignment.Center};
marca.Bind(CheckBox.IsCheckedProperty,new Binding("Marcada"));
AutomationProperties.SetAutomationId(marca,"orc-dono-marca");
// NomeDaMarca names the checkbox separately from the row's NomeAcessivel.
marca.Bind(AutomationProperties.NameProperty,new Binding("NomeDaMarca"));
item.Children.Add(marca);
var nome=new TextBlock{FontWeight=FontWeight.SemiBold,VerticalAlignment=VerticalAlignment.Center};
nome.Bind(TextBlock.TextProperty,new Binding("Categoria"));
item.Children.Add(nome);
var detalhe=new TextBlock{VerticalAlignment=VerticalAlignment.Center};
detalhe.Bind(TextBlock.TextProperty,new Binding("Detalhe"));
detalhe.Classes.Add("footnote");
item.Children.Add(detalhe);
return item;});}
