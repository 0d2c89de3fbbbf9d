/*
 * Sends diagnostic text to the debug output through Report, which ignores its instance argument.
 * The Debug overloads have empty bodies, and their calls are dropped unless INTERNAL_TEST_BUILD is
 * defined.
 */
using System.Diagnostics;

namespace Google.SolsaRo.Ads.WindowsPhone7.Support
{
  internal static class Diagnostics
  {
    internal static void Report(int? instance, string message)
    {
      System.Diagnostics.Debug.WriteLine(message);
    }
    internal static void Report(int? instance, string format, params object[] parameters)
    {
      // Formatting happens before the output, so a placeholder without a matching parameter throws
      // FormatException here.
      Diagnostics.Report(instance, string.Format(format, parameters));
    }
    [Conditional("INTERNAL_TEST_BUILD")]
    internal static void Debug(int? instance, string message)
    {
    }
    [Conditional("INTERNAL_TEST_BUILD")]
    internal static void Debug(int? instance, string format, params object[] parameters)
    {
    }
    [Conditional("INTERNAL_TEST_BUILD")]
    internal static void Debug(int? instance, System.Exception exception)
    {
    }
  }
}
