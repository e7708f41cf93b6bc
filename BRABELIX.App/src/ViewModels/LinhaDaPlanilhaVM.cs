/*
 * Shows the rows and month columns of a budget spreadsheet preview so they can be edited before
 * import. Each view model writes the user's choices straight into the preview object it wraps
 * (Trazer, CategoriaId) and then calls the mudou callback given by its owner, so the owner can
 * recompute after any change. The setters return early when nothing changes, so the callback runs
 * only on real changes. A row offers only the categories of its own nature, income or expense.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data;
using BRABELIX.Import.Planilha;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels
{
    /// Uma linha (categoria) da planilha do orçamento (<see cref="BRABELIX.Import.Planilha.LinhaDaPrevia"/>) na tela.
    public sealed class LinhaDaPlanilhaVM : ObservableObject
    {
        private readonly Action _mudou;
        private CategoriaDoMapa? _categoria;

        public LinhaDaPlanilhaVM(LinhaDaPrevia l, IReadOnlyList<CategoriaDoMapa> categorias, Action mudou)
        {
            L = l;
            _mudou = mudou;
            // The list is filtered by Receita, so an income row can only be sent to an income
            // category, and an expense row to an expense one.
            Categorias = categorias.Where(c => c.Receita == l.Linha.Receita).ToList();
            // The starting selection comes from the preview's CategoriaId. An id that is not in
            // the filtered list leaves the selection empty.
            _categoria = Categorias.FirstOrDefault(c => c.Id == l.CategoriaId);
        }

        public LinhaDaPrevia L { get; }
        public IReadOnlyList<CategoriaDoMapa> Categorias { get; }

        public string Rotulo => L.Linha.Rotulo;
        public string GrupoTxt => L.Linha.Grupo ?? "";
        public string NaturezaTxt => L.Linha.Receita ? "receita" : "despesa";
        /// <summary>
        /// With the "C2" format and pt-BR, a total of 1234.5 shows as "R$ 1.234,50".
        /// </summary>
        public string TotalFmt => L.Linha.Total.ToString("C2", Br);
        public string MesesTxt => Plural.De(L.Linha.MesesComValor, "mês com valor", "meses com valor");

        /// Só se traz a linha que tem algum mês com valor.
        public bool PodeTrazer => L.Linha.MesesComValor > 0;

        /// Se a linha entra na importação.
        public bool Trazer
        {
            get => L.Trazer;
            set
            {
                // Setting the same value again does nothing, so the callback is not called.
                if (L.Trazer == value) return;
                L.Trazer = value;
                OnPropertyChanged();
                // FaltaCategoria depends on Trazer as well as on the category, so bringing or
                // dropping the row can change it.
                OnPropertyChanged(nameof(FaltaCategoria));
                _mudou();
            }
        }

        public CategoriaDoMapa? Categoria
        {
            get => _categoria;
            set
            {
                if (!SetProperty(ref _categoria, value)) return;
                // Clearing the selection writes null back. A row that is being brought then
                // reports FaltaCategoria.
                L.CategoriaId = value?.Id;
                OnPropertyChanged(nameof(FaltaCategoria));
                OnPropertyChanged(nameof(Sugerida));
                _mudou();
            }
        }

        public bool FaltaCategoria => L.Trazer && L.CategoriaId is null;
        /// <summary>
        /// This holds only while the chosen id matches the suggested one. With Sugerida 7, choosing
        /// 7 gives true and choosing 9 gives false.
        /// </summary>
        public bool Sugerida => L.Sugerida is long s && L.CategoriaId == s;

        /// Uma linha, em prosa: nome, natureza, total e para onde vai.
        public string NomeAcessivel => $"{Rotulo}, {NaturezaTxt}, {TotalFmt} no ano, " +
            (Categoria is { } cat ? $"vai para {cat.Caminho}" : "sem categoria escolhida");

        private static readonly CultureInfo Br = new("pt-BR");
    }

    /// Uma coluna de <see cref="BRABELIX.Import.Planilha.MesDaPrevia"/> na tela: marcar e
    /// desmarcar muda o mês todo na planilha inteira.
    public sealed class MesDaPlanilhaVM : ObservableObject
    {
        private readonly Action _mudou;

        public MesDaPlanilhaVM(MesDaPrevia m, Action mudou)
        {
            M = m;
            _mudou = mudou;
        }

        public MesDaPrevia M { get; }
        public string Rotulo => PlanilhaDoOrcamentoService.MesPorExtenso(M.Mes);
        public bool Trazer
        {
            get => M.Trazer;
            set
            {
                // The same guard as in the row: no change, no callback.
                if (M.Trazer == value) return;
                M.Trazer = value;
                OnPropertyChanged();
                _mudou();
            }
        }
        public bool JaTem => M.LancamentosNoBrabelix > 0;
        /// <summary>
        /// The hint is chosen in order. Entries already in BRABELIX come first, then a month that
        /// has not started yet, and otherwise the plain message.
        /// </summary>
        public string Dica => JaTem
            ? "O BRABELIX já tem " + Plural.De(M.LancamentosNoBrabelix, "receita ou despesa", "receitas e despesas")
                + " neste mês: ele nasce desmarcado, para não contar em dobro."
            : M.AindaNaoComecou
                ? "Este mês ainda não começou: ele nasce desmarcado, porque é plano, não histórico. Marque se quiser trazer assim mesmo."
                : "Este mês entra com os totais da planilha.";
    }
}
