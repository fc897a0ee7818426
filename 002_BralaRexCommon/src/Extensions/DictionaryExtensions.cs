/*
 * Merges source into target in place: keys already present are overwritten and the rest are added,
 * so source wins on duplicates.
 */
namespace BralaRex.Common.Extensions;

public static class DictionaryExtensions
{
    public static void AddRange<K, T>(this IDictionary<K, T> target, Dictionary<K, T> source)
    {
        foreach (var (key, value) in source)
        {
            if (target.ContainsKey(key))
                target[key] = value;
            else
                target.Add(key, value);
        }
    }
}
