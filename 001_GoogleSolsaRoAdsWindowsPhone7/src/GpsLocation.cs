namespace Google.SolsaRo.Ads.WindowsPhone7
{
  /// <summary>
  /// Provides a GPS location.
  /// </summary>
  public struct GpsLocation
  {
    /// <summary>
    /// Gets or sets the latitude.
    /// </summary>
    /// <value>The latitude.</value>
    public double Latitude
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the longitude.
    /// </summary>
    /// <value>The longitude.</value>
    public double Longitude
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the accuracy.
    /// </summary>
    /// <value>The accuracy.</value>
    public double? Accuracy
    {
      // Nullable, so a location can carry no accuracy at all; a default struct has zero
      // coordinates and a null accuracy.
      get;
      set;
    }
  }
}
