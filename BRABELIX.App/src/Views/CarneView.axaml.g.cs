using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class CarneView : UserControl
    {
        public static FuncDataTemplate<BlocoCarneDoCpf> ModeloDoBlocoPorCpf { get; } = new((_, _) => CriarResumoCarnePorCpf());

        private static Control CriarResumoCarnePorCpf()
        {
            var painel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 6, 0, 0)
            };
            painel.Bind(AutomationProperties.NameProperty,
                new Binding(nameof(BlocoCarneDoCpf.NomeAcessivel)));

            var nome = new TextBlock();
            painel.Children.Add(nome);
            nome.Bind(TextBlock.TextProperty,
                new Binding(nameof(BlocoCarneDoCpf.Titulo)));
            nome.FontWeight = FontWeight.SemiBold;
            AutomationProperties.SetAutomationId(nome, "carne-por-cpf-nome");

            var resumo = new TextBlock();
            painel.Children.Add(resumo);
            resumo.Bind(TextBlock.TextProperty,
                new Binding(nameof(BlocoCarneDoCpf.ResumoTxt)));
            resumo.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(resumo, "carne-por-cpf-resumo");

            var ressalva = new TextBlock();
            painel.Children.Add(ressalva);
            ressalva.Bind(TextBlock.TextProperty,
                new Binding(nameof(BlocoCarneDoCpf.Ressalva)));
            ressalva.Classes.Add("footnote");
            ressalva.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(ressalva, "carne-por-cpf-ressalva");

            return painel;
        }
    }
}
