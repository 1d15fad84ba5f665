// Stands in for the Telvonex media parser COM library (TelvonexMediaParserLib), which cannot be had here.

namespace TelvonexMediaParserLib
{
    public enum NETWORK_SECURITY_FLAGS
    {
        AMP_ALLOW_UNTRUSTED_SSL_CERTIFICATES = 1,
        AMP_BASIC_SECURITY_PROHIBITED = 2,
        AMP_ANY_SECURITY_ALLOWED = 4
    }
}
