/*
 * Lists the machine's normal local user accounts through the native NetUserEnum call at level 10
 * and returns them sorted by name. Listar calls NetUserEnum repeatedly with a resume handle. It
 * walks each returned buffer as a packed array of USER_INFO_10, copies each record into a managed
 * UsuarioLocal, then frees the buffer. It stops when the handle comes back as zero, or on an error
 * code, which it logs through Log.Aviso.
 */
using System.Runtime.InteropServices;

namespace FenneMex.Core;

/// <summary>
/// Usuários locais da máquina, via API nativa NetUserEnum (netapi32) — nativo, sem PowerShell.
/// Nível 10 (USER_INFO_10): nome, descrição curta (comentário) e nome completo.
/// </summary>
internal static class LocalUsers
{
    private const int FILTER_NORMAL_ACCOUNT = 0x0002;
    private const int MAX_PREFERRED_LENGTH = -1;
    private const int NERR_Success = 0;
    private const int ERROR_MORE_DATA = 234;

    public sealed class UsuarioLocal
    {
        public string Nome { get; set; } = "";
        public string NomeCompleto { get; set; } = "";
        public string Comentario { get; set; } = "";
        /// <summary>
        /// For example, Nome "ana" with NomeCompleto "Ana Souza" gives "ana  —  Ana Souza", while
        /// an empty full name gives just "ana".
        /// </summary>
        public string Display => string.IsNullOrEmpty(NomeCompleto) ? Nome : $"{Nome}  —  {NomeCompleto}";
    }

    /// <summary>
    /// Field order must match the native layout (name, comment, usr_comment, full_name), because
    /// each string is marshaled from a UTF-16 pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_10
    {
        public string usri10_name;
        public string usri10_comment;
        public string usri10_usr_comment;
        public string usri10_full_name;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NetUserEnum(string servername, int level, int filter,
        out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr Buffer);

    public static List<UsuarioLocal> Listar()
    {
        var resultado = new List<UsuarioLocal>();
        int resume = 0;

        while (true)
        {
            int r = NetUserEnum(null, 10, FILTER_NORMAL_ACCOUNT,
                out IntPtr buf, MAX_PREFERRED_LENGTH, out int lidos, out _, ref resume);

            // ERROR_MORE_DATA still returns a filled buffer, so it is processed; any other code
            // ends the loop but keeps the users already collected.
            if (r != NERR_Success && r != ERROR_MORE_DATA)
            {
                Log.Aviso($"NetUserEnum falhou: {r}");
                break;
            }

            try
            {
                // The stride is the marshaled size of four string pointers, so p advances exactly
                // one record per iteration.
                int tam = Marshal.SizeOf<USER_INFO_10>();
                IntPtr p = buf;
                for (int i = 0; i < lidos; i++)
                {
                    var ui = Marshal.PtrToStructure<USER_INFO_10>(p);
                    resultado.Add(new UsuarioLocal
                    {
                        Nome = ui.usri10_name ?? "",
                        NomeCompleto = ui.usri10_full_name ?? "",
                        Comentario = ui.usri10_comment ?? ""
                    });
                    p = IntPtr.Add(p, tam);
                }
            }
            finally
            {
                // Freed in finally so the native buffer is released even if marshaling throws.
                if (buf != IntPtr.Zero)
                    NetApiBufferFree(buf);
            }

            // NetUserEnum leaves resume nonzero while entries remain, which drives the next call.
            if (resume == 0)
                break;
        }

        // Ordinal ignore-case ordering puts "bob" before "Carlos".
        resultado.Sort((a, b) => string.Compare(a.Nome, b.Nome, StringComparison.OrdinalIgnoreCase));
        return resultado;
    }
}
