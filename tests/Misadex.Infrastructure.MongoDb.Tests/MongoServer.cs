/*
 * Starts one server process from stubs/mongod.py on a free loopback port for the whole test run,
 * and builds hosts that talk to it. xUnit creates the server once through the collection fixture
 * and disposes it, which kills the process, after the last test in the collection. Each call to
 * Host gives a test its own database name, the MongoDb services, and a trash-can registration for
 * the four document classes declared at the end, whose collection names match the ones the tests
 * open directly. Logged, when passed in, records error-level log messages.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Misadex.Application.Persistence;
using Misadex.Application.TrashCan;
using MongoDB.Bson.Serialization.Attributes;

namespace Misadex.Infrastructure.MongoDb.Tests;

/// <summary>The stand-in server on a free loopback port, for the whole test run.</summary>
public sealed class MongoServer : IDisposable
{
    private readonly Process _server;

    public MongoServer()
    {
        var port = FreePort();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output directory until it finds a directory holding
        // stubs/mongod.py; the script path and the working directory are both relative to that
        // directory.
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "mongod.py")))
        {
            root = root.Parent!;
        }

        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"stubs/mongod.py {port}")
        {
            WorkingDirectory = root.FullName,
            RedirectStandardOutput = true,
        })!;
        // Blocks until the script writes its first line, so no test connects before that point;
        // the text of the line is not used.
        _server.StandardOutput.ReadLine();
        ConnectionString = $"mongodb://127.0.0.1:{port}";
    }

    public string ConnectionString { get; }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 makes the system pick an unused port; the listener is stopped at once so the port
        // is free for the script to bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    /// <summary>A host as a caller builds it, on a database of its own.</summary>
    public IHost Host(Logged? logged = null, params (string Key, string Value)[] settings)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(null);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MongoDb:ConnectionString"] = ConnectionString,
            ["MongoDb:DatabaseName"] = "test" + Guid.NewGuid().ToString("N"),
        });
        // These pairs are added after the defaults, so a pair with the same key replaces a
        // default; the retention test passes MongoDb:TrashCan:RetentionHorizon this way.
        builder.Configuration.AddInMemoryCollection(settings.Select(each => KeyValuePair.Create(each.Key, (string?)each.Value)));
        builder.Services.AddMongoDb(builder.Configuration);
        builder.Services.AddSingleton(new TrashCanRegistration(
            new TrashCanKind("Folder", typeof(Folder), "Folders", TrashCanKeeping.MetaData, [], []),
            new TrashCanKind("Page", typeof(Page), "Pages", TrashCanKeeping.MetaData, [], []),
            new TrashCanKind("Draft", typeof(Draft), "Drafts", TrashCanKeeping.Never, [], []),
            new TrashCanKind("Account", typeof(Account), "Accounts", TrashCanKeeping.MetaData, [], ["Password"])));
        if (logged is not null)
        {
            builder.Logging.AddProvider(logged);
        }

        return builder.Build();
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>
/// The name matches the Collection attribute on the test classes, which is how they receive the one
/// shared MongoServer.
/// </summary>
[CollectionDefinition(nameof(MongoServer))]
public sealed class MongoServerCollection : ICollectionFixture<MongoServer>;

/// <summary>The errors the host logged.</summary>
public sealed class Logged : ILoggerProvider, ILogger
{
    public List<string> Errors { get; } = [];

    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Only Error and Critical pass, so Errors never holds messages of a lower level.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (IsEnabled(logLevel))
        {
            Errors.Add(formatter(state, exception));
        }
    }

    public void Dispose()
    {
    }
}

public sealed class Folder : IVersioned
{
    public string Id { get; set; } = "";

    public long Version { get; set; }

    public string Name { get; set; } = "";
}

public sealed class Page
{
    public string Id { get; set; } = "";

    public string Text { get; set; } = "";
}

public sealed class Draft
{
    public string Id { get; set; } = "";
}

public sealed class Account
{
    public string Id { get; set; } = "";

    /// <summary>
    /// The name is stored under element n, yet the trash-can contents still name the field Name.
    /// </summary>
    [BsonElement("n")]
    public string Name { get; set; } = "";

    public DateOnly Day { get; set; }

    public Guid Key { get; set; }
}
