// Replacement for AppArguments of the maker's own ACL.Sys library, which nothing serves: only the
// members that PrintPOS calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ACL.Sys;

/// <summary>
/// Command-line words <c>name=value</c> or a bare <c>name</c>; names match ignoring case.
/// </summary>
public class AppArguments
{
  readonly Dictionary<string, string?> Values = new(StringComparer.OrdinalIgnoreCase);

  public AppArguments(string[] args)
  {
    foreach (var arg in args)
    {
      var split = arg.IndexOf('=');
      if (split < 0)
      {
        Values[arg] = null;
      }
      else
      {
        Values[arg.Substring(0, split)] = arg.Substring(split + 1);
      }
    }
  }

  /// <summary>
  /// The value, or null when the word is absent or has no value.
  /// </summary>
  public string? this[string name] => Values.GetValueOrDefault(name);

  /// <summary>
  /// The number, or the default when the word has no value.
  /// </summary>
  public int GetInt(int defaultValue, string name) =>
    this[name] is string value ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

  public bool Exists(string name) => Values.ContainsKey(name);
}
