namespace Lyra.Core
{
    /// <summary>Protects stored secrets for the current user (see CredentialStore).</summary>
    public interface ISecretProtector
    {
        byte[] Protect(byte[] data);

        byte[] Unprotect(byte[] data);
    }
}
