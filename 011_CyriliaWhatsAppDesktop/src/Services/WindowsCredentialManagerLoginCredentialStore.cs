using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Keeps the remembered login as one generic credential of the current Windows user; ForEndpoint
/// gives one credential per provider base URL.
/// </summary>
public sealed class WindowsCredentialManagerLoginCredentialStore(string target = "Cyrilia.WhatsApp/Login") : ILoginCredentialStore
{
    private const int GenericType = 1;
    private const int PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public static ILoginCredentialStore ForEndpoint(string baseUrl)
        => new WindowsCredentialManagerLoginCredentialStore("Cyrilia.WhatsApp/Login/" + baseUrl);

    public SavedLoginCredentials Load()
    {
        if (!CredRead(target, GenericType, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null!;
            throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return JsonSerializer.Deserialize<SavedLoginCredentials>(blob)!;
        }
        finally { CredFree(pointer); }
    }

    public void Save(SavedLoginCredentials credentials)
    {
        var blob = JsonSerializer.SerializeToUtf8Bytes(credentials);
        var buffer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = target,
                CredentialBlobSize = blob.Length,
                CredentialBlob = buffer,
                Persist = PersistLocalMachine,
                UserName = credentials.UserName
            };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public void Clear()
    {
        if (!CredDelete(target, GenericType, 0) && Marshal.GetLastWin32Error() is var error && error != ErrorNotFound)
            throw new Win32Exception(error);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
