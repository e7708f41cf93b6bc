using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BRABELIX.App.Services;

/// <summary>
/// Os diálogos nativos do Windows para abrir arquivo (<c>GetOpenFileName</c>) e escolher pasta
/// (<c>SHBrowseForFolder</c>), chamados por P/Invoke. São os mesmos de todo aplicativo de Windows,
/// com a barra lateral de unidades e o histórico de lugares. O tamanho da estrutura vai no campo
/// <c>lStructSize</c>, como a API pede.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DialogoClassicoDoWindows
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class OPENFILENAME
    {
        /// <summary>
        /// Computed from this managed layout, so adding or reordering fields changes the size the
        /// API checks.
        /// </summary>
        public int lStructSize = Marshal.SizeOf<OPENFILENAME>();
        public nint hwndOwner;
        public nint hInstance;
        public string? lpstrFilter;
        public nint lpstrCustomFilter;
        public int nMaxCustFilter;
        /// <summary>
        /// Filter indexes start at 1, so the first pair in the filter string is selected by
        /// default.
        /// </summary>
        public int nFilterIndex = 1;
        public nint lpstrFile;
        public int nMaxFile;
        public nint lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string? lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public string? lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BROWSEINFO
    {
        public nint hwndOwner;
        public nint pidlRoot;
        public nint pszDisplayName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszTitle;
        public uint ulFlags;
        public nint lpfn;
        public nint lParam;
        public int iImage;
    }

    private const int OFN_EXPLORER = 0x00080000;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_NOCHANGEDIR = 0x00000008;

    // BIF_RETURNONLYFSDIRS: pasta do disco, não "PC" nem rede. BIF_NEWDIALOGSTYLE: redimensiona e lembra.
    private const uint BIF_RETURNONLYFSDIRS = 0x00000001;
    private const uint BIF_NEWDIALOGSTYLE = 0x00000040;

    /// <summary>
    /// Diálogo de <b>abrir</b> arquivo. <paramref name="dono"/> é o handle da janela dona do diálogo.
    /// Cancelar cai em <c>null</c>; erro nativo estoura com o código do Windows no texto.
    /// </summary>
    public static string? AbrirArquivo(nint dono, string titulo, string rotuloDoTipo, params string[] extensoes)
    {
        // The file buffer is 65536 bytes, i.e. 32768 UTF-16 characters, matching nMaxFile below.
        var caminho = Marshal.AllocHGlobal(65536);
        try
        {
            // The buffer is zeroed so it starts as an empty string; a non-empty start would be
            // used as the initial file name.
            for (var i = 0; i < 65536; i += 8)
                Marshal.WriteInt64(caminho, i, 0);

            var padroes = extensoes.Length > 0 ? extensoes : ["*.*"];
            // Each label and pattern ends in \0 and the list ends in a double \0; without the
            // final pair the dialog reads past the filter.
            var filtro = rotuloDoTipo + "\0" + string.Join(";", padroes) + "\0Todos os arquivos\0*.*\0\0";

            var ofn = new OPENFILENAME
            {
                hwndOwner = dono,
                lpstrFilter = filtro,
                lpstrFile = caminho,
                nMaxFile = 65536 / 2,
                lpstrTitle = titulo,
                Flags = OFN_EXPLORER | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR,
            };

            if (GetOpenFileNameW(ofn))
                return Marshal.PtrToStringUni(caminho);

            var erro = CommDlgExtendedError();

            // Código zero: o usuário cancelou a caixa.
            return erro == 0 ? null : throw new InvalidOperationException(
                $"O diálogo de arquivo do Windows falhou (CommDlgExtendedError 0x{erro:X}).");
        }
        finally
        {
            Marshal.FreeHGlobal(caminho);
        }
    }

    /// <summary>Diálogo de <b>pasta</b>. Cancelar cai em <c>null</c>.</summary>
    public static string? AbrirPasta(nint dono, string titulo)
    {
        var caminho = Marshal.AllocHGlobal(65536);
        // The display name buffer holds 1024 characters and is only passed to the dialog, never
        // read back.
        var display = Marshal.AllocHGlobal(2048);
        try
        {
            var bi = new BROWSEINFO
            {
                hwndOwner = dono,
                pszDisplayName = display,
                lpszTitle = titulo,
                ulFlags = BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE,
            };

            var pidl = SHBrowseForFolderW(ref bi);
            if (pidl == nint.Zero)
                return null;
            try
            {
                return SHGetPathFromIDListW(pidl, caminho)
                    ? Marshal.PtrToStringUni(caminho)
                    : null;
            }
            finally
            {
                // The PIDL is allocated by the shell and must be freed with the COM allocator, not
                // FreeHGlobal.
                CoTaskMemFree(pidl);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(caminho);
            Marshal.FreeHGlobal(display);
        }
    }

    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetOpenFileNameW([In, Out] OPENFILENAME ofn);

    [DllImport("comdlg32.dll", EntryPoint = "CommDlgExtendedError")]
    private static extern int CommDlgExtendedError();

    [DllImport("shell32.dll", EntryPoint = "SHBrowseForFolderW", CharSet = CharSet.Unicode)]
    private static extern nint SHBrowseForFolderW(ref BROWSEINFO bi);

    [DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDListW", CharSet = CharSet.Unicode)]
    private static extern bool SHGetPathFromIDListW(nint pidl, nint pszPath);

    [DllImport("ole32.dll", EntryPoint = "CoTaskMemFree")]
    private static extern void CoTaskMemFree(nint pv);
}
