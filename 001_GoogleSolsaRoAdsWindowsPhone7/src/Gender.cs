/*
 * Defines three gender values, with Unknown as the zero default.
 */
namespace Google.SolsaRo.Ads.WindowsPhone7
{
    public enum Gender
    {
        Unknown = 0,
        Male = 1,
        Female = 2
    }
}
