/*
 * Validates Windows credentials and grants the service-logon right to an account, both through
 * P/Invoke into advapi32. ValidarCredencial splits the user name into domain and account, tries a
 * network logon and sorts any failure into a network or credential outcome with a readable
 * message. ConcederLogonAsService resolves the account's SID, opens the local LSA policy, adds
 * SeServiceLogonRight and releases the unmanaged string and policy handle in nested finally
 * blocks. The two methods share no state and can be called in any order.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FenneMex.Core;

/// <summary>
/// Helpers P/Invoke para credenciais e privilégios locais do Windows.
///
/// <list type="bullet">
///   <item><see cref="ValidarCredencial"/>: valida usuário/senha via <c>LogonUser</c> (ADVAPI32).</item>
///   <item><see cref="ConcederLogonAsService"/>: concede o privilégio <c>SeServiceLogonRight</c> via <c>LsaAddAccountRights</c> (POLICY_ALL_ACCESS).</item>
/// </list>
/// </summary>
internal static class AccountRights
{
    /// <summary>
    /// ErroRede is returned only for the fixed list of Win32 codes checked in ValidarCredencial;
    /// every other failure becomes CredencialInvalida.
    /// </summary>
    public enum ResultadoValidacao { Sucesso, CredencialInvalida, ErroRede }

    /// <summary>
    /// Length and MaximumLength count bytes, not characters; Buffer points at unmanaged memory that
    /// the caller allocates and frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_UNICODE_STRING { public ushort Length, MaximumLength; public nint Buffer; }

    /// <summary>
    /// Passed with every field left at its default, since LsaOpenPolicy receives it
    /// zero-initialised.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public nint RootDirectory;
        public nint ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string lpszUsername, string? lpszDomain, string lpszPassword,
                                         int dwLogonType, int dwLogonProvider, out nint phToken);

    private const uint POLICY_ALL_ACCESS = 0x000F0FFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(nint SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
                                              uint DesiredAccess, out nint PolicyHandle);

    [DllImport("advapi32.dll")]
    private static extern uint LsaAddAccountRights(nint PolicyHandle, byte[] AccountSid,
                                                    LSA_UNICODE_STRING[] UserRights, uint CountOfRights);

    [DllImport("advapi32.dll")]
    private static extern int LsaClose(nint ObjectHandle);

    /// <summary>
    /// Converts the NTSTATUS returned by the Lsa* calls into a Win32 code so Win32Exception can
    /// produce its message.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern uint LsaNtStatusToWinError(uint Status);

    /// <summary>
    /// Valida a credencial via LogonUser. Aceita "DOMINIO\usuario", "usuario@dominio" e "usuario" (→ máquina local).
    /// </summary>
    public static ResultadoValidacao ValidarCredencial(string usuario, string senha, out string mensagem)
    {
        mensagem = "";
        string? dominio;
        string sam;
        // "CORP\joao" gives domain CORP and account joao; "\joao" and ".\joao" give domain "."; a
        // UPN such as "joao@corp" keeps the whole string with a null domain; a bare name gets "."
        // as the domain.
        if (usuario.Contains('\\'))
        {
            var partes = usuario.Split('\\', 2);
            dominio = string.IsNullOrEmpty(partes[0]) || partes[0] == "." ? "." : partes[0];
            sam = partes[1];
        }
        else if (usuario.Contains('@'))
        {
            dominio = null;
            sam = usuario;
        }
        else
        {
            dominio = ".";
            sam = usuario;
        }

        const int LOGON32_LOGON_NETWORK = 3;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        // The token is only proof that the logon succeeded, so it is closed at once.
        if (LogonUser(sam, dominio, senha, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out var token))
        {
            CloseHandle(token);
            return ResultadoValidacao.Sucesso;
        }

        // Read immediately after LogonUser, before any other call can overwrite the thread's last
        // error.
        var err = Marshal.GetLastWin32Error();
        mensagem = $"Win32 error {err}: {new Win32Exception(err).Message}";
        // Erros de rede/domínio; os demais são tratados como credencial inválida.
        return err is 53 or
               67 or
               1265 or
               1311 or
               1722 or
               1789 or
               1908
           ? ResultadoValidacao.ErroRede
           : ResultadoValidacao.CredencialInvalida;
    }

    /// <summary>
    /// Concede SeServiceLogonRight para a conta via LsaAddAccountRights (POLICY_ALL_ACCESS).
    /// Lança Win32Exception se as APIs retornarem erro.
    /// </summary>
    public static void ConcederLogonAsService(string usuario)
    {
        // Resolving the SID first means a bad account name throws before any policy handle is
        // opened.
        var sid = ResolverSid(usuario);
        var sidBytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(sidBytes, 0);

        var oa = new LSA_OBJECT_ATTRIBUTES();
        // A zero system name targets the local machine.
        var status = LsaOpenPolicy(nint.Zero, ref oa, POLICY_ALL_ACCESS, out var policy);
        if (status != 0)
            throw new Win32Exception((int)LsaNtStatusToWinError(status), "LsaOpenPolicy falhou.");

        try
        {
            const string privilege = "SeServiceLogonRight";
            // For the 19-character privilege, Length is 38 bytes and MaximumLength is 40, which
            // includes the null terminator.
            var rightStr = new LSA_UNICODE_STRING
            {
                Buffer = Marshal.StringToHGlobalUni(privilege),
                Length = (ushort)(privilege.Length * 2),
                MaximumLength = (ushort)((privilege.Length + 1) * 2)
            };
            // The inner try frees the HGlobal buffer even when LsaAddAccountRights fails, and the
            // outer finally still closes the policy.
            try
            {
                var rights = new[] { rightStr };
                status = LsaAddAccountRights(policy, sidBytes, rights, (uint)rights.Length);
                if (status != 0)
                    throw new Win32Exception((int)LsaNtStatusToWinError(status), "LsaAddAccountRights falhou.");
                Log.Info($"Privilégio SeServiceLogonRight concedido a {usuario}.");
            }
            finally { Marshal.FreeHGlobal(rightStr.Buffer); }
        }
        finally { LsaClose(policy); }
    }

    private static SecurityIdentifier ResolverSid(string usuario)
    {
        // ".\joao" is translated as "joao"; every other form is passed to NTAccount unchanged.
        var nt = new NTAccount(usuario.StartsWith(".\\") ? usuario[2..] : usuario);
        return (SecurityIdentifier)nt.Translate(typeof(SecurityIdentifier));
    }
}
