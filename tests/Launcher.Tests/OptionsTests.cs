/*
 * Checks command-line parsing: own options before the double dash, game arguments after it,
 * rejection of bad input, and quoting when arguments are joined back into one line.
 */
using System;
using Xunit;

namespace Lunar.Launcher.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void OwnOptionsAndGameArgumentsAreSplitAtTheDoubleDash()
        {
            // --relaunched is read but kept out of Own; "--update" after the dash goes to Game, so
            // Update stays false.
            Options o = Options.Parse(new[] { "--dir=D", "--relaunched", "--source=http://127.0.0.1:1", "--scale=1.5",
                "--repair", "--", "--update", "x y" });
            Assert.Equal("D", o.Dir);
            Assert.Equal("http://127.0.0.1:1", o.Source);
            Assert.Equal(1.5f, o.Scale);
            Assert.True(o.Repair && o.Relaunched && !o.Update);
            Assert.Equal(new[] { "--dir=D", "--source=http://127.0.0.1:1", "--scale=1.5", "--repair" }, o.Own);
            Assert.Equal(new[] { "--update", "x y" }, o.Game);
        }

        [Theory]
        [InlineData("--bogus")]
        [InlineData("--scale=9")]
        public void AnUnknownOptionOrAScaleOutOfRangeThrows(string bad)
        {
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { bad }));
        }

        [Fact]
        public void CommandLineQuotesAsWindowsSplitsIt()
        {
            // Spaces and empty strings get quotes; backslashes before a quote or a closing quote
            // are doubled, and an inner quote is escaped.
            Assert.Equal("plain \"a b\" \"x\\\\\\\"y\" \"a b\\\\\" \"\"",
                Program.CommandLine(new[] { "plain", "a b", "x\\\"y", "a b\\", "" }));
        }
    }
}
