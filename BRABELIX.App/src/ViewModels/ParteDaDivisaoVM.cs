/*
 * Holds one part of a split entry: a category, a value kept as text, a label, and a "for whom"
 * choice shown only when the category asks for it. The owner supplies the categories, the options,
 * the rule for showing the choice, a callback run when the value changes and one that removes this
 * part.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.ViewModels;

// Uma parte da DIVISÃO de um lançamento: categoria e valor, e, quando a
// categoria pede, "para quem é". Uma ou mais destas vão dentro de um lançamento.
public sealed class ParteDaDivisaoVM : ObservableObject
{
    private readonly Action _aoMudar;
    private readonly Action<ParteDaDivisaoVM> _aoRemover;

    public IReadOnlyList<ExtratoViewModel.CategoriaOpcao> Categorias { get; }
    private ExtratoViewModel.CategoriaOpcao _categoria;
    private ExtratoViewModel.ParaQuemOpcao _paraQuem;
    private string _valor = "";
    public IReadOnlyList<ExtratoViewModel.ParaQuemOpcao> ParaQuemOpcoes { get; init; } =
        Array.Empty<ExtratoViewModel.ParaQuemOpcao>();
    private string _etiqueta = "";
    private RelayCommand _cmdRemover;

    public ParteDaDivisaoVM(
        IReadOnlyList<ExtratoViewModel.CategoriaOpcao> categorias, Action aoMudar, Action<ParteDaDivisaoVM> aoRemover)
    {
        Categorias = categorias;
        _aoMudar = aoMudar;
        _aoRemover = aoRemover;
    }

    public PertinenciaDeCategorias Pertinencia { get; init; }
    public string Valor
    {
        get => _valor;
        set
        {
            // Only value changes reach the owner.
            if (SetProperty(ref _valor, value))
                _aoMudar();
        }
    }
    public ExtratoViewModel.CategoriaOpcao Categoria
    {
        get => _categoria;
        set
        {
            // The category decides whether the choice is shown, so the view must re-read it.
            if (SetProperty(ref _categoria, value))
                OnPropertyChanged(nameof(MostraParaQuem));
        }
    }

    public Func<ExtratoViewModel.CategoriaOpcao, bool> PedeParaQuem { get; init; }
    public bool MostraParaQuem => PedeParaQuem?.Invoke(Categoria) ?? false;
    public ExtratoViewModel.ParaQuemOpcao ParaQuem
    {
        // Before any pick, the first option is shown, or null if there are none.
        get => _paraQuem ?? ParaQuemOpcoes.FirstOrDefault();
        // Null is ignored, so the last pick survives a cleared selection.
        set { if (value != null) SetProperty(ref _paraQuem, value); }
    }

    /// <summary>
    /// Only an explicit pick counts. The displayed default gives null, and so does a hidden choice.
    /// </summary>
    public long? ParaQuemId => MostraParaQuem ? _paraQuem?.Id : null;
    public string Etiqueta
    {
        get => _etiqueta;
        set => SetProperty(ref _etiqueta, value);
    }
    public RelayCommand RemoverCommand =>
        _cmdRemover ??= new RelayCommand(() => _aoRemover(this));
}
