/*
 * Registers the Radzen identity UI in an application. The shorter generic overloads fill in
 * default types and call the five-parameter method. That method adds the manage-menu entries as
 * singleton IManageItem values, then sets up ASP.NET Core Identity with Entity Framework stores,
 * the login cookie path, a scoped authentication state provider and the Patternfly services.
 * MapIdentityArea adds the area route. InitializeIdentityDb runs against the built host in its own
 * scope: it creates the database if needed, ensures the default roles, then creates an admin user
 * and puts it in the Administrator role, logging Identity errors instead of throwing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RadZen.Identity.Core;
using RadZen.Identity.Core.Interfaces;
using RadZen.Identity.Core.Models;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace RadZen.Identity.UI
{
	/// <summary>
	/// Class that contins the startup logic to include radzen identity to your solution
	/// </summary>
	public static class StartupExtensions
	{
		/// <summary>
		/// Adds identity services, the manage menu items and default scoped services.
		/// </summary>
		/// <param name="serviceCollection">Application services collection. <see cref="IServiceCollection"/></param>
		/// <param name="configuration">Application configuration. <see cref="IConfiguration"/></param>
		public static void AddRadzenIdentityUI(this IServiceCollection serviceCollection, IConfiguration configuration)
		{
			// Uses IdentityUser and IdentityRole, both with string keys.
			AddRadzenIdentityUI<IdentityDbContext, IdentityUser, string, IdentityRole, string>(serviceCollection, configuration);
		}

		/// <summary>
		/// Adds identity services, the manage menu items and default scoped services.
		/// </summary>
		/// <param name="serviceCollection">Application services collection. <see cref="IServiceCollection"/></param>
		/// <param name="configuration">Application configuration. <see cref="IConfiguration"/></param>
		public static void AddRadzenIdentityUI<TIdentityDbContext, TIdentityUser, TUserKey>(this IServiceCollection serviceCollection, IConfiguration configuration)
			where TIdentityDbContext : IdentityDbContext
			where TIdentityUser : IdentityUser<TUserKey>
			where TUserKey : IEquatable<TUserKey>
		{
			// Only the role type is defaulted here, to IdentityRole with a string key.
			AddRadzenIdentityUI<TIdentityDbContext, TIdentityUser, TUserKey, IdentityRole, string>(serviceCollection, configuration);
		}

		/// <summary>
		/// Adds identity services, the manage menu items and default scoped services.
		/// </summary>
		/// <param name="services">Application services collection. <see cref="IServiceCollection"/></param>
		/// <param name="configuration">Application configuration. <see cref="IConfiguration"/></param>
		public static void AddRadzenIdentityUI<TIdentityDbContext, TIdentityUser, TUserKey, TIdentityRole, TRoleKey>(this IServiceCollection services, IConfiguration configuration)
			where TIdentityDbContext : IdentityDbContext
			where TIdentityUser : IdentityUser<TUserKey>
			where TUserKey : IEquatable<TUserKey>
			where TIdentityRole : IdentityRole<TRoleKey>
			where TRoleKey : IEquatable<TRoleKey>
		{
			// The section is captured by the AddIdentity options lambda below, which reads it when
			// the options are built.
			var configurationSection = RadZen.Identity.Core.StartupExtensions.GetIdentityConfiguration(configuration);

			// Each entry is its own singleton registration, so the menu is every registered
			// IManageItem; Order values step by 100, leaving gaps for other items.
			services.AddSingleton<IManageItem>(new ManageItemModel() { Order = 100, RouteValues = new
				{
					area = "Identity",
					page = "Manage",
					action = "Index"
				},
				Label = "Overview"
			});

			services.AddSingleton<IManageItem>(new ManageItemModel() { Order = 200, RouteValues = new
				{
					area = "Identity",
					page = "Manage",
					action = "Email"
				},
				Label = "Email"
			});
			
			services.AddSingleton<IManageItem>(new ManageItemModel() { Order = 300, RouteValues = new
				{
					area = "Identity",
					page = "Manage",
					action = "ChangePassword"
				},
				Label = "Change Password"
			});
			
			services.AddSingleton<IManageItem>(new ManageItemModel() { Order = 400, RouteValues = new
				{
					area = "Identity",
					page = "Manage",
					action = "TwoFactorAuthentication"
				},
				Label = "Two Factor Authentication"
			});

			// The External Logins entry is added only when at least one of these three provider
			// sections exists, so it can be missing from the 500 slot.
			if (configuration.GetSection("Authentication:Google").Exists() || 
				configuration.GetSection("Authentication:Facebook").Exists() ||
				configuration.GetSection("Authentication:Microsoft").Exists())
			{
				services.AddSingleton<IManageItem>(new ManageItemModel()
				{
					Order = 500,
					RouteValues = new
					{
						area = "Identity",
						page = "Manage",
						action = "ExternalLogins"
					},
					Label = "External Logins"
				});
			}

			services.AddSingleton<IManageItem>(new ManageItemModel() { Order = 600,
				RouteValues = new
				{
					area = "Identity",
					page = "Manage",
					action = "PersonalData"
				},
				Label = "Personal Data"
			});

			// int.MaxValue is the largest possible Order, so Home comes after every other entry
			// under an ascending sort by Order; it uses a plain Url instead of route values.
			services.AddSingleton<IManageItem>(new ManageItemModel() { Order = int.MaxValue, Url = "/", Label = "Home" });

			services.AddIdentity<TIdentityUser, TIdentityRole>(
				options => {
					// Confirmed accounts are the default; the identity section can only override
					// this when it exists.
					options.SignIn.RequireConfirmedAccount = true;

					if (configurationSection.Exists())
					{
						// GetValue falls back to true when the key is absent, so a section without
						// RequireConfirmedAccount still requires confirmation; only an explicit
						// false turns it off.
						options.SignIn.RequireConfirmedAccount = configurationSection.GetValue<bool>("RequireConfirmedAccount", true);
					}
				})
				.AddEntityFrameworkStores<TIdentityDbContext>()
				.AddDefaultTokenProviders()
				.AddSignInManager();
			// Unauthenticated requests are sent to the Identity area's Account/Login page.
			services.ConfigureApplicationCookie(options => options.LoginPath = "/Identity/Account/Login");

			// Replaces the AuthenticationStateProvider with one typed to the chosen user type, one
			// instance per scope.
			services.AddScoped<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider, RevalidatingIdentityAuthenticationStateProvider<TIdentityUser>>();

			Soltelin.Patternfly.StartupExtensions.AddPatternflyToaster(services);
			Soltelin.Patternfly.StartupExtensions.AddPatternflyPagedModelFactory(services);
		}

		/// <summary>
		/// Maps an area route into the endpoints
		/// </summary>
		/// <param name="endpoints">The endpoints builder <see cref="IEndpointRouteBuilder"/></param>
		public static void MapIdentityArea(this IEndpointRouteBuilder endpoints)
		{
			// The area segment must match an existing area; controller defaults to Home, action to
			// Index and id is optional, so "/Identity/Account/Login" gives area Identity,
			// controller Account, action Login.
			endpoints.MapControllerRoute("Identity", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
		}

		/// <summary>
		/// Initialize database and seed default users
		/// </summary>
		/// <param name="app">Application host <see cref="IHost"/></param>
		public static async Task InitializeIdentityDb<TIdentityDbContext, TIdentityUser>(this IHost app)
			where TIdentityDbContext : IdentityDbContext
			where TIdentityUser : IdentityUser, new()
        {
			using var serviceScope = app.Services.CreateScope();
			var services = serviceScope.ServiceProvider;

			services.GetRequiredService<TIdentityDbContext>().Database.EnsureCreated();

			var loggerFactory = services.GetRequiredService<ILoggerFactory>();
			var logger = loggerFactory.CreateLogger("Startup");
			var roleManager = services.GetRequiredService<RoleManager<IdentityRole>>();

			foreach (var roleName  in DefaultUserRoles.AllRoles)
			{
				// Roles are ensured before the admin user is handled, so the later role assignment
				// can find Administrator.
				await EnsureRoleName(logger, roleManager, roleName);
			}

			var userManager = services.GetRequiredService<UserManager<TIdentityUser>>();

			var adminUser = await userManager.FindByNameAsync("admin");

			if (adminUser == null)
			{
				// The normalized user name is set here directly from the same normalizer the
				// manager uses for lookups.
				adminUser = new TIdentityUser()
				{
					UserName = "admin",
					EmailConfirmed = true,
					NormalizedUserName = userManager.NormalizeName("admin")
				};

				// The password comes from DefaultAdminPassword in the identity configuration; when
				// it is missing an empty string is passed and the outcome rests on the password
				// rules.
				var result = await userManager.CreateAsync(adminUser, services.GetRequiredService<IConfiguration>().GetIdentityConfiguration()["DefaultAdminPassword"] ?? string.Empty);

				if (!result.Succeeded)
				{
					// Clearing the user skips the role assignment below after a failed creation.
					adminUser = null;

					logger.LogError(
						"Unable to create default admin user. " +
						string.Join('\n', result.Errors.Select(r => r.Description))
					);
				}
			}

			if (adminUser != null)
			{
				// Runs for both a newly created and an already existing admin user.
				var result = await userManager.AddToRoleAsync(adminUser, "Administrator");

				if (!result.Succeeded)
				{
					logger.LogError(
						"Unable to add admin user to Administrator role. " +
						string.Join('\n', result.Errors.Select(r => r.Description))
					);
				}
			}
        }


		/// <summary>
		/// Looks a role up by name and creates it with a new Guid id when absent; failures are only
		/// logged, so the caller's loop goes on with the next role.
		/// </summary>
		private static async Task EnsureRoleName(ILogger logger, RoleManager<IdentityRole> roleManager, string roleName)
        {
			var role = await roleManager.FindByNameAsync(roleName);

			if (role == null)
			{
				role = new IdentityRole()
				{
					Id = Guid.NewGuid().ToString(),
					Name = roleName
				};

				// Fills in the role's normalized name before it is stored.
				await roleManager.UpdateNormalizedRoleNameAsync(role);

				var result = await roleManager.CreateAsync(role);

				if (!result.Succeeded)
				{
					logger.LogError(
						$"Unable to create default user role [{role.Name}]. " +
						string.Join('\n', result.Errors.Select(r => r.Description))
					);
				}
			}
		}
	}
}
