/*
 * Stores, reads and deletes an access token in the Windows Credential Manager through the advapi32
 * credential functions. It keeps the token as a generic credential whose target name is a fixed
 * prefix plus the Mandant. The token travels as UTF-8 bytes: Schreibe encodes and writes them, and
 * Lies copies them back and decodes them. A failing native call shows up as false from Schreibe or
 * null from Lies.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Melvevel;

/// <summary>
/// Das Token im Windows-Anmeldeinformationsspeicher, ein Eintrag je Mandant.
/// </summary>
internal static class Tresor
{
    private const int CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// Local-machine persistence keeps the entry across later logons of this user on this computer.
    /// </summary>
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref CREDENTIAL c, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, int type, int flags, out nint c);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint p);

    private static string Ziel(string mandant) => "melvevel/desktop/" + mandant;

    public static bool Schreibe(string token, string mandant)
    {
        var daten = Encoding.UTF8.GetBytes(token);
        var blob = Marshal.AllocHGlobal(daten.Length);
        try
        {
            Marshal.Copy(daten, 0, blob, daten.Length);
            var eintrag = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Ziel(mandant),
                CredentialBlob = blob,
                CredentialBlobSize = daten.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "melvevel",
                Comment = "melvevel Desktop",
            };
            // CredWriteW copies the blob into the store, which is why the buffer can be freed in
            // finally right after, and an entry with the same target is overwritten. On false,
            // Marshal.GetLastWin32Error gives the cause because of SetLastError.
            return CredWriteW(ref eintrag, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    public static string? Lies(string mandant)
    {
        if (!CredReadW(Ziel(mandant), CRED_TYPE_GENERIC, 0, out var zeiger))
        {
            return null;
        }
        try
        {
            // PtrToStructure copies the strings into managed memory, so CredFree may release the
            // native buffer afterwards.
            var eintrag = Marshal.PtrToStructure<CREDENTIAL>(zeiger);
            var daten = new byte[eintrag.CredentialBlobSize];
            Marshal.Copy(eintrag.CredentialBlob, daten, 0, daten.Length);
            return Encoding.UTF8.GetString(daten);
        }
        finally
        {
            CredFree(zeiger);
        }
    }

    /// <summary>
    /// The result of CredDeleteW is discarded, so deleting an entry that does not exist passes
    /// silently.
    /// </summary>
    public static void Loesche(string mandant) => CredDeleteW(Ziel(mandant), CRED_TYPE_GENERIC, 0);

    /// <summary>
    /// Field order and sizes mirror the native CREDENTIALW; LastWritten stands in for the 8-byte
    /// FILETIME, and moving or retyping a field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }
}
