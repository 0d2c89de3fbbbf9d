using System;
using Google.SolsaRo.Ads.WindowsPhone7.Support;

namespace Google.SolsaRo.Ads.WindowsPhone7
{
  /// <summary>
  /// Represents an exception, that contains an error code.
  /// </summary>
  public sealed class AdException : Exception
  {
    /// <summary>
    /// Gets or sets the error code.
    /// </summary>
    /// <value>The error code.</value>
    public ErrorCode ErrorCode { get; private set; }

    /// <summary>
    /// Initializes a new <see cref="AdException"/> instance.
    /// </summary>
    /// <param name="code">The code.</param>
    /// <param name="exception">The exception.</param>
    internal AdException(ErrorCode code, Exception exception)
      : this(code, exception.Message)
    {
    }

    /// <summary>
    /// Initializes a new <see cref="AdException"/> instance.
    /// </summary>
    /// <param name="code">The code.</param>
    /// <param name="message">The message.</param>
    internal AdException(ErrorCode code, string message)
      : base(message)
    {
      // The code is set after the base constructor has stored the message; the constructor taking
      // an exception keeps only that exception's message.
      this.ErrorCode = code;
    }
  }
}
