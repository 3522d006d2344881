/*
 * Keeps the committed Tokens.axaml in step with design/tokens.json: the tokens are parsed and
 * rendered to AXAML, and the bytes must match the committed file exactly.
 */
using Lyra.Core.Design;

namespace Lyra.Tests.Core;

public class DesignTokensTests
{
    [Fact]
    public void The_committed_resource_dictionary_is_generated_from_the_tokens()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the folder holding Lyra.sln, and reaching the drive
        // root throws.
        while (!File.Exists(Path.Combine(root.FullName, "Lyra.sln")))
            root = root.Parent ?? throw new DirectoryNotFoundException("No Lyra.sln above the tests.");

        var tokens = DesignTokens.Parse(File.ReadAllText(Path.Combine(root.FullName, "design", "tokens.json")));
        var committed = File.ReadAllBytes(Path.Combine(root.FullName, "002_LyraApp", "src", "Styles", "Tokens.axaml"));

        // The expected bytes are UTF-8 without a byte order mark, so any change to the tokens
        // needs Tokens.axaml regenerated.
        Assert.Equal(committed, new System.Text.UTF8Encoding(false).GetBytes(tokens.ToAxaml()));
    }
}
