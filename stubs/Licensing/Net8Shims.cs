// Stand-in: the three .NET 8 members that net48 lacks and no package supplies
// (HttpRequestException.HttpRequestError, DSASignatureFormat with its ECDsa.VerifyData overload,
// HttpStatusCode.TooManyRequests).
// Compiled into the licensing library's net48 build only.
using System.Net.Http;

namespace System.Net.Http
{
    public enum HttpRequestError
    {
        Unknown = 0,
    }
}

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
    }
}

namespace RalraVel.Licensing
{
    using System.Security.Cryptography;

    internal static class Net8Shims
    {
        extension(System.Net.HttpStatusCode)
        {
            public static System.Net.HttpStatusCode TooManyRequests => (System.Net.HttpStatusCode)429;
        }

        extension(HttpRequestException exception)
        {
            // net48 does not classify request failures.
            public HttpRequestError HttpRequestError => HttpRequestError.Unknown;
        }

        extension(ECDsa ecdsa)
        {
            // On .NET Framework, VerifyData already takes the IEEE P1363 r||s form, the only one passed.
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
                => ecdsa.VerifyData(data, signature, hash);
        }
    }
}
