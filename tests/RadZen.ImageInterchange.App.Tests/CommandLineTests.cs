/*
 * Checks that ApplicationProgramBase.ParseCommandLine turns a migrate command line into
 * MigrateOptions. For each service-control verb it checks that the matching options object is
 * recorded in the static ApplicationServiceControlOptions, which stays null for migrate and for an
 * empty argument list.
 */
using CommandLine;
using RadZen.Common.StartUp;

namespace RadZen.ImageInterchange.App.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void MigrateVerbIsParsed()
        {
            MigrateOptions options = null;

            // WithParsed runs its callback only when the migrate verb parses, so a failed parse
            // leaves options null and the next assertion throws.
            ApplicationProgramBase.ParseCommandLine(new[] { "migrate", "--db", "app", "--from-type", "litedb", "--from", "Filename=a.db", "--to-type", "sqlite", "--to", "Data Source=b.db" }, typeof(MigrateOptions))
                .WithParsed<MigrateOptions>(o => options = o);

            Assert.Equal(new[] { "app", "litedb", "Filename=a.db", "sqlite", "Data Source=b.db" }, new[] { options.Db, options.FromType, options.FromConnectionString, options.ToType, options.ToConnectionString });
            Assert.Null(ApplicationProgramBase.ApplicationServiceControlOptions);
        }

        [Theory]
        [InlineData("install", typeof(InstallServiceOptions))]
        [InlineData("uninstall", typeof(UninstallServiceOptions))]
        [InlineData("start", typeof(StartServiceOptions))]
        [InlineData("stop", typeof(StopServiceOptions))]
        [InlineData(null, null)]
        public void ServiceControlVerbIsPicked(string verb, Type expected)
        {
            // MigrateOptions is passed as the extra verb type, yet the install, uninstall, start
            // and stop verbs must still land in ApplicationServiceControlOptions.
            ApplicationProgramBase.ParseCommandLine(verb == null ? Array.Empty<string>() : new[] { verb }, typeof(MigrateOptions));

            Assert.Equal(expected, ApplicationProgramBase.ApplicationServiceControlOptions?.GetType());
        }
    }
}
