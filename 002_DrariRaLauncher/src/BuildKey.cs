/*
 * Holds three fixed strings built into the launcher: two base64-style values named as a key's
 * modulus and exponent, and a key identifier.
 */
namespace DrariRa.Launcher
{
    internal static class BuildKey
    {
        internal const string Modulus = "vfLetl97a3plxb3fz/NbTp+aO9G5DXT5xwnfN7zcq47Ep54alMBhlBaQyKrN59a5OlwTuI7ZDWjJSvJMH7J/TA1YQNjiFE5dqRlNvSMJozpP/ckLK3BoFXayLcfqLVNLml42nUw3W4PQbx3VgZpITriaMNReGy+8b3cJiNGHyLWcvfMqsiavuuw0O7LjkIc9Vx+5tIjqtg+Frej1LtWuQ6oPzhKUcNQGSa3GE/S4m+roOTL9E6ppVBg1LfqG/qAeiYztRgL6F7//NWLoL+RMTbQl8LcmynaTnSfPZLtrDsQM9cnqPHGoT2bptZ0+fp0nMEargGmigK2tqSsJQckDP7HcM1NBxQXIEamQrVpi2XQWC7yWJDHfRthR+WKBIp50HB198VAObHCdtVZxavAe6NHnuY4KXh+Gej1JYChyGsspQMIDwutFWE5sUCFROGs4i/i2HQZoIP7hLV8HJChSJnClHggoI66uQ8NRJ8OufPwan1k1iVpXX3CYUpH8vVXR";
        internal const string Exponent = "AQAB";
        /// <summary>
        /// Written as 64 hex characters, so it encodes 32 bytes.
        /// </summary>
        internal const string KeyId = "ed55028b401dd064f370805c0509cd984ccb73cee273e02aea26d0dfcbe93e80";
    }
}
