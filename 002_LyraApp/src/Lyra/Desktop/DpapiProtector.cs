using System.Security.Cryptography;
using Lyra.Core;

namespace Lyra.Desktop
{
    /// <summary>
    /// Windows data protection: ciphered with DPAPI under the current user
    /// account. The same blob cannot be opened by another user nor another
    /// machine, without specific implementation.
    /// </summary>
    public sealed class DpapiProtector : ISecretProtector
    {
        public byte[] Protect(byte[] data)
        {
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}
