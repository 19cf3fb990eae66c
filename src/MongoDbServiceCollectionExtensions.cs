/*
 * Wires the MongoDB side into dependency injection. Options are bound from the MongoDb
 * configuration section and its named sub-sections, one MongoClient and one database are shared by
 * the stores, each store is a singleton under its Application interface, and the audit indexes and
 * trash-can retention run as hosted services. The database is resolved through a registered Func,
 * which the IMongoDatabase registration calls with the provider.
 */
using Misadex.Application.GrantedAccess;
using Misadex.Application.People;
using Misadex.Application.TrashCan;
using Misadex.Infrastructure.MongoDb.Audit;
using Misadex.Infrastructure.MongoDb.GrantedAccess;
using Misadex.Infrastructure.MongoDb.People;
using Misadex.Infrastructure.MongoDb.TrashCan;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace Misadex.Infrastructure.MongoDb;

/// <summary>The shared <c>MongoDb</c> section: the server and the database every store uses.</summary>
public sealed class MongoDbOptions
{
    /// <summary>
    /// Empty unless configured; the MongoClient is built from it on first resolve.
    /// </summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// Empty unless configured; every store's database is picked by this name.
    /// </summary>
    public string DatabaseName { get; set; } = "";
}

public static class MongoDbServiceCollectionExtensions
{
    /// <summary>
    /// Registers the MongoDB stores under their Application interfaces, with their options bound from
    /// the <c>MongoDb</c> section and its sub-sections, and the audit indexes and trash-can retention
    /// as hosted services. The trash can's kinds are the caller's: it registers its own
    /// <see cref="TrashCanRegistration"/>.
    /// </summary>
    public static IServiceCollection AddMongoDb(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("MongoDb");
        // Sub-sections nest under MongoDb, so a trash-can setting is read from MongoDb:TrashCan,
        // for example.
        services.Configure<MongoDbOptions>(section);
        services.Configure<MongoDbGrantedAccessOptions>(section.GetSection("GrantedAccess"));
        services.Configure<MongoDbDeactivationOptions>(section.GetSection("Deactivations"));
        services.Configure<MongoDbPersonPreferencesOptions>(section.GetSection("PersonPreferences"));
        services.Configure<MongoDbSignInRegisterOptions>(section.GetSection("SignInRegister"));
        services.Configure<MongoDbTrashCanOptions>(section.GetSection("TrashCan"));
        services.Configure<MongoDbAuditOptions>(section.GetSection("Audit"));

        // TryAdd keeps a TimeProvider registered before this call; only when there is none is the
        // system clock used.
        services.TryAddSingleton(TimeProvider.System);
        // Built on first resolve and then shared, being a singleton.
        services.AddSingleton<IMongoClient>(provider =>
            new MongoClient(provider.GetRequiredService<IOptions<MongoDbOptions>>().Value.ConnectionString));
        services.AddSingleton<Func<IServiceProvider, IMongoDatabase>>(Database);
        services.AddSingleton(provider => provider.GetRequiredService<Func<IServiceProvider, IMongoDatabase>>()(provider));

        services.AddSingleton<IGrantedAccessStore, MongoDbGrantedAccessStore>();
        services.AddSingleton<IDeactivationStore, MongoDbDeactivationStore>();
        services.AddSingleton<IPersonPreferencesStore, MongoDbPersonPreferencesStore>();
        services.AddSingleton<ISignInRegister, MongoDbSignInRegister>();
        // One MongoDbTrashCanStore serves both interfaces below, because each registration
        // resolves this concrete singleton instead of making its own instance.
        services.AddSingleton<MongoDbTrashCanStore>();
        services.AddSingleton<ITrashCanStore>(provider => provider.GetRequiredService<MongoDbTrashCanStore>());
        services.AddSingleton<ITrashCanRetention>(provider => provider.GetRequiredService<MongoDbTrashCanStore>());

        // The audit tests show that a failure to make the indexes is logged and the host still
        // starts.
        services.AddHostedService<AuditIndexesService>();
        services.AddHostedService<TrashCanRetentionService>();
        return services;
    }

    private static IMongoDatabase Database(IServiceProvider provider) =>
        provider.GetRequiredService<IMongoClient>()
            .GetDatabase(provider.GetRequiredService<IOptions<MongoDbOptions>>().Value.DatabaseName);
}
