/*
 * Checks CommandLine.Parse. The command is lowercased, an option either takes a value or stands as
 * a bare flag, a missing command becomes install or help depending on the second argument, and
 * malformed lines throw CommandLineException.
 */
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ReadsTheCommandValuedOptionsAndBareFlags()
        {
            CommandLine line = CommandLine.Parse(new[] { "Repair", "--pos-user", "S-1-5-18", "--replace-url-reservation", "--plugin-catalog", "https://x/c.json" }, false);

            Assert.Equal("repair", line.Command);
            Assert.Equal("S-1-5-18", line.Get("pos-user"));
            Assert.True(line.Has("replace-url-reservation"));
            // A bare flag is present but has no value, so Has and Get give different answers for
            // it.
            Assert.Null(line.Get("replace-url-reservation"));
            Assert.True(line.Has("plugin-catalog"));
            Assert.False(line.Has("disable-updates"));
            Assert.Null(line.Get("package"));
        }

        [Fact]
        public void WithoutACommandASetupBuildInstallsAndAnyOtherShowsHelp()
        {
            Assert.Equal("install", CommandLine.Parse(new[] { "--plugins-directory", "/x" }, true).Command);
            Assert.Equal("help", CommandLine.Parse(new string[0], false).Command);
        }

        [Theory]
        [InlineData("install", "--package", "--allow-http-updates")]
        [InlineData("install", "stray")]
        [InlineData("install", "--api", "V8", "--api", "V7")]
        public void RefusesMalformedOptions(params string[] arguments)
        {
            Assert.Throws<CommandLineException>(() => CommandLine.Parse(arguments, false));
        }

        [Fact]
        public void RequireRefusesAMissingOption()
        {
            CommandLine line = CommandLine.Parse(new[] { "verify-package" }, false);
            // The message must name the option with its leading dashes.
            Assert.Contains("--package", Assert.Throws<CommandLineException>(() => line.Require("package")).Message);
        }
    }
}
