using System.Text.Json;
using BRABELIX.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A base das telas. Carrega a guarda de escrita que o <see cref="Navegador"/> entrega à tela ativa
/// (e tira quando ela sai): enquanto a licença não deixa gravar, a tela mostra o motivo e as ações que
/// gravam são barradas. As telas hospedadas por outra (<see cref="FilhosDaGuarda"/>) recebem a mesma guarda.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    private GuardaDeEscrita? _guarda;
    private bool _emAssistente;

    /// <summary>
    /// A guarda de escrita da tela; <c>null</c> fora do navegador. Ao sair (null), a tela guarda o
    /// formulário (<see cref="PersistirFormulario"/>); ao chegar, recupera o guardado.
    /// </summary>
    public GuardaDeEscrita? Guarda
    {
        get => _guarda;
        set
        {
            if (ReferenceEquals(_guarda, value)) return;
            if (_guarda is not null)
            {
                _guarda.Mudou -= AoMudarAGuarda;
                PersistirFormulario();
            }
            _guarda = value;
            if (_guarda is not null)
            {
                _guarda.Mudou += AoMudarAGuarda;
                if (ArmazemDeFormulario.Ler() is { } f) RecuperarFormulario(f);
            }
            // The children that live inside this screen share its guard.
            foreach (var filho in FilhosDaGuarda)
                if (filho is not null) filho.Guarda = value;
            OnPropertyChanged();
            AoMudarAGuarda();
        }
    }

    /// <summary>As telas hospedadas nesta, que seguem a guarda dela. Nenhuma, por padrão.</summary>
    protected virtual IEnumerable<ViewModelBase> FilhosDaGuarda => [];

    /// <summary>Se a licença deixa gravar agora. Sem guarda (fora do navegador), deixa.</summary>
    public bool PodeEscreverAgora => _guarda?.PodeEscrever ?? true;

    /// <summary>O mesmo que <see cref="PodeEscreverAgora"/>, para as vistas.</summary>
    public bool PodeEscrever => PodeEscreverAgora;

    /// <summary>Por que não dá para gravar agora; vazio quando dá.</summary>
    public string MotivoDaEscrita => PodeEscreverAgora ? "" : _guarda?.Motivo ?? "A licença não permite gravar agora.";

    /// <summary>A tela está aberta dentro do assistente.</summary>
    public bool EmAssistente
    {
        get => _emAssistente;
        set => SetProperty(ref _emAssistente, value);
    }

    /// <summary>Lança <see cref="EscritaBloqueadaException"/> com o motivo quando a licença não deixa gravar.</summary>
    protected void ExigirEscrita()
    {
        if (!PodeEscreverAgora) throw new EscritaBloqueadaException(MotivoDaEscrita);
    }

    /// <summary>True (com o recado) quando a licença não deixa gravar agora.</summary>
    protected bool Barrado(out string recado)
    {
        recado = MotivoDaEscrita;
        return !PodeEscreverAgora;
    }

    /// <summary>Guarda o que a tela quer de volta quando for reaberta (ao perder a guarda).</summary>
    protected virtual void PersistirFormulario() { }

    /// <summary>Recebe o formulário guardado por esta tela, ao ganhar a guarda.</summary>
    protected virtual void RecuperarFormulario(JsonElement formulario) { }

    /// <summary>O armazém do formulário desta tela (um por tipo de tela, enquanto o programa roda).</summary>
    protected ArmazemDeFormulario ArmazemDeFormulario => _armazem ??= new ArmazemDeFormulario(GetType().FullName!);
    private ArmazemDeFormulario? _armazem;

    private void AoMudarAGuarda()
    {
        OnPropertyChanged(nameof(PodeEscreverAgora));
        OnPropertyChanged(nameof(PodeEscrever));
        OnPropertyChanged(nameof(MotivoDaEscrita));
    }
}

/// <summary>A gravação foi pedida quando a licença não deixa gravar; a mensagem diz o motivo.</summary>
public sealed class EscritaBloqueadaException(string mensagem) : InvalidOperationException(mensagem);

/// <summary>
/// O formulário que uma tela guarda ao sair e recebe ao voltar. Fica na memória do processo,
/// um por tipo de tela.
/// </summary>
public sealed class ArmazemDeFormulario(string tela)
{
    private static readonly Dictionary<string, JsonElement> Guardados = new();

    /// <summary>Guarda o formulário (serializado em JSON) sob o nome dado, no lugar do anterior.</summary>
    public void Salvar(string nome, object formulario)
    {
        lock (Guardados) Guardados[tela] = JsonSerializer.SerializeToElement(new { Nome = nome, Campos = formulario });
    }

    /// <summary>Os campos do último formulário guardado por esta tela; null se nenhum.</summary>
    public JsonElement? Ler()
    {
        lock (Guardados)
            return Guardados.TryGetValue(tela, out var g) && g.TryGetProperty("Campos", out var campos) ? campos : null;
    }

    /// <summary>O campo como data ISO (yyyy-MM-dd) válida; null se ausente ou inválido.</summary>
    public static string? DataIso(JsonElement f, string campo)
        => TextoSeguro(f, campo) is { } s && DateOnly.TryParseExact(s, "yyyy-MM-dd", out _) ? s : null;

    /// <summary>O campo como texto; null se ausente ou de outro tipo.</summary>
    public static string? TextoSeguro(JsonElement f, string campo)
        => f.ValueKind == JsonValueKind.Object && f.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
