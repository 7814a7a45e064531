/*
 * Sorts a list of keys through Key.Compare and checks the whole resulting order in one assertion.
 */
using Sofa.Util.Keys;

namespace Sofa.Util.Tests;

public class KeyTests
{
    [Fact]
    public void CompareOrdersNullKeyThenPartByPartThenShorterFirst()
    {
        var keys = new List<(string Label, Key? Key)>
        {
            ("b,1", new Key("b", 1)),
            ("a,10", new Key("a", 10)),
            ("a,2", new Key("a", 2)),
            ("a", new Key("a")),
            ("null key", null),
            ("null,5", new Key(null, 5)),
        };

        keys.Sort((x, y) => Key.Compare(x.Key, y.Key));

        // 2 comes before 10 because the int parts compare as numbers, not as text.
        Assert.Equal(["null key", "null,5", "a", "a,2", "a,10", "b,1"], keys.Select(k => k.Label));
    }
}
