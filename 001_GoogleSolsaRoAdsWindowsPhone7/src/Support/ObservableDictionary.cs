using System.Collections.Generic;

namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
  /// <summary>
  /// The additional request parameters of an ad (DisplayAdBase.AdditionalParameters): set by name
  /// through the indexer, and copied into each ad request.
  /// </summary>
  public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
  {
  }
}
