using System.Collections.Generic;

namespace Pelvitix.Util
{
  /// <summary>
  /// Hands out prefix1, prefix2 and so on, skipping names already registered. Not thread-safe.
  /// </summary>
  public class UniqueName
  {
    private string _Prefix = null;
    private Dictionary<string, object> _Context = new Dictionary<string, object>();

    /// <summary>
    /// Initializes a new instance of the <see cref="UniqueName"/> class.
    /// </summary>
    /// <param name="prefix">The prefix.</param>
    public UniqueName(string prefix)
    {
      _Prefix = prefix;
    }

    /// <summary>
    /// Adds an existing name to the container.
    /// </summary>
    /// <param name="name">The name.</param>
    public void AddExisting(string name)
    {
      // Only names with the prefix can collide, so the others are ignored. A duplicate simply
      // overwrites the entry.
      if (name != null && name.StartsWith(_Prefix))
      {
        _Context[name] = null;
      }
    }

    /// <summary>
    /// Gets an unique name.
    /// </summary>
    public string GetName()
    {
      string result;
      int counter = 0;

      do
      {
        // Always starts from 1, so each call scans all used numbers. Cost grows with the count of
        // names already taken.
        result = _Prefix + (++counter);
      }
      while (_Context.ContainsKey(result));

      _Context[result] = null;
      return result;
    }
  }
}
