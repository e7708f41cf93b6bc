global using BRABELIX.Vocabulario;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    // Uma das empresas que pedem uma despesa de empresa. O par
    // Id/Nome com que a puxada devolvia virou este registro.
    public sealed record OpcaoDaDespesaDaEmpresa(long Id, string Nome)
    {
        /// <summary>
        /// ToString returns only Nome, so a list or combo box bound to these options shows the
        /// company name and not the record's default text.
        /// </summary>
        public override string ToString() => Nome;
    }
}
