/*
 * Locks files and folders against change for the current Windows user by adding explicit deny
 * entries to their NTFS access lists, and lifts the lock by removing them again. SperreDatei pairs
 * with Entsperre and SperreOrdner with OeffneOrdner; each pair builds its rule through Regel from
 * the same SID and rights constant, so the unlock finds what the lock added. Every method swallows
 * all exceptions, so callers never learn whether it worked.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using VallaVel;

namespace Melvevel;

/// <summary>
/// Schreib-Sperre ueber NTFS-ACLs: ein ausdruecklicher Deny-Eintrag fuer den
/// eigenen Benutzer, `move` und `delete` klappen nicht.
/// </summary>
/// <remarks>
/// Dateien bekommen zusaetzlich den Nur-Lesen-Haken, Ordner nur den Deny-Eintrag.
/// Die Regeln werden nicht vererbt, jeder Ordner und jede Datei wird einzeln gesperrt.
/// </remarks>
internal sealed class WindowsSchutz : ISchutz
{
    // Auf Dateien stehen CreateFiles und AppendData fuer Schreiben und Anhaengen,
    // auf Ordnern fuer das Anlegen von Dateien und Unterordnern.
    // DeleteSubdirectoriesAndFiles verhindert am Ordner das Loeschen seines Inhalts.
    private const FileSystemRights DateiVerbot =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.Delete;

    private const FileSystemRights OrdnerVerbot =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData
        | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete;

    // Bewusst der EIGENE Benutzer (WindowsIdentity.GetCurrent().User).
    private static readonly SecurityIdentifier Ich =
        WindowsIdentity.GetCurrent().User!;

    /// <summary>
    /// With no inheritance or propagation flags the entry binds only the object itself; the rights
    /// value is the only part that differs between file and folder rules.
    /// </summary>
    private static FileSystemAccessRule Regel(FileSystemRights r) =>
        new(Ich, r, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny);

    public void SperreDatei(string pfad)
    {
        try
        {
            var info = new FileInfo(pfad);
            // The read-only flag is set before the ACL is read, so if the ACL step throws, the
            // file still keeps the flag.
            info.Attributes |= FileAttributes.ReadOnly;
            var acl = info.GetAccessControl();
            acl.AddAccessRule(Regel(DateiVerbot));
            info.SetAccessControl(acl);
        }
        catch
        {
            // Bestmoeglich: scheitert das Sperren, geht es ohne Sperre weiter.
        }
    }

    public void Entsperre(string pfad)
    {
        try
        {
            var info = new FileInfo(pfad);
            // A missing path returns here instead of throwing inside GetAccessControl.
            if (!info.Exists)
            {
                return;
            }
            var acl = info.GetAccessControl();
            // RemoveAccessRuleAll drops every deny entry for this user on the file, whatever
            // rights it holds, so a lock added twice is lifted in one call.
            acl.RemoveAccessRuleAll(Regel(DateiVerbot));
            info.SetAccessControl(acl);
            info.Attributes &= ~FileAttributes.ReadOnly;
        }
        catch
        {
            // Wie beim Sperren.
        }
    }

    public void SperreOrdner(string pfad)
    {
        try
        {
            var info = new DirectoryInfo(pfad);
            var acl = info.GetAccessControl();
            acl.AddAccessRule(Regel(OrdnerVerbot));
            info.SetAccessControl(acl);
        }
        catch
        {
            // Bestmoeglich: scheitert das Sperren, geht es ohne Sperre weiter.
        }
    }

    public void OeffneOrdner(string pfad)
    {
        try
        {
            var info = new DirectoryInfo(pfad);
            var acl = info.GetAccessControl();
            acl.RemoveAccessRuleAll(Regel(OrdnerVerbot));
            info.SetAccessControl(acl);
        }
        catch
        {
            // Wie beim Sperren.
        }
    }
}
