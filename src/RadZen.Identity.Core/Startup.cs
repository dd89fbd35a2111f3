/*
 * Registers Radzen identity services, the identity database context and authentication on an
 * ASP.NET Core service collection. Settings come from the "Identity" configuration section, which
 * binds to RadzenIdentityOptions and also supplies the database provider name and connection
 * string. The non-generic overloads use IdentityUser with string keys and IdentityDbContext.
 * Authentication always adds JWT bearer validation, and adds Google, Facebook and Microsoft
 * sign-in only when their configuration sections exist.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using RadZen.Identity.Core.Options;
using RadZen.Identity.Core.Services;
using System.Text;

namespace RadZen.Identity.Core
{
    public static class StartupExtensions
    {
        /// <summary>
        /// GetSection never returns null, so a missing "Identity" section gives null for every key
        /// instead of failing here.
        /// </summary>
        public static IConfigurationSection GetIdentityConfiguration(this IConfiguration configuration)
        {
            return configuration.GetSection("Identity");
        }

        public static void AddRadzenIdentity(this IServiceCollection serviceCollection, IConfiguration configuration)
        {
            AddRadzenIdentity<IdentityUser, string>(serviceCollection, configuration);
        }

        public static void AddRadzenIdentity<TIdentityUser, TKey>(this IServiceCollection services, IConfiguration configuration) where TIdentityUser : IdentityUser<TKey> where TKey : IEquatable<TKey>
        {
            // Binding makes the options reflect the section's keys, such as EnableRegistration and
            // RequireConfirmedEmail.
            services.Configure<RadzenIdentityOptions>(configuration.GetIdentityConfiguration());
            services.AddScoped<SignInManager<TIdentityUser>>();
            // A single audit logging service instance is shared by all requests.
            services.AddSingleton<AuditLoggingService<TIdentityUser, TKey>>();
        }

        public static void AddRadzenIdentityDb(this IServiceCollection serviceCollection, IConfiguration configuration)
        {
            AddRadzenIdentityDb<IdentityDbContext>(serviceCollection, configuration);
        }

        public static void AddRadzenIdentityDb<TIdentityDbContext>(this IServiceCollection serviceCollection, IConfiguration configuration) where TIdentityDbContext : IdentityDbContext
        {
            var identityConfig = configuration.GetIdentityConfiguration();
            // A missing DbProvider becomes an empty string, so ToLower does not throw; the empty
            // string then falls to the default case.
            var dbProvider = identityConfig["DbProvider"] ?? string.Empty;
            serviceCollection.AddDbContext<TIdentityDbContext>(options =>
            {
                // Matching ignores case, so "SqlServer" becomes "sqlserver"; each provider directs
                // migrations to its own assembly.
                switch (dbProvider.ToLower())
                {
                    case "sqlite":
                        options.UseSqlite(identityConfig["ConnectionString"], x => x.MigrationsAssembly("RadZen.Identity.Core.Sqlite"));
                        break;

                    case "sqlserver":
                        options.UseSqlServer(identityConfig["ConnectionString"], x => x.MigrationsAssembly("RadZen.Identity.Core.SqlServer"));
                        break;

                    case "npgsql":
                        options.UseNpgsql(identityConfig["ConnectionString"], x => x.MigrationsAssembly("RadZen.Identity.Core.Npgsql"));
                        break;

                    case "mysql":
                        // AutoDetect connects to the server to read its version, so the database
                        // must be reachable when these options are built.
                        options.UseMySql(identityConfig["ConnectionString"], ServerVersion.AutoDetect(identityConfig["ConnectionString"]), x => x.MigrationsAssembly("RadZen.Identity.Core.Mysql"));
                        break;

                    // This lambda runs when the context options are built, not at registration, so
                    // an unsupported provider only fails on the first resolution of the context.
                    default:
                        throw new Exception($"Unsupported provider: {dbProvider}");
                }
            }, optionsLifetime: ServiceLifetime.Scoped);
        }

        public static void AddRadzenAuthentication(this IServiceCollection services, IConfiguration configuration)
        {
            // Passing "Bearer" makes it the default scheme, so endpoints that name no scheme
            // authenticate with JWT tokens.
            services.AddAuthentication("Bearer").AddJwtBearer(options =>
            {
                var bearerTokenSection = configuration.GetSection("Authentication:BearerToken");

                // Passphrase must be set, because its ASCII bytes form the symmetric signing key;
                // a zero ClockSkew rejects a token as soon as it expires, with no default grace
                // period.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(bearerTokenSection["Passphrase"])),
                    ValidateIssuer = true,
                    ValidIssuer = bearerTokenSection["Issuer"],
                    ValidateAudience = true,
                    ValidAudience = bearerTokenSection["Audience"],
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.Zero
                };
            });

            // Each external provider is added only when its section exists, and calling
            // AddAuthentication() with no scheme keeps the Bearer default set above.
            if (configuration.GetSection("Authentication:Google").Exists())
            {
                services.AddAuthentication().AddGoogle(options =>
                {
                    var googleAuth = configuration.GetSection("Authentication:Google");
                    options.ClientId = googleAuth["ClientId"];
                    options.ClientSecret = googleAuth["ClientSecret"];
                });
            }

            if (configuration.GetSection("Authentication:Facebook").Exists())
            {
                services.AddAuthentication().AddFacebook(options =>
                {
                    var facebookAuth = configuration.GetSection("Authentication:Facebook");
                    options.ClientId = facebookAuth["ClientId"];
                    options.ClientSecret = facebookAuth["ClientSecret"];
                });
            }

            if (configuration.GetSection("Authentication:Microsoft").Exists())
            {
                services.AddAuthentication().AddMicrosoftAccount(microsoftOptions =>
                {
                    var microsoftAuth = configuration.GetSection("Authentication:Microsoft");
                    microsoftOptions.ClientId = microsoftAuth["ClientId"];
                    microsoftOptions.ClientSecret = microsoftAuth["ClientSecret"];
                });
            }
        }
    }
}
