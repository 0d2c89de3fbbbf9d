/*
 * Defines four numbered error codes, from invalid request to OS version too low.
 */
namespace Google.SolsaRo.Ads.WindowsPhone7
{
    public enum ErrorCode
    {
        InvalidRequest = 0,
        NoFill = 1,
        NetworkError = 2,
        OSVersionTooLow = 3
    }
}
