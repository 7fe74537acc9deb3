/*
 * Keeps one text token per account in Windows Credential Manager through the advapi32 credential
 * functions. Read, Write and Delete all address the same generic credential by the
 * "service/account" target, with the token stored as UTF-8 bytes in the credential blob. Read
 * copies the blob out before the native buffer is freed. Write stages the bytes in unmanaged
 * memory and wipes it afterwards. A missing credential is no value on read and not an error on
 * delete.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AlsaFen.Core.Licensing;

/// <summary>Keeps license tokens in Windows Credential Manager as generic credentials, one per
/// account, under the target "service/account".</summary>
public sealed class WindowsCredentialStore(string service) : ISecretStore
{
    private const uint Generic = 1;          // CRED_TYPE_GENERIC
    /// <summary>
    /// Local-machine persistence keeps the credential across logons of this user on this computer.
    /// </summary>
    private const uint PersistLocalMachine = 2;
    private const int NotFound = 1168;       // ERROR_NOT_FOUND

    public string Name => "Credential Manager";

    /// <summary>
    /// With service "s" and account "a" the target is "s/a".
    /// </summary>
    private string Target(string account) => service + "/" + account;

    public string? Read(string account)
    {
        // On success CredRead allocates the structure that pointer refers to, and it must be
        // released with CredFree.
        if (!CredRead(Target(account), Generic, 0, out var pointer))
        {
            // The last error is readable only because the imports set SetLastError, and it must be
            // fetched before any other call.
            var error = Marshal.GetLastWin32Error();
            if (error == NotFound) return null;
            throw new SecretStoreException($"Credential Manager could not read the license token (error {error}).");
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var bytes = new byte[credential.CredentialBlobSize];
            // A zero-length blob yields an empty string without touching CredentialBlob.
            if (bytes.Length > 0) Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // Runs even if marshalling or decoding throws, so the native buffer is always
            // released.
            CredFree(pointer);
        }
    }

    public void Write(string account, string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        // At least one byte is allocated so an empty secret still has a valid blob pointer.
        var blob = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential
            {
                Type = Generic,
                TargetName = Target(account),
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = account,
                Comment = "Renews this computer's GAS Music Studio license.",
            };
            // A credential with the same target and type is replaced.
            if (!CredWrite(ref credential, 0))
                throw new SecretStoreException($"Credential Manager could not save the license token (error {Marshal.GetLastWin32Error()}).");
        }
        finally
        {
            // The staged token bytes are overwritten with zeros before the memory is freed.
            for (var i = 0; i < bytes.Length; i++) Marshal.WriteByte(blob, i, 0);
            Marshal.FreeHGlobal(blob);
        }
    }

    public void Delete(string account)
    {
        if (!CredDelete(Target(account), Generic, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != NotFound) throw new SecretStoreException($"Credential Manager could not delete the license token (error {error}).");
        }
    }

    /// <summary>
    /// Field order and types follow the native CREDENTIALW layout, with strings marshalled as
    /// UTF-16 pointers; reordering fields would corrupt both reads and writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWriteW")]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredReadW")]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDeleteW")]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// CredFree reports no error, so its import omits SetLastError.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);
}
