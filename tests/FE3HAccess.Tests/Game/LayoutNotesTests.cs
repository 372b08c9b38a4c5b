/*
 * Checks that LayoutNotes.Strip drops line comments, trailing commas and every underscore-prefixed
 * key at any depth, even inside arrays, and returns compact JSON that keeps non-ASCII text
 * unescaped.
 */
using FE3HAccess.Game;
using Xunit;

namespace FE3HAccess.Tests.Game;

public class LayoutNotesTests
{
    [Fact]
    public void NotesGoAndTheRestComesBackCompact()
    {
        string json = """
            {
              // a comment
              "_comment": "for the editor",
              "menus": { "_notes": [1], "title": "Garreg Mach – Église", "list": [ { "_x": 1, "y": 2 } ] },
              "battle": [1, 2,],
            }
            """;
        Assert.Equal("""{"menus":{"title":"Garreg Mach – Église","list":[{"y":2}]},"battle":[1,2]}""", LayoutNotes.Strip(json));
    }
}
