/*
 * Declares the error callback signature, which receives the sender and an AdException.
 */
namespace Google.SolsaRo.Ads.WindowsPhone7
{
    public delegate void ErrorEventHandler(object sender, AdException exception);
}
